/*
 * Declares asynchronous reading and writing of the player settings object as a get/set pair.
 */
using Sollato.MultiPlatform.Models.PlayerEntities;
using System.Threading.Tasks;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface ISettingsManager
    {
        Task<PlayerSettings> GetPlayerSettingsAsync();

        Task SetPlayerSettingsAsync(PlayerSettings settings);
    }
}
