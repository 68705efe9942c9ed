/*
 * Device gives every caller one shared registry accessor and one SMBIOS reader.
 */
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    public static class Device
    {
        public static IRegistryQuery Registry { get; } = new RegistryQuery();

        public static Smbios Smbios { get; } = new Smbios();
    }
}
