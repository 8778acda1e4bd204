using System.Collections.Generic;
using System.Threading.Tasks;
using Sollato.MultiPlatform.Models.ApiRequest;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    /// <summary>
    /// Collects proof-of-play records from the player for later reporting.
    /// </summary>
    public interface IPopManager
    {
        /// <summary>
        /// This method receives a list of pops that come from the player
        /// and saves them to the Player Pops file.
        /// </summary>
        /// <param name="playerPops">PlayerPopRequests</param>
        /// <returns>No return</returns>
        Task ProcessPopsComingFromPlayerAsync(List<PlayerPopRequest> playerPops);
    }
}
