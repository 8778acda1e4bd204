using System.Collections.Generic;
using Sollato.MultiPlatform.Models.PlayerEntities;

namespace Sollato.MultiPlatform.Models.Helpers
{
    /// <summary>
    /// Orders by StartTicks only. The second comparison repeats the first, so ties stay equal.
    /// </summary>
    public class PlaylistItemComparer : IComparer<PlaylistItem>
    {
        public int Compare(PlaylistItem x, PlaylistItem y)
        {
            var first = x.StartTicks.CompareTo(y.StartTicks);
            return first != 0 ? first : x.StartTicks.CompareTo(y.StartTicks);
        }
    }
}
