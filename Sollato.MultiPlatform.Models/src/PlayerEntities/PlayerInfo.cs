/*
 * Process-wide device identity: ids, key, software and firmware versions, MAC addresses, a playing
 * flag, and optional player, frame and display unit ids from the second class here. Instance is
 * created lazily with the same double-checked locking as the other singletons, and none of its
 * properties are volatile.
 */
using System;
using System.Collections.Generic;

namespace Sollato.MultiPlatform.Models.PlayerEntities
{
    public class PlayerInfo
    {
        private static volatile PlayerInfo _instance;
        private static readonly object SyncRoot = new Object();

        public static PlayerInfo Instance 
        { 
            get 
            {
                if (_instance == null)
                {
                    lock (SyncRoot) 
                    {
                        if (_instance == null)
                            _instance = new PlayerInfo();
                    }
                }

                return _instance;
            }
        }

        public string DeviceId { get; set; }
        public string InventoryId { get; set; }
        public string ApiKey { get; set; }
        public string Version { get; set; }
        public string Firmware { get; set; }
        public bool IsPlayerPlaying { get; set; }
        public List<string> MacAddresses { get; set; }
        public BroadSignPlayerInfo BroadSignInfo { get; set; }
    }

    public class BroadSignPlayerInfo
    {
        public string PlayerId { get; set; }
        public string FrameId { get; set; }
        public string DisplayUnitId { get; set; }
    }
}
