using System.Collections.Generic;
using Sollato.MultiPlatform.Models.PlayerEntities;

namespace Sollato.MultiPlatform.Models.Helpers
{
    /// <summary>
    /// Orders by StartTicks only, so ties stay equal.
    /// </summary>
    public class PlaylistItemComparer : IComparer<PlaylistItem>
    {
        public int Compare(PlaylistItem x, PlaylistItem y)
        {
            return x.StartTicks.CompareTo(y.StartTicks);
        }
    }
}
