/*
 * Installs or refreshes the IM controller driver service from an extracted setup folder. Install
 * first reports a progress step. It then runs the INF installer if the service is missing, or if a
 * status query does not return Success within five seconds, or if the installed service binary's
 * file version is below that of the packaged installer executable. InstallWithInf launches that
 * executable against the INF and waits for it and for a helper setup service to stop. It counts as
 * success only when the controller service is registered afterwards. Failures are logged and
 * reported through ProgressReport instead of being thrown.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Evritra.Vantage.ImClient.Models;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Model;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.VantageService.InstallerHelper.Install
{
    public static class ImcInstaller
    {
        /// <summary>
        /// Checked before and after installing; its registry key also gives the path of the
        /// installed binary.
        /// </summary>
        private const string ImcServiceName = "ImControllerService";

        public static void Install(string tempFolder)
        {
            ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.InstallImc);
            if (string.IsNullOrWhiteSpace(tempFolder))
            {
                LogUtil.Logger.Error($"imc install temp folder is null. Exit install Imc.");
                return;
            }
            
            // The checks run left to right and stop at the first true one, so when the service is
            // absent neither the driver query nor the version comparison runs.
            if (!ServiceUtil.IsServiceInstalled(ImcServiceName) || !IsImDriverRunning() || ShouldUpgrade(tempFolder))
            {
                LogUtil.Logger.Info("IMC not installed or its version is old, Start Installing IMC");
                if (!InstallWithInf(tempFolder))
                {
                    string errMsg = "Failed to install IMC.";
                    LogUtil.Logger.Error(errMsg);
                    ProgressReport.ReportException(new Exception(errMsg));
                }
            }
        }

        private static bool InstallWithInf(string tempFolder)
        {
            bool isInstalled = false;
            try
            {
                using (var processLauncher = new ProcessUtil.ProcessLauncher())
                {
                    string folder = Path.GetFullPath(tempFolder);
                    // The argument is -install followed by the INF path in quotes, so a folder
                    // path with spaces stays one argument.
                    var procs = processLauncher.LaunchProcess(folder + @"\imc\x64\ImController.InfInstaller\x64_ImController.InfInstaller_ImController.InfInstaller.exe",
                        "-install \"" + tempFolder + @"\imc\iMDriver.inf" + "\"", false);
                    // If no process object came back, procs is null, the ExitCode test compares
                    // null with 0, and the method returns false.
                    procs?.WaitForExit();

                    if (procs?.ExitCode == 0)
                    {
                        string imcSetupService = "ImControllerInstallerService";
                        if (ServiceUtil.IsServiceInstalled(imcSetupService))
                        {
                            using (ServiceController service = new ServiceController(imcSetupService))
                            {
                                // The helper service must finish before the final check can see
                                // the registered controller service. If it has not stopped within
                                // 120 seconds, WaitForStatus throws, the catch below logs it, and
                                // the result stays false.
                                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(120));
                            }
                        }
                        isInstalled = ServiceUtil.IsServiceInstalled(ImcServiceName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while InstallWithInf. ErrMsg: " + ex.Message);
            }

            return isInstalled;
        }

        private static bool ShouldUpgrade(string tempFolder)
        {
            var installedVersion = GetInstalledVersion();
            var packageVerison = VersionHelper.GetFileVersion(tempFolder + @"\imc\x64\ImController.InfInstaller\x64_ImController.InfInstaller_ImController.InfInstaller.exe");

            return installedVersion < packageVerison;
        }

        private static bool IsImDriverRunning()
        {
            try
            {
                var content = new ContractRequest() { Name = "ImController" };
                content.Command = new ContractCommandRequest()
                {
                    Name = "Get-Status",
                    Parameter = string.Empty,
                    RequestType = "sync"
                };

                // Whenever the agent invokes the callback, it throws once five seconds have passed
                // since this source was created. That exception lands in the catch, and the driver
                // counts as not running.
                var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                var response = Evritra.Vantage.ImClient.ContractRequestAgent.InvokeContract(content, task: null, cancellationTokenAction: () =>
                {
                    cts.Token.ThrowIfCancellationRequested();
                });

                LogUtil.Logger.Info($"IsImDriverRunning: {response?.Result}");
                // Only a Result equal to Success, ignoring case, counts as running; a null
                // response or null result yields false.
                return response?.Result?.Equals("Success", StringComparison.InvariantCultureIgnoreCase) == true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while IsImDriverRunning. Msg: {e.Message}");
            }

            return false;
        }

        private static Version GetInstalledVersion()
        {
            try
            {
                // The service's ImagePath value names its binary, and that file's version is taken
                // as the installed version.
                var imageName = Device.Registry.QueryValue(@"HKLM\SYSTEM\CurrentControlSet\Services\ImControllerService", "ImagePath", true);
                if (!string.IsNullOrEmpty(imageName))
                {
                    return VersionHelper.GetFileVersion(imageName);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while GetInstalledIMCVerison. ErrMsg: {e.Message}");
            }

            // Fallback when the value is empty or the lookup throws, so ShouldUpgrade treats the
            // driver as older than any package.
            return new Version("0.0.0.0");
        }
    }
}
