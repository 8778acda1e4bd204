// Stand-in for the Android sides of Xamarin.Forms and Xamarin.Essentials (there is no Android
// here): Forms.Init puts this device's platform services in place, and the activity shows the
// application's page on the device's screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.Device;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>
    /// Starts Xamarin.Forms on the device.
    /// </summary>
    public static class Forms
    {
        public static Android.Content.Context Context { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new DevicePlatformServices();
            DependencyService.Register<Internals.ISystemResourcesProvider, DeviceSystemResources>();
        }
    }

    /// <summary>
    /// The device's system resources; it adds none.
    /// </summary>
    public class DeviceSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// Runs Xamarin.Forms' work on the device's main thread.
    /// </summary>
    public class DevicePlatformServices : IPlatformServices
    {
        private static readonly HashSet<Timer> _timers = new HashSet<Timer>();

        public bool IsInvokeRequired => MainThread.IsInvokeRequired;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Dark;

        public void BeginInvokeOnMainThread(Action action) => MainThread.Post(action);

        /// <summary>
        /// Runs the callback on the main thread after the interval, and again after each run that
        /// returns true. The timers are kept here while they run, so the collector takes none.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var due = interval < TimeSpan.Zero ? TimeSpan.Zero : interval;
            Timer timer = null;
            timer = new Timer(_ => MainThread.Post(() =>
            {
                if (callback())
                {
                    timer.Change(due, Timeout.InfiniteTimeSpan);
                    return;
                }
                lock (_timers)
                {
                    _timers.Remove(timer);
                }
                timer.Dispose();
            }), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            lock (_timers)
            {
                _timers.Add(timer);
            }
            timer.Change(due, Timeout.InfiniteTimeSpan);
        }

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            return size switch
            {
                NamedSize.Micro => 10,
                NamedSize.Small => 14,
                NamedSize.Large => 22,
                NamedSize.Title => 24,
                _ => 16
            };
        }

        public Color GetNamedColor(string name) => Color.Default;

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input))).Replace("-", "");
            }
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new System.Net.Http.HttpClient().GetStreamAsync(uri);

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public Ticker CreateTicker() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri)
        {
        }

        public void QuitApplication() => Android.Device.Launcher.EndProcess();
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// The activity that shows a Xamarin.Forms application on the device's screen.
    /// </summary>
    public class FormsAppCompatActivity : Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        /// <summary>
        /// Shows the application's page: it appears, then the application starts.
        /// </summary>
        protected void LoadApplication(Application application)
        {
            Application.SetCurrentApplication(application);
            Screen.Show(application.MainPage);
            application.MainPage.SendAppearing();
            application.SendStart();
        }
    }
}

namespace Xamarin.Essentials
{
    /// <summary>
    /// The Android side of Xamarin.Essentials; the player uses none of its device features.
    /// </summary>
    public static class Platform
    {
        public static void Init(Activity activity, Bundle bundle)
        {
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}
