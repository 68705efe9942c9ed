using System;
using System.IO;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    public static class VersionHelper
    {
        // The service is installed into a folder named by its version, e.g. ...\VantageService\4.3.70.0
        public static Version GetVersionFromSvcInstallFullPath(string installPath)
        {
            return new Version(new DirectoryInfo(installPath).Name);
        }
    }
}
