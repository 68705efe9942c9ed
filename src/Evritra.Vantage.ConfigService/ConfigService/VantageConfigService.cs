using System;
using System.IO;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;
using Newtonsoft.Json.Linq;

namespace Evritra.Vantage.ConfigService.ConfigService
{
    // Feature tags come from the cached config (ConfigCache.json), overridden by the hypothesis
    // (hypothesis.config); both are JSON objects of feature name and value.
    public class VantageConfigService : IDisposable
    {
        private const string FeatureTagKey = @"HKLM\SOFTWARE\Evritra\VantageService\FeatureTags";

        public void RefreshFeatureTags(bool force)
        {
            if (!force && Device.Registry.QueryAll(FeatureTagKey, false) != null)
                return;

            var systemData = VantageConfigUtil.ServiceConfigRoot + @"\SystemData";
            foreach (var source in new[] { @"\ConfigService\ConfigCache.json", @"\Hypothesis\hypothesis.config" })
            {
                if (!File.Exists(systemData + source))
                    continue;
                foreach (var feature in JObject.Parse(File.ReadAllText(systemData + source)).Properties())
                    Device.Registry.WriteValue(FeatureTagKey, feature.Name, feature.Value.ToString(), false, RegistryValueType.String);
            }
        }

        public void Dispose()
        {
            // Nothing is held between refreshes.
        }
    }
}
