/*
 * Keeps one process-wide playback state: the current PlaylistDto, a time-ordered list of
 * PlaylistItem entries with gap items between plays that don't touch, and media keyed by creative
 * id. SetCurrentPlaylist rebuilds the list from the playlist's arrays and swaps it in.
 * FindClosestPlayIndex finds a start position by tick count, and GetPlaySequence walks forward
 * from there to the next playable item. The binary search relies on Plays being sorted by
 * StartTicks, which holds when the playlist's play times are ascending. FillerCreative pairs a
 * play with its media and a filler kind.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.Helpers;

namespace Sollato.MultiPlatform.Models.PlayerEntities
{
    public sealed class CachedPlaylist
    {
        /// <summary>
        /// Volatile, so a thread that skips the lock in Instance still sees a fully published
        /// reference.
        /// </summary>
        private static volatile CachedPlaylist _instance;
        private static readonly object SyncRoot = new Object();

        private volatile PlaylistDto _currentPlaylist;
        private List<PlaylistItem> _plays;

        public static CachedPlaylist Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check, under
                // the lock, stops two threads that both saw null from each creating one.
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                            _instance = new CachedPlaylist();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Keyed by creative id, the same key GetPlaySequence uses to find each play's media.
        /// </summary>
        public ConcurrentDictionary<string, MediaFile> MediaFiles { get; set; }
        public PlaylistDto CurrentPlaylist { get => _currentPlaylist; set => _currentPlaylist = value; }
        public List<PlaylistItem> Plays { get => _plays; set => _plays = value; }

        public CachedPlaylist()
        {
            _currentPlaylist = new PlaylistDto();
            MediaFiles = new ConcurrentDictionary<string, MediaFile>();
            _plays = new List<PlaylistItem>();
        }

        /// <summary>
        /// Builds the whole new list first and assigns it at the end, so Plays is replaced in one
        /// step rather than edited while readers hold it.
        /// </summary>
        public void SetCurrentPlaylist(PlaylistDto playlist)
        {
            var newPlays = new List<PlaylistItem>();

            PlaylistItem lastPlay = null;
            for (var i = 0; i < playlist.ItemPropertyPlayTime.Length; i++)
            {
                var time = playlist.ItemPropertyPlayTime[i];

                // Two hops: the play's index picks a creative id from MapIndexCreativeId, and that
                // id picks the creative from MapIdCreative.
                var creative = playlist.MapIdCreative[playlist.MapIndexCreativeId[playlist.ItemPropertyIndexedCreativeId[i]]];

                var currentPlay = new PlaylistItem
                {
                    StartTicks = time.Ticks,
                    Time = time,
                    Length = playlist.ItemPropertyPlayLength[i],
                    CampaignId = playlist.MapIndexCampaignId[playlist.ItemPropertyIndexedCampaignId[i]],
                    CreativeId = creative.Id,
                    CreativeName = creative.Name,
                    GoalId = playlist.MapIndexGoalId[playlist.ItemPropertyIndexedGoalId[i]],
                    IsExternalPlay = playlist.ItemPropertyExternalPlay != null && playlist.ItemPropertyExternalPlay[i] == 1,
                    IsProgrammatic = creative.IsProgrammatic,
                    ReplacementCreativeId = creative.IsProgrammatic ? playlist.MapIndexCreativeId[playlist.ReplacementPlayIndexToCreativeIdIndex[i]] : null,
                };

                // Example: a 15-second play at 10:00:00 ends at 10:00:15. A next play at 10:00:20
                // gets a 5-second gap item, starting at 10:00:15, inserted before it. Any mismatch
                // counts, so a play that starts before the previous one ends gives a negative
                // length.
                if (lastPlay != null && currentPlay.IsAfterAGap(lastPlay))
                {
                    var gapLength = (currentPlay.Time - lastPlay.Time.AddSeconds(lastPlay.Length)).TotalSeconds;
                    var gap = PlaylistItem.CreateGap(lastPlay, gapLength);
                    newPlays.Add(gap);
                }

                newPlays.Add(currentPlay);
                lastPlay = (PlaylistItem)currentPlay.Clone();
            }

            _currentPlaylist = playlist;
            Plays = newPlays;
        }
        
        /// <summary>
        /// Moves currentPlayIndex forward past gaps, external plays and failed media, and returns
        /// the first playable item, or null when no playable item remains. The ref argument lets
        /// the caller keep the index it ended on. Media that was never added to MediaFiles comes
        /// back as null.
        /// </summary>
        public Tuple<PlaylistItem, MediaFile> GetPlaySequence(ref int currentPlayIndex)
        {
            while (currentPlayIndex < _plays.Count)
            {
                var currentPlayItem = _plays[currentPlayIndex];
                
                // Gaps are skipped before the media lookup. A gap has no CreativeId, and
                // ConcurrentDictionary rejects a null key.
                if (currentPlayItem.IsGap || currentPlayItem.IsExternalPlay)
                {
                    currentPlayIndex += 1;
                    continue;
                }

                _ = MediaFiles.TryGetValue(currentPlayItem.CreativeId, out var mediafile);
                // Only media marked Failed is skipped. A missing entry leaves mediafile null, and
                // this test treats that as playable.
                if (mediafile?.Failed == true)
                {
                    currentPlayIndex += 1;
                    continue;
                }

                return new Tuple<PlaylistItem, MediaFile>(currentPlayItem, mediafile);
            }

            return null;
        }

        public int FindClosestPlayIndex(long startTicks)
        {
            // List.BinarySearch returns the index of a match. Otherwise it returns the bitwise
            // complement of the first larger element's index, or of Count when no element is
            // larger. The probe needs only StartTicks, because the comparer reads nothing else.
            // With equal StartTicks, any of the matching indexes may come back.
            var binarySearchResult = Plays.BinarySearch(new PlaylistItem {StartTicks = startTicks}, new PlaylistItemComparer());
            // -1 is the complement of 0: the ticks fall before the first play, or the list is
            // empty.
            if (binarySearchResult == -1)
            {
                return -1;
            }
            
            // Example with starts 100, 200 and 300: 200 gives 1. 250 gives ~2, which is turned
            // back into 2, the next play. 350 gives ~3, which becomes 3; that equals Count, so the
            // check below returns -1.
            if (binarySearchResult < 0)
            {
                // if negative number, then complement of item which is after the one we have asked because some element must be bigger
                binarySearchResult = ~binarySearchResult;
            }
            if (binarySearchResult < 0 || binarySearchResult >= _plays.Count)
            {
                return -1;
            }
            return binarySearchResult;
        }
    }

    /// <summary>
    /// Pairs a play and its media with a filler kind. The placement constructor matches "INFO" and
    /// "FALLBACK" exactly, case included. Any other string, null too, maps to StaticFallback.
    /// </summary>
    public class FillerCreative
    {
        public (PlaylistItem playItem, MediaFile mediaFile) Creative { get; set; }
        public FillerType FillerType { get; }

        public FillerCreative((PlaylistItem playItem, MediaFile mediaFile) creative, FillerType type)
        {
            Creative = creative;
            FillerType = type;
        }

        public FillerCreative((PlaylistItem playItem, MediaFile mediaFile) creative, string placement)
        {
            Creative = creative;
            FillerType = GetFromPlacement(placement);
        }

        private FillerType GetFromPlacement(string placement)
        {
            return placement switch
            {
                "INFO" => FillerType.Info,
                "FALLBACK" => FillerType.Fallback,
                _ => FillerType.StaticFallback,
            };
        }
    }
}
