using System;
using System.Collections.Generic;
using System.Linq;

namespace Sollato.MultiPlatform.Models.DTOs
{
    /// <summary>
    /// Playlist a player receives. Creatives are keyed by id, and the parallel index arrays
    /// describe each play slot in order.
    /// </summary>
    public class PlaylistDto
    {
        /// <summary>
        /// Newly built playlists stamp this value into Version, so a bump marks a change in shape.
        /// </summary>
        public static readonly int CUR_VERSION = 2;

        public PlaylistDto()
        {
            // Starts at the current shape version, which a deserializer overwrites with the value
            // sent.
            this.Version = CUR_VERSION;
            // Collections start empty rather than null, so code can add to a fresh playlist
            // without checks.
            this.MapIdCreative = new Dictionary<string, PlaylistCreative>();
            this.MapChainedCreatives = new List<PlaylistChainedCreative>();

            this.MapCreativeIdsNoMediaFile = new HashSet<string>();

            // Maps a play index to an index in the creative id map when a slot's creative is
            // replaced.
            this.ReplacementPlayIndexToCreativeIdIndex = new Dictionary<int, int>();
        }

        /// <summary>
        /// Expected, the player playlist in Response body.
        /// </summary>
        public int Version { get; set; }


        /// <summary>
        /// Should match to the Query Id in the Json Database Row.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Not Impoertant.
        /// </summary>
        public DateTime UtcTimestamp { get; set; }

        /// <summary>
        /// Expected, int, version value.
        /// Player side, is used to tdetermine if playlist has changed.
        /// </summary>
        public UInt64 MetaVersion { get; set; }

        public string PlayerId { get; set; }
        /// <summary>
        /// Expected, If the player is using Programmatic Anymore.
        /// </summary>
        public bool CreatedFromPriorityDistribution { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime ExpireDate { get; set; }
        public int ExpectedUtcOffset { get; set; }
        public string Timezone { get; set; }
        /// <summary>
        /// Keyed by creative id, so each id appears at most once.
        /// </summary>
        public Dictionary<string, PlaylistCreative> MapIdCreative { get; set; }
        public List<PlaylistChainedCreative> MapChainedCreatives { get; set; }
        /// <summary>
        /// Holds ids of creatives that have no media file to download.
        /// </summary>
        public HashSet<string> MapCreativeIdsNoMediaFile { get; set; }
        /// <summary>
        /// Keys are play slot indexes, and values are indexes into MapIndexCreativeId.
        /// </summary>
        public Dictionary<int, int> ReplacementPlayIndexToCreativeIdIndex { get; set; }


        /// <summary>
        /// Interyected
        /// Index Maps
        /// </summary>
        public string[] MapIndexCreativeId { get; set; }
        /// <summary>
        /// Interyected
        /// Index Maps
        /// </summary>
        public string[] MapIndexCampaignId { get; set; }
        /// <summary>
        /// Interyected
        /// Index Maps
        /// </summary>
        public string[] MapIndexGoalId { get; set; }

        public class PlaylistCreative
        {
            public PlaylistCreative() { }

            public string Id { get; set; }
            public string ChainId { get; set; }
            public string FileId { get; set; }
            public string Name { get; set; }
            public long? FileSize { get; set; }
            public string ChecksumMd5 { get; set; }
            /// <summary>
            /// User Name File
            /// </summary>
            public string FileName { get; set; }
            public string Type { get; set; }
            public string Placement { get; set; }
            public string Url { get; set; }
            public String WrapperUrl { get; set; }
            public String WraperChecksumMd5 { get; set; }
            /// <summary>
            /// A wrapper is used only when both the wrapper url and its checksum are present. A
            /// null or empty value in either turns it off.
            /// </summary>
            public bool UseWrapper => !String.IsNullOrEmpty(WrapperUrl) && !String.IsNullOrEmpty(WraperChecksumMd5);
            public bool IsProgrammatic { get; set; }
            /// <summary>
            /// Holds extra settings for programmatic creatives and may be null.
            /// </summary>
            public Dictionary<string, string> ProgrammaticParameters { get; set; }
        }

        public class PlaylistChainedCreative
        {
            /// <summary>
            /// Creatives starts empty so that Count never hits a null list after construction.
            /// </summary>
            public PlaylistChainedCreative() { Creatives = new List<string>(); }

            public string Id { get; set; }
            public List<string> Creatives { get; set; }
            /// <summary>
            /// Reads from Creatives, so it throws if a caller sets Creatives to null.
            /// </summary>
            public int Count => Creatives.Count;
            public string CampaignId { get; set; }
        }

       


        /// <summary>
        /// Not Expected
        /// Index Maps
        /// No Index Creatives In Playlist App
        /// </summary>
        public int[] ItemPropertyIndexedCreativeId { get; set; }
        /// <summary>
        /// Intreyected
        /// Index Maps
        /// </summary>
        public int[] ItemPropertyIndexedCampaignId { get; set; }
        /// <summary>
        /// Intreyected.
        /// Index Maps
        /// </summary>
        public int[] ItemPropertyIndexedGoalId { get; set; }
        /// <summary>
        /// Intreyected.
        /// Pop Table, In Playlist App.
        /// </summary>
        public double[] ItemPropertyPlayLength { get; set; }
        /// <summary>
        /// Interyected
        /// Pop Table, In Playlist App.
        /// </summary>
        public DateTime[] ItemPropertyPlayTime { get; set; }
        /// <summary>
        /// Not Expected.
        /// If the playlist item was created from a different Live client website, aka programmatic.
        /// Does not have to go. 
        /// </summary>
        public int[] ItemPropertyExternalPlay { get; set; }

        /// <summary>
        /// Player Id may be, Expected.
        /// </summary>
        public int OrganizationId { get; set; }
    }
}
