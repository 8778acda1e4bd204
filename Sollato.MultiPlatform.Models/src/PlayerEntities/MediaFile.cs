/*
 * Tracks one creative's local file, its playlist creative and its state flags.
 * CachedPlaylist.GetPlaySequence skips plays whose entry has Failed set.
 */
using Sollato.MultiPlatform.Models.DTOs;

namespace Sollato.MultiPlatform.Models.PlayerEntities
{
    public class MediaFile

    {
        public string CreativeId { get; set; }
        public string FilePath { get; set; }
        public bool Downloaded { get; set; }
        public bool Existing { get; set; }
        public bool Failed { get; set; }
        public PlaylistDto.PlaylistCreative Creative { get; set; }
    }
}
