/*
 * Registers the Windows service, or updates its binary path, then starts it, writes its uninstall
 * registry entry and adds a hidden scheduled task that runs sc.exe start for it at logon. Install
 * reports each stage through ProgressReport before doing it. Given an empty install folder, it
 * only rewrites the uninstall entry for the running executable's base directory and returns false.
 * Path-update, registry and task failures are logged and do not stop the install.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace Evritra.VantageService.InstallerHelper.Install
{
    public class VanSvcInstaller
    {
        public const string VantageServiceName = "EvritraVantageService";
        private const string VantageServiceFileName = VantageServiceName + ".exe";
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string SvcUninstallPath = "VantageSRV_is1";
        private const string HelpLink = "https://www.vendor-support.example/support";
        /// <summary>
        /// WM_SETTINGCHANGE, broadcast with the string Environment as its parameter after each
        /// change to the uninstall key.
        /// </summary>
        private const int WmSettingChange = 0x001A;
        /// <summary>
        /// SMTO_ABORTIFHUNG: the broadcast skips windows that appear hung instead of waiting on
        /// them.
        /// </summary>
        private const uint SmtoAbortIfHung = 2;
        private const string SettingChangeParam = "Environment";

        /// <summary>
        /// Returns true only after the service was registered or its path checked, then started,
        /// recorded and given its task. A false return means either an empty folder or a failed
        /// registration.
        /// </summary>
        public static bool Install(string instFolder)
        {
            if (string.IsNullOrEmpty(instFolder))
            {
                Logger.Info("svc instFolder is null, exit.");
                // The base directory is used only for the uninstall entry; on this path the
                // service is neither registered nor started.
                instFolder = AppDomain.CurrentDomain.BaseDirectory;
                CreateVantageUninstallRegistry(instFolder, VersionHelper.GetVersionFromSvcInstallFullPath(instFolder));
                return false;
            }

            SystemSecureFolder.GrantSystemFullControl(instFolder);
            
            // update or install new service
            if (!ServiceUtil.IsServiceInstalled(VantageServiceName))
            {
                ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.RegisterNewService);
                // A failed registration returns before the start, uninstall-entry and
                // scheduled-task steps.
                if (!ServiceUtil.RegisterService(instFolder + @"\" + VantageServiceFileName, VantageServiceName, "Critical Service for Evritra Vantage"))
                {
                    Logger.Error("not able to register service!!!");
                    return false;
                }
            }
            else
            {
                UpdateServiceBinPath(instFolder);
            }

            ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.UpdateSubscription);
            ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.StartService);
            ServiceUtil.StartService(VantageServiceName);

            ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.CreateUninstallEntry);
            CreateVantageUninstallRegistry(instFolder, VersionHelper.GetVersionFromSvcInstallFullPath(instFolder));

            ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.CreateScheduleTask);
            CreateStartSvcSchedulerTask();

            ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.Finished);
            return true;
        }

        /// <summary>
        /// Compares the directory of the registered executable with instFolder, both taken as full
        /// paths. String == is case-sensitive, so the same folder in different letter case still
        /// triggers an update. When no path is found, the path is always updated. Exceptions, such
        /// as one from an invalid path, are logged as warnings.
        /// </summary>
        private static void UpdateServiceBinPath(string instFolder)
        {
            try
            {
                var path = ServiceUtil.GetServicePath(VantageServiceName);
                if (path != null)
                {
                    var info = new FileInfo(path);
                    var dInfo = new DirectoryInfo(instFolder);
                    // Example: a registered path of C:\A\svc.exe and an instFolder of C:\A give
                    // equal FullName values, so nothing is written.
                    if (info.Directory?.FullName == dInfo.FullName)
                    {
                        return;
                    }
                }
                ServiceUtil.UpdateServicePath(VantageServiceName, instFolder + @"\" + VantageServiceFileName);
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// The task is created only when no task with this name exists, so the settings of an
        /// existing task are never changed. It runs as LocalSystem (SID S-1-5-18) at the highest
        /// run level and stays hidden. It has no battery limits, and each run is capped at two
        /// hours.
        /// </summary>
        private static void CreateStartSvcSchedulerTask()
        {
            try
            {
                string taskFolder = @"Evritra\Vantage";
                string taskName = @"Evritra.Vantage.ServiceMaintainance";

                if (!SchedulerTaskUtil.TaskExists(taskName))
                {
                    using (TaskDefinition td = TaskService.Instance.NewTask())
                    {
                        td.RegistrationInfo.Date = DateTime.Now;
                        td.RegistrationInfo.Author = "Evritra Group Ltd.";
                        td.RegistrationInfo.URI = taskFolder + "\\" + taskName;
                        // delay triggers
                        td.Triggers.Add(new LogonTrigger
                        {
                            Enabled = true,
                        });
                        td.Triggers.Add(new LogonTrigger
                        {
                            Enabled = true,
                            Delay = TimeSpan.FromSeconds(30)
                        });
                        td.Triggers.Add(new LogonTrigger
                        {
                            Enabled = true,
                            Delay = TimeSpan.FromMinutes(1)
                        });
                        td.Triggers.Add(new LogonTrigger
                        {
                            Enabled = true,
                            Delay = TimeSpan.FromMinutes(15)
                        });
                        td.Principal.Id = "Author";
                        td.Principal.UserId = "S-1-5-18";
                        td.Principal.RunLevel = TaskRunLevel.Highest;

                        td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                        td.Settings.DisallowStartIfOnBatteries = false;
                        td.Settings.StopIfGoingOnBatteries = false;
                        td.Settings.AllowHardTerminate = false;
                        td.Settings.StartWhenAvailable = false;
                        td.Settings.RunOnlyIfNetworkAvailable = false;
                        td.Settings.IdleSettings.StopOnIdleEnd = true;
                        td.Settings.IdleSettings.RestartOnIdle = false;
                        td.Settings.Enabled = true;
                        td.Settings.Hidden = true;
                        td.Settings.RunOnlyIfIdle = false;
                        td.Settings.DisallowStartOnRemoteAppSession = false;
                        td.Settings.UseUnifiedSchedulingEngine = true;
                        td.Settings.WakeToRun = false;
                        td.Settings.ExecutionTimeLimit = TimeSpan.FromHours(2);
                        td.Settings.Priority = ProcessPriorityClass.Normal;

                        td.Actions.Context = "Author";
                        // %systemroot% is left for Task Scheduler to expand when the action runs.
                        td.Actions.Add(new ExecAction(@"%systemroot%\system32\sc.exe", "start " + VantageServiceName, null));

                        SchedulerTaskUtil.CreateTask(taskFolder, taskName, td);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Info($"Exception while CreateTaskScheduler. ErrMsg: {exception.Message}");
            }
        }

        /// <summary>
        /// Works in the 32-bit view of HKLM, so on 64-bit Windows the entry goes under WOW6432Node.
        /// The old subkey is deleted, with no error if it is absent, and rebuilt from scratch so
        /// stale values do not carry over. If the Uninstall key cannot be opened, the ?. operators
        /// skip every write silently. Any exception, such as lacking write access, is only logged.
        /// </summary>
        private static void CreateVantageUninstallRegistry(string instFolder, Version version)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey regSubKeyOld = baseKey.OpenSubKey(UninstallPath, true))
                    {
                        regSubKeyOld?.DeleteSubKeyTree(SvcUninstallPath, false);
                        regSubKeyOld?.Flush();
                    }
                    // Each broadcast waits at most 300 ms on each window.
                    NativeMethods.SendMessageTimeout(NativeMethods.HwndBroadcast, WmSettingChange, IntPtr.Zero, SettingChangeParam, SmtoAbortIfHung, 300, IntPtr.Zero);
                    using (RegistryKey regSubKey = baseKey.OpenSubKey(UninstallPath, true))
                    {
                        RegistryKey svcUnKey = regSubKey?.CreateSubKey(SvcUninstallPath);
                        svcUnKey?.SetValue(@"DisplayIcon", instFolder + @"\Uninstall.exe");
                        svcUnKey?.SetValue(@"DisplayName", "Evritra Vantage Service");
                        svcUnKey?.SetValue(@"DisplayVersion", version.ToString());
                        // EstimatedSize is in kilobytes: the byte size from GetDirectorySize
                        // divided by 1024, so 5,242,880 bytes becomes 5120.
                        long size = DirectoryUtil.GetDirectorySize(new DirectoryInfo(instFolder ?? ""), true) / 1024;
                        svcUnKey?.SetValue(@"EstimatedSize", size, RegistryValueKind.DWord);
                        svcUnKey?.SetValue(@"HelpLink", HelpLink);
                        // Invariant culture with yyyyMMdd keeps the stored date independent of the
                        // system locale.
                        string installDate = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                        svcUnKey?.SetValue(@"InstallDate", installDate);
                        svcUnKey?.SetValue(@"InstallLocation", instFolder ?? "");
                        svcUnKey?.SetValue(@"Publisher", "Evritra Group Ltd.");
                        // The quiet form quotes the executable path and puts /SILENT outside the
                        // quotes; UninstallString quotes the path alone.
                        svcUnKey?.SetValue(@"QuietUninstallString", "\"" + instFolder + @"\Uninstall.exe"" /SILENT");
                        svcUnKey?.SetValue(@"UninstallString", "\"" + instFolder + @"\Uninstall.exe" + "\"");
                        svcUnKey?.SetValue(@"URLInfoAbout", HelpLink);
                        svcUnKey?.SetValue(@"URLUpdateInfo", HelpLink);
                        // Taken from the same Version as DisplayVersion, so the three values stay
                        // consistent.
                        svcUnKey?.SetValue(@"VersionMajor", version.Major, RegistryValueKind.DWord);
                        svcUnKey?.SetValue(@"VersionMinor", version.Minor, RegistryValueKind.DWord);
                    }
                    NativeMethods.SendMessageTimeout(NativeMethods.HwndBroadcast, WmSettingChange, IntPtr.Zero, SettingChangeParam, SmtoAbortIfHung, 300, IntPtr.Zero);
                }
            }
            catch (Exception exception)
            {
                Logger.Info($"Exception while CreateVantageUninstallRegistry. ErrMsg: {exception.Message}");
            }
        }
    }
}
