/*
 * Runs the whole Android player as the device starts it: Launch starts MainActivity through
 * Launcher and returns the activity, the SollatoPlayer page from Application.Current.MainPage and
 * the IPlayerStateStore from DependencyService. Each test builds a PlayerHarness before Launch and
 * calls Stop in a finally block, which clears every FluentScheduler job and unregisters the
 * player, so no schedule or playback carries over into the next test. Play sets the playlist
 * times, puts the playlist and its media files into the store and raises a start. Assertions poll
 * through Until. FailingPlaybackManager is given to a page built by hand, to check that playback
 * continues after fetches throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App.Admin;
using Android.Content;
using Android.Device;
using FluentScheduler;
using Newtonsoft.Json;
using Sollato.MultiPlatform.Droid;
using Sollato.MultiPlatform.Droid.Receivers;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.PlayerCore.BusinessLogic;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Sollato.MultiPlatform.Services;
using LibVLCSharp.Forms.Shared;
using Xamarin.Forms;
using Xunit;
using static Sollato.MultiPlatform.Tests.PlayerHarness;

namespace Sollato.MultiPlatform.Tests
{
    /// <summary>
    /// The player as the device starts it: the launcher creates MainActivity and calls OnCreate,
    /// which builds App and shows the SollatoPlayer page.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// A fixed address, unlike AdServerHost.FreeUrl, so that one value both hosts the server
        /// and builds the image creative's download url.
        /// </summary>
        private const string ServerUrl = "http://127.0.0.1:5080";

        [Fact]
        public void Start_ShowsTheSplash_ThenTheRegistrationCodeAndTheFirstCreative_UntilUnregistered()
        {
            var player = new PlayerHarness();
            var (activity, page, store) = Launch();
            try
            {
                // No server answers yet, so the page is expected to show the red connection
                // indicator, "Connecting..." as the code, and the splash with the static fallback
                // image.
                Until(() => page.Label("connectionIndicator").IsVisible && page.Label("connectionIndicator").TextColor == Color.Red);
                Assert.Equal("Connecting...", page.Label("uniqueCode").Text);
                Assert.True(page.FindByName<StackLayout>("splashDiv").IsVisible);
                Assert.Equal(player.FileSystem.GetStaticFallbackImageFilePath(), ((FileImageSource)page.FindByName<Image>("splashScreen").Source).File);

                // players.json is keyed by this unique id, so the server reports this device as
                // registered in organization 3.
                var duid = new HardwareIdentityManager().GetUniqueId();
                var image = Creative("img", "IMAGE", "img.png");
                image.Url = ServerUrl + "/media/img.png";
                using (var server = new AdServerHost(ServerUrl, data =>
                {
                    data.Write("players.json", new Dictionary<string, object> { [duid] = new { isRegistered = true, organizationId = 3 } });
                    // Thirty plays of the same image, starting at the current whole second, so
                    // that playback covers the whole wait below.
                    data.Write("playlist.json", Playlist("pl-start", WholeSecond(DateTime.Now), Enumerable.Repeat(image, 30).ToArray()));
                    // The served image is the fallback.png resource copied to the build output.
                    data.WriteBytes("media/img.png", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources", "drawable", "fallback.png")));
                }))
                {
                    // The splash is hidden on the main thread while the video view is given its media.
                    Until(() => page.Label("uniqueCode").Text.StartsWith("LVD-") && Playing(page)?.EndsWith("img.png") == true
                        && !page.FindByName<StackLayout>("splashDiv").IsVisible, 40);

                    // The server reads players.json again on every call, so an empty map
                    // unregisters the device from its next status onward. The page is then
                    // expected to bring back the splash and hide the video view within 30 s.
                    server.Write("players.json", new Dictionary<string, object>());
                    Until(() => page.FindByName<StackLayout>("splashDiv").IsVisible && !page.FindByName<VideoView>("creativePlayer").IsVisible, 30);
                }
            }
            finally
            {
                Stop(store);
            }
        }

        [Fact]
        public void Playback_VideoViewPlaysImages_HtmlAlternatesBetweenTheWebViews_PlaysGoToPopManager()
        {
            var player = new PlayerHarness();
            var (activity, page, store) = Launch();
            try
            {
                var image = Creative("img", "IMAGE", "img.png");
                var first = Creative("html-a", "HTML", "html-a.zip");
                var second = Creative("html-b", "HTML", "html-b.zip");
                // Play rewrites the start times from these lengths. For 10, 3, 4, 4, 10, with s =
                // the whole second two seconds ahead minus 10, the plays start at s, s+10, s+13,
                // s+17 and s+21. The 3 s image is therefore the first to show, and the two HTML
                // creatives follow 3 s and 7 s after it.
                var playlist = Timed(Playlist("pl-play", DateTime.Now, image, image, first, second, image), 10, 3, 4, 4, 10);
                // Only the file's path matters, because Playing reads the media's Mrl. The bytes
                // need not be a real image.
                File.WriteAllBytes(player.MediaPath("img.png"), Encoding.ASCII.GetBytes("image"));
                Extract(player, first, "<p>first</p>");
                Extract(player, second, "<p>second</p>");
                Play(player, store, playlist);

                // The video view is expected to fill the display width, which DeviceDisplay
                // reports as 1920 at density 1.
                Until(() => Playing(page)?.EndsWith("img.png") == true && page.FindByName<VideoView>("creativePlayer").WidthRequest == 1920);
                Until(() => Shows(page, "htmlRender1", "first") && !page.FindByName<WebView>("htmlRender2").IsVisible, 15);
                // The base url is the creative's extracted folder with a trailing slash, so paths
                // inside the HTML resolve against that folder.
                Assert.Equal("file:///" + player.MediaPath("html-a") + "/", ((HtmlWebViewSource)page.FindByName<WebView>("htmlRender1").Source).BaseUrl);
                // The next HTML creative goes to the other web view and the first one is hidden.
                Until(() => Shows(page, "htmlRender2", "second") && !page.FindByName<WebView>("htmlRender1").IsVisible, 15);

                // This hands the recorded plays to the pop manager, which writes them to
                // PopChunkFile.
                store.RaiseProcessPopEvent();
                // The pop manager writes the file with no sharing, so a read meanwhile fails.
                Until(() =>
                {
                    try
                    {
                        // The chunk file is read as UTF-16. The test waits until it holds the
                        // image creative's id.
                        return File.ReadAllText(player.FileSystem.PopChunkFile, Encoding.Unicode).Contains("\"img\"");
                    }
                    catch (IOException)
                    {
                        // A read that collides with the manager's write counts as not yet done, so
                        // Until keeps polling.
                        return false;
                    }
                });
            }
            finally
            {
                Stop(store);
            }
        }

        [Fact]
        public void Playback_TwoStartRequestsAtOnceOnASavedPlaylist_StartOneChain()
        {
            var player = new PlayerHarness();
            var (activity, page, store) = Launch();
            try
            {
                var image = Creative("img", "IMAGE", "img.png");
                var playlist = Timed(Playlist("pl-saved", DateTime.Now, image, image, image), 10, 10, 10);
                File.WriteAllBytes(player.MediaPath("img.png"), Encoding.ASCII.GetBytes("image"));
                // This is a second interactor over the same harness parts. It lets the test call
                // the start directly, as the start and the heartbeat would.
                var interactor = new PlayerEventsInteractor(store, Log<PlayerEventsInteractor>(), player.PlaylistEventManager, player.MediaFilesEventManager,
                    player.Server, player.FileSystem, player.CommandManager, player.SettingsManager);
                // The counter is updated with Interlocked because MediaChanged may be raised on
                // another thread.
                var mediaChanges = 0;
                // Saved as the download saves it, then started by two requests at once, as the
                // start and the first heartbeat do.
                Play(player, store, playlist, () =>
                {
                    // The handler is attached inside the start action, after Play has stored the
                    // playlist and before either start request runs.
                    page.FindByName<VideoView>("creativePlayer").MediaPlayer.MediaChanged += (s, e) => Interlocked.Increment(ref mediaChanges);
                    player.FileSystem.OverwriteJsonAsync(player.FileSystem.LocalFileStoragePath + "/playlist.json", playlist).GetAwaiter().GetResult();
                    // Both starts run on thread-pool threads at the same time, and the test waits
                    // for both to finish.
                    Task.WaitAll(Task.Run(interactor.ForcePlayerToStartPlayingContentAsync), Task.Run(interactor.ForcePlayerToStartPlayingContentAsync));
                });

                Until(() => mediaChanges > 0);
                Thread.Sleep(2000);
                // The first play lasts 10 s. Any media change within 2 s of the first one would
                // therefore come from a second chain.
                Assert.Equal(1, mediaChanges);
            }
            finally
            {
                Stop(store);
            }
        }

        [Fact]
        public void Playback_StartingOnHtml_TheNextHtmlGoesToView2_AfterAStopItStartsAgainEvenOnAMissingHtmlFile()
        {
            var player = new PlayerHarness();
            var (activity, page, store) = Launch();
            try
            {
                var first = Creative("html-a", "HTML", "html-a.zip");
                var second = Creative("html-b", "HTML", "html-b.zip");
                Extract(player, first, "<p>first</p>");
                Extract(player, second, "<p>second</p>");
                // The main thread is busy as playback starts.
                Until(() => player.StateStore.GetPlayerContext().IsInitialized);
                // The main thread sleeps for 1 s just as Play starts playback. Both HTML creatives
                // are still expected to show.
                MainThread.Post(() => Thread.Sleep(1000));
                // With lengths 10 and then 5 s each, the HTML plays start about 2 s ahead and then
                // every 5 s.
                Play(player, store, Timed(Playlist("pl-html", DateTime.Now, first, first, second, first, second), 10, 5, 5, 5, 5));

                Until(() => Shows(page, "htmlRender1", "first"));
                Until(() => Shows(page, "htmlRender2", "second") && !page.FindByName<WebView>("htmlRender1").IsVisible);

                // Stopped while HTML shows and the next one is scheduled, then past its time.
                Thread.Sleep(1000);
                // Unregistering happens about 1 s into the second HTML play, while the next one is
                // scheduled.
                store.SetIsPlayerRegistered(false);
                // Six seconds runs past the next play's 5 s slot. A timer left running would have
                // shown a web view again by then.
                Thread.Sleep(6000);
                Assert.True(page.FindByName<StackLayout>("splashDiv").IsVisible);
                Assert.False(page.FindByName<WebView>("htmlRender1").IsVisible || page.FindByName<WebView>("htmlRender2").IsVisible);

                // Started again on an HTML creative whose archive is not extracted yet.
                var image = Creative("img", "IMAGE", "img.png");
                // Its archive is written below but never extracted, so the folder that playback
                // expects is absent.
                var missing = Creative("html-c", "HTML", "html-c.zip");
                File.WriteAllBytes(player.MediaPath("img.png"), Encoding.ASCII.GetBytes("image"));
                File.WriteAllBytes(player.MediaPath("html-c.zip"), HtmlZip("<p>third</p>"));
                var restarts = PlayerRestarts.Count;
                store.SetIsPlayerRegistered(true);
                // With lengths 10, 3, 10, the image is the first to show. The unextracted HTML
                // comes 3 s later.
                Play(player, store, Timed(Playlist("pl-missing", DateTime.Now, image, missing, image), 10, 3, 10));

                Until(() => Playing(page)?.EndsWith("img.png") == true && !page.FindByName<StackLayout>("splashDiv").IsVisible);
                Assert.Equal(restarts, PlayerRestarts.Count);
            }
            finally
            {
                Stop(store);
            }
        }

        [Fact]
        public void Playback_GoesOnWhenFetchingTheNextCreativeFailsTwice()
        {
            var player = new PlayerHarness();
            var (activity, appPage, store) = Launch();
            try
            {
                var playback = new FailingPlaybackManager(player.FileSystem.GetStaticFallbackImageFilePath());
                SollatoPlayer page = null;
                // The page is a Xamarin.Forms element, so it is built on the main thread. The test
                // then drives it directly with the failing playback manager.
                MainThread.Invoke(() => page = new SollatoPlayer(playback, player.StateStore, player.Settings, player.PopManager, player.FileSystem,
                    Log<SollatoPlayer>(), false, player.FileSystem.GetStaticFallbackImageFilePath(), false));

                page.PlayNextCreative(0);

                // Call 1 gives a 0.5 s ad, calls 2 and 3 throw, and call 4 gives an ad after which
                // ContinuePlayback is false. Reaching exactly 4 calls therefore shows the page
                // kept fetching after both failures.
                Until(() => playback.Calls == 4);
            }
            finally
            {
                Stop(store);
            }
        }

        [Fact]
        public void Programmatic_HtmlGetsThePlayerConfigurationThenPlay()
        {
            var player = new PlayerHarness();
            var (activity, page, store) = Launch();
            try
            {
                var replacement = Creative("img", "IMAGE", "img.png");
                var programmatic = Creative("prog", "HTML", "prog.zip");
                programmatic.IsProgrammatic = true;
                programmatic.ProgrammaticParameters = new Dictionary<string, string> { ["domain"] = "ads.test" };
                var playlist = Timed(Playlist("pl-prog", DateTime.Now, replacement, programmatic, replacement), 10, 10, 10);
                // Every play's replacement entry is index 0. The test expects that creative's
                // file, img.png, in the configuration script.
                playlist.ReplacementPlayIndexToCreativeIdIndex = new[] { 0, 0, 0 };
                File.WriteAllBytes(player.MediaPath("img.png"), Encoding.ASCII.GetBytes("image"));
                Extract(player, programmatic, "<p>programmatic</p>");
                var scripts = new List<string>();
                // Only htmlRender1 is watched, because the programmatic creative is the first HTML
                // to play.
                page.FindByName<WebView>("htmlRender1").EvalRequested += (s, e) => scripts.Add(e.Script);
                Play(player, store, playlist);

                // The test expects two scripts: the player configuration, then a PLAY event.
                Until(() => scripts.Count == 2);
                Assert.Contains("PLAYER_CONFIGURATION", scripts[0]);
                Assert.Contains("ads.test", scripts[0]);
                Assert.Contains("img.png", scripts[0]);
                Assert.Contains("\"eventType\":\"PLAY\"", scripts[1]);
            }
            finally
            {
                Stop(store);
            }
        }

        [Fact]
        public void PageEvents_VersionIsShown_RestartReachesThePlayerCommandService()
        {
            new PlayerHarness();
            var (activity, page, store) = Launch();
            try
            {
                Until(() => page.Label("playerVersion").IsVisible);
                Assert.Equal("Version: 1.0.0", page.Label("playerVersion").Text);

                var restarts = PlayerRestarts.Count;
                store.RaisePlayerRestartEvent();
                // The check follows the raise without polling. The restart must therefore reach
                // the command service before RaisePlayerRestartEvent returns.
                Assert.Equal(restarts + 1, PlayerRestarts.Count);
            }
            finally
            {
                Stop(store);
            }
        }

        [Fact]
        public void KioskMode_TakesTheDeviceAdminAndLockTask_AndGivesTheAdminBack()
        {
            new PlayerHarness();
            var (activity, page, store) = Launch();
            try
            {
                // This names the device-admin component whose activation kiosk mode is expected to
                // switch.
                var admin = new ComponentName(activity, Java.Lang.Class.FromType(typeof(AdminReceiver)));
                var policy = (DevicePolicyManager)activity.GetSystemService(Context.DevicePolicyService);
                Assert.False(policy.IsAdminActive(admin));

                // SetKioskMode runs on the main thread. The admin and lock task state are checked
                // only after it returns.
                MainThread.Invoke(() => activity.SetKioskMode(true));
                Assert.True(policy.IsAdminActive(admin));
                Assert.True(activity.IsInLockTaskMode);

                MainThread.Invoke(() => activity.SetKioskMode(false));
                Assert.False(policy.IsAdminActive(admin));
            }
            finally
            {
                Stop(store);
            }
        }

        private static (MainActivity Activity, SollatoPlayer Page, IPlayerStateStore Store) Launch()
        {
            // Launcher creates the activity and runs OnCreate, and OnCreate sets the Forms
            // MainPage read on the next line.
            var activity = (MainActivity)Launcher.Start(typeof(MainActivity).Assembly);
            return (activity, (SollatoPlayer)Xamarin.Forms.Application.Current.MainPage, DependencyService.Get<IPlayerStateStore>());
        }

        /// <summary>
        /// Stops the schedules and the playback of this start.
        /// </summary>
        private static void Stop(IPlayerStateStore store)
        {
            // Removing jobs stops the heartbeat and the other schedules, and unregistering stops
            // playback.
            JobManager.RemoveAllJobs();
            store.SetIsPlayerRegistered(false);
        }

        /// <summary>
        /// Puts the playlist and its files into the store, as the playback manager does, and starts
        /// playback, by the given start or else by one start event.
        /// </summary>
        private static void Play(PlayerHarness player, IPlayerStateStore store, PlaylistDto playlist, Action startPlayback = null)
        {
            // Playback must not be fed before the player context is initialised.
            Until(() => player.StateStore.GetPlayerContext().IsInitialized);
            // The first play is under way, so the one after it comes first.
            var lengths = playlist.ItemPropertyPlayLength;
            // For lengths 10, 3 and a current time of 12:00:00.4, the whole second two seconds
            // ahead is 12:00:02. The first play starts at 12:00:02 minus 10, which is 11:59:52.
            // That play is already under way, so the second play starts at 12:00:02.
            var start = WholeSecond(DateTime.Now.AddSeconds(2)).AddSeconds(-lengths[0]);
            // Each play starts at the first start plus the sum of all earlier lengths, which makes
            // the plays back to back.
            playlist.ItemPropertyPlayTime = lengths.Select((l, i) => start.AddSeconds(lengths.Take(i).Sum())).ToArray();
            store.SetCurrentPlaylistForPlayer(playlist);
            // LoadMediaFiles maps the files already written under MediaPath; nothing is
            // downloaded.
            store.UpdateMediaFilesInStore(player.MediaFilesEventManager.LoadMediaFiles(playlist.MapIndexCreativeId, playlist.MapIdCreative));
            (startPlayback ?? store.RaisePlaybackStartEvent)();
        }

        private static PlaylistDto Timed(PlaylistDto playlist, params double[] lengths)
        {
            playlist.ItemPropertyPlayLength = lengths;
            return playlist;
        }

        private static void Extract(PlayerHarness player, PlaylistDto.PlaylistCreative creative, string html)
        {
            File.WriteAllBytes(player.MediaPath(creative.FileName), HtmlZip(html));
            System.IO.Compression.ZipFile.ExtractToDirectory(player.MediaPath(creative.FileName), player.MediaPath(creative.FileId));
        }

        /// <summary>
        /// This gives null when the view has no player or the player has no media, so callers
        /// compare it with == true.
        /// </summary>
        private static string Playing(SollatoPlayer page) => page.FindByName<VideoView>("creativePlayer").MediaPlayer?.Media?.Mrl;

        private static bool Shows(SollatoPlayer page, string webViewName, string text)
        {
            var webView = page.FindByName<WebView>(webViewName);
            // The text is searched in the view's HtmlWebViewSource. Any other source type counts
            // as not showing.
            return webView.IsVisible && (webView.Source as HtmlWebViewSource)?.Html?.Contains(text) == true;
        }

        private static void Until(Func<bool> condition, int seconds = 10)
        {
            // SpinUntil polls the condition until it holds or the time runs out. A timeout fails
            // the test with "timed out".
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(seconds)), "timed out");
        }
    }

    /// <summary>
    /// Gives a half-second fallback ad, except on its second and third calls, which throw; playback
    /// goes on until the fourth call.
    /// </summary>
    public class FailingPlaybackManager : IPlaybackManager
    {
        private readonly string _fallbackImage;

        public FailingPlaybackManager(string fallbackImage)
        {
            _fallbackImage = fallbackImage;
        }

        public int Calls { get; private set; }

        public Task<PlayerDto> GetCurrentAdvertisementsForPlayout(DateTime currentDateTime, bool updateSettings = true)
        {
            // Calls is incremented before either comparison, so the second and third calls throw.
            if (++Calls == 2 || Calls == 3)
            {
                throw new InvalidOperationException("no next creative");
            }
            var ad = AdDto.SystemFallback(_fallbackImage);
            // A half-second ad keeps the four calls within a few seconds.
            ad.Length = 0.5;
            return Task.FromResult(new PlayerDto { Advertisement = ad });
        }

        /// <summary>
        /// This is false once four calls have been made, which ends playback.
        /// </summary>
        public bool ContinuePlayback() => Calls < 4;

        public Task InitializeConnection(string apiKey) => Task.CompletedTask;
    }

    internal static class PageExtensions
    {
        public static Label Label(this Page page, string name) => page.FindByName<Label>(name);
    }
}
