/*
 * Drives playout on a Xamarin.Forms page. Events from the player state store set the indicator
 * labels, start and stop playback, and flush proof-of-play records. A splash image shows until a
 * start event. After that, OnPlaybackStartEvent shows the current creative and calls
 * PlayNextCreative once. Each PlayNextCreative call asks the playback manager for the creative due
 * when the current one ends. For HTML it preloads the idle one of two web views three seconds
 * early, then swaps at slot start. Its swap timer queues the next call, so the chain runs until
 * ContinuePlayback returns false. Programmatic HTML creatives also receive JSON messages through
 * window.postMessage.
 */
using LibVLCSharp.Forms.Shared;
using Sollato.MultiPlatform.Models;
using Sollato.MultiPlatform.Models.ApiRequest;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.Models.Programmatic;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Sollato.MultiPlatform
{
    [DesignTimeVisible(false)]
    public partial class SollatoPlayer : ContentPage
    {
        /// <summary>
        /// Injected services. The command service below is the exception: it is taken from
        /// DependencyService and used only to restart the player.
        /// </summary>
        private readonly IPlaybackManager _playbackManager;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IPlayerCommandService _playerCommandService;
        private readonly IPopManager _popManager;
        private readonly IPlayerStateStore _playerStateStore;
        private readonly ILocalFileSystem _localFileSystem;
        private readonly ILogger<SollatoPlayer> _logger;

        /// <summary>
        /// Controls declared in the page's XAML, looked up by name in the constructor so the
        /// handlers can reach them from any thread via the main-thread hops.
        /// </summary>
        private readonly VideoView _creativePlayer;
        private readonly Image _splashScreenImage;
        private readonly StackLayout _splashScreenLayout;
        private readonly Label _uniqueCodeLabel;
        private readonly Label _connectionIndicator;
        private readonly Label _downloadIndicator;
        private readonly Label _playlistIndicator;
        private readonly Label _playerVersionLabel;
        private readonly Label _macDuidLabel;

        /// <summary>
        /// Counts HTML creatives since the last video or stop. Odd values pick web view 1 and even
        /// values pick web view 2. PlayNextCreative's preload and its swap timer both read the
        /// parity, so the swap shows the view that was just loaded. It is reset to 0 when a video
        /// follows HTML or playback stops.
        /// </summary>
        private int htmlCounter = 0;
        /// <summary>
        /// 0 or 1, set atomically by the start handler and cleared by the stop handler, so one
        /// start/stop cycle launches at most one PlayNextCreative chain.
        /// </summary>
        private int _playbackChainTaken;
        private readonly WebView _webView1;
        private readonly WebView _webView2;
        private readonly HtmlWebViewSource _htmlWebViewSource1;
        private readonly HtmlWebViewSource _htmlWebViewSource2;

        /// <summary>
        /// Screen size in device-independent units, used as the full-screen size of the video view.
        /// </summary>
        private int _screenWidth;
        private int _screenHeight;
        /// <summary>
        /// HTML creatives are loaded this long before their slot. For a slot 15000 ms away, the
        /// preload timer fires at 12000 ms.
        /// </summary>
        private const int HtmlPreloadInMilliseconds = 3000;

        /// <summary>
        /// camelCase names for messages sent to HTML pages, so a property EventType is serialized
        /// as eventType.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        private readonly bool _popEnabled;
        /// <summary>
        /// Buffer of proof-of-play records. The flush handler swaps in a new list instead of
        /// clearing this one, so records added while an upload is in flight land in the new list.
        /// </summary>
        private List<PlayerPopRequest> playerPops = new List<PlayerPopRequest>();
        private readonly string _appStaticFallbackImage;
        /// <summary>
        /// Only decides whether the MAC address label is filled when the registration id arrives.
        /// </summary>
        private readonly bool _useMacAddressAsDuid;

        public SollatoPlayer(IPlaybackManager playbackManager, IPlayerStateStore playerStateStore, IAppSettingsManager appSettingsManager, IPopManager popManager, ILocalFileSystem localFileSystem, ILogger<SollatoPlayer> logger, bool isPopEnabled, string appStaticFallbackImage, bool useMacAddressAsDuid)
        {
            _playerCommandService = DependencyService.Get<IPlayerCommandService>();

            _popManager = popManager;
            _playerStateStore = playerStateStore;
            _localFileSystem = localFileSystem;
            _logger = logger;

            _popEnabled = isPopEnabled;
            _appStaticFallbackImage = appStaticFallbackImage;
            _useMacAddressAsDuid = useMacAddressAsDuid;
            _logger.LogInformation(_appStaticFallbackImage + " is static app fallback.");
            _logger.LogInformation(_popEnabled ? "POP is enabled" : "POP is not enabled");

            InitializeComponent();
            DisplayInfo mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
            // Dividing by density turns physical pixels into Xamarin.Forms units. A 1920-pixel
            // width at density 2 gives 960.
            _screenWidth = (int) (mainDisplayInfo.Width / mainDisplayInfo.Density);
            _screenHeight = (int) (mainDisplayInfo.Height / mainDisplayInfo.Density);
            _logger.LogInformation($"Screen width is {_screenWidth} px");
            _logger.LogInformation($"Screen height is {_screenHeight} px");

            _creativePlayer = this.FindByName<VideoView>("creativePlayer");
            _webView1 = this.FindByName<WebView>("htmlRender1");
            _webView2 = this.FindByName<WebView>("htmlRender2");
            _htmlWebViewSource1 = this.FindByName<HtmlWebViewSource>("htmlWebViewSource1");
            _htmlWebViewSource2 = this.FindByName<HtmlWebViewSource>("htmlWebViewSource2");
            _splashScreenImage = this.FindByName<Image>("splashScreen");
            _splashScreenLayout = this.FindByName<StackLayout>("splashDiv");
            _uniqueCodeLabel = this.FindByName<Label>("uniqueCode");
            _connectionIndicator = this.FindByName<Label>("connectionIndicator");
            _downloadIndicator = this.FindByName<Label>("downloadIndicator");
            _playlistIndicator = this.FindByName<Label>("playlistIndicator");
            _playerVersionLabel = this.FindByName<Label>("playerVersion");
            _macDuidLabel = this.FindByName<Label>("macDuid");

            _playbackManager = playbackManager;
            _appSettingsManager = appSettingsManager;
            _jsonSerializerSettings = new JsonSerializerSettings()
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                }
            };

            _logger.LogInformation("Starting player");

            // The splash image is set on the main thread because the page may be constructed
            // before the UI is ready to take changes from other threads.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Initialize with static app fallback
                _splashScreenImage.Source = ImageSource.FromFile(_appStaticFallbackImage);
            });

            // The connection is opened on the thread pool so the constructor returns without
            // waiting for it. The API key comes from app settings.
            Task.Run(() =>
            {
                string apiKey = _appSettingsManager.GetSettings(Constants.ApiKey);
                _playbackManager.InitializeConnection(apiKey);
            });

            // HANDLERS
            playerStateStore.RegistrationDuidFetchedEvent += OnRegistrationDuidFetchedEvent;
            // The store's events drive the page. Each handler hops to the main thread itself
            // wherever it touches controls.
            playerStateStore.ChangeInternetConnectEvent += OnChangeInternetConnectEvent;
            playerStateStore.NewPlaylistEvent += OnNewPlaylistEvent;
            playerStateStore.MediaFilesStartDownloadingEvent += OnMediaFilesStartDownloadingEvent;
            playerStateStore.MediaFilesEndDownloadingEvent += OnMediaFilesEndDownloadingEvent;
            playerStateStore.RestartApplicationEvent += OnRestartApplicationEvent;
            playerStateStore.PlayerVersionSetEvent += OnPlayerVersionSetEvent;
            // Handlers returning Task are wrapped in async lambdas to fit the void event
            // delegates. The event raiser therefore does not wait for them to finish.
            playerStateStore.PlaybackStartEvent += async (sender, e) => await OnPlaybackStartEvent(sender, e);
            playerStateStore.PlaybackStopEvent += OnPlaybackStopEvent;
            playerStateStore.ProcessPopEvent += async (sender, e) => await OnProcessPopEvent(sender, e);
        }

        /// <summary>
        /// Runs the base page logic, then forwards to the view model. A failing cast or view-model
        /// call is logged and swallowed, so the page still appears.
        /// </summary>
        private void OnAppearing(object sender, EventArgs e)
        {
            base.OnAppearing();
            try
            {
                ((CreativePlayerViewModel)BindingContext).OnAppearing();
            }
            catch (Exception exception)
            {
                _logger.LogInformation(exception, "[Fatal]. Error inside OnAppearing");
            }
        }

        /// <summary>
        /// The DUID is read on the raising thread. Only the label updates run on the main thread.
        /// The code label shows the registration id after a fixed prefix.
        /// </summary>
        private void OnRegistrationDuidFetchedEvent(object sender, string registrationId)
        {
            var macAddress = _playerStateStore.GetPlayerDuid();
            Device.BeginInvokeOnMainThread(() =>
            {
                _uniqueCodeLabel.Text = "LVD-" + registrationId;

                if (_useMacAddressAsDuid)
                {
                    _macDuidLabel.Text = "MAC address: " + macAddress;
                }
            });
        }

        /// <summary>
        /// Schedules the creative that follows the current one, executeInMilliseconds from now.
        /// Returning at once when ContinuePlayback is false is what ends the chain. Example: the
        /// current creative lasts 15 s, so this is called with 15000 and asks for the creative due
        /// 15 s ahead.
        /// </summary>
        public void PlayNextCreative(int executeInMilliseconds)
        {
            if (!_playbackManager.ContinuePlayback())
            {
                _logger.LogInformation("Exit playNextCreative()");
                return;
            }

            var nextCreativeToBePlayed = DateTime.Now.AddMilliseconds(executeInMilliseconds);
            // Blocks until the manager answers. When called through Task.Run in the chain, an
            // exception here faults that task, and the continuation below reports it and retries.
            var playerDto = _playbackManager.GetCurrentAdvertisementsForPlayout(nextCreativeToBePlayed, true).GetAwaiter().GetResult();

            if (playerDto.Advertisement.GetCreativeType() == CreativeType.Html)
            {
                WebView displayWebView = null;
                HtmlWebViewSource htmlWebViewSource = null;

                // HTML Alternate between active and background
                htmlCounter++;
                // Example: the start handler loaded HTML into view 1 with the counter at 1. The
                // next HTML raises it to 2, which is even, so view 2. A third HTML makes 3, so
                // view 1 again, while view 2 still shows.
                if (htmlCounter % 2 == 1)
                {
                    displayWebView = _webView1;
                    htmlWebViewSource = _htmlWebViewSource1;
                }
                else
                {
                    displayWebView = _webView2;
                    htmlWebViewSource = _htmlWebViewSource2;
                }

                // StartTimer callbacks run on the main thread, and returning false makes each
                // timer fire once. This one fires HtmlPreloadInMilliseconds before the slot.
                Device.StartTimer(TimeSpan.FromMilliseconds(executeInMilliseconds - HtmlPreloadInMilliseconds), () =>
                {
                    // If the creative file is not on disk, the preload is skipped and the view
                    // keeps its old content. The swap timer still runs and shows that view when
                    // the slot starts. Once playback has stopped, nothing is loaded.
                    if (!_playbackManager.ContinuePlayback() || !_localFileSystem.CheckIfFileExists(playerDto.Advertisement.Url))
                    {
                        return false;
                    }

                    // It seems that we have to reset source to reload html char wise.
                    using (StreamReader sr = new StreamReader(playerDto.Advertisement.Url))
                    {
                        string htmlContent = sr.ReadToEnd();
                        // Both the view's Source and the source's Html are cleared before the new
                        // content is set.
                        displayWebView.Source = null;

                        htmlWebViewSource.Html = null;
                        // The base URL becomes the creative's folder, so relative assets in the
                        // page resolve next to index.html. A path ending "c1/index.html" gives a
                        // base ending "c1/".
                        string root = playerDto.Advertisement.Url.Replace("index.html", "");
                        htmlWebViewSource.BaseUrl = @"file:///" + root;
                        htmlWebViewSource.Html = htmlContent;
                        displayWebView.Source = htmlWebViewSource;
                    }

                    // Plain HTML creatives need no messages. The swap timer alone shows them.
                    if (!playerDto.Advertisement.IsProgrammatic)
                    {
                        return false;
                    }

                    // Offsets are counted from the preload, which runs 3000 ms before the slot.
                    // The configuration goes at 500 ms and PLAY at 2700 ms, that is, 300 ms before
                    // the view is made visible.
                    Dictionary<string, object> programmaticConfiguration = playerDto.GetProgrammaticConfiguration();
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        PostPlayerConfigurationEventToHtml(displayWebView, programmaticConfiguration, playerDto.Advertisement.CreativeId);
                        return false;
                    });

                    Device.StartTimer(TimeSpan.FromMilliseconds(2700), () =>
                    {
                        PostPlayEventToHtml(displayWebView);
                        return false;
                    });

                    return false;
                });
            }

            // Swap timer. It fires when the slot begins, on the main thread, and also queues the
            // next link of the chain.
            Device.StartTimer(TimeSpan.FromMilliseconds(executeInMilliseconds), () =>
            {
                // Once playback has stopped, the creative scheduled before the stop is not shown.
                if (!_playbackManager.ContinuePlayback())
                {
                    return false;
                }

                if (playerDto.Advertisement.GetCreativeType() == CreativeType.Html)
                {
                    // Force Pause over the media player, we will play HTML in memory
                    try
                    {
                        ((CreativePlayerViewModel)BindingContext).PausePlayer();
                    }
                    catch (Exception e)
                    {
                        _logger.LogInformation(e, "[Fatal]. Error inside PausePlayer()");
                    }

                    // A zero size takes the video view out of the way of the web view chosen
                    // below.
                    _creativePlayer.HeightRequest = 0;
                    _creativePlayer.WidthRequest = 0;

                    // Alternate by visibility
                    if (htmlCounter % 2 == 1)
                    {
                        _webView1.IsVisible = true;
                        _webView2.IsVisible = false;
                    }
                    else
                    {
                        _webView1.IsVisible = false;
                        _webView2.IsVisible = true;
                    }
                }
                else
                {
                    // Restore visibility of player and fade out HTML engine
                    if (_webView1.IsVisible || _webView2.IsVisible)
                    {
                        _webView1.IsVisible = false;
                        _htmlWebViewSource1.Html = null;
                        _webView1.Source = _htmlWebViewSource1;
                        _webView2.IsVisible = false;
                        _htmlWebViewSource2.Html = null;
                        _webView2.Source = _htmlWebViewSource2;
                        htmlCounter = 0;
                    }

                    // The view model switches the video player to the new file. A failure is
                    // logged and the chain still continues.
                    try
                    {
                        ((CreativePlayerViewModel)BindingContext).ChangeCreative(playerDto.Advertisement.Url);
                    }
                    catch (Exception e)
                    {
                        _logger.LogInformation(e, "[Fatal]. Error inside PlayNextCreative.ChangeCreative()");
                    }

                    // The size is written only when it differs, so consecutive videos do not
                    // trigger a relayout.
                    if (!(_creativePlayer.WidthRequest == _screenWidth && _creativePlayer.HeightRequest == _screenHeight))
                    {
                        _creativePlayer.WidthRequest = _screenWidth;
                        _creativePlayer.HeightRequest = _screenHeight;

                    }
                }

                // Execute task after duration
                int playNextCreativeInMilliseconds = (int)(playerDto.Advertisement.Length * 1000);
                // A faulted run is reported with the player identity and then retried in 100 ms,
                // and so is a faulted retry. Without the retry the chain stops and playback freezes.
                Action<Task> onPlayNextCreativeDone = null;
                // The delegate is declared as null first so its own body can attach it to the
                // retry task. The retry then gets the same reporting. The report to App Center
                // Crashes carries the DUID, organization id and version.
                onPlayNextCreativeDone = (task) =>
                {
                    if (task.IsFaulted)
                    {
                        _logger.LogError($"Error occured inside PlayNextCreative. {task.Exception.InnerException}");
                        var customData = new Dictionary<string, string>();
                        customData.TryAdd("duid", _playerStateStore.GetPlayerDuid());
                        customData.TryAdd("organizationId", _playerStateStore.GetOrganizationId().ToString());
                        customData.TryAdd("version", _playerStateStore.GetPlayerVersion());
                        Crashes.TrackError(task.Exception, customData);

                        // Schedule to play next creative after 100ms. Otherwise app crashes.
                        Task.Run(() => PlayNextCreative(100)).ContinueWith(onPlayNextCreativeDone);
                    }
                };
                // The next link runs on the thread pool. Its timers run on the main thread, so
                // each swap adds exactly one new scheduled call.
                Task.Run(() => PlayNextCreative(playNextCreativeInMilliseconds)).ContinueWith(onPlayNextCreativeDone);

                // One record is queued per creative that actually reaches its slot.
                if (_popEnabled)
                {
                    AddPopRecordInMemory(playerDto.Advertisement);
                }

                return false;
            });
        }

        /// <summary>
        /// This method starts the playback chain only when nothing is playing yet. If the video
        /// player reports playing, either web view holds HTML or a start since the last stop has
        /// taken the chain, it returns, so a second start event does not launch a parallel chain.
        /// </summary>
        private async Task OnPlaybackStartEvent(object sender, EventArgs e)
        {
            _logger.LogInformation("OnPlaybackStartEvent invoked.");
            var isContentPlaying = false;
            try
            {
                isContentPlaying = ((CreativePlayerViewModel)BindingContext).IsPlayerPlayingContent();
            }
            catch (Exception exception)
            {
                _logger.LogInformation(exception, "[Fatal]. Error inside OnPlaybackStartEvent.IsPlayerPlayingContent()");
                isContentPlaying = false;
            }
            // An HTML creative counts as on screen while either source still holds markup. The
            // video-after-HTML branch and the stop handler set both to null.
            var isHtmlCreativePlaying = !string.IsNullOrEmpty(_htmlWebViewSource1.Html) || !string.IsNullOrEmpty(_htmlWebViewSource2.Html);
            // The chain is taken in the same step as the test, since the video player and the web
            // views show a start only after an await and a main-thread hop; a start event that
            // arrives together with this one finds it taken. The stop event gives it back.
            if (isContentPlaying || isHtmlCreativePlaying || Interlocked.Exchange(ref _playbackChainTaken, 1) == 1)
            {
                _logger.LogInformation($"Will not continue with flow. isContentPlaying: {isContentPlaying}, isHtmlCreativePlaying: {isHtmlCreativePlaying}");
                return;
            }
            _logger.LogInformation("Playback starting");

            // The splash is hidden on the main thread, since this handler may run elsewhere.
            Device.BeginInvokeOnMainThread(() =>
            {
                _splashScreenImage.Source = null;
                _splashScreenLayout.IsVisible = false;
                _creativePlayer.IsVisible = true;
            });

            var nextCreativeToBePlayed = DateTime.Now;
            // Asks for the creative due now and awaits it instead of blocking, unlike
            // PlayNextCreative.
            var playerDto = await _playbackManager.GetCurrentAdvertisementsForPlayout(nextCreativeToBePlayed, true);

            _logger.LogInformation(
                $"About to start playback. creativeId: {playerDto.Advertisement.CreativeId}, " +
                $"type: {playerDto.Advertisement.GetCreativeType()}, " +
                $"duration: {playerDto.Advertisement.Length} sec, " +
                $"isFallback: {playerDto.Advertisement.IsFallback} .");
            if (playerDto.Advertisement.GetCreativeType() == CreativeType.Html)
            {
                // The first HTML creative always goes into view 1, and the counter is raised to 1
                // before PlayNextCreative runs. That keeps the odd and even alternation in
                // PlayNextCreative in step, so the next HTML loads into view 2.
                htmlCounter++;
                // The first HTML creative is loaded and shown immediately, with no preload window,
                // so there is no web view to alternate from.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // If the creative file is not on disk, view 1 is left as it is, as the preload
                    // in PlayNextCreative does.
                    if (!_localFileSystem.CheckIfFileExists(playerDto.Advertisement.Url))
                    {
                        return;
                    }

                    using (StreamReader sr = new StreamReader(playerDto.Advertisement.Url))
                    {
                        string htmlContent = sr.ReadToEnd();
                        string root = playerDto.Advertisement.Url.Replace("index.html", "");
                        _htmlWebViewSource1.BaseUrl = @"file:///" + root;
                        _htmlWebViewSource1.Html = htmlContent;
                        _webView1.Source = _htmlWebViewSource1;
                        _webView1.IsVisible = true;
                    }

                    // Here the page is visible at once. The configuration goes 500 ms after load
                    // and PLAY 200 ms after that, 700 ms after load.
                    if (playerDto.Advertisement.IsProgrammatic)
                    {
                        Dictionary<string, object> programmaticConfiguration = playerDto.GetProgrammaticConfiguration();
                        // As in the preload, the configuration is sent 500 ms after the load, once
                        // the page can take it.
                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                        {
                            PostPlayerConfigurationEventToHtml(_webView1, programmaticConfiguration, playerDto.Advertisement.CreativeId);
                            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                            {
                                PostPlayEventToHtml(_webView1);
                                return false;
                            });
                            return false;
                        });
                    }
                });
            }
            else
            {
                // Video gets the full-screen size before it starts. PlayNextCreative later resizes
                // it only if it differs.
                _creativePlayer.WidthRequest = _screenWidth;
                _creativePlayer.HeightRequest = _screenHeight;

                try
                {
                    ((CreativePlayerViewModel)BindingContext).StartPlayback(playerDto.Advertisement.Url);
                }
                catch (Exception exception)
                {
                    _logger.LogInformation(exception, "[Fatal]. Error inside OnPlaybackStartEvent.StartPlayback()");
                }
            }

            // The first creative is recorded like every later one. Its record is added shortly
            // before it ends.
            if (_popEnabled)
            {
                AddPopRecordInMemory(playerDto.Advertisement);
            }

            // The first scheduled slot begins when this creative ends. For a 10 s creative the
            // next swap is at 10000 ms, and an HTML successor is preloaded at 7000 ms.
            int playNextCreativeInMilliseconds = (int)(playerDto.Advertisement.Length * 1000);
            PlayNextCreative(playNextCreativeInMilliseconds);
        }
        private void OnPlaybackStopEvent(object sender, EventArgs e)
        {
            _logger.LogInformation("Playback stopping");
            // The flag is released first, so a start event after this stop can take the chain
            // again. The old chain's timers see ContinuePlayback and stop scheduling once the
            // manager reports that playback is over.
            Interlocked.Exchange(ref _playbackChainTaken, 0);
            try
            {
                ((CreativePlayerViewModel)BindingContext).StopPlayback();
            }
            catch (Exception exception)
            {
                _logger.LogInformation(exception, "[Fatal]. Error inside OnPlaybackStopEvent.StopPlayback()");
            }

            // All stop-related UI changes run together on the main thread, and the splash image is
            // restored last.
            Device.BeginInvokeOnMainThread(() =>
            {
                // The web views are emptied as when a video follows HTML, so a later start event
                // does not take the stopped HTML for a creative on screen.
                _webView1.IsVisible = false;
                _htmlWebViewSource1.Html = null;
                _webView1.Source = _htmlWebViewSource1;
                _webView2.IsVisible = false;
                _htmlWebViewSource2.Html = null;
                _webView2.Source = _htmlWebViewSource2;
                htmlCounter = 0;
                _creativePlayer.IsVisible = false;
                _splashScreenImage.Source = ImageSource.FromFile(_appStaticFallbackImage);
                _splashScreenLayout.IsVisible = true;
            });
        }

        /// <summary>
        /// Queues a proof-of-play record for a creative that is starting now. The start time is
        /// truncated to whole UTC seconds, so 12:00:05.730 becomes 12:00:05. The record is added
        /// only when the timer fires, 100 ms before the creative ends. For a 15 s creative, that is
        /// 14900 ms.
        /// </summary>
        private void AddPopRecordInMemory(AdDto ad)
        {
            // We store POP in memory because it's faster than Persistence and it's less likely to loose records.
            // If POP is not able to send it to server, then POP will be lost.

            var utcNow = DateTime.UtcNow;
            var startedOnUtc = new DateTime(
                utcNow.Year,
                utcNow.Month,
                utcNow.Day,
                utcNow.Hour,
                utcNow.Minute,
                utcNow.Second);
            Device.StartTimer(TimeSpan.FromMilliseconds((int)(ad.Length * 1000) - 100/* 100ms is to make sure it will save before next play next is triggered */), () =>
            {
                // The duration is the length truncated to whole seconds, and the playlist time is
                // converted to UTC.
                var pop = new PlayerPopRequest
                {
                    CampaignId = ad.CampaignId,
                    GoalId = ad.GoalId,
                    CreativeId = ad.CreativeId,
                    CreativeDuration = (int)ad.Length,
                    PlayStartedOn = startedOnUtc,
                    PlaylistPlayTime = ad.PlayTime.ToUniversalTime()
                };
                playerPops.Add(pop);
                return false;
            });
        }

        /// <summary>
        /// Offline shows a red indicator. Online just hides it.
        /// </summary>
        private void OnChangeInternetConnectEvent(object sender, bool connection)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (connection)
                {
                    _connectionIndicator.IsVisible = false;
                }
                else
                {
                    _connectionIndicator.TextColor = Color.Red;
                    _connectionIndicator.IsVisible = true;
                }
            });
        }

        /// <summary>
        /// Each new-playlist event flips the indicator, so two events in a row leave it hidden
        /// again.
        /// </summary>
        private void OnNewPlaylistEvent(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (_playlistIndicator.IsVisible)
                {
                    _playlistIndicator.IsVisible = false;
                }
                else
                {
                    _playlistIndicator.IsVisible = true;
                }
            });
        }

        /// <summary>
        /// Shown while media files download. The end event hides it.
        /// </summary>
        private void OnMediaFilesStartDownloadingEvent(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                _downloadIndicator.IsVisible = true;
            });
        }

        private void OnMediaFilesEndDownloadingEvent(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                _downloadIndicator.IsVisible = false;
            });
        }

        /// <summary>
        /// The restart is delegated entirely to the platform command service.
        /// </summary>
        private void OnRestartApplicationEvent(object sender, EventArgs e)
        {
            _logger.LogInformation("Player is about to be restarted");
            _playerCommandService.ExecutePlayerRestart();
        }

        /// <summary>
        /// The buffer is swapped before the await, so records added during the upload are kept for
        /// the next flush. Records in a failed batch are not put back.
        /// </summary>
        private async Task OnProcessPopEvent(object sender, EventArgs e)
        {
            _logger.LogInformation($"Process POP event recived. There are {playerPops.Count} pops in memory");
            var currentPops = playerPops;

            // New scope to store pop
            playerPops = new List<PlayerPopRequest>();

            // An empty batch skips the pop manager call entirely.
            if (currentPops.Any())
            {
                try
                {
                    await _popManager.ProcessPopsComingFromPlayerAsync(currentPops);
                }
                catch (Exception x)
                {
                    _logger.LogWarning("Error occured while ProcessPopsComingFromPlayerAsync. Exception: " +
                                       x.Message + ", Stack: " + x.StackTrace);
                }
            }
        }

        /// <summary>
        /// The version label appears for 15 seconds after each version event, then hides itself.
        /// </summary>
        private void OnPlayerVersionSetEvent(object sender, string playerVersion)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                _playerVersionLabel.Text = "Version: " + playerVersion;
                _playerVersionLabel.IsVisible = true;

                Device.StartTimer(TimeSpan.FromSeconds(15), () =>
                {
                    _playerVersionLabel.IsVisible = false;
                    return false;
                });
            });
        }

        /// <summary>
        /// Inventory and DUID are read before the main-thread hop. Each known key is copied with
        /// ToString, and a missing key becomes an empty string. Key matching is exact, so
        /// "defaultimpressionMultiplier" must appear with that casing.
        /// </summary>
        private void PostPlayerConfigurationEventToHtml(WebView webView, Dictionary<string, object> programmaticConfiguration, string creativeId)
        {
            var inventory = _playerStateStore.GetInventoryData();
            var duid = _playerStateStore.GetPlayerDuid();

            Device.BeginInvokeOnMainThread(() =>
            {
                var playerConfigurationEvent = new PlayerConfigurationProgrammaticEvent
                {
                    EventType = "PLAYER_CONFIGURATION",
                    Device = "Android",
                    Uuid = programmaticConfiguration.Any(a => a.Key == "uuid")
                        ? programmaticConfiguration["uuid"].ToString()
                        : string.Empty,
                    ReplacementMediaUrl = programmaticConfiguration.Any(a => a.Key == "replacementMediaUrl")
                        ? programmaticConfiguration["replacementMediaUrl"].ToString()
                        : string.Empty,
                    ReplacementMediaType = programmaticConfiguration.Any(a => a.Key == "replacementMediaType")
                        ? programmaticConfiguration["replacementMediaType"].ToString()
                        : string.Empty,
                    Url = programmaticConfiguration.Any(a => a.Key == "url")
                        ? programmaticConfiguration["url"].ToString()
                        : string.Empty,
                    CampaignId = programmaticConfiguration.Any(a => a.Key == "campaignId")
                        ? programmaticConfiguration["campaignId"].ToString()
                        : string.Empty,
                    DefaultImpressionsMultiplier = null,
                    Domain = programmaticConfiguration.Any(a => a.Key == "domain")
                        ? programmaticConfiguration["domain"].ToString()
                        : string.Empty,
                    OrgId = programmaticConfiguration.Any(a => a.Key == "orgId")
                        ? programmaticConfiguration["orgId"].ToString()
                        : string.Empty,
                    Inventory = inventory,
                    PlayerId = duid,
                    CreativeId = creativeId
                };

                // A non-empty multiplier is parsed as an int, so "3" gives 3. An empty or missing
                // value leaves it null.
                if (programmaticConfiguration.Any(a => a.Key == "defaultimpressionMultiplier"))
                {
                    var dimStr = programmaticConfiguration["defaultimpressionMultiplier"].ToString();
                    if (!string.IsNullOrEmpty(dimStr))
                    {
                        playerConfigurationEvent.DefaultImpressionsMultiplier = int.Parse(dimStr);
                    }
                }

                var jsonStrPostMessage = JsonConvert.SerializeObject(playerConfigurationEvent, _jsonSerializerSettings);
                // The JSON is wrapped as a single-quoted JavaScript string by
                // JsonConvert.ToString, which escapes any quotes it contains. The page receives it
                // as a string message.
                webView.Eval("window.postMessage(" + JsonConvert.ToString(jsonStrPostMessage, '\'') + ", '*')");
            });
        }

        /// <summary>
        /// Sends the PLAY message. This method does not hop to the main thread itself; its callers
        /// are StartTimer callbacks, which already run there.
        /// </summary>
        private void PostPlayEventToHtml(WebView webView)
        {
            var playEvent = new BaseProgrammaticEvent
            {
                EventType = "PLAY",
                Device = "Android"
            };
            var jsonStrPostMessage = JsonConvert.SerializeObject(playEvent, _jsonSerializerSettings);
            // The payload is built from two fixed values, so it is placed directly inside single
            // quotes.
            webView.Eval("window.postMessage('" + jsonStrPostMessage + "', '*')");
        }
    }
}
