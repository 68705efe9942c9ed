/*
 * Looks up subscription packages by name in the controller's subscription XML under ProgramData.
 * One shared instance reads and deserializes the file on first use and caches the result for later
 * lookups.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Modern.Utilities.Services;
using Evritra.Vantage.SetupUtility.Model;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.InstallerHelper.Services
{
    public class SubscriptionManager
    {
        private const string ImControllerFolder = @"%PROGRAMDATA%\Lenovo\ImController";
        private const string SubscriptionFileName = "ImControllerSubscription.xml";

        private static readonly SubscriptionManager Instance = new SubscriptionManager();
        /// <summary>
        /// Set only after a successful read and deserialization, so while it stays null each call
        /// tries the file again.
        /// </summary>
        private PackageSubscription _cachedPackageSubscription;

        private SubscriptionManager() { }

        public static SubscriptionManager GetInstance()
        {
            return Instance;
        }

        public Package GetPackage(string packageName)
        {
            PackageSubscription subscription = GetSubscription();
            if (subscription == null)
            {
                return null;
            }

            // Names match ignoring case; the first match is returned, or null when none matches.
            return subscription.PackageList.FirstOrDefault(x =>
                x.PackageInformation.Name.Equals(packageName, StringComparison.InvariantCultureIgnoreCase));
        }

        private PackageSubscription GetSubscription()
        {
            if (_cachedPackageSubscription == null)
            {
                string filePath = Path.Combine(Environment.ExpandEnvironmentVariables(ImControllerFolder), SubscriptionFileName);
                try
                {
                    string xml = File.ReadAllText(filePath);
                    _cachedPackageSubscription = Serializer.Deserialize<PackageSubscription>(xml);
                }
                catch (Exception ex)
                {
                    // A missing or unreadable file is logged and leaves the cache null, so
                    // GetPackage returns null and the package counts as not applicable.
                    LogUtil.Logger.Info("Exception while GetSubscription. ErrMsg: " + ex.Message);
                }
            }

            return _cachedPackageSubscription;
        }
    }
}
