/*
 * Chooses what fills a slot at a given time. An external-campaign play near that time is used when
 * one exists; otherwise a randomly picked INFO or FALLBACK creative becomes a 10-second filler
 * item with its own media file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sollato.MultiPlatform.Models;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.PlayerEntities;

namespace Sollato.MultiPlatform.PlayerCore.Extensions
{
    public static class PlaylistFillerExtensions
    {
        /// <summary>
        /// Returns the first play in list order that is external, starts after
        /// lastExternalPlayTicks, and has a Time within ExternalPlayThresholdSeconds of
        /// externalFillerStart in either direction. It returns null when no play matches.
        /// </summary>
        public static PlaylistItem FindNextExternalPlayWithinTolerance(this List<PlaylistItem> plays, long lastExternalPlayTicks, DateTime externalFillerStart)
        {
            return plays.FirstOrDefault(play =>
                play.IsExternalPlay
                && play.StartTicks > lastExternalPlayTicks
                && Math.Abs(play.Time.Subtract(externalFillerStart).TotalSeconds) <= Constants.ExternalPlayThresholdSeconds);
        }

        public static FillerCreative FindNextFillerWithinTolerance(this CachedPlaylist playlist, long lastExternalPlayTicks, DateTime externalFillerStart)
        {
            var nextExternalPlayWithinTolerance = playlist.Plays.FindNextExternalPlayWithinTolerance(lastExternalPlayTicks, externalFillerStart);

            if (nextExternalPlayWithinTolerance == null)
            {
                // With no nearby external play, a 10-second info filler starts at
                // externalFillerStart.
                return playlist.PopulateInfoCreative(externalFillerStart.Ticks, 10);
            }

            // If the play's creative id is not among the media files, creative stays null, but the
            // filler is still built from the play.
            playlist.MediaFiles.TryGetValue(nextExternalPlayWithinTolerance.CreativeId, out var creative);
            return new FillerCreative((nextExternalPlayWithinTolerance, creative), FillerType.ExternalCampaign);
        }

        public static FillerCreative PopulateInfoCreative(this CachedPlaylist playlist, long startTicks, long durationSeconds)
        {
            var creatives = playlist.MediaFiles.Values.Where(mf => mf.Creative.Placement == "INFO").ToList();

            // FALLBACK creatives join the pool only when there is at most one INFO creative. With
            // exactly one, the pool is that creative plus every FALLBACK creative.
            if (creatives.Count <= 1)
            {
                var fallbackCreatives = playlist.MediaFiles.Values.Where(mf => mf.Creative.Placement == "FALLBACK").ToList();
                creatives.AddRange(fallbackCreatives);
            }

            // When the pool is empty, Next(0) returns 0, and the count check below turns that case
            // into null.
            var creativeIndex = new Random().Next(creatives.Count);

            var randomCreative = creatives.Count > 0
                ? creatives[creativeIndex]
                : null;

            // With no creative, the ids and name are null, the type defaults to Image and the file
            // path falls back to WebContainerStaticFallback.
            var playlistItem = new PlaylistItem
            {
                Length = durationSeconds,
                Time = new DateTime(startTicks),
                StartTicks = startTicks,
                IsFallback = true,
                CreativeId = randomCreative?.CreativeId,
                CreativeName = randomCreative?.Creative?.Name,
                CampaignId = Constants.EmptyMongoObjectId,
                GoalId = Constants.EmptyMongoObjectId
            };

            var mediaFile = new MediaFile
            {
                CreativeId = randomCreative?.CreativeId,
                Creative = new PlaylistDto.PlaylistCreative()
                {
                    Type = randomCreative?.Creative?.Type ?? CreativeType.Image.ToString()
                },
                FilePath = randomCreative?.FilePath ?? Constants.WebContainerStaticFallback
            };
            // The filler type is the chosen creative's placement ("INFO" or "FALLBACK"), or null
            // when the pool was empty.
            return new FillerCreative((playlistItem, mediaFile), randomCreative?.Creative?.Placement);

        }
    }
}
