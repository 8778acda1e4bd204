using Android.App;
using Android.Content;
using Sollato.MultiPlatform.Droid.Services;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Xamarin.Forms;
using Application = Android.App.Application;

[assembly: Dependency(typeof(PlayerCommandService))]

namespace Sollato.MultiPlatform.Droid.Services
{
    /// <summary>
    /// Restarts the player as Android apps do: the app's launch intent is scheduled with the alarm
    /// manager, then the process ends.
    /// </summary>
    public class PlayerCommandService : IPlayerCommandService
    {
        private const int RestartDelayInMilliseconds = 1000;

        public void ExecutePlayerRestart()
        {
            var context = Application.Context;
            var intent = context.PackageManager.GetLaunchIntentForPackage(context.PackageName);
            var pendingIntent = PendingIntent.GetActivity(context, 0, intent, PendingIntentFlags.CancelCurrent | PendingIntentFlags.Immutable);
            var alarmManager = (AlarmManager)context.GetSystemService(Context.AlarmService);
            alarmManager.Set(AlarmType.Rtc, Java.Lang.JavaSystem.CurrentTimeMillis() + RestartDelayInMilliseconds, pendingIntent);

            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
        }
    }
}
