/*
 * Builds the whole player once, in the App constructor. One Serilog-backed logger factory gives
 * each class a logger named for it. The settings, file system, state store, SDK client and the
 * media and playlist managers are made in dependency order and handed on to PlaybackManager,
 * PopManager and finally the SollatoPlayer page. Before the page exists, the bundled fallback
 * image is copied out of the platform resource into the local file system, and two flags from
 * appsettings.json are read for the page.
 */
using System.Net.Http;
using Serilog.Extensions.Logging;
using Sollato.MultiPlatform.Models;
using Sollato.MultiPlatform.PlayerCore.BusinessLogic;
using Sollato.MultiPlatform.PlayerCore.BusinessLogic.EventManagers;
using Sollato.MultiPlatform.PlayerCore.HttpServices;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Sollato.MultiPlatform.PlayerCore.Jobs;
using Sollato.MultiPlatform.PlayerCore.SollaToSdk;
using Sollato.MultiPlatform.PlayerCore.Utils;
using Sollato.MultiPlatform.Services;
using Microsoft.Extensions.Logging;
using Xamarin.Forms;

namespace Sollato.MultiPlatform
{
    /// <summary>
    /// The player application: creates the player's classes, joins them and shows the
    /// SollatoPlayer page.
    /// </summary>
    public class App : Application
    {
        public App(Serilog.ILogger logger)
        {
            var loggerFactory = new SerilogLoggerFactory(logger);
            var appSettingsManager = new AppSettingsManager();
            var localFileSystem = AndroidFileSystem.GetInstance();
            var settingsManager = new SettingsManager(localFileSystem, loggerFactory.CreateLogger<SettingsManager>());
            var playerStateStore = new PlayerStateStore(settingsManager, loggerFactory.CreateLogger<PlayerStateStore>(), appSettingsManager);
            // Registered before anything else asks for it, so
            // DependencyService.Get<IPlayerStateStore> returns this same instance rather than a
            // new one.
            DependencyService.RegisterSingleton<IPlayerStateStore>(playerStateStore);
            var hardwareIdentityManager = new HardwareIdentityManager();
            // Settings missing from appsettings.json come back as null here rather than failing.
            var sollaToSdkClient = new SollaToSdkClient(appSettingsManager.GetSettings(Constants.SollatoApiUrl), appSettingsManager.GetSettings(Constants.SollatoPopApi));
            var mediaFileService = new MediaFileService(new HttpClient(new HttpRetryHandler(new HttpClientHandler())), loggerFactory.CreateLogger<MediaFileService>(), appSettingsManager);
            var mediaFilesEventManager = new MediaFilesEventManager(localFileSystem, mediaFileService, loggerFactory.CreateLogger<MediaFilesEventManager>());
            var playlistEventManager = new PlaylistEventManager(sollaToSdkClient, localFileSystem, playerStateStore, loggerFactory.CreateLogger<PlaylistEventManager>());
            var commandManager = new CommandManager(loggerFactory.CreateLogger<CommandManager>(), playlistEventManager, mediaFilesEventManager, playerStateStore, localFileSystem, settingsManager);
            var playerEventsInteractor = new PlayerEventsInteractor(playerStateStore, loggerFactory.CreateLogger<PlayerEventsInteractor>(), playlistEventManager,
                mediaFilesEventManager, sollaToSdkClient, localFileSystem, commandManager, settingsManager);
            var playbackManager = new PlaybackManager(hardwareIdentityManager, playerStateStore, playerEventsInteractor, playlistEventManager,
                loggerFactory.CreateLogger<PlaybackManager>(), mediaFilesEventManager, sollaToSdkClient, appSettingsManager, localFileSystem,
                loggerFactory.CreateLogger<PlayerStatusHeartbeatJob>(), loggerFactory.CreateLogger<PlaylistReloadJob>(), settingsManager,
                loggerFactory.CreateLogger<CreativesStatusJob>(), loggerFactory.CreateLogger<ApplicationRestartJob>(),
                loggerFactory.CreateLogger<ProcessPopsJob>(), loggerFactory.CreateLogger<InventoryStatusJob>(), commandManager);
            var popManager = new PopManager(playerStateStore, sollaToSdkClient, localFileSystem, loggerFactory.CreateLogger<PopManager>());

            // The splash and the system fallback ad both show this file.
            var staticFallbackImage = localFileSystem.GetStaticFallbackImageFilePath();
            // Needs a platform implementation registered with DependencyService, as the Android
            // project provides through its Dependency attribute. It is resolved on each start, and
            // the fallback file is rewritten every time.
            var staticFallbackService = DependencyService.Get<IStaticFallbackService>();
            localFileSystem.WriteBytes(staticFallbackImage,
                staticFallbackService.DrawableResourceToByteArray(appSettingsManager.GetSettings(Constants.StaticFallbackResourceFileName)));

            // A missing key gives null, and TryParse then gives false. A JSON true comes back from
            // GetSettings as "True", which TryParse accepts because it ignores case.
            bool.TryParse(appSettingsManager.GetSettings("popRecurringJobEnabled"), out var isPopEnabled);
            bool.TryParse(appSettingsManager.GetSettings("useMacAddressAsDuid"), out var useMacAddressAsDuid);

            // The page is made only after the fallback file is written, so the path it gets names
            // a file that already exists.
            MainPage = new SollatoPlayer(playbackManager, playerStateStore, appSettingsManager, popManager, localFileSystem,
                loggerFactory.CreateLogger<SollatoPlayer>(), isPopEnabled, staticFallbackImage, useMacAddressAsDuid);
        }
    }
}
