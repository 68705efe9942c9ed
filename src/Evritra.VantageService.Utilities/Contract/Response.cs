/*
 * Response carries an error code, description, payload and success or failure type, and ToJson
 * turns all four public properties into one JSON object with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    public enum ResponseType
    {
        Success,
        Failed
    }

    public class Response
    {
        public int ErrorCode { get; set; }
        public string ErrorDesc { get; set; }
        public string Payload { get; set; }
        public ResponseType Type { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
