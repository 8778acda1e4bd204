/*
 * Declares two asynchronous playlist sources, one fetched from the server and one saved locally.
 */
using Sollato.MultiPlatform.Models.DTOs;
using System.Threading.Tasks;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface IPlaylistEventManager
    {
        Task<PlaylistDto> GetPlaylistFromServer();

        Task<PlaylistDto> GetLocallySavedPlaylist();
    }
}
