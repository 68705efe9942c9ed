using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public static class JsonStringExtensions
    {
        // Indented JSON for the log; text that isn't JSON is returned as it is.
        public static string Prettify(this string json)
        {
            try
            {
                return JToken.Parse(json).ToString(Formatting.Indented);
            }
            catch (JsonException)
            {
                return json;
            }
        }
    }
}
