/*
 * Declares conversion of a named drawable resource into a byte array.
 */
namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface IStaticFallbackService
    {
        byte[] DrawableResourceToByteArray(string fileName);
    }
}
