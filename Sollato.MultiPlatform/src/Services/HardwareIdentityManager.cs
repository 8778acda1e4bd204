/*
 * Supplies the player's device identity: a unique id, a readable device description and a list of
 * hardware addresses. GetUniqueId and GetMacAddressList take the same flag. When it is set, each
 * returns the single colon-separated address of the chosen Ethernet or Wi-Fi interface, instead of
 * the plugin's device id or the addresses of all interfaces. Device details come from the
 * CrossDeviceInfo plugin, and addresses come from System.Net.NetworkInformation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Plugin.DeviceInfo;

namespace Sollato.MultiPlatform.Services
{
    public class HardwareIdentityManager : IHardwareIdentityManager
    {
        /// <summary>
        /// PhysicalAddress.ToString gives two hex digits per byte with no separators, so 12
        /// characters means at least six bytes, and shorter addresses are skipped.
        /// </summary>
        private const int MinMacAddressLength = 12;

        public HardwareIdentityManager()
        {
        }

        public string GetUniqueId(bool useMacAddressAsDuid = false)
        {
            if (useMacAddressAsDuid)
            {
                return GetMacAddressAsDuid();
            } else
            {
                return CrossDeviceInfo.Current.Id;
            }
        }

        /// <summary>
        /// Joins four plugin values. For manufacturer M, model X1, platform Android and version 9,
        /// the result is "M X1 - Android 9".
        /// </summary>
        public string GetDeviceInfo()
        {
            string manufacturer = CrossDeviceInfo.Current.Manufacturer;
            string model = CrossDeviceInfo.Current.Model;
            string deviceName = CrossDeviceInfo.Current.Platform.ToString();
            string deviceVersion = CrossDeviceInfo.Current.Version;

            return manufacturer + " " + model + " - " + deviceName + " " + deviceVersion;
        }

        /// <summary>
        /// The two branches give entries in different formats. With the flag, the list holds one
        /// colon-separated address, which can be empty. Without it, the list holds unseparated hex
        /// strings such as 0A1B2C3D4E5F.
        /// </summary>
        public List<string> GetMacAddressList(bool useMacAddressAsDuid = false)
        {
            var macAddressList = new List<string>();

            if (useMacAddressAsDuid)
            {
                string macAddress = GetMacAddressAsDuid();
                macAddressList.Add(macAddress);
            }
            else
            {
                foreach (NetworkInterface intf in NetworkInterface.GetAllNetworkInterfaces())
                {
                    string strMacAddress = intf.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrEmpty(strMacAddress)
                        && (strMacAddress.Length >= MinMacAddressLength))
                    {
                        macAddressList.Add(strMacAddress);
                    }
                }
            }
            return macAddressList;
        }

        private string GetMacAddressAsDuid()
        {
            // Ordering by the enum value before filtering makes the choice between Ethernet and
            // Wireless80211 depend on their enum order, not on enumeration order. If neither
            // exists, the address is empty, as for an interface without one.
            var addressBytes = (NetworkInterface.GetAllNetworkInterfaces()
                .OrderBy(intf => intf.NetworkInterfaceType)
                .Where(intf => intf.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                    || intf.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                .FirstOrDefault()
                ?.GetPhysicalAddress() ?? PhysicalAddress.None)
                .GetAddressBytes();

            // Each byte becomes two uppercase hex digits joined by colons, so bytes 0A 1B 2C 3D 4E
            // 5F give 0A:1B:2C:3D:4E:5F, and an empty address gives an empty string.
            return string.Join(":", addressBytes.Select(ma => ma.ToString("X2")).ToArray());
        }
    }
}
