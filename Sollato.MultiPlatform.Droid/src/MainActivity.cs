/*
 * Hosts the Xamarin.Forms app in a full-screen, landscape, always-on activity and keeps the system
 * bars hidden by reapplying immersive flags whenever their visibility changes. Startup initializes
 * Essentials and Forms, starts crash and analytics reporting, registers three global exception
 * hooks, configures Serilog from settings, loads the app and then drops device-admin rights. Each
 * exception hook reports the error with player identity properties and then asks the player
 * command service to restart the player. Kiosk mode uses a device-admin request whose result
 * returns through OnActivityResult and then starts or stops lock task mode.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.App.Admin;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Sollato.MultiPlatform.Droid.Logger;
using Sollato.MultiPlatform.Droid.Receivers;
using Sollato.MultiPlatform.Models.Requests;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Sollato.MultiPlatform.Services;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using ILogger = Serilog.ILogger;

namespace Sollato.MultiPlatform.Droid
{
    /// <summary>
    /// ScreenSize and Orientation config changes are handled in place, so rotation or resizing does
    /// not recreate the activity and rerun OnCreate.
    /// </summary>
    [Activity(Label = "Sollato.MultiPlatform", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Landscape)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Request code passed to StartActivityForResult when asking for device admin;
        /// OnActivityResult matches it to route the answer to PostSetKioskMode.
        /// </summary>
        public const int RequestCodeEnableAdmin = 15;

        [Obsolete]
        protected override void OnCreate(Bundle savedInstanceState)
        {
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;
            
            // Window flags and the visibility handler are set before base.OnCreate so the first
            // frame is already full-screen with the screen kept on.
            Window.AddFlags(WindowManagerFlags.Fullscreen);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            
            HideNavAndStatusBar();
            Window.DecorView.SystemUiVisibilityChange += OnSystemUiVisibilityChange;   

            base.OnCreate(savedInstanceState);

            RequestedOrientation = ScreenOrientation.Landscape;
            
            // Both Forms and Essentials must be initialized before SetKioskMode, which reads
            // Xamarin.Forms.Forms.Context.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            
            AppCenter.Start("APPCENTER_APP_SECRET",
                typeof(Analytics), typeof(Crashes));

            var settings = new AppSettingsManager();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += HandleAndroidEnvException;
            
            // A missing or unparsable setting leaves useMacAddressAsDuid false, so the logger
            // falls back to the non-MAC identity.
            bool.TryParse(settings.GetSettings("useMacAddressAsDuid"), out var useMacAddressAsDuid);
            Serilog.Log.Logger = LoggerFactory.CreateSerilogConfiguration(useMacAddressAsDuid);

            // The logger is assigned before this call because the App receives the global Serilog
            // instance.
            LoadApplication(new App(Serilog.Log.Logger));
            
            // Passing false removes any active admin registration at every start, so kiosk mode is
            // off until SetKioskMode(true) is called.
            SetKioskMode(false);
            
            
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Forwards the results so that permission requests made through Xamarin.Essentials can
            // complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        private void HideNavAndStatusBar()
        {
            // New flags are OR-ed onto the current visibility, keeping bits that are already set.
            var option = (int) Window.DecorView.SystemUiVisibility;
            option |= (int) SystemUiFlags.LowProfile;
            option |= (int) SystemUiFlags.Fullscreen;
            option |= (int) SystemUiFlags.HideNavigation;
            // ImmersiveSticky lets a swipe show the bars briefly without clearing the hidden
            // state.
            option |= (int) SystemUiFlags.ImmersiveSticky;
            option |= (int) SystemUiFlags.LayoutFullscreen;

            Window.DecorView.SystemUiVisibility = (StatusBarVisibility) option;
            
        }
        private void OnSystemUiVisibilityChange(object sender, Android.Views.View.SystemUiVisibilityChangeEventArgs e)
        {
            // Reapplies the flags whenever the system changes bar visibility, so bars that appear
            // are hidden again.
            HideNavAndStatusBar();
        }


        //kiosk
        [Obsolete]
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            // Only the device-admin request started by SetKioskMode is handled here; every other
            // request code goes to the base class.
            if (requestCode == RequestCodeEnableAdmin)
            {
                // feedback from enabling lock task
                PostSetKioskMode(resultCode == Result.Ok);
            }
            else
            {
                base.OnActivityResult(requestCode, resultCode, data);
            }
        }

        
        [Obsolete]
        void PostSetKioskMode(bool enable)
        {
            if (enable)
            {
                // manage to start app in fullscreen mode
                // only device owner app is allowed to do so
                // in all other cases a screen pinning dialog will be shown
                ComponentName componentName = new ComponentName(Xamarin.Forms.Forms.Context.ApplicationContext, Java.Lang.Class.FromType(typeof(AdminReceiver)));
                var devicePolicyManager = Xamarin.Forms.Forms.Context.GetSystemService(Android.Content.Context.DevicePolicyService).JavaCast<DevicePolicyManager>();
                // Without active admin rights, any current lock task is stopped before
                // StartLockTask is called again.
                if (!devicePolicyManager.IsAdminActive(componentName))
                {
                    ((Activity)Xamarin.Forms.Forms.Context).StopLockTask();
                }
                ((Activity)Xamarin.Forms.Forms.Context).StartLockTask();
            }
            else
            {
                ((Activity) Xamarin.Forms.Forms.Context).StopLockTask();
            }
        }
        [Obsolete]
        public bool SetKioskMode(bool enable)
        {
            // Identifies the admin receiver that is added or removed as device administrator.
            ComponentName componentName = new ComponentName(Xamarin.Forms.Forms.Context.ApplicationContext, Java.Lang.Class.FromType(typeof(AdminReceiver)));
            if (enable)
            {
                // activate device administration
                Intent intent = new Intent(DevicePolicyManager.ActionAddDeviceAdmin);
                intent.PutExtra(DevicePolicyManager.ExtraDeviceAdmin, componentName);
                ((Activity)Xamarin.Forms.Forms.Context).StartActivityForResult(intent, RequestCodeEnableAdmin);
                // Returns false because the user's answer arrives later through OnActivityResult,
                // not here.
                return false;
            }
            else
            {
                // deactivate device administration
                DevicePolicyManager devicePolicyManager = (DevicePolicyManager)Xamarin.Forms.Forms.Context.GetSystemService(Context.DevicePolicyService);
                // Deactivation happens at once, so this branch reports true.
                devicePolicyManager.RemoveActiveAdmin(componentName);
                return true;
            }
        }

        private static void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            // The command service is resolved before reporting, so the restart below runs even if
            // reporting fails.
            var playerCommand = DependencyService.Get<IPlayerCommandService>();
            
            // Wraps the unobserved task exception with the handler name as message, so reports
            // show which hook caught it.
            var ex = new Exception(nameof(TaskSchedulerOnUnobservedTaskException), unobservedTaskExceptionEventArgs.Exception);

            try
            {
                var errorProperties = GenerateErrorProperties(ex);

                Crashes.TrackError(ex, errorProperties);
            }
            catch (Exception fatalException)
            {
                Crashes.TrackError(fatalException);
            }

            playerCommand.ExecutePlayerRestart();
        }

        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            var playerCommand = DependencyService.Get<IPlayerCommandService>();
            
            // ExceptionObject is cast with as, so a non-Exception object becomes a null inner
            // exception rather than throwing.
            var ex = new Exception(nameof(CurrentDomainOnUnhandledException), unhandledExceptionEventArgs.ExceptionObject as Exception);

            try
            {
                var errorProperties = GenerateErrorProperties(ex);

                Crashes.TrackError(ex, errorProperties);

            }
            catch (Exception fatalException)
            {
                Crashes.TrackError(fatalException);
            }

            playerCommand.ExecutePlayerRestart();
        }

        /// <summary>
        /// Unlike the other two hooks, the Android exception is reported directly without a
        /// wrapper.
        /// </summary>
        private static void HandleAndroidEnvException(object sender, RaiseThrowableEventArgs e)
        {
            var playerCommand = DependencyService.Get<IPlayerCommandService>();

            try
            {
                var errorProperties = GenerateErrorProperties(e.Exception);

                Crashes.TrackError(e.Exception, errorProperties);

            }
            catch (Exception fatalException)
            {
                Crashes.TrackError(fatalException);
            }

            playerCommand.ExecutePlayerRestart();
        }

        private static IDictionary<string, string> GenerateErrorProperties(Exception ex)
        {
            // If a player state store is registered, its identity values are used; otherwise
            // identity is rebuilt from settings and hardware.
            var playerStateStore = DependencyService.Get<IPlayerStateStore>();
            var playerDuid = string.Empty;
            IDictionary<string, string> props = new Dictionary<string, string>();

            if (playerStateStore != null)
            {
                playerDuid = playerStateStore.GetPlayerDuid();

                // The dictionary is new and each key is added once, so TryAdd always succeeds
                // here.
                props.TryAdd("duid", playerDuid);
                // The organization id is included only in this branch; the fallback branch reports
                // just duid and version.
                props.TryAdd("organizationId", playerStateStore.GetOrganizationId().ToString());
                props.TryAdd("version", playerStateStore.GetPlayerVersion());
            }
            else
            {
                var appSettings = new AppSettingsManager();
                
                bool.TryParse(appSettings.GetSettings("useMacAddressAsDuid"), out var useMacAddress);

                var hardwareIdentityManager = new HardwareIdentityManager();

                // The duid comes from hardware identity, with the MAC address used only when the
                // setting parses as true.
                playerDuid = hardwareIdentityManager.GetUniqueId(useMacAddress);
                var version = appSettings.GetSettings("player-version");
                
                // Marks MAC-based identities in the version; for example "player-version" = "2.1"
                // with the flag true gives "2.1-macAddress".
                if (useMacAddress)
                    version += "-macAddress";
                
                props.TryAdd("duid", playerDuid);
                props.TryAdd("version", version);
            }

            return props;
        }

        private static void LogMessage(string message, string duid)
        {
            var client = new RestClient("https://logstash.example:5046");
            // Limits the request to 5000 milliseconds.
            client.Timeout = 5000;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Application", "android");

            // Level is always "Information" and Application always "android", whatever the message
            // is.
            var bodyText = JsonConvert.SerializeObject(new KibanaLogRequest()
            {
                Message = message,
                Level = "Information",
                Application = "android",
                Duid = duid
            });

            request.AddParameter("application/json", bodyText, ParameterType.RequestBody);
            // Sends synchronously and ignores the response, so the caller waits up to the timeout
            // and never sees a failure.
            client.Execute(request);
        }
    }
}
