/*
 * Converts player-side proof-of-play records into PopRequest objects, one per record and in the
 * same order, copying identifiers and timing and computing each play's end time.
 */
using System.Collections.Generic;
using System.Linq;
using Sollato.MultiPlatform.Models.ApiRequest;
using Sollato.MultiPlatform.Models.SollaToApiRequests.POP;

namespace Sollato.MultiPlatform.PlayerCore.Utils
{
    public static class PopExtension
    {
        public static List<PopRequest> ToPopRequestList(this List<PlayerPopRequest> playerPops)
        {
            // A null list makes Select throw ArgumentNullException.
            return playerPops.Select(s=>new PopRequest
            {
                CampaignId = s.CampaignId,
                GoalId = s.GoalId,
                CreativeId = s.CreativeId,
                CreativeLength = s.CreativeDuration,
                PlayStartedOn = s.PlayStartedOn,
                PlayEndOn = s.PlayStartedOn.AddSeconds(s.CreativeDuration.GetValueOrDefault()),
                PlaylistPlayTime =  s.PlaylistPlayTime,
                CorrelationId = s.CorrelationId
            }).ToList();
        }
    }
}
