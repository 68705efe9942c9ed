/*
 * Deals with running Vantage processes for the setup. It kills each client and service process
 * found by name, and it walks up the parent chain of the current process to find a Vantage service
 * ancestor.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    public static class VantageInstallProcessHelper
    {
        public const string VantageServiceName = "EvritraVantageService";

        public static void TryKillAllVantageProcesses()
        {
            foreach (var name in VantageClientHelper.ClientProcessNames.Concat(new[] { VantageServiceName }))
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        try
                        {
                            process.Kill();
                            // Waits up to five seconds for each killed process; a failed kill or
                            // wait is logged, and the loop moves on.
                            process.WaitForExit(5000);
                        }
                        catch (Exception e)
                        {
                            Logger.Warn($"Can not kill {name} ({process.Id}). ErrMsg: {e.Message}");
                        }
                    }
                }
            }
        }

        // The Vantage service process among the helper's ancestors, or null.
        public static Process GetAncestorSvcProc()
        {
            var process = Process.GetCurrentProcess();
            try
            {
                while (true)
                {
                    var parentId = process.ParentProcessId();
                    // A parent id equal to the process's own id ends the walk with null.
                    if (parentId == process.Id)
                        return null;
                    var parent = Process.GetProcessById(parentId);
                    // Each step disposes the previous Process before moving on to its parent, so
                    // only the returned process stays open, and the caller owns it.
                    process.Dispose();
                    process = parent;
                    if (string.Equals(process.ProcessName, VantageServiceName, StringComparison.OrdinalIgnoreCase))
                        return process;
                }
            }
            catch (Exception e)
            {
                // A parent that has exited or can't be read throws, and that ends the search with
                // null.
                Logger.Info($"No Vantage service among the ancestors. ErrMsg: {e.Message}");
                process.Dispose();
                return null;
            }
        }
    }
}
