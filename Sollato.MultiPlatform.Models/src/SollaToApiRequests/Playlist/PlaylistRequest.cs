/*
 * Playlist requests: GetPlaylist adds a start and end time, and GetPlaylistId adds nothing to the
 * base fields.
 */
using System;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Base;

namespace Sollato.MultiPlatform.Models.SollaToApiRequests.Playlist
{
    public class GetPlaylist : BasePlayerRequest
    {
        private DateTime _utcStartDateTime;
        private DateTime _utcEndDateTime;
        
        public DateTime StartDateTime
        {
            get => _utcStartDateTime;
            // SpecifyKind only relabels the value: a local 10:00 is stored as 10:00 UTC with no
            // shift, so the value passed in must already be UTC.
            set => _utcStartDateTime = DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        public DateTime EndDateTime
        {
            get => _utcEndDateTime;
            set => _utcEndDateTime = DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }

    public class GetPlaylistId : BasePlayerRequest
    {
    }
}
