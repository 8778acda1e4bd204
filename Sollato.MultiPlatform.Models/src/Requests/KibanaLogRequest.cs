/*
 * A log entry whose Application and Duid serialize under the dotted JSON names
 * "fields.Application" and "fields.DUID", while Message and Level keep their default names.
 */
using Newtonsoft.Json;

namespace Sollato.MultiPlatform.Models.Requests
{
    public class KibanaLogRequest
    {
        public string Message { get; set; }

        public string Level { get; set; }

        [JsonProperty("fields.Application")]
        public string Application { get; set; }

        [JsonProperty("fields.DUID")]
        public string Duid { get; set; }
    }
}
