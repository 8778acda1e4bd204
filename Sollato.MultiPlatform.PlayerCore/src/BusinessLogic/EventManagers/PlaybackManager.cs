/*
 * Starts the player and answers what to play next. InitializeConnection registers the scheduled
 * jobs and then runs InitializePlayback. That step derives the device identity, firmware and
 * version, and, if a playlist was saved locally, restores its media files into the player state
 * store, downloading any that are missing. Only after that is the player marked initialized and
 * told to start. GetCurrentAdvertisementsForPlayout turns the next playlist item found by the
 * state store into an AdDto, and falls back to a static image when nothing is found or anything
 * throws. The state store is the shared hub that these steps read from and write into.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentScheduler;
using Sollato.MultiPlatform.Models.DTOs;
using static Sollato.MultiPlatform.Models.DTOs.PlaylistDto;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.PlayerCore.Extensions;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Sollato.MultiPlatform.PlayerCore.Jobs;
using Microsoft.Extensions.Logging;

#nullable enable
namespace Sollato.MultiPlatform.PlayerCore.BusinessLogic.EventManagers
{
    public class PlaybackManager : IPlaybackManager
    {
        private readonly IHardwareIdentityManager _hardwareIdentityManager;
        private readonly IPlayerStateStore _playerStateStore;
        private readonly IPlayerEventsInteractor _eventsInteractor;
        private readonly IMediaFilesEventManager _mediaFilesEventManager;
        private readonly IPlaylistEventManager _playlistEventManager;
        private readonly ISollaToSdkClient _sollaToSdkClient;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ISettingsManager _settingsManager;
        private readonly ILocalFileSystem _localFileSystem;
        private readonly ICommandManager _commandManager;
        private readonly ILogger<PlaybackManager> _logger;
        /// <summary>
        /// The job-specific loggers are held only to be passed into the JobRegistry built in
        /// InitializeConnection.
        /// </summary>
        private readonly ILogger<PlayerStatusHeartbeatJob> _loggerPlayerStatusJob;
        private readonly ILogger<PlaylistReloadJob> _loggerPlaylistReloadJob;
        private readonly ILogger<CreativesStatusJob> _loggerCreativesStatusJob;
        private readonly ILogger<ApplicationRestartJob> _loggerApplicationRestartJob;
        private readonly ILogger<ProcessPopsJob> _loggerProcessPopJob;
        private readonly ILogger<InventoryStatusJob> _loggerInventoryStatusJob;


        public PlaybackManager(IHardwareIdentityManager hardwareIdentityManager,
            IPlayerStateStore playerStateStore,
            IPlayerEventsInteractor eventsInteractor,
            IPlaylistEventManager playlistEventManager,
            ILogger<PlaybackManager> logger,
            IMediaFilesEventManager mediaFilesEventManager,
            ISollaToSdkClient sollaToSdkClient,
            IAppSettingsManager appSettingsManager,
            ILocalFileSystem localFileSystem,
            ILogger<PlayerStatusHeartbeatJob> loggerPlayerStatusJob,
            ILogger<PlaylistReloadJob> loggerPlaylistReloadJob,
            ISettingsManager settingsManager,
            ILogger<CreativesStatusJob> loggerCreativesStatusJob,
            ILogger<ApplicationRestartJob> loggerApplicationRestartJob,
            ILogger<ProcessPopsJob> loggerProcessPopJob,
            ILogger<InventoryStatusJob> loggerInventoryStatusJob,
            ICommandManager commandManager)
        {
            _hardwareIdentityManager = hardwareIdentityManager;
            _playerStateStore = playerStateStore;
            _eventsInteractor = eventsInteractor;
            _playlistEventManager = playlistEventManager;
            _logger = logger;
            _mediaFilesEventManager = mediaFilesEventManager;
            _loggerPlayerStatusJob = loggerPlayerStatusJob;
            _sollaToSdkClient = sollaToSdkClient;
            _appSettingsManager = appSettingsManager;
            _loggerPlaylistReloadJob = loggerPlaylistReloadJob;
            _settingsManager = settingsManager;
            _localFileSystem = localFileSystem;
            _loggerCreativesStatusJob = loggerCreativesStatusJob;
            _loggerApplicationRestartJob = loggerApplicationRestartJob;
            _loggerProcessPopJob = loggerProcessPopJob;
            _loggerInventoryStatusJob = loggerInventoryStatusJob;
            _commandManager = commandManager;
        }

        /// <summary>
        /// Fills the state store with identity data on every start, but loads playlist, settings
        /// and media only when a local playlist exists. InitializeConnection runs it before marking
        /// the player initialized.
        /// </summary>
        private async Task InitializePlayback(string apiKey)
        {
            // An absent or unparseable setting leaves useMacAddress false, so the device-info
            // identity is used.
            bool.TryParse(_appSettingsManager.GetSettings("useMacAddressAsDuid"), out bool useMacAddress);
            string uniqueId = _hardwareIdentityManager.GetUniqueId(useMacAddress);
            if (useMacAddress)
            {
                _logger.LogInformation("Using MAC address as duid. " + uniqueId);
            }
            else
            {
                _logger.LogInformation("Using DeviceInfo as duid. " + uniqueId);
            }

            List<string> macAddresses = _hardwareIdentityManager.GetMacAddressList(useMacAddress);
            _logger.LogInformation("The Player UUID is: " + uniqueId + ". Mac addresses: " + string.Join("; ", macAddresses));
            _playerStateStore.SetDeviceId(uniqueId);

            _playerStateStore.SetApiKey(apiKey);
            _playerStateStore.SetMacAddressList(macAddresses);
            string deviceInfo = _hardwareIdentityManager.GetDeviceInfo();
            _logger.LogInformation("Device info " + deviceInfo);
            _playerStateStore.SetFirmware(deviceInfo);
            // A missing version is logged but start-up continues. With the MAC flag, 1.4.0 becomes
            // 1.4.0-macAddress, and a null version becomes just -macAddress.
            string playerVersion = _appSettingsManager.GetSettings("player-version");
            if (string.IsNullOrEmpty(playerVersion))
            {
                _logger.LogError("ElastAlert: player-version key is missing in appsettings.json");
            }
            if (useMacAddress)
            {
                playerVersion += "-macAddress";
            }
            _playerStateStore.SetPlayerVersion(playerVersion);


            PlaylistDto? playlist = await _playlistEventManager.GetLocallySavedPlaylist();
            // Without a saved playlist nothing else is restored here; settings are still loaded
            // afterwards in InitializeConnection.
            if (playlist == null)
            {
                _logger.LogInformation("The player doesn't have any playlist saved locally.");
                return;
            }

            PlayerSettings playerSettings = await _settingsManager.GetPlayerSettingsAsync();
            _playerStateStore.SetPlayerSettings(playerSettings);
            // Loading flags every absent local file as Failed, which is the flag
            // DownloadMediaFiles selects on.
            ConcurrentDictionary<string, MediaFile> mediaFiles = _mediaFilesEventManager.LoadMediaFiles(playlist.MapIndexCreativeId, playlist.MapIdCreative);

            List<MediaFile> missingMediaFiles = mediaFiles.Select(s => s.Value).Where(x => !x.Existing).ToList();
            if (missingMediaFiles.Any())
            {
                // The start and end events bracket the download. The end event is raised only if
                // no exception escapes the download and reload.
                _playerStateStore.RaiseMediaFilesStartDownloadEvent();
                await _mediaFilesEventManager.DownloadMediaFiles(missingMediaFiles);
                // The map is rebuilt from disk after downloading, so its flags and paths describe
                // the files now present; records still missing stay Failed.
                mediaFiles = _mediaFilesEventManager.LoadMediaFiles(playlist.MapIndexCreativeId, playlist.MapIdCreative);
                _playerStateStore.RaiseMediaFilesEndDownloadEvent();
            }

            _logger.LogInformation("Playlist Media Files are loaded for locally saved playlist " + playlist.Id);
            // The playlist id, the playlist and the media map are stored only after the media has
            // been prepared, so the playlist is published together with its resolved files.
            _playerStateStore.SetPlaylistId(playlist.Id);
            _playerStateStore.SetCurrentPlaylistForPlayer(playlist);
            _playerStateStore.UpdateMediaFilesInStore(mediaFiles);
            _logger.LogInformation("Successfully returned a playlist from LocalStorage and loaded in memory for " + playlist.Id);
        }

        /// <summary>
        /// The order matters here. Jobs are registered first, then local state is restored, then
        /// the player is marked initialized. Settings are then loaded, and only after all of that
        /// is playback forced to start.
        /// </summary>
        public async Task InitializeConnection(string apiKey)
        {
            // Initializes the fluent scheduler job manager once with the registry that runs all the scheduled jobs.
            JobManager.Initialize(new JobRegistry(_eventsInteractor, _mediaFilesEventManager, _playerStateStore, _sollaToSdkClient, _loggerPlayerStatusJob, _loggerPlaylistReloadJob, _loggerCreativesStatusJob, _loggerApplicationRestartJob, _loggerProcessPopJob, _loggerInventoryStatusJob, _appSettingsManager));
            // Exceptions thrown inside scheduled jobs are raised through this event rather than to
            // this caller, and here they are only logged.
            JobManager.JobException += info => _logger.LogError("An error happened with on a scheduled job: " + info.Exception.Message + ", StackTrace: " + info.Exception.StackTrace);
            
            _logger.LogInformation("Initializing playback and status check on server.");
 
            // Blocks until InitializePlayback completes, so SetInitialized follows a fully
            // restored state.
            InitializePlayback(apiKey).GetAwaiter().GetResult();
            _playerStateStore.SetInitialized();
            // Settings are loaded again so they are in the store even when InitializePlayback
            // returned early for lack of a playlist.
            PlayerSettings playerSettings = await _settingsManager.GetPlayerSettingsAsync();
            _playerStateStore.SetPlayerSettings(playerSettings);

            await _eventsInteractor.ForcePlayerToStartPlayingContentAsync();
        }

        /// <summary>
        /// Returns a PlayerDto carrying inventory data. Its advertisement is built from the next
        /// play sequence, or it is the system fallback.
        /// </summary>
        public async Task<PlayerDto> GetCurrentAdvertisementsForPlayout(DateTime currentDateTime, bool updateSetting = true)
        {
            // Inventory data is set before the try block, so fallback responses carry it too.
            var response = new PlayerDto
            {
                InventoryContext = _playerStateStore.GetInventoryData()
            };

            try
            {
                // The time is passed as ticks and updateSetting is passed on unchanged; a null
                // result means the store found no sequence for that moment.
                Tuple<PlaylistItem, MediaFile>? sequence = await _playerStateStore.FindNextPlaySequence(currentDateTime.Ticks, updateSetting);
                if (sequence == null)
                {
                    _logger.LogInformation($@"Static fallback will be played.");
                    response.Advertisement = AdDto.SystemFallback(_localFileSystem.GetStaticFallbackImageFilePath());
                    return response;
                }
                PlaylistItem playlistItem = sequence.Item1;
                MediaFile mediaFile = sequence.Item2;

                // MediaType is the identified media type's enum name in upper case. EndTime adds
                // Length as seconds, so Time 10:00:00 with Length 15 gives 10:00:15. Id and
                // CreativeId both take the creative id.
                AdDto ad = new AdDto
                {
                    MediaType = mediaFile.IdentifyMediaType().ToString().ToUpper(),
                    Length = playlistItem.Length,
                    PlayTime = playlistItem.Time,
                    EndTime = playlistItem.Time.AddSeconds(playlistItem.Length),
                    Url = mediaFile.FilePath,
                    CreativeId = mediaFile.CreativeId,
                    Id = mediaFile.CreativeId,
                    CampaignId = playlistItem.CampaignId,
                    GoalId = playlistItem.GoalId,
                    IsFallback = playlistItem.IsFallback,
                    IsProgrammatic = playlistItem.IsProgrammatic,
                    ProgrammaticParameters = mediaFile.Creative.ProgrammaticParameters
                };

                response.Advertisement = ad;

                // Programmatic items also carry the path and media type of a replacement creative,
                // looked up in the store by ReplacementCreativeId.
                if (ad.IsProgrammatic)
                {
                    MediaFile replacementMediaFile = _playerStateStore.GetMediaFile(playlistItem.ReplacementCreativeId);
                    ad.ReplacementMediaUrl = replacementMediaFile.FilePath;
                    ad.ReplacementMediaType = replacementMediaFile.IdentifyMediaType().ToString().ToUpper();
                }
                return response;

            }
            catch (Exception e)
            {
                // Any exception ends here, including one from the replacement lookup after the ad
                // was already assigned. The response is then reset to the static fallback below,
                // discarding the built ad.
                _logger.LogError($@"An error occurred while getting the next ad sequence: {e.Message}: {e.StackTrace}");
            }

            _logger.LogInformation($@"Static fallback will be played.");
            response.Advertisement = AdDto.SystemFallback(_localFileSystem.GetStaticFallbackImageFilePath());
            return response;

        }

        /// <summary>
        /// Playback continues only while the state store reports the player as registered.
        /// </summary>
        public bool ContinuePlayback()
        {
            return _playerStateStore.GetIsPlayerRegistered();
        }
    }
}
