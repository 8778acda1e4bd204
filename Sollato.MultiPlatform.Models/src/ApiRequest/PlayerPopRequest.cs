/*
 * Describes one play of a creative, linking it to campaign and goal ids, with its start times and
 * a correlation id.
 */
using System;

namespace Sollato.MultiPlatform.Models.ApiRequest
{

    public class PlayerPopRequest
    {
        public string CampaignId { get; set; }
        public string GoalId { get; set; }
        public string CreativeId { get; set; }
        /// <summary>
        /// Nullable, so a play can be recorded without a known duration.
        /// </summary>
        public int? CreativeDuration { get; set; }
        public DateTime PlayStartedOn { get; set; }
        public DateTime PlaylistPlayTime { get; set; }
        public String CorrelationId { get; set; }
    }
}
