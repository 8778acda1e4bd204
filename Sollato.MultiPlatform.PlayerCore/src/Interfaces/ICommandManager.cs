/*
 * Declares an asynchronous handler that acts on one player command type.
 */
using Sollato.MultiPlatform.Models.PlayerEntities;
using System.Threading.Tasks;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface ICommandManager
    {
        Task HandleCommand(PlayerCommandType commandType);
    }
}
