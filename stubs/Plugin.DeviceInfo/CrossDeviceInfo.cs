// Stand-in for the Plugin.DeviceInfo package (not served here): the device's identity, read from
// this machine.
using System;
using System.IO;

namespace Plugin.DeviceInfo
{
    /// <summary>
    /// The kind of operating system the device runs.
    /// </summary>
    public enum Platform
    {
        Unknown,
        Android
    }

    /// <summary>
    /// Identity of the device the player runs on.
    /// </summary>
    public interface IDeviceInfo
    {
        string Id { get; }
        string Manufacturer { get; }
        string Model { get; }
        Platform Platform { get; }
        string Version { get; }
    }

    /// <summary>
    /// Gives the device's identity.
    /// </summary>
    public static class CrossDeviceInfo
    {
        public static IDeviceInfo Current { get; } = new MachineDeviceInfo();

        private class MachineDeviceInfo : IDeviceInfo
        {
            // The machine id is stable across restarts; the host name stands in where there is none.
            public string Id => Read("/etc/machine-id") ?? Read("/var/lib/dbus/machine-id") ?? Environment.MachineName;
            public string Manufacturer => Read("/sys/class/dmi/id/sys_vendor") ?? "Unknown";
            public string Model => Read("/sys/class/dmi/id/product_name") ?? Environment.MachineName;
            public Platform Platform => Platform.Unknown;
            public string Version => Environment.OSVersion.Version.ToString();

            private static string Read(string path)
            {
                try
                {
                    var text = File.ReadAllText(path).Trim();
                    return text.Length > 0 ? text : null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
