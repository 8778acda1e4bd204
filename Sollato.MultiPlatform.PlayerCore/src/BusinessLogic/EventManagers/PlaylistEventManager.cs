/*
 * Fetches a device's playlist from the server, saves it as JSON in local storage, and reads that
 * saved copy back. The server fetch runs only when the player state store allows a request and the
 * player context reports a connection. After a fetch, the playlist's id and the full playlist are
 * written to two separate files. The local read uses the same playlist.json file, so it returns
 * whatever the last successful fetch wrote.
 */
using System.Net;
using System.Threading.Tasks;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Playlist;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.BusinessLogic.EventManagers
{
    public class PlaylistEventManager : IPlaylistEventManager
    {
        private readonly ISollaToSdkClient _sollaToSdkClient;
        private readonly ILocalFileSystem _localFileSystem;
        private readonly IPlayerStateStore _playerStateStore;
        private readonly ILogger<PlaylistEventManager> _logger;

        public PlaylistEventManager(ISollaToSdkClient sollaToSdkClient, ILocalFileSystem localFileSystem, IPlayerStateStore playerStateStore, ILogger<PlaylistEventManager> logger)
        {
            _sollaToSdkClient = sollaToSdkClient;
            _localFileSystem = localFileSystem;
            _playerStateStore = playerStateStore;
            _logger = logger;
        }

        public async Task<PlaylistDto> GetPlaylistFromServer()
        {
            if (_playerStateStore.CanRequestPlaylist() && _playerStateStore.GetPlayerContext().IsConnected)
            {
                var playlist = await GetPlaylistFromServerInternal();
                await _localFileSystem.OverwriteJsonAsync(_localFileSystem.LocalFileStoragePath + "/playlistId.json", new LatestPlaylistIdDto() { PlaylistId = playlist.Id });
                await _localFileSystem.OverwriteJsonAsync(_localFileSystem.LocalFileStoragePath + "/playlist.json", playlist);
                return playlist;
            }
            else
            {
                _logger.LogInformation("Get Playlist from Server failed");
                // Null is also returned by GetLocallySavedPlaylist when no file exists, so a
                // caller cannot tell these cases apart from the result alone.
                return null;
            }
        }

        public async Task<PlaylistDto> GetLocallySavedPlaylist()
        {
            var dtoPath = _localFileSystem.LocalFileStoragePath + "/playlist.json";
            if (_localFileSystem.CheckIfFileExists(dtoPath))
            {
                return await _localFileSystem.ReadJsonAsync<PlaylistDto>(dtoPath);
            }

            return null;
        }

        private async Task<PlaylistDto> GetPlaylistFromServerInternal()
        {
            // The window starts at local midnight converted to UTC: in a UTC+2 zone, local
            // midnight becomes 22:00 UTC of the previous day, and the end is 72 hours after that.
            var startDateUTC = System.DateTime.Now.Date.ToUniversalTime();
            var endDateUTC = startDateUTC.AddHours(72);

            var response = _sollaToSdkClient.GetPlaylist(new GetPlaylist
                { StartDateTime = startDateUTC, EndDateTime = endDateUTC, Duid = _playerStateStore.GetPlayerInfo().DeviceId, api_key = _playerStateStore.GetPlayerInfo().ApiKey });

            // Both 200 and 202 count as success. Any other status waits 60 seconds and calls this
            // method again, with no retry limit, so the task completes only after a successful
            // response.
            if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.OK)
            {
                return response.Data;
            }
            else
            {
                await Task.Delay(60000);
                return await GetPlaylistFromServerInternal();
            }
        }
    }
}
