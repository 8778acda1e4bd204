/*
 * One entry of CachedPlaylist's expanded play list: either a scheduled play or a gap item that
 * covers the time between two plays.
 */
using System;

namespace Sollato.MultiPlatform.Models.PlayerEntities
{
    public class PlaylistItem : ICloneable
    {
        public long StartTicks { get; set; }
        public DateTime Time { get; set; }
        public double Length { get; set; }
        public string CampaignId { get; set; }
        public string CreativeId { get; set; }
        public string CreativeName { get; set; }
        public string GoalId { get; set; }
        public bool IsGap { get; set; }
        public bool IsFallback { get; set; }
        public bool IsExternalPlay { get; set; }
        public bool IsProgrammatic { get; set; }
        public string ReplacementCreativeId { get; set; }

        public string ReplacementMediaUrl { get; set; }
        public string ReplacementMediaType { get; set; }

        /// <summary>
        /// MemberwiseClone is enough here: every member is a value type or an immutable string, so
        /// the copy shares nothing that can change.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// An exact comparison: a 10-second play at 12:00:00 matches only a start of 12:00:10.
        /// Starting earlier or later both return true.
        /// </summary>
        public bool IsAfterAGap(PlaylistItem previousPlay)
        {
            return previousPlay.Time.AddSeconds(previousPlay.Length) != Time;
        }

        /// <summary>
        /// Sets StartTicks as well as Time, so the gap sorts and is found by the search like any
        /// play.
        /// </summary>
        public static PlaylistItem CreateGap(PlaylistItem previousPlay, double length)
        {
            var startTime = previousPlay.Time.AddSeconds(previousPlay.Length);
            return new PlaylistItem
            {
                Time = startTime,
                StartTicks = startTime.Ticks,
                Length = length,
                IsGap = true
            };
        }
    }
}
