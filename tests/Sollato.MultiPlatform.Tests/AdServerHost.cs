using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Sollato.MultiPlatform.Tests
{
    /// <summary>
    /// The ad server stand-in (stubs/AdServer) run as a process at the given url with a temporary
    /// data folder. config.json holds the player's api_key and the Azurite blob store; the setup
    /// writes the rest before the start, so media/ is published to the blob store.
    /// </summary>
    public class AdServerHost : IDisposable
    {
        // The api_key of the player's appsettings.json.
        public const string ApiKey = "local-player-key";

        private readonly Process _process;

        public AdServerHost(string url, Action<AdServerHost> setup)
        {
            Url = url;
            Data = Path.Combine(Path.GetTempPath(), "ad-server-" + Guid.NewGuid().ToString("N"));
            Write("config.json", new { api_key = ApiKey, azureConnectionString = "UseDevelopmentStorage=true", azureContainerName = "player" });
            setup?.Invoke(this);

            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var dll = Path.Combine(output.FullName, "..", "..", "..", "..", "..", "stubs", "AdServer", "bin", output.Parent.Name, output.Name, "AdServer.dll");
            var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            _process = Process.Start(new ProcessStartInfo(dotnet, new[] { Path.GetFullPath(dll), Data, Url }) { RedirectStandardOutput = true });
            _process.BeginOutputReadLine();
            WaitUntilAnswering();
        }

        public string Data { get; }
        public string Url { get; }

        public static string FreeUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Writes a data folder file as JSON; the server reads it afresh on every call.
        /// </summary>
        public void Write(string name, object value)
        {
            WriteBytes(name, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Formatting.Indented)));
        }

        public void WriteBytes(string name, byte[] bytes)
        {
            var path = Path.Combine(Data, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        public void Dispose()
        {
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
            Directory.Delete(Data, true);
        }

        private void WaitUntilAnswering()
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
            {
                for (var tries = 0; tries < 150 && !_process.HasExited; tries++)
                {
                    try
                    {
                        client.GetAsync(Url + "/media/none").GetAwaiter().GetResult().Dispose();
                        return;
                    }
                    catch (HttpRequestException)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
            _process.Kill(true);
            throw new InvalidOperationException("The ad server stand-in did not answer at " + Url);
        }
    }
}
