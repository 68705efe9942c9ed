using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    // The SMBIOS system information as Windows exposes it in the registry.
    public class Smbios
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";

        public string Family => Registry.GetValue(BiosKey, "SystemFamily", null) as string;
    }
}
