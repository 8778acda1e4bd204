// Stand-in for the Android device itself: the launcher that starts the app's main activity, the
// main thread that runs posted work in order, and a screen that prints what it shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using LibVLCSharp.Forms.Shared;
using Xamarin.Forms;

namespace Android.Device
{
    /// <summary>
    /// Starts the app's activity marked MainLauncher = true, and starts it again when its process
    /// ends after an alarm was set.
    /// </summary>
    public static class Launcher
    {
        private const string AlarmFileVariable = "ANDROID_STANDIN_ALARM_FILE";

        public static Assembly App { get; private set; }
        public static Activity Activity { get; private set; }

        /// <summary>
        /// The device: runs the app in a process of its own and starts it again while it ends
        /// with an alarm set.
        /// </summary>
        public static int Run(string appAssemblyName, string[] args)
        {
            if (Environment.GetEnvironmentVariable(AlarmFileVariable) != null)
            {
                Start(Assembly.Load(appAssemblyName));
                MainThread.Join();
                return 0;
            }

            var alarmFile = Path.GetTempFileName();
            // Each app has a data folder of its own, where its documents folder lies.
            var appHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "android-device", appAssemblyName);
            Directory.CreateDirectory(Path.Combine(appHome, "Documents"));
            while (true)
            {
                File.Delete(alarmFile);
                var start = new ProcessStartInfo(Environment.ProcessPath);
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
                {
                    start.ArgumentList.Add(Assembly.GetEntryAssembly().Location);
                }
                args.ToList().ForEach(start.ArgumentList.Add);
                start.Environment[AlarmFileVariable] = alarmFile;
                start.Environment["HOME"] = appHome;
                using (var process = Process.Start(start))
                {
                    process.WaitForExit();
                    // Android's AlarmManager fires at its trigger time whether or not the app is
                    // still running. Here an alarm takes effect only after the app's process has
                    // ended. A process that ends without one also ends the device, and Run returns
                    // that process's exit code.
                    if (!File.Exists(alarmFile))
                    {
                        return process.ExitCode;
                    }
                }

                var delay = long.Parse(File.ReadAllText(alarmFile)) - Java.Lang.JavaSystem.CurrentTimeMillis();
                Console.WriteLine("[device] the app ended with an alarm set: starting it again");
                Thread.Sleep(TimeSpan.FromMilliseconds(Math.Max(0, delay)));
            }
        }

        /// <summary>
        /// Creates the main activity on the main thread and calls its OnCreate.
        /// </summary>
        public static Activity Start(Assembly app)
        {
            App = app;
            var activityType = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            MainThread.Start();
            MainThread.Invoke(() =>
            {
                Activity = (Activity)System.Activator.CreateInstance(activityType);
                Activity.Create(null);
            });
            return Activity;
        }

        internal static void SetAlarm(long triggerAtMillis)
        {
            var alarmFile = Environment.GetEnvironmentVariable(AlarmFileVariable);
            // Outside a process started by Run the variable is unset, so the alarm is dropped,
            // where Android would still keep it.
            if (alarmFile != null)
            {
                File.WriteAllText(alarmFile, triggerAtMillis.ToString());
            }
        }

        internal static void EndProcess()
        {
            Console.WriteLine("[device] the app's process ends");
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// The device's main (UI) thread: one thread that runs posted work in order. Work that throws
    /// is handed to AndroidEnvironment.UnhandledExceptionRaiser.
    /// </summary>
    public static class MainThread
    {
        private static readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private static Thread _thread;

        public static bool IsInvokeRequired => Thread.CurrentThread != _thread;

        public static void Post(Action action) => _work.Add(action);

        /// <summary>
        /// Runs the action on the main thread and waits for it.
        /// </summary>
        public static void Invoke(Action action)
        {
            if (!IsInvokeRequired)
            {
                action();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
            {
                throw error;
            }
        }

        internal static void Start()
        {
            lock (_work)
            {
                if (_thread != null)
                {
                    return;
                }

                _thread = new Thread(Loop) { Name = "main", IsBackground = true };
                _thread.Start();
            }
        }

        internal static void Join() => _thread.Join();

        private static void Loop()
        {
            // The loop goes on after any exception, whether or not a handler is attached to
            // UnhandledExceptionRaiser. On Android, an exception the main thread leaves unhandled
            // ends the app unless a handler marks it handled.
            foreach (var action in _work.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Runtime.AndroidEnvironment.Raise(e);
                }
            }
        }
    }

    /// <summary>
    /// The device's screen: prints what the page shows each time it changes, and each script a
    /// web view is asked to run.
    /// </summary>
    public static class Screen
    {
        private static Page _page;
        private static string _shown = string.Empty;
        private static int _renderPosted;

        internal static void Show(Page page)
        {
            _page = page;
            foreach (var element in Elements(page))
            {
                element.PropertyChanged += (s, e) => Changed();
                if (element is WebView webView)
                {
                    webView.EvalRequested += (s, e) => Console.WriteLine($"[screen] {webView.StyleId} runs: {e.Script}");
                    WatchSource(webView);
                }
                if (element is VideoView videoView)
                {
                    videoView.PropertyChanged += (s, e) => WatchPlayer(videoView, e.PropertyName);
                }
            }
            Changed();
        }

        private static void WatchSource(WebView webView)
        {
            webView.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == WebView.SourceProperty.PropertyName && webView.Source != null)
                {
                    webView.Source.PropertyChanged -= SourceChanged;
                    webView.Source.PropertyChanged += SourceChanged;
                }
            };
            if (webView.Source != null)
            {
                webView.Source.PropertyChanged += SourceChanged;
            }
        }

        private static void SourceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) => Changed();

        private static void WatchPlayer(VideoView videoView, string propertyName)
        {
            if (propertyName == VideoView.MediaPlayerProperty.PropertyName && videoView.MediaPlayer != null)
            {
                videoView.MediaPlayer.Playing += (s, e) => Changed();
                videoView.MediaPlayer.Paused += (s, e) => Changed();
                videoView.MediaPlayer.Stopped += (s, e) => Changed();
                videoView.MediaPlayer.MediaChanged += (s, e) => Changed();
            }
        }

        private static void Changed()
        {
            if (Interlocked.Exchange(ref _renderPosted, 1) == 0)
            {
                MainThread.Post(Render);
            }
        }

        private static void Render()
        {
            Interlocked.Exchange(ref _renderPosted, 0);
            var text = new StringBuilder();
            foreach (var element in Elements(_page).OfType<VisualElement>().Where(IsShown))
            {
                switch (element)
                {
                    case Label label:
                        text.AppendLine($"  label {label.StyleId}: \"{label.Text}\" ({label.TextColor.ToHex()})");
                        break;
                    case Image image:
                        text.AppendLine($"  image {image.StyleId}: {(image.Source as FileImageSource)?.File}");
                        break;
                    case WebView webView when webView.Source is HtmlWebViewSource source:
                        var html = source.Html ?? string.Empty;
                        text.AppendLine($"  web view {webView.StyleId}: \"{html.Substring(0, Math.Min(60, html.Length))}\" base {source.BaseUrl}");
                        break;
                    case VideoView videoView:
                        var player = videoView.MediaPlayer;
                        text.AppendLine($"  video view {videoView.StyleId} {videoView.WidthRequest}x{videoView.HeightRequest}: {player?.Media?.Mrl} ({player?.State})");
                        break;
                }
            }

            if (text.ToString() != _shown)
            {
                _shown = text.ToString();
                Console.WriteLine($"[screen] {DateTime.Now:HH:mm:ss.fff}{Environment.NewLine}{_shown}");
            }
        }

        private static bool IsShown(VisualElement element)
        {
            for (Element current = element; current != null; current = current.Parent)
            {
                if (current is VisualElement visual && !visual.IsVisible)
                {
                    return false;
                }
            }
            return true;
        }

        private static IEnumerable<Element> Elements(Element element)
        {
            yield return element;
            var children = element switch
            {
                ContentPage page => new[] { page.Content },
                Layout<View> layout => layout.Children.ToArray(),
                _ => Array.Empty<View>()
            };
            foreach (var child in children.Where(c => c != null).SelectMany(Elements))
            {
                yield return child;
            }
        }
    }
}
