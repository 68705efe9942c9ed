/*
 * A request's contract, command and payload, read from JSON by Json.NET; the JSON literal null
 * gives a null Request.
 */
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    public class Request
    {
        public string Contract { get; set; }
        public string Command { get; set; }
        public string Payload { get; set; }

        public static Request FromJson(string json)
        {
            return JsonConvert.DeserializeObject<Request>(json);
        }
    }
}
