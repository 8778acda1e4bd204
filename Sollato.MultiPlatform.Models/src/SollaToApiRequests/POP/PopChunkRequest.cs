/*
 * Groups play records into a chunk that carries organization, minute offset and version, with its
 * list serialized as "playerProofOfPlayChunks". Each record names a creative, campaign and goal,
 * with start, end and scheduled playlist times. DataAnnotations Required marks the mandatory
 * members, but on int and DateTime it never fails, since those can't be null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Sollato.MultiPlatform.Models.SollaToApiRequests.POP
{
    public class PopChunkRequest
    {
        [Required]
        public int OrganizationId { get; set; }

        [Required]
        public int OffsetInMinutes { get; set; }

        public string Version { get; set; }

        [Required]
        [JsonProperty("playerProofOfPlayChunks")]
        public List<PopRequest> ProofOfPlayChunks { get; set; }
    }

    public class PopRequest
    {
        public string CampaignId { get; set; }

        public string GoalId { get; set; }

        [Required]
        public string CreativeId { get; set; }

        public int? CreativeLength { get; set; }

        [Required]
        public DateTime PlayStartedOn { get; set; }

        [Required]
        public DateTime PlayEndOn { get; set; }

        [Required]
        public DateTime PlaylistPlayTime { get; set; }

        public string CorrelationId { get; set; }
    }
}
