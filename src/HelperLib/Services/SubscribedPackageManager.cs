/*
 * Decides whether a subscription package applies to this machine. It runs the package's
 * applicability filter against machine data read from SMBIOS and Windows and against the device's
 * tags. Both inputs are gathered once in static fields when the class is first used and are reused
 * for every later check.
 */
using System;
using System.Linq;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Models;
using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.Modern.CoreTypes.Services;
using Evritra.Vantage.SetupUtility.Model;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;
using Evritra.VantageService.Utilities.DeviceInformation.Tag;

namespace Evritra.VantageService.InstallerHelper.Services
{
    public class SubscribedPackageManager
    {
        /// <summary>
        /// Built during type initialization, so an exception here surfaces as a
        /// TypeInitializationException on the first use of the class.
        /// </summary>
        private static readonly MachineInformation MachineInfo = GetSystemInformation(Device.Smbios, Device.Os);
        private static readonly AppAndTagCollection AppsAndTags = GetAppsAndTags(Device.Tag);

        public SubscribedPackageManager()
        {
        }

        /// <summary>
        /// Returns true only when the first applicable match is a Filter whose value is non-empty
        /// and reads as boolean true. A null package, no match, another result type or any
        /// exception gives false.
        /// </summary>
        public static bool IsPackageApplicable(Package package)
        {
            if (package == null)
            {
                return false;
            }

            bool b = false;
            try
            {
                var status = EligibilityFilter.GetFirstApplicableMatch(package.ApplicabilityFilter, MachineInfo, AppsAndTags, null);
                if (status is Filter filter && !string.IsNullOrEmpty(filter.Value) &&
                    filter.GetValueAsBool() == true)
                {
                    b = true;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while IsPackageApplicable: {package.PackageInformation.Name}. ErrMsg: {e.Message}");
            }

            return b;
        }

        /// <summary>
        /// Copies each device tag's key and value into the collection's tag array; no apps are
        /// filled in.
        /// </summary>
        private static AppAndTagCollection GetAppsAndTags(IDeviceTagAgent tagAgent)
        {
            return new AppAndTagCollection
            {
                Tags = tagAgent.AllTags
                    .Select(tag => new Modern.CoreTypes.Models.AppTagList.Tag(tag.Key, tag.Value)).ToArray()
            };
        }

        /// <summary>
        /// Maps device data into the model the filter evaluates, with the manufacturer upper-cased
        /// invariantly.
        /// </summary>
        private static MachineInformation GetSystemInformation(ISmbInfo smb, IWindowsInfo winInfo)
        {
            // Brand and enclosure are converted by enum name. When a name has no counterpart,
            // TryParse leaves the enum's default value of 0.
            Enum.TryParse(smb.Brand.ToString(), out BrandType brandType);
            Enum.TryParse(smb.EvritraEnclosureType.ToString(), out EnclosureType enclosureType);

            return new MachineInformation
            {
                Manufacturer = smb.Manufacturer.ToUpperInvariant(),
                Brand = brandType,
                CountryCode = winInfo.CurrentGeo,
                SubBrand = smb.SubBrand,
                Family = smb.Family,
                MTM = smb.Mtm,
                MT = smb.Mt,
                Enclosure = enclosureType,
                SerialNumber = smb.EvritraSerialNumber,
                SKU = smb.Sku,
                BiosDate = smb.BiosDate,
                BiosVersion = smb.BiosVersion,
                ECVersion = smb.EcVersion,
                Locale = winInfo.CurrentLocale,
                OperatingSystemVerion = winInfo.OsFullVersion,
                OperatingSystemBitness = winInfo.OsBitness
            };
        }
    }
}
