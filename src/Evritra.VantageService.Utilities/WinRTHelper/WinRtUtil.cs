using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.WinRTHelper
{
    public static class WinRtUtil
    {
        // Windows in S mode requires the SKU's code-integrity policy.
        public static bool IsSmode()
        {
            var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CI\Policy",
                "SkuPolicyRequired", 0);
            return value is int required && required == 1;
        }
    }
}
