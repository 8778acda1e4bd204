// Stand-in for the Android device's API (there is no Android here): only the classes and members
// the player's Android head calls, doing their work on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Java.Lang
{
    /// <summary>
    /// Base of the objects the device hands out.
    /// </summary>
    public class Object
    {
    }

    /// <summary>
    /// A class, named by its .NET type.
    /// </summary>
    public class Class : Object
    {
        private Class(Type type)
        {
            Type = type;
        }

        public Type Type { get; }

        public static Class FromType(Type type) => new Class(type);
    }

    /// <summary>
    /// The device's clock.
    /// </summary>
    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Android.Runtime
{
    /// <summary>
    /// Marks a parameter whose values come from a generated enum.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }

    /// <summary>
    /// An exception the device's main thread did not handle.
    /// </summary>
    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>
    /// Raises the exceptions the main thread did not handle.
    /// </summary>
    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static void Raise(Exception exception)
        {
            UnhandledExceptionRaiser?.Invoke(null, new RaiseThrowableEventArgs(exception));
        }
    }

    /// <summary>
    /// Casts of the objects the device hands out.
    /// </summary>
    public static class Extensions
    {
        public static T JavaCast<T>(this Java.Lang.Object instance) where T : class => (T)(object)instance;
    }
}

namespace Android.OS
{
    /// <summary>
    /// Saved state of an activity; the device keeps none.
    /// </summary>
    public class Bundle
    {
    }

    /// <summary>
    /// The app's process.
    /// </summary>
    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;

        /// <summary>
        /// Ends the process; an alarm set before is handed to the launcher, which starts the app again.
        /// </summary>
        public static void KillProcess(int pid)
        {
            Device.Launcher.EndProcess();
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    /// <summary>
    /// Knows the launch intent of the app.
    /// </summary>
    public class PackageManager : Java.Lang.Object
    {
        public Intent GetLaunchIntentForPackage(string packageName) => new Intent(Intent.ActionMain);
    }
}

namespace Android.Content.Res
{
    /// <summary>
    /// The app's resources: ids from its Resource class, files from its Resources folder.
    /// </summary>
    public class Resources
    {
        private readonly Type _resourceClass;

        internal Resources(Assembly app)
        {
            _resourceClass = app.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.IsClass);
        }

        public int GetIdentifier(string name, string defType, string defPackage)
        {
            var field = Fields().FirstOrDefault(f => f.Type == defType && f.Name == name);
            return field.Id;
        }

        public Stream OpenRawResource(int id)
        {
            var field = Fields().First(f => f.Id == id);
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", field.Type);
            return File.OpenRead(Directory.GetFiles(folder, field.Name + ".*").First());
        }

        private IEnumerable<(string Type, string Name, int Id)> Fields()
        {
            return _resourceClass.GetNestedTypes()
                .SelectMany(type => type.GetFields().Select(f => (type.Name.ToLowerInvariant(), f.Name, (int)f.GetValue(null))));
        }
    }
}

namespace Android.Content
{
    /// <summary>
    /// Where the app reaches the device's services.
    /// </summary>
    public class Context : Java.Lang.Object
    {
        public const string AlarmService = "alarm";
        public const string DevicePolicyService = "device_policy";

        public virtual Context ApplicationContext => this;
        public string PackageName => Device.Launcher.App.GetName().Name;
        public PackageManager PackageManager { get; } = new PackageManager();
        public Res.Resources Resources => new Res.Resources(Device.Launcher.App);

        public Java.Lang.Object GetSystemService(string name)
        {
            return name switch
            {
                AlarmService => App.AlarmManager.Instance,
                DevicePolicyService => App.Admin.DevicePolicyManager.Instance,
                _ => null
            };
        }
    }

    /// <summary>
    /// A component of the app, named by its class.
    /// </summary>
    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Java.Lang.Class cls)
        {
            ClassName = cls.Type.FullName;
        }

        public string ClassName { get; }

        public override bool Equals(object obj) => obj is ComponentName other && other.ClassName == ClassName;

        public override int GetHashCode() => ClassName.GetHashCode();
    }

    /// <summary>
    /// A request to start an activity.
    /// </summary>
    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }
        public Dictionary<string, object> Extras { get; } = new Dictionary<string, object>();

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            Extras[name] = value;
            return this;
        }
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        Fullscreen = 0x400
    }

    [Flags]
    public enum SystemUiFlags
    {
        LowProfile = 0x1,
        HideNavigation = 0x2,
        Fullscreen = 0x4,
        LayoutFullscreen = 0x400,
        ImmersiveSticky = 0x1000
    }

    [Flags]
    public enum StatusBarVisibility
    {
        Visible = 0
    }

    /// <summary>
    /// The activity's window.
    /// </summary>
    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }
        public View DecorView { get; } = new View();

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }
    }

    /// <summary>
    /// The window's top view; it tells when its system UI visibility changes.
    /// </summary>
    public class View
    {
        private StatusBarVisibility _systemUiVisibility;

        public event EventHandler<SystemUiVisibilityChangeEventArgs> SystemUiVisibilityChange;

        public StatusBarVisibility SystemUiVisibility
        {
            get => _systemUiVisibility;
            set
            {
                if (_systemUiVisibility == value)
                {
                    return;
                }

                _systemUiVisibility = value;
                SystemUiVisibilityChange?.Invoke(this, new SystemUiVisibilityChangeEventArgs(value));
            }
        }

        /// <summary>
        /// The new visibility.
        /// </summary>
        public class SystemUiVisibilityChangeEventArgs : EventArgs
        {
            public SystemUiVisibilityChangeEventArgs(StatusBarVisibility visibility)
            {
                Visibility = visibility;
            }

            public StatusBarVisibility Visibility { get; }
        }
    }
}

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    /// <summary>
    /// Declares an activity; MainLauncher marks the one the launcher starts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    /// <summary>
    /// The application's context.
    /// </summary>
    public static class Application
    {
        public static Context Context => Device.Launcher.Activity;
    }

    /// <summary>
    /// A screen of the app.
    /// </summary>
    public class Activity : Context
    {
        public Window Window { get; } = new Window();
        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;
        public bool IsInLockTaskMode { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        internal void Create(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Runtime.GeneratedEnum] Permission[] grantResults)
        {
        }

        /// <summary>
        /// The device answers a device-admin request at once, as if the user accepted it.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            if (intent.Action == Admin.DevicePolicyManager.ActionAddDeviceAdmin)
            {
                Admin.DevicePolicyManager.Instance.AddActiveAdmin((ComponentName)intent.Extras[Admin.DevicePolicyManager.ExtraDeviceAdmin]);
                OnActivityResult(requestCode, Result.Ok, intent);
            }
        }

        public void StartLockTask()
        {
            IsInLockTaskMode = true;
        }

        public void StopLockTask()
        {
            IsInLockTaskMode = false;
        }
    }

    public enum AlarmType
    {
        Rtc = 1,
        RtcWakeup = 0
    }

    [Flags]
    public enum PendingIntentFlags
    {
        CancelCurrent = 0x10000000,
        Immutable = 0x4000000
    }

    /// <summary>
    /// An intent to be sent later.
    /// </summary>
    public class PendingIntent : Java.Lang.Object
    {
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent();
    }

    /// <summary>
    /// Keeps the alarm that starts the app again after its process ends.
    /// </summary>
    public class AlarmManager : Java.Lang.Object
    {
        internal static AlarmManager Instance { get; } = new AlarmManager();

        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation)
        {
            Device.Launcher.SetAlarm(triggerAtMillis);
        }
    }
}

namespace Android.App.Admin
{
    /// <summary>
    /// Receives the device-admin broadcasts of the app.
    /// </summary>
    public class DeviceAdminReceiver : Java.Lang.Object
    {
    }

    /// <summary>
    /// Keeps the components that are active device admins.
    /// </summary>
    public class DevicePolicyManager : Java.Lang.Object
    {
        public const string ActionAddDeviceAdmin = "android.app.action.ADD_DEVICE_ADMIN";
        public const string ExtraDeviceAdmin = "android.app.extra.DEVICE_ADMIN";

        private readonly HashSet<ComponentName> _activeAdmins = new HashSet<ComponentName>();

        internal static DevicePolicyManager Instance { get; } = new DevicePolicyManager();

        public bool IsAdminActive(ComponentName admin) => _activeAdmins.Contains(admin);

        public void RemoveActiveAdmin(ComponentName admin)
        {
            _activeAdmins.Remove(admin);
        }

        internal void AddActiveAdmin(ComponentName admin)
        {
            _activeAdmins.Add(admin);
        }
    }
}
