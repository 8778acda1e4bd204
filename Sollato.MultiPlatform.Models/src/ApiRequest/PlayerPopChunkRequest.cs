/*
 * Groups several PlayerPopRequest entries into one request as a list.
 */
using System.Collections.Generic;

namespace Sollato.MultiPlatform.Models.ApiRequest
{
    public class PlayerPopChunkRequest
    {
        public List<PlayerPopRequest> PlayerPops { get; set; }
    }
}
