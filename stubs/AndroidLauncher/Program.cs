// Stand-in for the Android launcher: it starts the player's main activity on the device stand-in.
namespace Android.Launcher
{
    /// <summary>
    /// Starts the player app.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args) => Device.Launcher.Run("Sollato.MultiPlatform.Droid", args);
    }
}
