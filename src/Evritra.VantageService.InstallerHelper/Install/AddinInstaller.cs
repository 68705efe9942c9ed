/*
 * Runs the add-in step of the service install. If the temp folder holds an Addins.7z archive, it
 * unpacks it and picks the SMode or Normal subfolder. It then copies the hypothesis and config
 * cache files into the service config root, refreshes feature tags and starts the add-in installer
 * with /installFrom. With no archive, it starts the same installer with /update against the
 * Update\Addins folder. Both paths block until the launched process exits.
 */
using System;
using System.IO;
using Evritra.Vantage.ConfigService;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.WinRTHelper;

namespace Evritra.VantageService.InstallerHelper.Install
{
    public class AddinInstaller
    {
        /// <summary>
        /// Doubled backslashes are collapsed to one, so a ServiceConfigRoot that already ends in a
        /// backslash still yields a single separator before Update.
        /// </summary>
        private static readonly string AddinsUpdateFolder =
            (VantageConfigUtil.ServiceConfigRoot + "\\Update\\Addins").Replace(@"\\", @"\");

        private static readonly string AddinInstallerPath =
            AppDomain.CurrentDomain.BaseDirectory +"\\Evritra.Vantage.AddinInstaller.exe";


        public static void Install(string tempFolder)
        {
            ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.InstallAddin);
            // Whether the archive exists is the only thing that picks the path: a shipped package
            // is installed from, otherwise the staged update folder is used.
            if (File.Exists(tempFolder + "\\Addins\\Addins.7z"))
            {
                InstallAddins(tempFolder);
            }
            else
            {
                UpdateAddins();
            }
        }

        private static void UpdateAddins()
        {
            using (var processLauncher = new ProcessLauncher())
            {
                var process = processLauncher.LaunchUserProcess(AddinInstallerPath,
                    $"/update \"{AddinsUpdateFolder}\"", null, false, true);
                // The launcher can return null when nothing was started; the method then returns
                // without waiting.
                if (process == null)
                    return;
                process.WaitForExit();
            }
        }

        private static void InstallAddins(string tempFolder)
       {
            try
            {
                var addinsFolder = $@"{tempFolder}\Addins";
                // The steps below expect a variant subfolder after extraction; if it is absent,
                // DeployConfigCacheAndHypothesis copies nothing.
                UnZipHelper.Extract7ZipIfExists(addinsFolder + "\\Addins.7z");

                var sModeMark = WinRtUtil.IsSmode() ? "\\SMode":"\\Normal";
                addinsFolder = $@"{addinsFolder}{sModeMark}";

                // Runs before the feature tag refresh and the installer launch, so those steps
                // find the copied files in place.
                DeployConfigCacheAndHypothesis(addinsFolder);
                using (var configService = new Evritra.Vantage.ConfigService.ConfigService.VantageConfigService())
                {
                    configService.RefreshFeatureTags(true);
                }

                using (var processLauncher = new ProcessLauncher())
                {
                    LogUtil.Logger.Trace("Launching AddinInstaller");

                    var process = processLauncher.LaunchUserProcess(AddinInstallerPath,
                        $"/installFrom \"{addinsFolder}\"", null, false, true);
                    process?.WaitForExit();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }
        }

        private static void DeployConfigCacheAndHypothesis(string addinsFolder)
        {
            var dir = new DirectoryInfo(addinsFolder);
            // A missing SMode or Normal folder skips both copies without any log entry.
            if (dir.Exists)
            {
                LogUtil.Logger.Trace("copying Config files to VantageFolder from " + dir.FullName);
                string hypoTargetPath = VantageConfigUtil.ServiceConfigRoot + @"\SystemData\Hypothesis\hypothesis.config";
                FileUtil.CopyIfNewer(dir.FullName + "\\" + "hypothesis.config", hypoTargetPath);     

                string configCacheTargetPath = VantageConfigUtil.ServiceConfigRoot + @"\SystemData\ConfigService\ConfigCache.json";
                FileUtil.CopyIfNewer(dir.FullName + "\\" + "ConfigCache.json", configCacheTargetPath);
            }
        }
    }
}
