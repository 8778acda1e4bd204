/*
 * Fields inherited by the command, playlist and status requests; api_key keeps its underscore
 * name.
 */
namespace Sollato.MultiPlatform.Models.SollaToApiRequests.Base
{
    public class BasePlayerRequest
    {
        public string Duid { get; set; }

        public string api_key { get; set; }

        public string Version { get; set; }
    }
}
