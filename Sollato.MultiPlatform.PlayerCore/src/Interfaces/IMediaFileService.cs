using System.Threading.Tasks;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    /// <summary>
    /// Fetches media content from a remote URL.
    /// </summary>
    public interface IMediaFileService
    {
        /// <summary>
        /// Downloads file from the URL.
        /// </summary>
        /// <returns>bytes</returns>
        Task<byte[]> DownloadFile(string url);
    }
}
