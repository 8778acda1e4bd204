/*
 * Common fields of programmatic events, written to JSON as "eventType" and "device" whatever the
 * serializer's naming settings.
 */
using Newtonsoft.Json;

namespace Sollato.MultiPlatform.Models.Programmatic
{
    public class BaseProgrammaticEvent
    {
        [JsonProperty("eventType")]
        public string EventType { get; set; }
        [JsonProperty("device")]
        public string Device { get; set; }
    }
}
