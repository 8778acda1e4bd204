/*
 * Declares one synchronous operation that restarts the player.
 */
namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface IPlayerCommandService
    {
        void ExecutePlayerRestart();
    }
}
