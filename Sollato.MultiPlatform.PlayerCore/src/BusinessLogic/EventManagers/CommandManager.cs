/*
 * Turns a remote player command into work on the player: HandleCommand switches on the command
 * type and calls one handler, awaiting those that are asynchronous. Restarting the playlist is the
 * longest path. It fetches the playlist from the server and prepares its media files between start
 * and end download events. The store then takes the new playlist id, playlist and media mapping,
 * and the files the store reports as no longer used are handed back for removal. Resetting writes
 * default settings to the store and to persisted settings, clears media storage and then asks for
 * a restart through the store's event.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using FluentScheduler;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.BusinessLogic.EventManagers
{
    public class CommandManager : ICommandManager
    {
        private readonly ILogger<CommandManager> _logger;
        private readonly IPlaylistEventManager _playlistEventManager;
        private readonly IMediaFilesEventManager _mediaFilesEventManager;
        private readonly IPlayerStateStore _playerStateStore;
        private readonly ISettingsManager _settingsManager;
        private readonly ILocalFileSystem _localFileSystem;

        public CommandManager(ILogger<CommandManager> logger, IPlaylistEventManager playlistEventManager,
            IMediaFilesEventManager mediaFilesEventManager, IPlayerStateStore playerStateStore,
            ILocalFileSystem localFileSystem, ISettingsManager settingsManager)
        {
            _logger = logger;
            _playlistEventManager = playlistEventManager;
            _mediaFilesEventManager = mediaFilesEventManager;
            _playerStateStore = playerStateStore;
            _localFileSystem = localFileSystem;
            _settingsManager = settingsManager;
        }

        /// <summary>
        /// A command type outside the switch is only logged, and the closing log line is still
        /// written for it. An exception thrown by a handler leaves this method before that closing
        /// line.
        /// </summary>
        public async Task HandleCommand(PlayerCommandType commandType)
        {
            _logger.LogInformation("About to handle command of type: " + commandType);
            switch (commandType)
            {
                case PlayerCommandType.RESTART_PLAYER:
                    RestartPlayer();
                    break;
                case PlayerCommandType.RESTART_PLAYLIST:
                    await RestartPlaylist();
                    break;
                case PlayerCommandType.RESTART_FACTORY:
                    await RestartFactory();
                    break;
                case PlayerCommandType.UPDATE_PLAYER:
                    await UpdatePlayer("");
                    break;
                case PlayerCommandType.DELETE_ALL_FILES:
                    DeleteAllFiles();
                    break;
                case PlayerCommandType.RESET_PLAYER:
                    await ResetPlayer();
                    break;
                case PlayerCommandType.UPDATE_CONFIG:
                    await UpdateConfig();
                    break;
                default:
                    _logger.LogInformation($"Non-existent command type requested {commandType}");
                    break;
            }

            _logger.LogInformation("Executed command: " + commandType);
        }

        public void RestartPlayer()
        {
            // Only raises the store's restart event; the restart itself is done by whichever
            // handler subscribes, and nothing here waits for it.
            _playerStateStore.RaisePlayerRestartEvent();
        }

        public async Task RestartPlaylist()
        {
            _logger.LogInformation("About to restart playlist.");
            // The download start event is raised only after the fetch returns, so a failed fetch
            // raises neither download event and leaves the store untouched.
            var playlist = await _playlistEventManager.GetPlaylistFromServer();

            _playerStateStore.RaiseMediaFilesStartDownloadEvent();
            // latest playlist, let's try downloading all the mediafiles
            ConcurrentDictionary<string, MediaFile> mediaFiles;
            try
            {
                mediaFiles =
                    await _mediaFilesEventManager.PrepareMediaFiles(playlist.MapIndexCreativeId, playlist.MapIdCreative);
            }
            finally
            {
                // The end event is raised before the store is updated, also when
                // PrepareMediaFiles throws, so the end event always follows the start.
                _playerStateStore.RaiseMediaFilesEndDownloadEvent();
            }

            // set player state store content playlist id to can be able to process the requests document
            _playerStateStore.SetPlaylistId(playlist.Id);

            // update player state store with playlist
            _playerStateStore.SetCurrentPlaylistForPlayer(playlist);

            // update the mediafile mapping in cachedPlaylist for playback operation
            var unusedMediaFiles = _playerStateStore.UpdateMediaFilesInStore(mediaFiles);

            // Runs after the store holds the new mapping, so the files passed are those whose URL
            // no new media file shares.
            _mediaFilesEventManager.RemoveOldMediaFiles(unusedMediaFiles);
        }

        public async Task RestartFactory()
        {
        }

        public async Task UpdatePlayer(string version)
        {
        }

        /// <summary>
        /// Clears all files from storage in player device
        /// </summary>
        private void DeleteAllFiles()
        {
            // Only the media storage directory is cleared, not other paths of the local file
            // system.
            _localFileSystem.DeleteFilesInDirectory(_localFileSystem.MediaFilesStorage);
        }
        /// <summary>
        /// Cleans all media files then sets the player settings to default and restarts player
        /// </summary>
        public async Task ResetPlayer()
        {
            _logger.LogInformation("About to resetPlayer.");

            // A new PlayerSettings carries the type's default values; it goes into the in-memory
            // store before the persisted copy is written.
            var playerSettings = new PlayerSettings();
            _playerStateStore.SetPlayerSettings(playerSettings);
            await _settingsManager.SetPlayerSettingsAsync(playerSettings);

            DeleteAllFiles();

            // The restart is requested last, after settings are saved and media files deleted, so
            // the restarted player starts from defaults with empty media storage.
            _playerStateStore.RaisePlayerRestartEvent();
        }

        public async Task UpdateConfig()
        {
        }
    }
}
