/*
 * Declares player events: a server-commands check and a playlist id check, both returning bool, a
 * playlist reload that raises events by default, and a forced start of playback.
 */
using System.Threading.Tasks;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface IPlayerEventsInteractor
    {
        Task<bool> RaiseServerHasCommandsEvent(string duid, string api_key, string version);

        Task<bool> RaiseVerifyPlaylistIdEvent(string playlistId);

        Task ReloadPlaylist(string playlistId, bool raisePlaylistEvents = true);

        Task ForcePlayerToStartPlayingContentAsync();
    }
}
