/*
 * Builds the service's configuration root under the ProgramData folder, expanding the variable
 * again on each read.
 */
using System;

namespace Evritra.Vantage.ConfigService
{
    public static class VantageConfigUtil
    {
        public static string ServiceConfigRoot => Environment.ExpandEnvironmentVariables(@"%programdata%\Evritra\Vantage");
    }
}
