/*
 * Entry point of the installer helper, which waits until the install may start and then runs it.
 * Main checks the parent process and required folders, sets up logging, parses arguments and hooks
 * the state machine's InstallTriggered and Finished events. It then starts an RPC service and
 * signals a named event that the server is ready. InstallCommand fires at once, or for an old
 * service once all clients exit, or later by RPC. After the ancestor service process exits it
 * fires SvcExited, waits on ExitEvent, which the Finished handler sets, and stops the RPC service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evritra.Vantage.ConfigService;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.InstallerHelper.Install;
using Evritra.VantageService.InstallerHelper.Services;
using Evritra.VantageService.InstallerHelper.StateMachine;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Security.AccessControl;

namespace Evritra.VantageService.InstallerHelper
{
    internal class Program
    {
        private const string LoggerName = "Evritra.Vantage.InstallerHelper";
        private static readonly string EvritraFolder =
            Environment.ExpandEnvironmentVariables("%programdata%\\Evritra") ?? "";
        /// <summary>
        /// Shared with the RPC responder through InstallerHelperService; set only once the state
        /// machine enters Finish.
        /// </summary>
        private static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);

        /// <summary>
        /// Filled by Main before the state machine events are hooked, so the install handler can
        /// read it.
        /// </summary>
        private static Param _launchParam;

        private static void Main(string[] args)
        {
            try
            {
                ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.Start);
                ValidateRunningContext();
                LogUtil.Logger.Setup(LoggerName);
                _launchParam = LaunchParamHelper.ToParam(args);
                ConfigureStateMachineEvents();
                WaitTillInstallComplete();
            }
            catch (Exception e)
            {
                // Set up again because the exception may come from ValidateRunningContext, which
                // runs before the first logger setup.
                LogUtil.Logger.Setup(LoggerName);
                LogUtil.Logger.Error($"Exit with exception:{e.Message}");
                ProgressReport.ReportException(e);
            }
        }

        private static void OnInstallTriggered(object sender, EventArgs eventArgs)
        {
            // Runs on a task queued from the Installing entry action; firing ActionDone afterwards
            // moves the machine to Finish, which sets ExitEvent and releases Main.
            Installer.Install(_launchParam.TempFolder, _launchParam.InstallFolder);
            InstallStatemachine.Instance.Fire(InstallStateTrigger.ActionDone);
        }

        private static void OnInstanceOnFinished(object sender, EventArgs eventArgs)
        {
            ExitEvent.Set();
        }

        private static void ValidateRunningContext()
        {
            // The parent check runs first, so a rejected parent stops the program before any
            // folder is created or process killed.
            ValidateParentProcess();
            ValidateEvritraFolder();
            ValidateVantageFolder();
        }

        private static void ValidateVantageFolder()
        {
            // A false result is treated as a folder that exists but could not be secured; whatever
            // holds it is cleared and Vantage processes are killed before a single retry.
            var success = FileSystemUtil.SystemSecureFolder.CreateFolder(VantageConfigUtil.ServiceConfigRoot);
            if (success)
                return;
            
            //means system not clean the folder
            ServiceUtil.AvoidVantageFolderOccupation();
            VantageInstallProcessHelper.TryKillAllVantageProcesses();

            if (!FileSystemUtil.SystemSecureFolder.CreateFolder(VantageConfigUtil.ServiceConfigRoot))
                throw new Exception("Vantage folder can not be fixed secure.");
        }

        private static void ValidateEvritraFolder()
        {
            if (!DirectoryUtil.CreateFolderIfNotExisted(EvritraFolder))
                throw new Exception("Evritra folder can not be created.");
        }

        private static void ValidateParentProcess()
        {
            CvHelper.SetBypassCv(CvHelper.ShouldBypassCv());
            var isParentProcessTrusted = Process.GetCurrentProcess().IsParentProcessTrusted();
            if (!isParentProcessTrusted)
                throw new Exception("Exit InstallerHelper because parent process is not trusted");
        }

        private static void ConfigureStateMachineEvents()
        {
            InstallStatemachine.Instance.InstallTriggered += OnInstallTriggered;
            InstallStatemachine.Instance.Finished += OnInstanceOnFinished;
        }

        private static void WaitTillInstallComplete()
        {
            var service = new InstallerHelperService(ExitEvent);
            // The RPC server is started before the ready signal, so the service can reach it as
            // soon as it is notified.
            service.Start();
            NotifyServiceRpcServerReady();

            // Any InstParam other than WaitCommand, compared ignoring case, starts the install
            // now; WaitCommand leaves it to an RPC Install request or to the service exiting.
            if (!_launchParam.InstParam.Equals("WaitCommand", StringComparison.InvariantCultureIgnoreCase))
                InstallStatemachine.Instance.Fire(InstallStateTrigger.InstallCommand);

            using (var svcProc = VantageInstallProcessHelper.GetAncestorSvcProc())
            {
                if (svcProc == null)
                    LogUtil.Logger.Warn("Failed to find service process.");
                else if (IsOlderThan4_3_61(svcProc))
                {
                    if (VantageClientHelper.AllClientsExited()) 
                        InstallStatemachine.Instance.Fire(InstallStateTrigger.InstallCommand);
                    else
                    {
                        VantageClientHelper.AllClientsQuit += (o, e) =>
                        {
                            InstallStatemachine.Instance.Fire(InstallStateTrigger.InstallCommand);
                        };
                    }
                }
                // Blocks until the service exits; if no service process was found it continues at
                // once.
                svcProc?.WaitForExit();
                LogUtil.Logger.Info("Service Exited");
            }
            
            // Starts the install if nothing has yet; if the machine is already Installing or
            // Finish, Fire returns false and nothing changes.
            InstallStatemachine.Instance.Fire(InstallStateTrigger.SvcExited);
            // Waits until Finish is entered, after the install handler has fired ActionDone.
            ExitEvent.WaitOne();
            service.Stop();
        }

        private static bool IsOlderThan4_3_61(Process svcProc)
        {
            try
            {
                var svcFileInfo = new FileInfo(svcProc.ProcessPath());
                if (svcFileInfo.Directory != null)
                {
                    var version = new Version(svcFileInfo.Directory.Name);
                    return version <= new Version(4, 3, 61, 0);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
            
            return false;
        }

        private static void NotifyServiceRpcServerReady()
        {
            try
            {
                // Opens an existing event with Modify rights, enough to set it; if the event does
                // not exist, the exception is logged at Info and startup continues.
                var ewh = EventWaitHandle.OpenExisting(
                    "B539B208-FCDC-43CE-AB4E-7D66EC7A932C",
                    EventWaitHandleRights.Modify);
                ewh.Set();
                ewh.Close();
            }
            catch (Exception e)
            { 
                LogUtil.Logger.Info("Exception while NotifyVantageSvc. ErrMsg:" + e.Message);
            }
        }
    }
}
