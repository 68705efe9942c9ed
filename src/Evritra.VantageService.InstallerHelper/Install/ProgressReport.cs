/*
 * Thin wrapper over ProgressReportHelper: each named step pairs a message with a percentage, which
 * ReportProgress forwards, and ReportException forwards exceptions unchanged.
 */
using Evritra.Vantage.SetupUtility.Helpers;
using System;

namespace Evritra.VantageService.InstallerHelper.Install
{
    public static class ProgressReport
    {
        /// <summary>
        /// A struct, so ReportProgress gets a copy of the step.
        /// </summary>
        public struct Step
        {
            public string StepName;
            public int Percent;
        }

        /// <summary>
        /// Percentages rise with install order, from 50 at start to 99 when finished;
        /// VanSvcInstaller.Install reports the steps from RegisterNewService onward.
        /// </summary>
        public static class SvcInstallSteps
        {
            public static Step Start = new Step { StepName = "[Svc install] Installer helper starts.", Percent = 50 };
            public static Step InstallAddin = new Step { StepName = "[Svc install] Install or addin.", Percent = 66 };
            public static Step RegisterNewService = new Step { StepName = "[Svc install] Register new service.", Percent = 75 };
            public static Step UpdateSubscription = new Step { StepName = "[Svc install] Update subscription.", Percent = 80 };
            public static Step StartService = new Step { StepName = "[Svc install] Start service.", Percent = 85 };
            public static Step CreateUninstallEntry = new Step { StepName = "[Svc install] Create uninstall entry.", Percent = 90 };
            public static Step CreateScheduleTask = new Step { StepName = "[Svc install] Create scheduler task.", Percent = 95 };
            public static Step Finished = new Step { StepName = "[Svc install] Install-helper finished.", Percent = 99 };
        }

        public static void ReportProgress(Step step)
        {
            ProgressReportHelper.ReportProgress(step.StepName, step.Percent);
        }

        public static void ReportException(Exception exception)
        {
            ProgressReportHelper.ReportException(exception);
        }
    }
}
