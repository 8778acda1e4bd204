/*
 * Tests the player core without the UI against PlayerHarness fakes. Server serves the playlist,
 * status, commands and POP answers and counts the calls it gets; Media serves file bytes by url,
 * records the requested urls and can hold downloads behind Gate. Each test builds a fresh harness
 * and the playlists it needs. It then runs a manager, job, interactor or policy, and checks the
 * state store, the files on disk and what the fakes recorded. Tests that start FluentScheduler
 * jobs remove them in a finally block, and the retry test puts Polly's sleep back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FluentScheduler;
using Sollato.MultiPlatform.Models.ApiRequest;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.Models.SollaToApiRequests.POP;
using Sollato.MultiPlatform.PlayerCore.HttpServices;
using Sollato.MultiPlatform.PlayerCore.Jobs;
using Xunit;
using static Sollato.MultiPlatform.Tests.PlayerHarness;

namespace Sollato.MultiPlatform.Tests
{
    public class PlayerCoreTests
    {
        /// <summary>
        /// Content that is not a zip. It serves as a non-HTML media file, and as an HTML archive
        /// that cannot be extracted.
        /// </summary>
        private static readonly byte[] Bytes = Encoding.ASCII.GetBytes("media");

        [Fact]
        public async Task Playout_GivesTheScheduledAdSkippingGapsExternalPlaysAndFailedMedia()
        {
            var player = new PlayerHarness();
            // The start is a whole second one minute ahead, so every play time below is an exact
            // number of seconds from it.
            var start = WholeSecond(DateTime.Now.AddMinutes(1));
            var video = Creative("vid", "VIDEO", "vid.mp4");
            var image = Creative("img", "IMAGE", "img.png");
            var broken = Creative("bad", "IMAGE", "bad.png");
            var html = Creative("web", "HTML", "web.zip");
            html.IsProgrammatic = true;
            html.ProgrammaticParameters = new Dictionary<string, string> { { "domain", "example.test" } };
            var playlist = Playlist("pl-1", start, video, image, image, broken, image, html);
            // A 10 s gap after the first play; the first image play is external.
            playlist.ItemPropertyPlayTime = playlist.ItemPropertyPlayTime.Select((t, i) => i == 0 ? t : t.AddSeconds(10)).ToArray();
            playlist.ItemPropertyExternalPlay = new[] { 0, 1, 0, 0, 0, 0 };
            playlist.ItemPropertyPlayLength[2] = 5;
            // Only the programmatic HTML at index 5 gets a replacement: creative index 1, which
            // the test expects to be img.png.
            playlist.ReplacementPlayIndexToCreativeIdIndex = new[] { 0, 0, 0, 0, 0, 1 };
            // The broken image has no served bytes, so its media fails to prepare.
            player.Media.Files[video.Url] = Bytes;
            player.Media.Files[image.Url] = Bytes;
            player.Media.Files[html.Url] = HtmlZip("<html></html>");
            player.StateStore.SetCurrentPlaylistForPlayer(playlist);
            player.StateStore.UpdateMediaFilesInStore(await player.MediaFilesEventManager.PrepareMediaFiles(playlist.MapIndexCreativeId, playlist.MapIdCreative));

            var first = (await player.PlaybackManager.GetCurrentAdvertisementsForPlayout(start)).Advertisement;
            // The first play is expected to point at the downloaded local file, not at the
            // creative's url.
            Assert.Equal(("VIDEO", 10d, player.MediaPath("vid.mp4"), "campaign-1"), (first.MediaType, first.Length, first.Url, first.CampaignId));

            // From the gap: the external play and the failed one are passed over.
            var afterGap = (await player.PlaybackManager.GetCurrentAdvertisementsForPlayout(start.AddSeconds(10))).Advertisement;
            // At start+10, inside the gap, the test expects the play at start+30: the 5 s image at
            // index 2. This skips the external play at index 1.
            Assert.Equal(("IMAGE", 5d, start.AddSeconds(30)), (afterGap.MediaType, afterGap.Length, afterGap.PlayTime));

            var programmatic = (await player.PlaybackManager.GetCurrentAdvertisementsForPlayout(start.AddSeconds(60))).Advertisement;
            Assert.Equal(CreativeType.Html, programmatic.GetCreativeType());
            Assert.True(programmatic.IsProgrammatic);
            Assert.Equal((player.MediaPath("img.png"), "IMAGE"), (programmatic.ReplacementMediaUrl, programmatic.ReplacementMediaType));
            Assert.Equal("example.test", programmatic.ProgrammaticParameters["domain"]);

            // Five minutes after the start, no scheduled play is expected to cover the time, so
            // the static fallback image is given.
            var fallback = (await player.PlaybackManager.GetCurrentAdvertisementsForPlayout(start.AddMinutes(5))).Advertisement;
            Assert.True(fallback.IsFallback);
            Assert.Equal(player.FileSystem.GetStaticFallbackImageFilePath(), fallback.Url);
            Assert.Equal(CreativeType.Image, fallback.GetCreativeType());
        }

        [Fact]
        public async Task PlaylistSync_NewIdFetchesSavesPreparesAndStartsPlayback_CurrentIdFetchesNothing()
        {
            var player = new PlayerHarness();
            // Identify sets up the player's identity so that the playlist request can be made.
            player.Identify();
            var html = Creative("web", "HTML", "web.zip");
            var video = Creative("vid", "VIDEO", "vid.mp4");
            player.Server.Playlist = Playlist("pl-2", WholeSecond(DateTime.Now), html, video);
            player.Media.Files[html.Url] = HtmlZip("<p>hello</p>");
            player.Media.Files[video.Url] = Bytes;

            Assert.True(await player.EventsInteractor.RaiseVerifyPlaylistIdEvent("pl-2"));

            Assert.Equal(1, player.Server.PlaylistCalls);
            Assert.Equal("pl-2", (await player.PlaylistEventManager.GetLocallySavedPlaylist()).Id);
            // The playlist id is saved as UTF-16 text.
            Assert.Contains("pl-2", await File.ReadAllTextAsync(Path.Combine(player.FileSystem.LocalFileStoragePath, "playlistId.json"), Encoding.Unicode));
            Assert.Equal("<p>hello</p>", await File.ReadAllTextAsync(player.MediaPath("web/index.html")));
            Assert.True(File.Exists(player.MediaPath("vid.mp4")));
            Assert.Equal("pl-2", CachedPlaylist.Instance.CurrentPlaylist.Id);
            // The media file of an HTML creative is its extracted folder's index.html.
            Assert.Equal(player.MediaPath("web") + "/index.html", player.StateStore.GetMediaFile("web").FilePath);
            Assert.Equal(1, player.PlaybackStarts);

            // A verify for the saved id is still expected to succeed, without fetching the
            // playlist again.
            Assert.True(await player.EventsInteractor.RaiseVerifyPlaylistIdEvent("pl-2"));
            Assert.Equal(1, player.Server.PlaylistCalls);

            // A verify for another id while a reload still downloads its media starts no second one.
            var image = Creative("img", "IMAGE", "img.png");
            player.Server.Playlist = Playlist("pl-3", WholeSecond(DateTime.Now), image);
            player.Media.Files[image.Url] = Bytes;
            var gate = new TaskCompletionSource<bool>();
            // Media downloads now wait on this gate, which holds the pl-3 reload in the middle of
            // its download.
            player.Media.Gate = gate.Task;
            var reload = player.EventsInteractor.RaiseVerifyPlaylistIdEvent("pl-3");
            Assert.True(SpinWait.SpinUntil(() => player.Media.Requested.Contains(image.Url), 2000));
            // The pl-4 verify must return within 2 s. PlaylistCalls staying at 2 shows that it
            // fetched nothing while the reload was running.
            Assert.True(player.EventsInteractor.RaiseVerifyPlaylistIdEvent("pl-4").Wait(2000));
            Assert.Equal(2, player.Server.PlaylistCalls);
            gate.SetResult(true);
            Assert.True(await reload);
            Assert.Equal("pl-3", CachedPlaylist.Instance.CurrentPlaylist.Id);
        }

        [Fact]
        public async Task OfflineStart_LoadsTheSavedPlaylistDownloadingMissingFilesFirst()
        {
            // A one-hour heartbeat interval keeps the scheduled heartbeat from running again
            // during the test.
            var player = new PlayerHarness(("recurringHeartbeatJobIntervalInSeconds", "3600"), ("player-version", "1.2.3"));
            // The server refuses every call, so the start must use the saved playlist.
            player.Server.StatusCode = HttpStatusCode.ServiceUnavailable;
            var image = Creative("img", "IMAGE", "img.png");
            var video = Creative("vid", "VIDEO", "vid.mp4");
            var playlist = Playlist("pl-3", WholeSecond(DateTime.Now), image, video);
            await player.FileSystem.OverwriteJsonAsync(Path.Combine(player.FileSystem.LocalFileStoragePath, "playlist.json"), playlist);
            await File.WriteAllBytesAsync(player.MediaPath("img.png"), Bytes);
            player.Media.Files[video.Url] = Bytes;

            try
            {
                await player.PlaybackManager.InitializeConnection("key-1");
            }
            finally
            {
                // InitializeConnection starts schedules, and they are removed here so they do not
                // run into later tests.
                JobManager.RemoveAllJobs();
            }

            // The image is already on disk, so the video is expected to be the only download.
            Assert.Equal(new[] { video.Url }, player.Media.Requested.Distinct());
            Assert.True(File.Exists(player.MediaPath("vid.mp4")));
            Assert.Equal("pl-3", CachedPlaylist.Instance.CurrentPlaylist.Id);
            Assert.Equal("1.2.3", player.StateStore.GetPlayerVersion());
            Assert.Equal("key-1", player.StateStore.GetPlayerInfo().ApiKey);
            Assert.True(player.PlaybackStarts >= 1);
        }

        [Fact]
        public async Task Heartbeat_StoresTheServersAnswerAndVerifiesThePlaylist_OrPlaysLocallyWhenUnreachable()
        {
            var player = new PlayerHarness();
            player.StateStore.SetDeviceId("duid-1");
            var video = Creative("vid", "VIDEO", "vid.mp4");
            player.Server.Playlist = Playlist("pl-4", WholeSecond(DateTime.Now), video);
            player.Server.Inventory = new InventoryContextDto { Name = "Lobby" };
            player.Server.Status = new PlayerStatusDto
            {
                UniqueCode = "ABC123", IsRegistered = true, OrganizationId = 7, OffsetInMinutes = 60, InventoryId = "inv-1", PlaylistId = "pl-4"
            };
            player.Media.Files[video.Url] = Bytes;
            string registrationCode = null;
            // The registration code arrives through this store event, not through a return value.
            player.StateStore.RegistrationDuidFetchedEvent += (s, code) => registrationCode = code;
            var job = new PlayerStatusHeartbeatJob(player.EventsInteractor, player.StateStore, player.Server, Log<PlayerStatusHeartbeatJob>());

            // Execute runs one heartbeat synchronously, so the assertions can follow it directly.
            job.Execute();

            Assert.Equal("ABC123", registrationCode);
            Assert.Equal((7, 60, "inv-1", "Lobby"), (player.StateStore.GetOrganizationId(), player.StateStore.GetInventoryUtcOffset(), player.StateStore.GetInventoryId(), player.StateStore.GetInventoryData().Name));
            Assert.Equal("pl-4", player.StateStore.GetPlayerContext().PlaylistId);
            Assert.Equal(1, player.PlaybackStarts);

            player.Server.StatusCode = HttpStatusCode.ServiceUnavailable;
            // With playing set to false, the unreachable heartbeat is expected to start local
            // playback, which gives the second start.
            player.StateStore.SetPlaylistPlaying(false);
            job.Execute();

            // The recorded connection states are connected on the first heartbeat and not
            // connected on the second.
            Assert.Equal(new[] { true, false }, player.Connection);
            Assert.False(player.StateStore.GetPlayerContext().IsConnected);
            Assert.Equal(2, player.PlaybackStarts);
        }

        [Fact]
        public async Task Commands_KnownOnesAreAcknowledgedAndHandled()
        {
            var player = new PlayerHarness();
            await File.WriteAllBytesAsync(player.MediaPath("old.mp4"), Bytes);
            // Index 5 makes the reset visible when it returns to the default of -1.
            await player.SettingsManager.SetPlayerSettingsAsync(new PlayerSettings { CurrentPlayIndex = 5 });
            foreach (var type in new[] { "DELETE_ALL_FILES", "Screenshot", "SOMETHING_ELSE", "RESTART_PLAYER", "RESET_PLAYER" })
            {
                player.Server.Commands.Add(new PlayerCommandItem { Type = type });
            }

            Assert.True(await player.EventsInteractor.RaiseServerHasCommandsEvent("duid-1", "key-1", "1.0"));

            // Only three command types are expected to be acknowledged; Screenshot and
            // SOMETHING_ELSE are not.
            Assert.Equal(new[] { "DELETE_ALL_FILES", "RESTART_PLAYER", "RESET_PLAYER" }, player.Server.Acknowledged);
            Assert.Empty(Directory.EnumerateFileSystemEntries(player.FileSystem.MediaFilesStorage));
            Assert.Equal(-1, (await player.SettingsManager.GetPlayerSettingsAsync()).CurrentPlayIndex);
            // Both RESTART_PLAYER and RESET_PLAYER are expected to restart the player.
            Assert.Equal(2, player.Restarts);
        }

        [Fact]
        public async Task ProofOfPlay_UnsentRecordsAreKeptAndResentInBatchesOf1000()
        {
            var player = new PlayerHarness();
            List<PlayerPopRequest> Pops(int count) => Enumerable.Range(0, count)
                .Select(i => new PlayerPopRequest { CreativeId = "c" + i, CreativeDuration = 10, PlayStartedOn = DateTime.UtcNow }).ToList();
            // Only the first POP send receives a 500. Answers for later sends are taken from no
            // queued value.
            player.Server.PopAnswers.Enqueue(HttpStatusCode.InternalServerError);

            await player.PopManager.ProcessPopsComingFromPlayerAsync(Pops(1001));
            var stored = await player.FileSystem.ReadJsonAsync<PopChunkRequest>(player.FileSystem.PopChunkFile);
            Assert.Equal(1001, stored.ProofOfPlayChunks.Count);
            // A stored record's end time is its start plus its CreativeDuration of 10 s.
            Assert.Equal(stored.ProofOfPlayChunks[0].PlayStartedOn.AddSeconds(10), stored.ProofOfPlayChunks[0].PlayEndOn);

            await player.PopManager.ProcessPopsComingFromPlayerAsync(Pops(1));

            // The sends are 1001 (the refused one), then the single new record, then the first
            // 1000 stored records. This leaves c1000, the 1001st record, stored.
            Assert.Equal(new[] { 1001, 1, 1000 }, player.Server.SentPops.Select(p => p.ProofOfPlayChunks.Count));
            stored = await player.FileSystem.ReadJsonAsync<PopChunkRequest>(player.FileSystem.PopChunkFile);
            Assert.Equal("c1000", Assert.Single(stored.ProofOfPlayChunks).CreativeId);
        }

        [Fact]
        public void CreativesStatusJob_DownloadsFailedFilesAndMarksThemDownloaded()
        {
            var player = new PlayerHarness();
            var video = Creative("vid", "VIDEO", "vid.mp4");
            var html = Creative("web", "HTML", "web.zip");
            var playlist = Playlist("pl-5", WholeSecond(DateTime.Now), video, html);
            // Nothing has been downloaded yet, so both creatives are listed as failed.
            player.StateStore.UpdateMediaFilesInStore(player.MediaFilesEventManager.LoadMediaFiles(playlist.MapIndexCreativeId, playlist.MapIdCreative));
            Assert.Equal(2, player.StateStore.GetFailedMediaFiles().Count);
            player.Media.Files[video.Url] = Bytes;
            // An HTML archive that does not extract stays failed.
            player.Media.Files[html.Url] = Bytes;

            // One run of the job downloads the failed files again.
            new CreativesStatusJob(player.MediaFilesEventManager, player.StateStore, Log<CreativesStatusJob>()).Execute();

            Assert.Equal("web", Assert.Single(player.StateStore.GetFailedMediaFiles()).CreativeId);
            Assert.True(File.Exists(player.MediaPath("vid.mp4")));
        }

        [Fact]
        public async Task HttpRetryPolicy_WaitsThreeToThePowerOfTheAttemptInSeconds()
        {
            var delays = new List<TimeSpan>();
            // The original sleep is kept so that the finally block can restore it for other tests.
            var sleep = Polly.Utilities.SystemClock.SleepAsync;
            // The replacement only records each delay, so the three retries finish at once.
            Polly.Utilities.SystemClock.SleepAsync = (delay, token) =>
            {
                delays.Add(delay);
                return Task.CompletedTask;
            };
            try
            {
                // Every attempt returns 404. After three retries the policy hands back the last
                // response instead of throwing.
                var response = await HttpPolicies.RetryPolicy(3).ExecuteAsync(() => Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound)));
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            }
            finally
            {
                Polly.Utilities.SystemClock.SleepAsync = sleep;
            }
            // Attempts 1, 2 and 3 wait 3^1, 3^2 and 3^3 seconds.
            Assert.Equal(new[] { 3d, 9d, 27d }, delays.Select(d => d.TotalSeconds));
        }

        [Fact]
        public void Scheduler_RunsTheHeartbeatAtOnceAndAgainAfterItsInterval()
        {
            var player = new PlayerHarness(("recurringHeartbeatJobIntervalInSeconds", "1"));
            // The heartbeat finds the server unreachable, which is the path this test observes.
            player.Server.StatusCode = HttpStatusCode.ServiceUnavailable;
            // Marked as playing, so the unreachable heartbeats do not start local playback.
            player.StateStore.SetPlaylistPlaying(true);
            var registry = new JobRegistry(player.EventsInteractor, player.MediaFilesEventManager, player.StateStore, player.Server,
                Log<PlayerStatusHeartbeatJob>(), Log<PlaylistReloadJob>(), Log<CreativesStatusJob>(), Log<ApplicationRestartJob>(),
                Log<ProcessPopsJob>(), Log<InventoryStatusJob>(), player.Settings);

            try
            {
                JobManager.Initialize(registry);
                // The first heartbeat runs within 0.5 s of Initialize, not after a 1 s interval.
                Assert.True(SpinWait.SpinUntil(() => player.Server.StatusCalls == 1, 500));
                Thread.Sleep(300);
                // No second heartbeat is expected 300 ms later, which shows that the first run was
                // not doubled.
                Assert.Equal(1, player.Server.StatusCalls);
                Assert.True(SpinWait.SpinUntil(() => player.Server.StatusCalls == 2, 2000));
            }
            finally
            {
                JobManager.RemoveAllJobs();
            }
        }

        [Fact]
        public void Playlist_SliceContent_KeepsOnlyThePlaysThatStartAndEndInsideTheWindow()
        {
            var at = new DateTime(2026, 1, 1, 10, 0, 0);
            DateTime[] Slice(int fromSeconds, int toSeconds)
            {
                // The window is built from three 60 s plays starting at minutes 0, 1 and 2 after
                // the base time.
                var playlist = new Models.Requests.Playlist
                {
                    ItemPropertyIndexedCreativeId = new[] { 0, 1, 2 },
                    ItemPropertyIndexedCampaignId = new int[3],
                    ItemPropertyIndexedGoalId = new int[3],
                    ItemPropertyPlayLength = new[] { 60d, 60d, 60d },
                    ItemPropertyPlayTime = new[] { at, at.AddMinutes(1), at.AddMinutes(2) }
                };
                playlist.SliceContent(at.AddSeconds(fromSeconds), at.AddSeconds(toSeconds));
                return playlist.ItemPropertyPlayTime;
            }

            // From 30 s to 120 s, only the second play (60 s to 120 s) both starts and ends inside
            // the window.
            Assert.Equal(new[] { at.AddMinutes(1) }, Slice(30, 120));
            // Shorter than a play; between two plays; after the last start.
            Assert.Empty(Slice(30, 45));
            Assert.Empty(Slice(90, 105));
            Assert.Empty(Slice(150, 165));
        }

        [Fact]
        public async Task Settings_DefaultsAreWrittenWhenMissingAndSavedOnesReturned()
        {
            var player = new PlayerHarness();
            var settingsFile = Path.Combine(player.FileSystem.LocalFileStoragePath, "settings.json");

            // Reading with no file gives a CurrentPlayIndex of -1 and writes settings.json.
            Assert.Equal(-1, (await player.SettingsManager.GetPlayerSettingsAsync()).CurrentPlayIndex);
            Assert.True(File.Exists(settingsFile));

            await player.SettingsManager.SetPlayerSettingsAsync(new PlayerSettings { CurrentPlayIndex = 3, LastExternalPlayTicks = 42 });
            var saved = await player.SettingsManager.GetPlayerSettingsAsync();
            Assert.Equal((3, 42L), (saved.CurrentPlayIndex, saved.LastExternalPlayTicks));
        }
    }
}
