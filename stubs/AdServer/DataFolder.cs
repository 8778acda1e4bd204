// A stand-in for the ad server (not a rebuild of it): the data folder it keeps its state in, read
// afresh on every call so that a person can edit the files while it runs, and the publishing of
// media/ to the blob store at start.

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sollato.MultiPlatform.Stubs.AdServer
{
    /// <summary>
    /// The files of the data folder: config.json, players.json, playlist.json, inventory/,
    /// commands/, status/, pops/ and media/. Nothing is cached; writes go through one lock.
    /// </summary>
    public class DataFolder
    {
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        };

        private readonly object _writeLock = new object();

        public DataFolder(string root)
        {
            Root = Path.GetFullPath(root);
            foreach (var folder in new[] { "", "inventory", "commands", "status", "pops", "media" })
            {
                Directory.CreateDirectory(Path.Combine(Root, folder));
            }
        }

        public string Root { get; }

        /// <summary>
        /// Parses JSON leaving date strings as they are. A JSON string literal stays a string.
        /// </summary>
        public static JToken? Parse(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : JsonConvert.DeserializeObject<JToken>(text, _jsonSettings);
        }

        /// <summary>
        /// The property of that name, whatever its case, or null.
        /// </summary>
        public static JToken? Get(JToken? token, string name)
        {
            return (token as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        public string PathOf(params string[] parts)
        {
            return Path.Combine(new[] { Root }.Concat(parts).ToArray());
        }

        /// <summary>
        /// The file's text, or null when it is missing or blank.
        /// </summary>
        public string? ReadText(params string[] parts)
        {
            var path = PathOf(parts);
            if (!File.Exists(path))
            {
                return null;
            }

            var text = File.ReadAllText(path);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        public JToken? ReadJson(params string[] parts)
        {
            var text = ReadText(parts);
            return text == null ? null : Parse(text);
        }

        /// <summary>
        /// The commands waiting for a player; an empty array when there are none.
        /// </summary>
        public JArray ReadCommands(string duid)
        {
            return ReadJson("commands", duid + ".json") as JArray ?? new JArray();
        }

        public void WriteText(string text, params string[] parts)
        {
            lock (_writeLock)
            {
                File.WriteAllText(PathOf(parts), text);
            }
        }

        /// <summary>
        /// Drops the waiting commands of that type and rewrites the player's commands file.
        /// </summary>
        public void RemoveCommands(string duid, string type)
        {
            lock (_writeLock)
            {
                var commands = ReadCommands(duid);
                var kept = commands.Where(c => !string.Equals((string?)Get(c, "type"), type, StringComparison.OrdinalIgnoreCase));
                File.WriteAllText(PathOf("commands", duid + ".json"), new JArray(kept).ToString(Formatting.Indented));
            }
        }

        public void AppendLines(IEnumerable<string> lines, params string[] parts)
        {
            lock (_writeLock)
            {
                File.AppendAllLines(PathOf(parts), lines);
            }
        }

        /// <summary>
        /// Uploads every file of media/ as blob "cdn/uploads/&lt;name&gt;" of the configured
        /// container. Skipped without a connection string; a blob store that is not up is told in
        /// one line and start-up goes on.
        /// </summary>
        public async Task PublishMediaAsync()
        {
            var config = ReadJson("config.json");
            var connection = (string?)Get(config, "azureConnectionString");
            var containerName = (string?)Get(config, "azureContainerName");
            if (string.IsNullOrWhiteSpace(connection) || string.IsNullOrWhiteSpace(containerName))
            {
                Console.WriteLine("media: no azureConnectionString/azureContainerName in config.json, not published");
                return;
            }

            var options = new BlobRequestOptions
            {
                RetryPolicy = new NoRetry(),
                MaximumExecutionTime = TimeSpan.FromSeconds(5),
                ServerTimeout = TimeSpan.FromSeconds(5)
            };
            try
            {
                var container = CloudStorageAccount.Parse(connection).CreateCloudBlobClient().GetContainerReference(containerName);
                await container.CreateIfNotExistsAsync(BlobContainerPublicAccessType.Off, options, null);
                var files = Directory.GetFiles(PathOf("media"));
                foreach (var file in files)
                {
                    var blob = container.GetBlockBlobReference("cdn/uploads/" + Path.GetFileName(file));
                    await blob.UploadFromFileAsync(file, null, options, null);
                }

                Console.WriteLine($"media: {files.Length} file(s) published to container {containerName}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"media: blob store not reachable, not published ({e.GetBaseException().Message.Split('\n')[0].Trim()})");
            }
        }
    }
}
