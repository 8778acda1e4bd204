using Android.App;
using Android.App.Admin;

namespace Sollato.MultiPlatform.Droid.Receivers
{
    /// <summary>
    /// The device-admin receiver that kiosk mode activates.
    /// </summary>
    public class AdminReceiver : DeviceAdminReceiver
    {
    }
}
