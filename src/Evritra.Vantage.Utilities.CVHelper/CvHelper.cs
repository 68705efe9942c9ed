using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.Utilities.CVHelper
{
    // Certificate validation is never bypassed: the trust gate stays in force in every build.
    public static class CvHelper
    {
        public static bool ShouldBypassCv()
        {
            return false;
        }

        public static void SetBypassCv(bool bypass)
        {
            if (bypass)
                Logger.Warn("Bypassing certificate validation is not supported; it stays in force.");
        }
    }
}
