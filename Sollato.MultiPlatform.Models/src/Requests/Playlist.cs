/*
 * Holds a playlist in the same column layout as PlaylistDto. The constructor stamps Version with
 * CUR_VERSION, which is 2, and starts every map empty. SliceContent cuts the parallel per-play
 * arrays down to the plays that lie wholly inside a time window, and it moves StartDate and
 * ExpireDate to match. The MapIndex tables and the creative maps stay whole, so the indexes kept
 * in the sliced arrays still resolve. Both scans assume ItemPropertyPlayTime is ascending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sollato.MultiPlatform.Models.PlayerEntities;

namespace Sollato.MultiPlatform.Models.Requests
{
    public class Playlist
    {
        public static readonly int CUR_VERSION = 2;

        public Playlist()
        {
            Version = CUR_VERSION;
            MapIdCreative = new Dictionary<string, PlaylistCreative>();
            MapChainedCreatives = new List<PlaylistChainedCreative>();
            MapCreativeIdsNoMediaFile = new HashSet<string>();
        }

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
        public Dictionary<string, PlaylistCreative> MapIdCreative { get; set; }
        public List<PlaylistChainedCreative> MapChainedCreatives { get; set; }
        public HashSet<string> MapCreativeIdsNoMediaFile { get; set; }

        public bool CreatedFromPriorityDistribution { get; set; }
        public string[] MapIndexCreativeId { get; set; }
        public string[] MapIndexCampaignId { get; set; }
        public string[] MapIndexGoalId { get; set; }
        public int[] ItemPropertyIndexedCreativeId { get; set; }
        public int[] ItemPropertyIndexedCampaignId { get; set; }
        public int[] ItemPropertyIndexedGoalId { get; set; }
        public double[] ItemPropertyPlayLength { get; set; }
        public DateTime[] ItemPropertyPlayTime { get; set; }
        public int OrganizationId { get; set; }

        /// <summary>
        /// Keeps the plays that start at or after start and end at or before end. Example: three
        /// 60-second plays at 10:00, 10:01 and 10:02, with a window from 10:00:30 to 10:02:30, give
        /// startIndex 1 and endIndex 2. Only the 10:01 play remains, StartDate becomes 10:01 and
        /// ExpireDate becomes 10:02.
        /// </summary>
        public void SliceContent(DateTime start, DateTime end)
        {
            // When no play begins at or after start, startIndex stays past the last play, and when
            // no play ends by end, endIndex stays 0, so the slice comes out empty.
            var startIndex = ItemPropertyPlayTime.Length;
            var endIndex = 0;
            var startInRange = false;
            var endInRange = false;
            // Scans forward for the first play that starts at or after start.
            for(var i = 0; i < ItemPropertyPlayTime.Length; i++)
            {
                if (ItemPropertyPlayTime[i] >= start)
                {
                    startIndex = Math.Max(0, i);
                    startInRange = true;
                    break;
                }
            }
            // Scans backward for the last play whose end, its start plus its length, is no later
            // than end; endIndex is one past that play.
            for (var i = ItemPropertyPlayTime.Length - 1; i >= 0; i--)
            {
                if (ItemPropertyPlayTime[i].AddSeconds(ItemPropertyPlayLength[i]) <= end)
                {
                    endIndex = Math.Min(ItemPropertyPlayTime.Length, i + 1);
                    endInRange = true;
                    break;
                }
            }
            // Slices only when something is cut at either end. If every play fits, the arrays stay
            // as they are.
            if (startIndex > 0 || endIndex < ItemPropertyPlayTime.Length)
            {
                // Zero when no play fits, also when the last fitting play comes before the first
                // one that starts in range.
                var slicedLen = Math.Max(0, endIndex - startIndex);
                var newItemPropertyIndexedCreativeId = new int[slicedLen];
                var newItemPropertyIndexedCampaignId = new int[slicedLen];
                var newItemPropertyIndexedGoalId = new int[slicedLen];
                var newItemPropertyPlayLength = new double[slicedLen];
                var newItemPropertyPlayTime = new DateTime[slicedLen];
                // Each Indexed and PlayLength array needs at least endIndex entries, or Array.Copy
                // throws. A zero length with startIndex equal to the array length is accepted and
                // copies nothing.
                Array.Copy(ItemPropertyIndexedCreativeId, startIndex, newItemPropertyIndexedCreativeId, 0, slicedLen);
                Array.Copy(ItemPropertyIndexedCampaignId, startIndex, newItemPropertyIndexedCampaignId, 0, slicedLen);
                Array.Copy(ItemPropertyIndexedGoalId, startIndex, newItemPropertyIndexedGoalId, 0, slicedLen);
                Array.Copy(ItemPropertyPlayLength, startIndex, newItemPropertyPlayLength, 0, slicedLen);
                Array.Copy(ItemPropertyPlayTime, startIndex, newItemPropertyPlayTime, 0, slicedLen);
                // New arrays replace the old references rather than overwriting entries, so
                // anything still holding the old arrays keeps the full data.
                ItemPropertyIndexedCreativeId = newItemPropertyIndexedCreativeId;
                ItemPropertyIndexedCampaignId = newItemPropertyIndexedCampaignId;
                ItemPropertyIndexedGoalId = newItemPropertyIndexedGoalId;
                ItemPropertyPlayLength = newItemPropertyPlayLength;
                ItemPropertyPlayTime = newItemPropertyPlayTime;
                // With an empty slice, StartDate and ExpireDate keep their previous values.
                if (slicedLen > 0)
                {
                    StartDate = ItemPropertyPlayTime[0];
                    ExpireDate = ItemPropertyPlayTime[slicedLen - 1].AddSeconds(ItemPropertyPlayLength[slicedLen - 1]);
                }
            }
            else if (!(startInRange && endInRange))
            {
                //nothing in the range of the query
                ItemPropertyIndexedCreativeId = new int[0];
                ItemPropertyIndexedCampaignId = new int[0];
                ItemPropertyIndexedGoalId = new int[0];
                ItemPropertyPlayLength = new double[0];
                ItemPropertyPlayTime = new DateTime[0];
            }
        }

        /// <summary>
        /// Creative details. Unlike the settable UseWrapper on PlaylistDto's creative, this one is
        /// computed.
        /// </summary>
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

            /// <summary>
            /// True only when both the wrapper URL and its checksum are non-empty.
            /// </summary>
            public bool UseWrapper => !string.IsNullOrEmpty(WrapperUrl) && !string.IsNullOrEmpty(WraperChecksumMd5);
        }

        public class PlaylistChainedCreative
        {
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
