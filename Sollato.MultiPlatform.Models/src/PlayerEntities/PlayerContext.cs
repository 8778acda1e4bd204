/*
 * Process-wide runtime state of the player: registration, connection, the active playlist,
 * playback progress, device resource readings kept as strings, settings and inventory context.
 * Instance creates it lazily with double-checked locking. Only the connection, registration and
 * downloading flags sit on volatile fields, so a write from one thread becomes visible to readers
 * on others. The other properties are plain auto-properties. Many names match StatusInfo
 * properties, though IsDownloadingMedia is a bool here and a string there.
 */
using System;
using Sollato.MultiPlatform.Models.DTOs;

namespace Sollato.MultiPlatform.Models.PlayerEntities
{
    public class PlayerContext
    {
        private static volatile PlayerContext _instance;
        private static readonly object SyncRoot = new Object();

        private volatile bool _isPlayerRegistered;
        private volatile bool _isDownloadingMedia;
        private volatile bool _isConnected;

        public static PlayerContext Instance
        {
            get
            {
                // Checked twice, outside and inside the lock, so only one instance is created even
                // when threads race on first access.
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                            _instance = new PlayerContext();
                    }
                }

                return _instance;
            }
        }

        public bool IsConnected { get => _isConnected; set => _isConnected = value; }
        public string RegistrationId { get; set; }
        public int OrganizationId { get; set; }
        public int OffsetInMinutes { get; set; }
        public DateTime PlaylistExpireTime { get; set; }
        public string PlaylistId { get; set; }
        public bool IsPlayerRegistered { get => _isPlayerRegistered; set => _isPlayerRegistered = value; }
        public bool IsInitialized { get; set; }
        public int CreativeCount { get; set; }
        public string CurrentMedia { get; set; }
        public string NextMedia { get; set; }
        public string PlaybackStatus { get; set; }
        public DateTime LocalPlayerTime { get; set; }
        public string MediaStatus { get; set; }
        public bool IsDownloadingMedia { get => _isDownloadingMedia; set => _isDownloadingMedia = value; }
        public string Back2BackCount { get; set; }
        public string TotalMemory { get; set; }
        public string AvailableMemory { get; set; }
        public string TotalStorage { get; set; }
        public string AvailableStorage { get; set; }
        public string CpuLoad { get; set; }
        public PlayerSettings PlayerSettings { get; set; }
        public InventoryContextDto InventoryContext { get; set; }
    }
}
