/*
 * Runs the install steps in a fixed order: two preparation calls, gaming-tag generation against
 * Device.Registry, add-in install from tempFolder, service install from instFolder, and a service
 * start. The first exception skips every later step and is both reported through ProgressReport
 * and logged.
 */
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using System;

namespace Evritra.VantageService.InstallerHelper.Install
{
    public static class Installer
    {
        public static void Install(string tempFolder, string instFolder)
        {
            try
            {
                RebootHelper.CancelRebootDeleteForVantageService();
                VantageInstallProcessHelper.TryKillAllVantageProcesses();

                new GamingTagHelper(Device.Registry).GenerateGamingTags();
                AddinInstaller.Install(tempFolder);
                VanSvcInstaller.Install(instFolder);
                ServiceUtil.StartService(VanSvcInstaller.VantageServiceName);
            }
            catch (Exception exception)
            {
                ProgressReport.ReportException(exception);
                Logger.Error($"Exception while Install({instFolder}), ErrMsg:{exception.Message}");
            }
        }
    }
}
