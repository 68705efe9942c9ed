/*
 * Brings the controller plugins under ProgramData up to date with the plugins bundled in the setup
 * folder. Install skips ARM processors and a controller that reports maintenance mode. Otherwise
 * it unpacks the bundled archive, copies the subscription file if none exists, and picks the
 * Normal or S mode plugin folder. GetStatus compares bundled with installed plugins by folder name
 * and version and keeps only those the subscription marks applicable. It collects the missing or
 * newer ones in a shared static list, which UpgradePlugins then installs by stopping the
 * controller service, replacing each listed folder and restarting the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.Vantage.ImClient;
using Evritra.Vantage.ImClient.Models;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Model;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.InstallerHelper.Services;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil;
using Evritra.VantageService.Utilities.WinRTHelper;
using ImControllerContracts = Evritra.ImController.Contracts.Contracts.ImController;

namespace Evritra.VantageService.InstallerHelper.Install
{
    // ReSharper disable once InconsistentNaming
    public static class PluginInstaller
    {
        private const string MaintenanceMode = "MaintenanceMode";
        private const string ImcServiceName = "ImControllerService";
        private const string IntegratedPluginsFolderNameNormal = @"Plugins\Normal";
        private const string IntegratedPluginsFolderNameSMode = @"Plugins\SMode";
        /// <summary>
        /// Filled by GetStatus and read by UpgradePlugins. It is static and nothing here empties
        /// it, so entries stay for the life of the process.
        /// </summary>
        private static readonly List<PluginEntity> NeedUpgradeEntities = new List<PluginEntity>();
        private static readonly string InstalledPluginsRootFolder = Environment.ExpandEnvironmentVariables(@"%programdata%\Lenovo\ImController\Plugins");
        /// <summary>
        /// Plugins named here are copied to a folder whose name has a trailing underscore rather
        /// than to a folder of their own name.
        /// </summary>
        private static readonly List<string> Packages = new List<string>() { "ThinkIntelligentSensingPackage", "EvritraBatteryGaugePackage" };
        /// <summary>
        /// Set by Install to the bundled folder for the current mode. It is null until then, and
        /// GetStatus then sees no bundled plugins and reports EverythingIsFine.
        /// </summary>
        private static string _dependencyRootFolder;
        
        public static void Install(string tempFolder)
        {
            ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.InstallPlugin);
            if (string.IsNullOrWhiteSpace(tempFolder))
            {
                LogUtil.Logger.Error($"plugin install temp folder is null. Exit install plugin.");
                return;
            }

            // On ARM the method returns without a log entry or a reported error.
            if (Device.Processor.ProcessorArchitecture == "ARM")
            {
                return;
            }

            if (!IsImcInMaintenance())
            {
                LogUtil.Logger.Info($"Start Install of PluginsDependency");

                try
                {
                    // The archive is unpacked before the Plugins folders below are read.
                    UnZipHelper.Extract7ZipIfExists(Path.Combine(tempFolder, @"Plugins\plugins.7z"));
                    // Must come before GetStatus: applicability is looked up from this file
                    // through SubscriptionManager, which reads it from the same ProgramData path.
                    CopyImControllerSubscriptionIfNotExist(tempFolder);
                    // S mode selects Plugins\SMode under the temp folder, otherwise
                    // Plugins\Normal.
                    _dependencyRootFolder = Path.Combine(tempFolder, WinRtUtil.IsSmode() ? IntegratedPluginsFolderNameSMode : IntegratedPluginsFolderNameNormal);

                    var status = GetStatus();
                    // PluginsUpgradeNeeded is 1 << 4, that is 16, so the masked value is either 16
                    // or 0.
                    if ((status & DependencyStatus.PluginsUpgradeNeeded) > 0)
                    {
                        UpgradePlugins();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in these steps, including the service stop, folder copies and
                    // service start inside UpgradePlugins, is reported and logged but not
                    // rethrown.
                    ProgressReport.ReportException(ex);
                    LogUtil.Logger.Info("Exception while PluginInstaller.Install. ErrMsg: " + ex.Message);
                }
            }
            else
            {
                LogUtil.Logger.Info("Skip Install(" + tempFolder + ") cause Imc in Maintainance");
            }
        }

        [Flags]
        public enum DependencyStatus
        {
            EverythingIsFine = 0,
            PluginsUpgradeNeeded = 1 << 4
        }


        /// <summary>
        /// Must run after Install has set _dependencyRootFolder. Its result depends on the shared
        /// NeedUpgradeEntities list, not only on the plugins it compares in this call.
        /// </summary>
        public static DependencyStatus GetStatus()
        {
            DependencyStatus status = DependencyStatus.EverythingIsFine;

            var installedEntities = GetPluginEntities(InstalledPluginsRootFolder);
            var integratedEntities = GetPluginEntities(_dependencyRootFolder);

            LogUtil.Logger.Info("Installed Plugins:");
            foreach (var installedEntity in installedEntities)
            {
                LogUtil.Logger.Info($"PluginName: {installedEntity.Name}, Version: {installedEntity.Version}");
            }

            LogUtil.Logger.Info("Vantage Service Integrated Plugins:");
            foreach (var integratedEntity in integratedEntities)
            {
                LogUtil.Logger.Info($"PluginName: {integratedEntity.Name}, Version: {integratedEntity.Version}");
            }

            foreach (var entity in integratedEntities)
            {
                // Plugins the subscription does not mark as applicable are never queued, even when
                // they are not installed.
                if (!IsPluginApplicable(entity.Name))
                {
                    LogUtil.Logger.Info($"Skip {entity.Name} cause it is not applicable for the system.");
                    continue;
                }

                // Contains relies on PluginEntity's own equality, so whether this matches on name
                // alone or on name and version is decided by that type.
                if (!installedEntities.Contains(entity))
                {
                    LogUtil.Logger.Info($"{entity.Name} ({entity.Version}) should be installed cause it is not installed yet and applicable for the system.");
                    NeedUpgradeEntities.Add(entity);
                }

                // Names match ignoring case. Example: installed Foo 1.0 and bundled Foo 1.1 queue
                // Foo 1.1, while installed Foo 1.2 queues nothing.
                var installedOldPlugin = installedEntities.Find(x =>
                    x.Name.Equals(entity.Name, StringComparison.InvariantCultureIgnoreCase) && x.Version < entity.Version);
                if (installedOldPlugin != null)
                {
                    LogUtil.Logger.Info($"{entity.Name} should be upgraded from version {installedOldPlugin.Version} to version {entity.Version}");
                    NeedUpgradeEntities.Add(entity);
                }
            }

            // The count includes entries added by earlier calls in the same process.
            if (NeedUpgradeEntities.Count > 0)
            {
                status |= DependencyStatus.PluginsUpgradeNeeded;
            }

            LogUtil.Logger.Info($"Status of plugins dependency is: {status.ToString()}");
            return status;
        }

        /// <summary>
        /// Asks the controller for its status with a five second limit and parses the XML data of
        /// the response. Only a Mode equal to MaintenanceMode, ignoring case, returns true. A
        /// missing or unparsable response, a timeout or any other exception gives false, so
        /// installation goes ahead.
        /// </summary>
        private static bool IsImcInMaintenance()
        {
            string imcResponse = string.Empty;
            try
            {
                var content = new ContractRequest() {Name = "ImController"};
                content.Command = new ContractCommandRequest()
                {
                    Name = "Get-Status",
                    Parameter = string.Empty,
                    RequestType = "sync"
                };

                var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                var response = ContractRequestAgent.InvokeContract(content, task: null, cancellationTokenAction: () =>
                {
                    cts.Token.ThrowIfCancellationRequested();
                });

                LogUtil.Logger.Info($"ImController.Get-Status sent to IMC. Response: {response?.Task?.ContractResponse?.Response?.Data}");

                var statusResponse =
                    SerializeUtil.Serialization<ImControllerContracts.StatusResponse>.FromXml(
                        response?.Task?.ContractResponse?.Response?.Data);
                if (MaintenanceMode.Equals(statusResponse?.Status?.Mode,
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"IsImcInMaintenance:Exception occurs. ErrMsg:{e.Message}. Response:{imcResponse}");
            }

            return false;
        }

        private static void CopyImControllerSubscriptionIfNotExist(string rootFolder)
        {
            try
            {
                // An existing file is kept; the bundled copy is used only when nothing exists at
                // this path.
                var subscriptionFilePath = Environment.ExpandEnvironmentVariables(@"%programdata%\Lenovo\ImController\ImControllerSubscription.xml");
                if (!File.Exists(subscriptionFilePath))
                {
                    // If the copy fails, for instance when the target folder does not exist, the
                    // exception is logged and setup continues.
                    File.Copy(rootFolder + @"\Plugins\ImControllerSubscription.xml", subscriptionFilePath);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while CopyImControllerSubscriptionIfNotExist. ErrMsg: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists each direct subfolder of rootFolder as a plugin, named by the folder, with the
        /// version ImcPluginModel reports for that name. An empty or missing root gives an empty
        /// list.
        /// </summary>
        private static List<PluginEntity> GetPluginEntities(string rootFolder)
        {
            var entities = new List<PluginEntity>();
            if (!string.IsNullOrEmpty(rootFolder) && Directory.Exists(rootFolder))
            {
                ImcPluginModel imcPluginModel = new ImcPluginModel();
                imcPluginModel.SetupPlguinRootFolder(rootFolder);
                
                foreach (string pluginFolder in Directory.EnumerateDirectories(rootFolder, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        // Text after the last backslash, e.g. a folder ending in \Plugins\Foo
                        // gives Foo.
                        var pluginName = pluginFolder.Substring(pluginFolder.LastIndexOf(@"\", StringComparison.Ordinal) + 1);
                        if (!pluginName.EndsWith("_"))   //TPQMDService/TPQMDService_
                        {
                            var version = imcPluginModel.GetPluginVersion(pluginName);
                            // A null or malformed version string makes the Version constructor
                            // throw. That folder is logged and skipped, and the remaining folders
                            // are still listed.
                            entities.Add(new PluginEntity() { Name = pluginName, Version = new Version(version) });
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Info("Exception while get plugin entity for plugin: " + pluginFolder + ". ErrMsg: " + ex.Message);
                    }
                }
            }

            return entities;
        }

        private static void UpgradePlugins()
        {
            // The controller service is stopped while folders are replaced and started again only
            // after all of them.
            ServiceUtil.StopService(ImcServiceName);

            LogUtil.Logger.Info("Plugins Need Update: ");
            foreach (PluginEntity pluginEntity in NeedUpgradeEntities)
            {
                LogUtil.Logger.Info("PluginName: " + pluginEntity.Name);
            }

            // If any deletion or copy throws, the loop ends and the StartService call below is not
            // reached; the exception propagates to Install's catch.
            foreach (PluginEntity pluginEntity in NeedUpgradeEntities)
            {
                UpgradePlugin(pluginEntity.Name);
            }

            ServiceUtil.StartService(ImcServiceName);
        }

        private static void UpgradePlugin(string pluginName)
        {
            LogUtil.Logger.Info("UpgradePlugin: " + pluginName);
            if (string.IsNullOrEmpty(pluginName))
            {
                LogUtil.Logger.Info("Skip UpgradePlugin " + pluginName + " cause invalid param.");
                return;
            }

            // The installed folder of the same name is removed before the bundled folder is copied
            // in.
            DirectoryUtil.DeleteFolder(InstalledPluginsRootFolder + @"\" + pluginName);

            // A case-insensitive match against Packages decides whether the target folder name
            // gets the trailing underscore.
            if (Packages.Any(p => pluginName.Equals(p, StringComparison.InvariantCultureIgnoreCase)))
            {
                DirectoryUtil.CopyFolder(_dependencyRootFolder + @"\" + pluginName, InstalledPluginsRootFolder + @"\" + pluginName + "_");
            }
            else
            {
                DirectoryUtil.CopyFolder(_dependencyRootFolder + @"\" + pluginName, InstalledPluginsRootFolder + @"\" + pluginName);
            }
        }

        /// <summary>
        /// Looks the plugin up by name in the subscription and evaluates its applicability filter;
        /// a missing package or any exception counts as not applicable.
        /// </summary>
        private static bool IsPluginApplicable(string pluginName)
        {
            bool isApplicable = false;
            try
            {
                isApplicable = SubscribedPackageManager.IsPackageApplicable(SubscriptionManager.GetInstance().GetPackage(pluginName));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Exception while IsPluginApplicable({pluginName}). ErrMsg: {ex.Message}");
            }

            return isApplicable;
        }
    }
}
