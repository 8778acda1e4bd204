/*
 * Contract for a device's unique ID, descriptive info and MAC address list.
 */
using System.Collections.Generic;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface IHardwareIdentityManager
    {
        string GetUniqueId(bool useMacAddressAsDuid = false);
        string GetDeviceInfo();
        List<string> GetMacAddressList(bool useMacAddressAsDuid = false);
    }
}
