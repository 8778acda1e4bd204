/*
 * Supplies defaults for PlaylistDto: each new instance is stamped with the current version and
 * starts with empty creative collections instead of null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sollato.MultiPlatform.Models.DTOs
{
    public partial class PlaylistDto
    {
        public static readonly int CUR_VERSION = 2;

        public PlaylistDto()
        {
            this.Version = CUR_VERSION;
            this.MapIdCreative = new Dictionary<string, PlaylistCreative>();
            this.MapChainedCreatives = new List<PlaylistChainedCreative>();

            // Starts empty, so callers can add ids without a null check.
            this.MapCreativeIdsNoMediaFile = new HashSet<string>();
        }

        public string Timezone { get; set; }
        public HashSet<string> MapCreativeIdsNoMediaFile { get; set; }
    }
}
