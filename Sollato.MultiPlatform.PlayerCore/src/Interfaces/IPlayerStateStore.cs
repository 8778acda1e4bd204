/*
 * Contract for the player's shared state: registration, organization and inventory identity,
 * connection status, playlist and media-file tracking, and settings, read and written through
 * paired getters and setters. It also declares events for connectivity, new playlists, downloads,
 * playback, restarts, version changes and pops, alongside Raise methods that let any holder of the
 * store trigger most of them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.PlayerEntities;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface IPlayerStateStore
    {
        bool CanRequestPlaylist();
        /// <summary>
        /// Takes a time as DateTime ticks and returns a playlist item paired with a media file;
        /// updateSettings defaults to true.
        /// </summary>
        Task<Tuple<PlaylistItem, MediaFile>> FindNextPlaySequence(long dateTimeTicks, bool updateSettings = true);
        (PlayerInfo PlayerInfo, PlayerContext PlayerContext) GetPlayerInfoAndContext();
        PlayerContext GetPlayerContext();
        PlayerInfo GetPlayerInfo();
        void SetPlaylistId(string playlistId);
        void SetPlayerConnection(bool isConnected);
        void SetRegistrationId(string dataUniqueCode);
        void SetIsPlayerRegistered(bool dataIsRegistered);
        void SetOrganizationId(int dataOrganizationId);
        void SetOffsetInMinutes(int dataOffsetInMinutes);                  
        bool CanGetPlaylist(string playlistId);
        void SetCurrentPlaylistForPlayer(PlaylistDto playlist);

        /// <summary>
        /// Takes media files in a ConcurrentDictionary keyed by string and returns them as a List.
        /// </summary>
        List<MediaFile> UpdateMediaFilesInStore(
            ConcurrentDictionary<string, MediaFile> mediaFiles);

        void SetDeviceId(string deviceId);
        void SetMacAddressList(List<string> macAddresses);
        void SetApiKey(string apiKey);
        void SetBroadsignContext(string playerId, string frameId, string displayUnitId);
        void SetInitialized();
        void SetPlayerVersion(string playerVersion);
        void SetFirmware(string firmware);
        string GetPlayerVersion();
        string GetPlayerDuid();
        int GetInventoryUtcOffset();
        int GetOrganizationId();
        bool GetIsPlayerRegistered();
        string GetInventoryId();
        void SetPlayerSettings(PlayerSettings settings);
        void SetInventoryId(string inventoryId);
        PlayerSettings GetPlayerSettings();
        MediaFile GetMediaFile(string id);
        List<MediaFile> GetFailedMediaFiles();
        void MarkDownloadedMediaFiles(List<string> mediaFileIds);
        bool IsPlayerPlaying();
        void SetPlaylistPlaying(bool indicator);
        bool GetPlaylistPlaying();
        void SetInventoryData(InventoryContextDto resultData);
        InventoryContextDto GetInventoryData();
        /// <summary>
        /// The Raise methods take no arguments; ChangeInternetConnectEvent,
        /// RegistrationDuidFetchedEvent and PlayerVersionSetEvent, which carry bool or string
        /// payloads, have no Raise method here.
        /// </summary>
        void RaisePlaybackStartEvent();
        void RaisePlaybackStopEvent();
        void RaiseNewPlaylistEvent();
        void RaiseMediaFilesStartDownloadEvent();
        void RaiseMediaFilesEndDownloadEvent();
        void RaisePlayerRestartEvent();
        void RaiseProcessPopEvent();
        /// <summary>
        /// Carries the connection state as a bool, the same type SetPlayerConnection takes.
        /// </summary>
        event EventHandler<bool> ChangeInternetConnectEvent;
        event EventHandler NewPlaylistEvent;
        event EventHandler MediaFilesStartDownloadingEvent;
        event EventHandler MediaFilesEndDownloadingEvent;
        event EventHandler PlaybackStartEvent;
        event EventHandler PlaybackStopEvent;
        event EventHandler<string> RegistrationDuidFetchedEvent;
        event EventHandler RestartApplicationEvent;
        event EventHandler ProcessPopEvent;
        event EventHandler<string> PlayerVersionSetEvent;
    }
}
