/*
 * A status report on top of the base request fields. It covers the player clock, the playlist and
 * its expiry, playback and media state, resource readings, hardware ids and orientation. Most
 * values are strings. Many names match PlayerContext properties, but IsDownloadingMedia is a
 * string here where PlayerContext holds a bool.
 */
using System;
using System.Collections.Generic;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Base;

namespace Sollato.MultiPlatform.Models.SollaToApiRequests.Playlist
{
    public class StatusInfo : BasePlayerRequest
    {
        public DateTime LocalPlayerTime { get; set; }
        public string PlaylistId { get; set; }
        public DateTime PlaylistExpireTime { get; set; }

        public int CreativeCount { get; set; }

        public string PlaybackStatus { get; set; }

        public string CurrentMedia { get; set; }

        public string NextMedia { get; set; }

        public string IsDownloadingMedia { get; set; }

        public string MediaStatus { get; set; }

        public string Back2BackCount { get; set; }

        public string TotalStorage { get; set; }

        public string AvailableStorage { get; set; }

        public string TotalMemory { get; set; }

        public string AvailableMemory { get; set; }

        public string CpuLoad { get; set; }

        public string Firmware { get; set; }

        public string Orientation { get; set; }

        public string IntegrationType { get; set; }

        public string ExternalID { get; set; }

        public List<string> MacAddresses { get; set; }
    }
}
