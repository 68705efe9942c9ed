/*
 * Starts a process with the given start options and returns it, or returns null after logging when
 * the start fails; the caller owns and disposes the returned Process.
 */
using System;
using System.Diagnostics;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    public sealed class ProcessLauncher : IDisposable
    {
        public Process LaunchUserProcess(string path, string arguments, string workingDirectory,
            bool useShellExecute, bool createNoWindow)
        {
            try
            {
                // A null working directory becomes empty, which leaves the default working
                // directory in place.
                return Process.Start(new ProcessStartInfo(path, arguments)
                {
                    WorkingDirectory = workingDirectory ?? string.Empty,
                    UseShellExecute = useShellExecute,
                    CreateNoWindow = createNoWindow
                });
            }
            catch (Exception e)
            {
                Logger.Error($"Can not launch {path}. ErrMsg: {e.Message}");
                return null;
            }
        }

        public void Dispose()
        {
            // The launcher holds nothing once the process is started.
        }
    }
}
