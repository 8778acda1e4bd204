/*
 * Holds a playlist in column form. Each play is one position across the parallel ItemProperty
 * arrays, and the Indexed arrays hold positions into the MapIndex id tables rather than the ids
 * themselves. CachedPlaylist.SetCurrentPlaylist walks all these arrays with a single index to
 * build PlaylistItem entries, and it looks each creative up in MapIdCreative by the id the table
 * gives. Properties marked DefaultValueHandling.Ignore are left out of Newtonsoft.Json output
 * while they hold false or null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sollato.MultiPlatform.Models.DTOs
{
    public partial class PlaylistDto
    {
        public int Version { get; set; }
        public string Id { get; set; }
        public DateTime UtcTimestamp { get; set; }
        public ulong MetaVersion { get; set; }
        public bool IsMetaChange { get; set; }
        public string PlayerId { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime ExpireDate { get; set; }
        public int ExpectedUtcOffset { get; set; }
        /// <summary>
        /// Keyed by creative id. SetCurrentPlaylist looks up each play's creative here, and a
        /// missing key throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, PlaylistCreative> MapIdCreative { get; set; }
        public List<PlaylistChainedCreative> MapChainedCreatives { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool CreatedFromPriorityDistribution { get; set; }
        /// <summary>
        /// Lookup tables. If ItemPropertyIndexedCreativeId[3] is 2, play 3 uses the id at
        /// MapIndexCreativeId[2]. The campaign and goal arrays are linked the same way.
        /// </summary>
        public string[] MapIndexCreativeId { get; set; }
        public string[] MapIndexCampaignId { get; set; }
        public string[] MapIndexGoalId { get; set; }
        /// <summary>
        /// One entry per play, read at the same index as ItemPropertyPlayTime, so each of these
        /// arrays needs at least as many entries as that one.
        /// </summary>
        public int[] ItemPropertyIndexedCreativeId { get; set; }
        public int[] ItemPropertyIndexedCampaignId { get; set; }
        public int[] ItemPropertyIndexedGoalId { get; set; }
        public double[] ItemPropertyPlayLength { get; set; }
        public DateTime[] ItemPropertyPlayTime { get; set; }
        /// <summary>
        /// A value of 1 marks play i as external. When the array is null, no play is external.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int[] ItemPropertyExternalPlay { get; set; }
        public int OrganizationId { get; set; }
        /// <summary>
        /// For each play, a position in MapIndexCreativeId that names the replacement creative.
        /// SetCurrentPlaylist reads it only for plays whose creative is programmatic.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int[] ReplacementPlayIndexToCreativeIdIndex { get; set; }

        public class PlaylistCreative
        {
            public string Id { get; set; }

            public string ChainId { get; set; }

            public string FileId { get; set; }

            public string Name { get; set; }

            public long? FileSize { get; set; }

            public string ChecksumMd5 { get; set; }

            public string FileName { get; set; }

            public string Type { get; set; }

            public string Placement { get; set; }

            public string Url { get; set; }

            public string WrapperUrl { get; set; }

            public string WraperChecksumMd5 { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool UseWrapper { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool IsProgrammatic { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public Dictionary<string, string> ProgrammaticParameters { get; set; }
        }

        public class PlaylistChainedCreative
        {
            /// <summary>
            /// Starts with an empty Creatives list, so Count is 0 until creatives are added.
            /// </summary>
            public PlaylistChainedCreative()
            {
                Creatives = new List<string>();
            }

            public string Id { get; set; }

            public List<string> Creatives { get; set; }

            public int Count => Creatives.Count;

            public string CampaignId { get; set; }
        }
    }
}
