/*
 * Mirrors RegistryValueKind.String as this library's own registry value type.
 */
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    public enum RegistryValueType
    {
        String = RegistryValueKind.String
    }
}
