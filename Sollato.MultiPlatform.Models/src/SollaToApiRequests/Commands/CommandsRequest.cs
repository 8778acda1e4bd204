/*
 * Requests for player commands: GetCommands adds nothing to the base fields, and UpdateCommands
 * adds a command's type and status.
 */
using Sollato.MultiPlatform.Models.SollaToApiRequests.Base;

namespace Sollato.MultiPlatform.Models.SollaToApiRequests.Commands
{
    public class GetCommands : BasePlayerRequest
    {
    }

    public class UpdateCommands : BasePlayerRequest
    {
        public string Type { get; set; }
        public string Status { get; set; }
    }
}
