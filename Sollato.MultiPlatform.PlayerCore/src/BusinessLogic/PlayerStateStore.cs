/*
 * Holds the player's runtime state in three shared singletons and exposes it through setters,
 * getters and event raisers: identity, version and BroadSign data go to PlayerInfo; connection,
 * registration, playlist id, settings and inventory to PlayerContext; the playlist and its media
 * file mapping to CachedPlaylist. Some setters raise events only when a value really changes.
 * CanGetPlaylist decides refreshes by comparing playlist ids, then by the halfway and expiry
 * checks on the cached playlist's dates. FindNextPlaySequence is the playback read path, finding
 * the cached play closest to a requested time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Sollato.MultiPlatform.Models;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.BusinessLogic
{
    public class PlayerStateStore : IPlayerStateStore
    {
        /// <summary>
        /// The three state objects come from static Instance properties, so every PlayerStateStore
        /// and any other code using those instances reads and writes the same data.
        /// </summary>
        private readonly CachedPlaylist _cachedPlaylist = CachedPlaylist.Instance;
        private readonly PlayerInfo _mainPlayerInfo = PlayerInfo.Instance;
        private readonly PlayerContext _currentPlayerContext = PlayerContext.Instance;
        private readonly ISettingsManager _settingsManager;
        private readonly ILogger<PlayerStateStore> _logger;

        public event EventHandler PlaybackStartEvent;
        public event EventHandler PlaybackStopEvent;
        public event EventHandler<string> RegistrationDuidFetchedEvent;
        public event EventHandler<bool> ChangeInternetConnectEvent;
        public event EventHandler NewPlaylistEvent;
        public event EventHandler MediaFilesStartDownloadingEvent;
        public event EventHandler MediaFilesEndDownloadingEvent;
        public event EventHandler RestartApplicationEvent;
        public event EventHandler ProcessPopEvent;
        public event EventHandler<string> PlayerVersionSetEvent;

        /// <summary>
        /// Marks the shared context as registered at construction; a later
        /// SetIsPlayerRegistered(false) is what turns this off.
        /// </summary>
        public PlayerStateStore(ISettingsManager settingsManager, ILogger<PlayerStateStore> logger,
            IAppSettingsManager appSettingsManager)
        {
            _settingsManager = settingsManager;
            _logger = logger;
            _currentPlayerContext.IsPlayerRegistered = true;
        }

        public (PlayerInfo, PlayerContext) GetPlayerInfoAndContext() => (_mainPlayerInfo, _currentPlayerContext);

        /// <inheritdoc/>
        public void RaisePlaybackStartEvent()
        {
            PlaybackStartEvent?.Invoke(this, null);
        }
        /// <inheritdoc/>
        public void RaisePlaybackStopEvent()
        {
            PlaybackStopEvent?.Invoke(this, null);
        }
        /// <inheritdoc/>
        public void RaiseNewPlaylistEvent()
        {
            NewPlaylistEvent?.Invoke(this, null);
        }
        /// <inheritdoc/>
        public void RaiseMediaFilesStartDownloadEvent()
        {
            // Unlike the three raisers above, this and the following raisers call the delegate
            // with no null check, so a handler must be subscribed before they run or the call
            // throws NullReferenceException.
            MediaFilesStartDownloadingEvent(this, null);
        }
        /// <inheritdoc/>
        public void RaiseMediaFilesEndDownloadEvent()
        {
            MediaFilesEndDownloadingEvent(this, null);
        }
        /// <inheritdoc/>
        public void RaisePlayerRestartEvent()
        {
            RestartApplicationEvent(this, null);
        }
        /// <inheritdoc/>
        public void RaiseProcessPopEvent()
        {
            ProcessPopEvent(this, null);
        }

        /// <inheritdoc/>
        public PlayerContext GetPlayerContext()
        {
            return _currentPlayerContext;
        }
        /// <inheritdoc/>
        public PlayerInfo GetPlayerInfo()
        {
            return _mainPlayerInfo;
        }

        /// <inheritdoc/>
        public void SetPlaylistId(string playlistId)
        {
            _currentPlayerContext.PlaylistId = playlistId;
        }
        /// <inheritdoc/>
        public void SetPlayerConnection(bool isConnected)
        {
            // The event fires when the connection state flips, and also on every call reporting no
            // connection while the context has no registration id. Example: already offline and
            // unregistered, SetPlayerConnection(false) fires again; already online,
            // SetPlayerConnection(true) fires nothing.
            var hasStateChanged = _currentPlayerContext.IsConnected != isConnected;
            _currentPlayerContext.IsConnected = isConnected;
            var isRegistered = !string.IsNullOrEmpty(_currentPlayerContext.RegistrationId);

            //Send Unregistered player's  ping when it's not connected
            if (hasStateChanged || (!isConnected && !isRegistered))
            {
                ChangeInternetConnectEvent(this, isConnected);
            }
        }
        /// <inheritdoc/>
        public void SetRegistrationId(string dataUniqueCode)
        {
            // Repeating the current id raises no event; any different value, including null or
            // empty, is stored and raises RegistrationDuidFetchedEvent with it.
            var isChanged = _currentPlayerContext.RegistrationId != dataUniqueCode;

            _currentPlayerContext.RegistrationId = dataUniqueCode;
            if (isChanged)
            {
                RegistrationDuidFetchedEvent?.Invoke(this, dataUniqueCode);
            }
        }
        /// <inheritdoc/>
        public void SetIsPlayerRegistered(bool dataIsRegistered)
        {
            _currentPlayerContext.IsPlayerRegistered = dataIsRegistered;

            // Losing registration stops playback through the stop event; becoming registered
            // starts nothing here.
            if (!dataIsRegistered)
            {
                RaisePlaybackStopEvent();
            }
        }
        /// <inheritdoc/>
        public void SetOrganizationId(int dataOrganizationId)
        {
            _currentPlayerContext.OrganizationId = dataOrganizationId;
        }
        /// <inheritdoc/>
        public void SetOffsetInMinutes(int dataOffsetInMinutes)
        {
            _currentPlayerContext.OffsetInMinutes = dataOffsetInMinutes;
        }
        /// <inheritdoc/>
        public void SetDeviceId(string deviceId)
        {
            _mainPlayerInfo.DeviceId = deviceId;
        }
        /// <inheritdoc/>
        public void SetMacAddressList(List<string> macAddresses)
        {
            _mainPlayerInfo.MacAddresses = macAddresses;
        }
        /// <inheritdoc/>
        public void SetApiKey(string apiKey)
        {
            _mainPlayerInfo.ApiKey = apiKey;
        }
        /// <inheritdoc/>
        public void SetInitialized()
        {
            _currentPlayerContext.IsInitialized = true;
        }
        /// <inheritdoc/>
        public int GetInventoryUtcOffset()
        {
            return _currentPlayerContext.OffsetInMinutes;
        }
        /// <inheritdoc/>
        public int GetOrganizationId()
        {
            return _currentPlayerContext.OrganizationId;
        }
        /// <inheritdoc/>
        public string GetPlayerDuid()
        {
            return _mainPlayerInfo.DeviceId;
        }
        /// <inheritdoc/>
        public string GetPlayerVersion()
        {
            return _mainPlayerInfo.Version;
        }
        /// <inheritdoc/>
        public bool CanRequestPlaylist()
        {
            // Both a device id and the registration flag are required; the device id check runs
            // first, so an unidentified player logs only that reason.
            if (string.IsNullOrEmpty(_mainPlayerInfo.DeviceId))
            {
                _logger.LogInformation($"Player is not identified, not possible to retrieve playlist information");
                return false;
            }

            if (!_currentPlayerContext.IsPlayerRegistered)
            {
                _logger.LogInformation($"Player is not registered yet, not possible to retrieve playlist information");
                return false;
            }

            return true;
        }
        /// <inheritdoc/>
        public bool CanGetPlaylist(string playlistId)
        {
            // checking if the playlist id provided is different than the current one
            if (playlistId.Equals(Constants.EmptyMongoObjectId) || playlistId != _currentPlayerContext.PlaylistId)
            {
                return true;
            }

            return ShouldForceRefreshPlaylist() || IsPlaylistExpired();
        }
        /// <inheritdoc/>
        public void SetCurrentPlaylistForPlayer(PlaylistDto playlist)
        {
            // The stopwatch times only the cache update, and the log line reports that time with
            // the number of plays now cached.
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            _cachedPlaylist.SetCurrentPlaylist(playlist);
            stopWatch.Stop();
            _logger.LogInformation($"Set current Playlist for Player took {stopWatch.ElapsedMilliseconds} ms for {_cachedPlaylist.Plays.Count}");
        }
        /// <inheritdoc/>
        public List<MediaFile> UpdateMediaFilesInStore(
            ConcurrentDictionary<string, MediaFile> mediaFiles)
        {
            // deciding on files to delete. Files cached but not in updated media files
            // add to the remove list
            var unusedMediaFiles = _cachedPlaylist.MediaFiles.Values
                .Where(cachedFile => mediaFiles.All(mediaFile => mediaFile.Value.Creative.Url != cachedFile.Creative.Url))
                .ToList();

            // The cache is emptied and refilled with the new entries, so afterwards it holds
            // exactly the passed mapping under the same keys.
            _cachedPlaylist.MediaFiles.Clear();
            foreach (var (key, value) in mediaFiles)
            {
                _cachedPlaylist.MediaFiles.TryAdd(key, value);
            }

            return unusedMediaFiles;
        }
        /// <inheritdoc/>
        public List<MediaFile> GetFailedMediaFiles()
        {
            // Returns the files whose Failed flag is set; MarkDownloadedMediaFiles is what clears
            // that flag.
            return _cachedPlaylist.MediaFiles.Values
                .Where(mediaFile => mediaFile.Failed)
                .ToList();
        }
        /// <inheritdoc/>
        public void MarkDownloadedMediaFiles(List<string> mediaFileIds)
        {
            foreach (var mediaFileId in mediaFileIds)
            {
                // Ids not present in the cached mapping are skipped rather than added.
                if (_cachedPlaylist.MediaFiles.ContainsKey(mediaFileId))
                {
                    _cachedPlaylist.MediaFiles[mediaFileId].Failed = false;
                }
            }
        }
        /// <inheritdoc/>
        public void SetPlayerVersion(string playerVersion)
        {
            _mainPlayerInfo.Version = playerVersion;
            // The event fires on every call, even when the version is unchanged.
            PlayerVersionSetEvent?.Invoke(this, playerVersion);
        }
        /// <inheritdoc/>
        public async Task<Tuple<PlaylistItem, MediaFile>> FindNextPlaySequence(long dateTimeTicks, bool updateSettings = true)
        {
            // An empty cached playlist returns the default value, which is null for this tuple
            // type.
            if (!_cachedPlaylist.Plays.Any())
            {
                _logger.LogInformation("Cached playlist is empty.");
                return default;
            }

            var requestTime = new DateTime(dateTimeTicks);
            var currentPlayTime = new DateTime();

            // Settings are loaded from the settings manager only when the context has none; once
            // set they are reused on later calls.
            if (_currentPlayerContext.PlayerSettings == null)
            {
                _logger.LogInformation("ElastAlert: PlayerSettings is null.");
                _currentPlayerContext.PlayerSettings = await _settingsManager.GetPlayerSettingsAsync();
            }

            // difference is used only by the debug logs below; it does not affect which play is
            // chosen.
            var difference = Math.Floor(requestTime.Subtract(currentPlayTime).TotalSeconds);
            
            _logger.LogDebug($"Current[{requestTime.ToLongTimeString()}] - Index[{currentPlayTime.ToLongTimeString()}] {difference}");
            _logger.LogDebug($"Index difference with current time is {difference} seconds");

            var closestPlayIndex = _cachedPlaylist.FindClosestPlayIndex(requestTime.Ticks);
            // A negative index from FindClosestPlayIndex means no play matched the request time,
            // and the default null result is returned.
            if (closestPlayIndex <= -1)
            {
                _logger.LogInformation("Playlist is not loaded or it is out of range");
                return default;
            }

            return _cachedPlaylist.GetPlaySequence(ref closestPlayIndex);
        }

        private bool ShouldForceRefreshPlaylist()
        {
            // The threshold is half the playlist's lifetime in ticks, and elapsed time is measured
            // from DateTime.Now. Example: created at 08:00 and expiring at 18:00 gives a 5 hour
            // threshold, so at 13:30, with 5.5 hours elapsed, this returns true.
            double forceRefreshRate = 0.5; // after half of the playlist expire date has passed we 
            //     will consider refreshing the playlist
            var forceRefreshThreshold = (_cachedPlaylist.CurrentPlaylist.ExpireDate.Ticks -
                                         _cachedPlaylist.CurrentPlaylist.CreateDate.Ticks) * forceRefreshRate;
            var timeElapsed = DateTime.Now.Ticks - _cachedPlaylist.CurrentPlaylist.CreateDate.Ticks;
            var playlistForceRefreshTime = timeElapsed > forceRefreshThreshold;

            var totalDuration =
                _cachedPlaylist.CurrentPlaylist.ExpireDate.Ticks - _cachedPlaylist.CurrentPlaylist.CreateDate.Ticks;
            // The zero-duration guard protects only this percentage, which is logged and not
            // returned; with zero duration the threshold is also zero, so any positive elapsed
            // time returns true.
            var elapsedPercentage = totalDuration == 0L ? 0L : timeElapsed * 100L / totalDuration;
            _logger.LogDebug($"Current Playlist elapsedPercentage is {elapsedPercentage}");
            return playlistForceRefreshTime;
        }
        /// <inheritdoc/>
        public bool IsPlaylistExpired()
        {
            var timeElapsed = DateTime.Now.Ticks;
            // A current time earlier than the create date also counts as expired. Times equal to
            // the create or expire date count as not expired.
            if (timeElapsed < _cachedPlaylist.CurrentPlaylist.CreateDate.Ticks) return true;
            return (timeElapsed > _cachedPlaylist.CurrentPlaylist.ExpireDate.Ticks);
        }
        /// <inheritdoc/>
        public void SetBroadsignContext(string playerId, string frameId, string displayUnitId)
        {
            // The first non-empty BroadSign player id wins; once set, later calls change nothing,
            // even with different frame or display unit ids.
            if (!string.IsNullOrEmpty(_mainPlayerInfo.BroadSignInfo?.PlayerId))
            {
                return;
            }

            // An empty player id leaves BroadSignInfo unset, so a later call can still fill it.
            if (string.IsNullOrEmpty(playerId))
            {
                _logger.LogInformation($"Broadsign playerId is empty for the player {_mainPlayerInfo.DeviceId}");
                return;
            }

            _logger.LogInformation($"Setting BroadSign data: playerId: {playerId}, frameId: {frameId}, displayUnitId: {displayUnitId}");
            _mainPlayerInfo.BroadSignInfo = new BroadSignPlayerInfo
            {
                PlayerId = playerId,
                FrameId = frameId,
                DisplayUnitId = displayUnitId
            };
        }
        /// <inheritdoc/>
        public void SetPlayerSettings(PlayerSettings settings)
        {
            _currentPlayerContext.PlayerSettings = settings;
        }
        /// <inheritdoc/>
        public PlayerSettings GetPlayerSettings()
        {
            return _currentPlayerContext.PlayerSettings;
        }
        /// <inheritdoc/>
        public void SetFirmware(string firmware)
        {
            _mainPlayerInfo.Firmware = firmware;
        }
        /// <inheritdoc/>
        public bool IsPlayerPlaying()
        {
            return _mainPlayerInfo.IsPlayerPlaying;
        }
        /// <inheritdoc/>
        public void SetPlaylistPlaying(bool indicator)
        {
            _mainPlayerInfo.IsPlayerPlaying = indicator;
        }
        /// <inheritdoc/>
        public bool GetIsPlayerRegistered()
        {
            return _currentPlayerContext.IsPlayerRegistered;
        }
        /// <inheritdoc/>
        public bool GetPlaylistPlaying()
        {
            return _mainPlayerInfo.IsPlayerPlaying;
        }
        /// <inheritdoc/>
        public string GetInventoryId()
        {
            return _mainPlayerInfo.InventoryId;
        }
        public void SetInventoryId(string inventoryId)
        {
            _mainPlayerInfo.InventoryId = inventoryId;
        }
        /// <inheritdoc/>
        public MediaFile GetMediaFile(string id)
        {
            // Looks up by CreativeId through a scan of all values rather than by dictionary key,
            // returning null when no file matches.
            return _cachedPlaylist.MediaFiles.Values.FirstOrDefault(x => x.CreativeId == id);
        }
        /// <inheritdoc/>
        public void SetInventoryData(InventoryContextDto inventoryData)
        {
            _currentPlayerContext.InventoryContext = inventoryData;
        }
        /// <inheritdoc/>
        public InventoryContextDto GetInventoryData()
        {
            return _currentPlayerContext.InventoryContext;
        }
    }
}
