/*
 * Declares local storage access. Four read-only properties give storage locations, and the methods
 * check, read, write, overwrite and delete files as text, JSON or bytes. The JSON methods are
 * generic, so each caller chooses the type that is written or read. Byte writes come in both
 * asynchronous and synchronous forms, and deletion can target a single file, a directory or only a
 * directory's files.
 */
using System.Threading.Tasks;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface ILocalFileSystem
    {
        string LocalFileStoragePath { get; }

        string MediaFilesStorage { get; }

        string StaticFallbackStorage { get; }

        string PopChunkFile { get; }

        string GetStaticFallbackImageFilePath();

        bool CheckIfFileExists(string filePath);

        Task WriteTextAsync(string filePath, string text);

        Task<string> ReadTextAsync(string filePath);

        Task WriteJsonAsync<T>(string filePath, T obj);

        Task<T> ReadJsonAsync<T>(string filePath);

        Task WriteBytesAsync(string filePath, byte[] bytes);

        Task OverwriteJsonAsync<T>(string filePath, T obj);

        Task<byte[]> ReadByteAsync(string filePath);

        void DeleteFile(string filePath);

        void DeleteDirectory(string filePath, bool recursive);

        void DeleteFilesInDirectory(string path);

        void WriteBytes(string filePath, byte[] bytes);
    }
}
