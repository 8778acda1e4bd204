/*
 * Drives the player's reaction to server signals: it reloads playlists, runs pending server
 * commands and starts playback from the locally saved playlist. RaiseVerifyPlaylistIdEvent checks
 * the state store. When no reload is running and the store allows it, it calls ReloadPlaylist, and
 * it starts content if nothing is playing. ReloadPlaylist fetches the playlist, prepares its media
 * files, and writes the playlist and reset settings into the store and the settings manager. It
 * then swaps in the new media files and deletes the old ones. The volatile in-process flag is set
 * and cleared only by ReloadPlaylist, and RaiseVerifyPlaylistIdEvent reads it.
 * RaiseServerHasCommandsEvent fetches pending commands, reports each recognised one as completed
 * and passes it to the command manager.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Commands;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Sollato.MultiPlatform.PlayerCore.Utils;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.BusinessLogic
{
    public class PlayerEventsInteractor : IPlayerEventsInteractor
    {
        private readonly IPlayerStateStore _playerStateStore;
        private readonly IPlaylistEventManager _playlistEventManager;
        private readonly IMediaFilesEventManager _mediaFilesEventManager;
        private readonly ISettingsManager _settingsManager;
        private readonly ILogger<PlayerEventsInteractor> _logger;
        /// <summary>
        /// Volatile so that a reload running on one thread is seen by a verify call on another
        /// thread, which then skips starting a second reload.
        /// </summary>
        private volatile bool _playlistEventInProcess;

        private bool PlaylistEventInProcess
        {
            get => _playlistEventInProcess;
            set => _playlistEventInProcess = value;
        }

        private readonly ISollaToSdkClient _sollaToSdkClient;
        private readonly ICommandManager _commandManager;

        public PlayerEventsInteractor(IPlayerStateStore playerStateStore,
            ILogger<PlayerEventsInteractor> logger,
            IPlaylistEventManager playlistEventManager,
            IMediaFilesEventManager mediaFilesEventManager,
            ISollaToSdkClient sollaToSdkClient,
            ILocalFileSystem localFileSystem,
            ICommandManager commandManager,
            ISettingsManager settingsManager)
        {
            _playerStateStore = playerStateStore;
            _playlistEventManager = playlistEventManager;
            _mediaFilesEventManager = mediaFilesEventManager;
            _sollaToSdkClient = sollaToSdkClient;
            _commandManager = commandManager;
            _settingsManager = settingsManager;
            _logger = logger;
        }

        /// <summary>
        /// Returns false only when the store refuses playlist requests; otherwise it returns true
        /// whether or not a reload happened. Exceptions from a reload propagate to the caller.
        /// </summary>
        public async Task<bool> RaiseVerifyPlaylistIdEvent(string playlistId)
        {
            _logger.LogDebug($"Executing RaiseVerifyPlaylistIdEvent playlistId: {playlistId}");
            if (!_playerStateStore.CanRequestPlaylist())
            {
                _logger.LogInformation($"CanRequestPlaylist() is false");
                return false;
            }

            if (!PlaylistEventInProcess
                && _playerStateStore.CanGetPlaylist(playlistId))
            {
                await ReloadPlaylist(playlistId);
            }
            else
            {
                _logger.LogDebug($"No need to update the current playlist.");
            }

            // Checked after any reload, so a player that is not playing is started from the
            // locally saved playlist.
            if (!_playerStateStore.IsPlayerPlaying())
            {
                await ForcePlayerToStartPlayingContentAsync();
            }

            return true;
        }

        /// <summary>
        /// raisePlaylistEvents controls both RaiseNewPlaylistEvent calls: the one before the fetch
        /// and the one after the flag is cleared.
        /// </summary>
        public async Task ReloadPlaylist(string playlistId, bool raisePlaylistEvents = true)
        {
            _logger.LogDebug($"!PlaylistEventInProcess and Can Get Playlist playlistId: {playlistId}");
            // Marks the reload as running until the new media files are in the store and old ones
            // are removed, or until the reload fails.
            PlaylistEventInProcess = true;
            try
            {
                // The requested id is stored before the fetch and is later replaced by the id the
                // server returned, which can differ.
                _playerStateStore.SetPlaylistId(playlistId);
                if (raisePlaylistEvents)
                {
                    _playerStateStore.RaiseNewPlaylistEvent();
                }

                // A null playlist from the server throws here; the in-process flag is still
                // cleared.
                var playlist = await _playlistEventManager.GetPlaylistFromServer();
                _logger.LogInformation($"New playlist returned from server. Id:{playlist.Id}, CreateDate: {playlist.CreateDate}");

                _playerStateStore.RaiseMediaFilesStartDownloadEvent();
                ConcurrentDictionary<string, MediaFile> mediaFiles;
                try
                {
                    mediaFiles =
                        await _mediaFilesEventManager.PrepareMediaFiles(playlist.MapIndexCreativeId, playlist.MapIdCreative);
                    _logger.LogInformation("Playlist Media Files are downloaded " + playlistId);
                }
                finally
                {
                    // Raised also when PrepareMediaFiles throws, so the end event always follows
                    // the start.
                    _playerStateStore.RaiseMediaFilesEndDownloadEvent();
                }

                // The playlist reaches the store only after its media files are prepared, so a
                // failed download leaves the previous playlist in place.
                _playerStateStore.SetPlaylistId(playlist.Id);
                _playerStateStore.SetCurrentPlaylistForPlayer(playlist);

                var updatedPlayerSettings = _playerStateStore.GetPlayerSettings();
                // Both are reset to -1 so that nothing from the previous playlist carries over.
                // With LastExternalPlayTicks at -1, FindNextExternalPlayWithinTolerance accepts
                // any external play with StartTicks of 0 or more.
                updatedPlayerSettings.CurrentPlayIndex = -1;
                updatedPlayerSettings.LastExternalPlayTicks = -1;
                // Written to the in-memory store and persisted through the settings manager, so
                // both hold the reset values.
                _playerStateStore.SetPlayerSettings(updatedPlayerSettings);
                await _settingsManager.SetPlayerSettingsAsync(updatedPlayerSettings);

                // The store returns the files it replaced, and these are deleted only after the
                // new set is in place.
                var oldMediaFiles = _playerStateStore.UpdateMediaFilesInStore(mediaFiles);

                _logger.LogDebug("Update Player State Store with Current Playlist " + playlistId);
                _mediaFilesEventManager.RemoveOldMediaFiles(oldMediaFiles);
                _logger.LogInformation("Delete old Media Files done " + playlistId);
            }
            finally
            {
                PlaylistEventInProcess = false;
            }

            // Reached only when the reload succeeded, because an exception leaves the method right
            // after the finally block.
            if (raisePlaylistEvents)
            {
                _playerStateStore.RaiseNewPlaylistEvent();
            }

            _playerStateStore.SetPlaylistPlaying(false);
        }

        /// <summary>
        /// Returns false if any completion report returns false, but the remaining commands are
        /// still processed. Null (unrecognised) types and Screenshot are neither reported nor
        /// handled.
        /// </summary>
        public async Task<bool> RaiseServerHasCommandsEvent(string duid, string api_key, string version)
        {
            var getCommands = new GetCommands
            {
                Duid = duid,
                api_key = api_key,
                Version = version
            };
            var playerCommands = _sollaToSdkClient.GetPlayerCommands(getCommands);

            var updateSuccess = true;
            foreach (var commandItem in playerCommands.Data)
            {
                var command = commandItem.Type.ToPlayerCommandType();
                _logger.LogInformation($"Received command of type: {command}");
                if (command != null && command != PlayerCommandType.Screenshot)
                {
                    var updateCommand = new UpdateCommands
                    {
                        Type = commandItem.Type,
                        Status = "completed",
                        Duid = duid,
                        api_key = api_key,
                        Version = version
                    };
                    var result = _sollaToSdkClient.UpdatePlayerCommands(updateCommand);
                    // The update call has already run, so every handled command is reported even
                    // after an earlier report has failed. Once false, the result stays false.
                    updateSuccess = updateSuccess && result.Data;

                    // Each command is reported as completed before it is handled.
                    await _commandManager.HandleCommand((PlayerCommandType)command);
                }
            }

            return updateSuccess;
        }

        /// <summary>
        /// Starts playback only when a locally saved playlist exists and none of its loaded media
        /// files is marked Failed. If no files are loaded, Any is false, so playback starts.
        /// </summary>
        public async Task ForcePlayerToStartPlayingContentAsync()
        {
            var localOfflinePlaylist = await _playlistEventManager.GetLocallySavedPlaylist();

            if (localOfflinePlaylist != null)
            {
                var failedCreatives = _mediaFilesEventManager
                    .LoadMediaFiles(localOfflinePlaylist.MapIndexCreativeId, localOfflinePlaylist.MapIdCreative)
                    .Select(s => s.Value).Any(a => a.Failed);

                if (!failedCreatives)
                {
                    _playerStateStore.SetPlaylistPlaying(true);
                    _playerStateStore.RaisePlaybackStartEvent();
                }
            }
        }
    }
}
