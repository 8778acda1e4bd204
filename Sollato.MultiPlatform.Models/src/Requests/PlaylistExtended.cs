/*
 * Extends Playlist with campaign and goal id maps and a map of creative containers, each holding
 * an id, a name and a length. The copying constructor takes every property Playlist declares, so a
 * property added to Playlist needs a line there too. The three new maps always start empty rather
 * than being copied.
 */
using System.Collections.Generic;

namespace Sollato.MultiPlatform.Models.Requests
{
    public class PlaylistExtended : Playlist
    {
        public PlaylistExtended()
        {
            MapIdCampaign = new Dictionary<string, string>();
            MapIdGoal = new Dictionary<string, string>();
            MapCreativeContainers = new Dictionary<string, PlaylistCreativeContainer>();
        }

        /// <summary>
        /// Copies fields one by one; collections and arrays are shared with the source, not
        /// duplicated.
        /// </summary>
        public PlaylistExtended(Playlist playlist)
        {
            // Playlist's parameterless constructor has already run and set Version and empty
            // collections. These assignments overwrite them with the source's values and
            // references.
            Version = playlist.Version;
            Id = playlist.Id;
            UtcTimestamp = playlist.UtcTimestamp;
            MetaVersion = playlist.MetaVersion;
            IsMetaChange = playlist.IsMetaChange;
            PlayerId = playlist.PlayerId;
            CreateDate = playlist.CreateDate;
            StartDate = playlist.StartDate;
            ExpireDate = playlist.ExpireDate;
            ExpectedUtcOffset = playlist.ExpectedUtcOffset;
            MapIdCreative = playlist.MapIdCreative;
            MapChainedCreatives = playlist.MapChainedCreatives;
            MapIndexCreativeId = playlist.MapIndexCreativeId;
            MapIndexCampaignId = playlist.MapIndexCampaignId;
            MapIndexGoalId = playlist.MapIndexGoalId;
            // SliceContent replaces its arrays with new ones, so slicing this copy leaves the
            // source's arrays as they were. Changes inside shared maps such as MapIdCreative show
            // up in both.
            ItemPropertyIndexedCreativeId = playlist.ItemPropertyIndexedCreativeId;
            ItemPropertyIndexedCampaignId = playlist.ItemPropertyIndexedCampaignId;
            ItemPropertyIndexedGoalId = playlist.ItemPropertyIndexedGoalId;
            ItemPropertyPlayLength = playlist.ItemPropertyPlayLength;
            ItemPropertyPlayTime = playlist.ItemPropertyPlayTime;
            CreatedFromPriorityDistribution = playlist.CreatedFromPriorityDistribution;
            MapCreativeIdsNoMediaFile = playlist.MapCreativeIdsNoMediaFile;
            OrganizationId = playlist.OrganizationId;
            
            // These maps don't exist on Playlist, so they start empty instead of being copied.
            MapIdCampaign = new Dictionary<string, string>();
            MapIdGoal = new Dictionary<string, string>();
            MapCreativeContainers = new Dictionary<string, PlaylistCreativeContainer>();
        }

        public Dictionary<string, string> MapIdCampaign { get; set; }
        public Dictionary<string, string> MapIdGoal { get; set; }
        public Dictionary<string, PlaylistCreativeContainer> MapCreativeContainers { get; set; }
    }

    public class PlaylistCreativeContainer
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public double Length { get; set; }
    }
}
