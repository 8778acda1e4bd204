/*
 * Stores the player's local content in a folder under the user's documents directory and offers
 * file and directory helpers over it. The constructor builds that folder tree: a media folder, an
 * empty chunk text file and a fallback folder. Once an instance exists, the path properties
 * therefore point at locations that exist. Text is UTF-16 little-endian in both directions, and
 * the JSON helpers add Newtonsoft serialization on top of the text and byte writers, so files
 * written here should be read back through the same helpers. Callers usually get the lazily
 * created shared instance.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Newtonsoft.Json;
using System.IO;

namespace Sollato.MultiPlatform.Services
{
    public class AndroidFileSystem : ILocalFileSystem
    {
        /// <summary>
        /// Each step creates only what is missing, so building another instance leaves existing
        /// content in place. The root must be created first because the other three paths sit
        /// inside it.
        /// </summary>
        public AndroidFileSystem()
        {
            this.LocalFileStoragePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), FileSystemDirectory);
            if (!Directory.Exists(this.LocalFileStoragePath)) Directory.CreateDirectory(this.LocalFileStoragePath);
            if (!Directory.Exists(this.MediaFilesStorage)) Directory.CreateDirectory(this.MediaFilesStorage);
            // CreateText opens a writer, and disposing it at once leaves an empty file and
            // releases the handle.
            if (!File.Exists(this.PopChunkFile)) File.CreateText(this.PopChunkFile).Dispose();
            if (!Directory.Exists(this.StaticFallbackStorage)) Directory.CreateDirectory(this.StaticFallbackStorage);
        }

        private static AndroidFileSystem _instance = null;

        public static AndroidFileSystem GetInstance()
        {
            // The first call builds and caches the instance, and later calls return the cached
            // one.
            return _instance ?? (_instance = new AndroidFileSystem());
        }

        public const String FileSystemDirectory = "SollatoPlayerContent";

        /// <summary>
        /// Set once in the constructor, while the paths derived from it below are recomputed on
        /// every access.
        /// </summary>
        public String LocalFileStoragePath { get; }

        public String MediaFilesStorage => Path.Combine(this.LocalFileStoragePath, "mediaFiles");

        public String PopChunkFile => Path.Combine(this.LocalFileStoragePath, "pop-chunks.txt");
        public string StaticFallbackStorage => Path.Combine(this.LocalFileStoragePath, "static-fallback");

        public bool CheckIfFileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public async Task WriteTextAsync(string filePath, string text)
        {
            // GetBytes writes no byte-order mark, so the file holds bare UTF-16 LE bytes, which
            // the private ReadTextAsync decodes with the matching decoder.
            Byte[] encodedText = Encoding.Unicode.GetBytes(text);
            await WriteBytesAsync(filePath, encodedText);
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the private reader, so outside
        /// callers reach text reading only through the interface or ReadJsonAsync.
        /// </summary>
        Task<string> ILocalFileSystem.ReadTextAsync(string filePath)
        {
            return ReadTextAsync(filePath);
        }

        public async Task WriteJsonAsync<T>(string filePath, T obj)
        {
            await WriteTextAsync(filePath, JsonConvert.SerializeObject(obj));
        }

        public async Task<T> ReadJsonAsync<T>(string filePath)
        {
            return JsonConvert.DeserializeObject<T>(await ReadTextAsync(filePath));
        }

        /// <summary>
        /// Deleting first means the Append mode below always starts from an empty file, so the
        /// result replaces the old content rather than adding to it. FileShare.None blocks other
        /// openers while the write runs.
        /// </summary>
        public async Task WriteBytesAsync(string filePath, byte[] bytes)
        {
            if (this.CheckIfFileExists(filePath))
            {
                File.Delete(filePath);
            }

            using (FileStream sourceStream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.None, 4096, true))
            {
                await sourceStream.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Synchronous twin of WriteBytesAsync, with the same delete-then-write replacement.
        /// </summary>
        public void WriteBytes(string filePath, byte[] bytes)
        {
            if (this.CheckIfFileExists(filePath))
            {
                File.Delete(filePath);
            }

            using (FileStream sourceStream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.None, 4096, false))
            {
                sourceStream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file or creates a new one, giving the same
        /// replacement as WriteJsonAsync without a separate delete.
        /// </summary>
        public async Task OverwriteJsonAsync<T>(string filePath, T obj)
        {
            var encodedText = Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(obj));
            using (FileStream sourceStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                await sourceStream.WriteAsync(encodedText, 0, encodedText.Length);
            }
        }

        /// <summary>
        /// Sizes the buffer from the stream length and asks for the whole file in one read.
        /// FileMode.Open throws if the file is absent rather than creating it.
        /// </summary>
        public async Task<byte[]> ReadByteAsync(string filePath)
        {
            byte[] bytes;
            using (FileStream sourceStream = File.Open(filePath, FileMode.Open))
            {
                bytes = new byte[sourceStream.Length];
                await sourceStream.ReadAsync(bytes, 0, (int)sourceStream.Length);
            }
            return bytes;
        }

        public void DeleteFile(string filePath)
        {
            File.Delete(filePath);
        }

        /// <summary>
        /// Does nothing when the directory is missing, and any exception from the delete is
        /// swallowed, so callers get no signal of failure. One such exception comes from a
        /// non-empty directory with recursive false.
        /// </summary>
        public void DeleteDirectory(string filePath, bool recursive = false)
        {
            try
            {

                if (Directory.Exists(filePath))
                {
                    Directory.Delete(filePath, recursive);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Empties the directory but keeps it: files go first, then each subdirectory with its
        /// whole contents. A missing path does nothing.
        /// </summary>
        public void DeleteFilesInDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                var dirInfo = new DirectoryInfo(path);
                foreach (FileInfo file in dirInfo.EnumerateFiles())
                {
                    file.Delete();
                }

                foreach (DirectoryInfo dir in dirInfo.EnumerateDirectories())
                {
                    dir.Delete(true);
                }
            }
        }

        public String GetStaticFallbackImageFilePath()
        {
            // Only builds the path and does not check whether fallback.png exists.
            return $"{this.StaticFallbackStorage}{Path.DirectorySeparatorChar}fallback.png";
        }

        private async Task<String> ReadTextAsync(string filePath)
        {
            using (FileStream sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
            {
                StringBuilder sb = new StringBuilder();

                // The decoder keeps a character, or a surrogate pair, that a chunk cuts in two
                // until the next chunk completes it.
                byte[] buffer = new byte[0x1000];
                Decoder decoder = Encoding.Unicode.GetDecoder();
                char[] chars = new char[Encoding.Unicode.GetMaxCharCount(buffer.Length)];
                int numRead;
                // ReadAsync returns 0 only at end of stream, which ends the loop. The chars buffer
                // is sized by GetMaxCharCount, so a full chunk plus a held-over character always
                // fits.
                while ((numRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                {
                    int numChars = decoder.GetChars(buffer, 0, numRead, chars, 0);
                    sb.Append(chars, 0, numChars);
                }

                return sb.ToString();
            }
        }
    }
}
