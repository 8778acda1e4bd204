/*
 * Runs the real ad server client and media download over HTTP against a local ad server host and
 * the Azurite blob store. xUnit builds the nested Server fixture once for the class; it seeds
 * player, playlist, inventory, command and media data and then overwrites one media file. Each
 * test calls the client with the fixed ApiKey or a wrong one and checks the typed response data.
 * The command test changes server state, as acknowledging removes duid-2's command, and the POP
 * test reads the records the server wrote to its data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Commands;
using Sollato.MultiPlatform.Models.SollaToApiRequests.POP;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Playlist;
using Sollato.MultiPlatform.PlayerCore.HttpServices;
using Sollato.MultiPlatform.PlayerCore.SollaToSdk;
using Sollato.MultiPlatform.PlayerCore.Utils;
using Xunit;

namespace Sollato.MultiPlatform.Tests
{
    /// <summary>
    /// The ad server client and the media download against the ad server stand-in and the
    /// Azurite blob store on 127.0.0.1:10000.
    /// </summary>
    public class ServerTests : IClassFixture<ServerTests.Server>
    {
        private static readonly byte[] PublishedBytes = Encoding.ASCII.GetBytes("published");
        private static readonly byte[] HttpBytes = Encoding.ASCII.GetBytes("http only");

        private readonly Server _server;
        private readonly SollaToSdkClient _client;

        public ServerTests(Server server)
        {
            _server = server;
            // The host's URL is passed as both client addresses, so every call goes to the same
            // local server.
            _client = new SollaToSdkClient(server.Url, server.Url);
        }

        [Fact]
        public void Status_RegisteredPlayerGetsItsRecord_UnknownPlayerGetsOnlyARegistrationCode()
        {
            // duid-1 is seeded as a registered player; duid-9 is not seeded, so it should receive
            // only a registration code.
            var registered = _client.PlayerStatusInfo(new StatusInfo { Duid = "duid-1", api_key = AdServerHost.ApiKey }).Data;
            var unknown = _client.PlayerStatusInfo(new StatusInfo { Duid = "duid-9", api_key = AdServerHost.ApiKey }).Data;

            // The seeded duid-1 record has no playlist id or commands flag; the test expects pl-1
            // from playlist.json and true from the command file seeded for duid-1.
            Assert.Equal((true, 7, 120, "inv-1", "pl-1", true), (registered.IsRegistered, registered.OrganizationId, registered.OffsetInMinutes, registered.InventoryId, registered.PlaylistId, registered.Commands));
            Assert.Equal((false, true, 0, null, null, false), (unknown.IsRegistered, unknown.IsRegistrationNeeded, unknown.OrganizationId, unknown.InventoryId, unknown.PlaylistId, unknown.Commands));
            // The registration code must be exactly six upper-case hexadecimal characters.
            Assert.Matches("^[0-9A-F]{6}$", unknown.UniqueCode);
        }

        [Fact]
        public void Playlist_ComesWithItsIdAndCreatives()
        {
            // Asks for the day from now; the seeded playlist holds one creative, "vid".
            var playlist = _client.GetPlaylist(new GetPlaylist { Duid = "duid-1", api_key = AdServerHost.ApiKey, StartDateTime = DateTime.Now, EndDateTime = DateTime.Now.AddDays(1) });

            Assert.Equal(("pl-1", "vid"), (playlist.Data.Id, playlist.Data.MapIndexCreativeId.Single()));
            Assert.Equal("vid.mp4", playlist.Data.MapIdCreative["vid"].FileName);
        }

        [Fact]
        public void Commands_AreFetched_AndGoneOnceAcknowledged()
        {
            // duid-2 is seeded with one new RESTART_PLAYER command whose only parameter is "now".
            var fetched = _client.GetPlayerCommands(new GetCommands { Duid = "duid-2", api_key = AdServerHost.ApiKey }).Data;
            Assert.Equal(("RESTART_PLAYER", "new", "now"), (fetched.Single().Type, fetched.Single().Status, fetched.Single().Params.Single()));

            var acknowledged = _client.UpdatePlayerCommands(new UpdateCommands { Duid = "duid-2", api_key = AdServerHost.ApiKey, Type = "RESTART_PLAYER", Status = "completed" });

            Assert.True(acknowledged.Data);
            // After acknowledgement the same request returns an empty list, not null.
            Assert.Empty(_client.GetPlayerCommands(new GetCommands { Duid = "duid-2", api_key = AdServerHost.ApiKey }).Data);
        }

        [Fact]
        public void Inventory_KnownIdGivesItsRecord_UnknownIdNotFound()
        {
            // inv-1 is seeded in the data folder; inv-9 is not.
            var known = _client.GetInventoryStatus("inv-1");
            var unknown = _client.GetInventoryStatus("inv-9");

            Assert.Equal(("Lobby", "Europe/Berlin", "1"), (known.Data.Name, known.Data.Timezone, known.Data.Attributes["floor"]));
            Assert.Equal((HttpStatusCode.NotFound, null), (unknown.StatusCode, unknown.Data));
        }

        [Fact]
        public void PopChunk_IsTakenWithItsRecords()
        {
            // Two 10-second plays from a fixed time: vid 12:00:00 to 12:00:10, then img 12:00:10
            // to 12:00:20.
            var played = new DateTime(2024, 5, 1, 12, 0, 0);
            var pops = new[] { "vid", "img" }.Select((id, i) => new PopRequest { CreativeId = id, PlayStartedOn = played.AddSeconds(10 * i), PlayEndOn = played.AddSeconds(10 * i + 10) }).ToList();

            var response = _client.SendPlayerPopChunk("duid-3", new PopChunkRequest { OrganizationId = 7, ProofOfPlayChunks = pops });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The server appends one JSON record per line to a file named after the device id;
            // comparing sequences checks order as well as the fields.
            var records = File.ReadAllLines(Path.Combine(_server.Data, "pops", "duid-3.jsonl")).Select(JsonConvert.DeserializeObject<PopRequest>).ToList();
            Assert.Equal(pops.Select(p => (p.CreativeId, p.PlayStartedOn, p.PlayEndOn)), records.Select(r => (r.CreativeId, r.PlayStartedOn, r.PlayEndOn)));
        }

        [Fact]
        public void WrongApiKey_Gives401AndNoData()
        {
            // Both calls use a wrong key; the playlist request also carries no date window.
            var status = _client.PlayerStatusInfo(new StatusInfo { Duid = "duid-1", api_key = "wrong" });
            var playlist = _client.GetPlaylist(new GetPlaylist { Duid = "duid-1", api_key = "wrong" });

            // A 401 comes back with null data instead of an exception.
            Assert.Equal((HttpStatusCode.Unauthorized, null), (status.StatusCode, status.Data));
            Assert.Equal((HttpStatusCode.Unauthorized, null), (playlist.StatusCode, playlist.Data));
        }

        [Fact]
        public async Task Media_ComesFromTheBlobStore_ElseByHttp_ElseIsNull()
        {
            // The development storage connection string points the blob client at Azurite;
            // "player" is the container looked up.
            var settings = new FakeAppSettings(new[] { ("azureConnectionString", "UseDevelopmentStorage=true"), ("azureContainerName", "player") });
            // The HTTP client is wrapped in the retry handler, as the player builds it.
            var media = new MediaFileService(new HttpClient(new HttpRetryHandler(new HttpClientHandler())), PlayerHarness.Log<MediaFileService>(), settings);

            // media/blob.png has changed since it was published: HTTP would give other bytes.
            Assert.Equal(PublishedBytes, await media.DownloadFile(_server.Url + "/media/blob.png"));
            // http.png was never published to blob storage, so these bytes can only come over
            // HTTP.
            Assert.Equal(HttpBytes, await media.DownloadFile(_server.Url + "/media/http.png"));
            // none.png exists in neither place, so the download gives null instead of throwing.
            Assert.Null(await media.DownloadFile(_server.Url + "/media/none.png"));
        }

        /// <summary>
        /// The stand-in on a free port; blob.png is published at start and changed after.
        /// </summary>
        public class Server : AdServerHost
        {
            public Server()
                : base(FreeUrl(), data =>
                {
                    // Only duid-1 is registered, with organization 7, a 120-minute offset and
                    // inventory inv-1.
                    data.Write("players.json", JObject.Parse("{ 'duid-1': { isRegistered: true, organizationId: 7, offsetInMinutes: 120, inventoryId: 'inv-1' } }"));
                    data.Write("playlist.json", PlayerHarness.Playlist("pl-1", DateTime.Now, PlayerHarness.Creative("vid", "VIDEO", "vid.mp4")));
                    data.Write("inventory/inv-1.json", JObject.Parse("{ name: 'Lobby', timezone: 'Europe/Berlin', attributes: { floor: '1' } }"));
                    // duid-1 gets a pending Screenshot command, which the status test reads
                    // through the commands flag.
                    data.Write("commands/duid-1.json", JArray.Parse("[{ type: 'Screenshot', status: 'new' }]"));
                    data.Write("commands/duid-2.json", JArray.Parse("[{ type: 'RESTART_PLAYER', status: 'new', params: ['now'] }]"));
                    // The published bytes are written inside the seed step; the constructor body
                    // then overwrites the same path.
                    data.WriteBytes("media/blob.png", PublishedBytes);
                })
            {
                // Written after the base constructor, so the served file differs from the
                // published copy; the media test expects the published bytes, which shows the blob
                // store is tried first.
                WriteBytes("media/blob.png", Encoding.ASCII.GetBytes("changed"));
                WriteBytes("media/http.png", HttpBytes);
            }
        }
    }
}
