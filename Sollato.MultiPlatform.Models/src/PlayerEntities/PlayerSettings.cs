/*
 * Both integers start at -1, which FindClosestPlayIndex also returns when nothing matches;
 * NextPopFetch starts null.
 */
using System;

namespace Sollato.MultiPlatform.Models.PlayerEntities
{
    public class PlayerSettings
    {
        public int CurrentPlayIndex { get; set; } = -1;

        public long LastExternalPlayTicks { get; set; } = -1;

        public DateTime? NextPopFetch { get; set; }
    }
}
