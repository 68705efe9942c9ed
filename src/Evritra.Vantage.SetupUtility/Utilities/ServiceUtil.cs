/*
 * Installs, inspects, repoints, starts and stops Windows services by running sc.exe; a service's
 * path is read from its ImagePath registry value instead. Each sc call is logged with its exit
 * code and output. A call that can't run counts as -1, so each bool method is true only on exit
 * code 0.
 */
using System;
using System.Diagnostics;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    // Services are handled through the service manager's sc.exe; Windows keeps them under the Services key.
    public static class ServiceUtil
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        public static bool IsServiceInstalled(string serviceName)
        {
            return RunSc($"query \"{serviceName}\"") == 0;
        }

        public static bool RegisterService(string path, string serviceName, string description)
        {
            // sc needs a space after 'binPath=' and 'start='. The path is wrapped in escaped
            // quotes so that a path with spaces stays one argument. A failed create skips the
            // description.
            return RunSc($"create \"{serviceName}\" binPath= \"\\\"{path}\\\"\" start= auto") == 0 &&
                   RunSc($"description \"{serviceName}\" \"{description}\"") == 0;
        }

        public static string GetServicePath(string serviceName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceName))
            {
                // Strips the quotes that registration puts around the path; the result is null
                // when the service or the value is absent.
                return (key?.GetValue("ImagePath") as string)?.Trim('"');
            }
        }

        public static bool UpdateServicePath(string serviceName, string path)
        {
            return RunSc($"config \"{serviceName}\" binPath= \"\\\"{path}\\\"\"") == 0;
        }

        public static bool StartService(string serviceName)
        {
            return RunSc($"start \"{serviceName}\"") == 0;
        }

        // The running Vantage service holds its folder; stop it so the folder can be secured again.
        public static void AvoidVantageFolderOccupation()
        {
            // The exit code is ignored here, so a failed stop shows only in the log.
            RunSc($"stop {VantageInstallProcessHelper.VantageServiceName}");
        }

        private static int RunSc(string arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo(Environment.ExpandEnvironmentVariables(@"%windir%\System32\sc.exe"), arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // All output is read before waiting, so a full output buffer can't hold sc
                    // back from exiting.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Logger.Info($"sc {arguments}: {process.ExitCode} {output.Trim()}");
                    return process.ExitCode;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Exception while sc {arguments}. ErrMsg: {e.Message}");
                return -1;
            }
        }
    }
}
