/*
 * Declares a single parameterless operation that closes the application.
 */
namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface ICloseApplicationService
    {
        void CloseApplication();
    }
}
