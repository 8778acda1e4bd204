/*
 * Builds the player core for tests against a real file system and fake remote services. A module
 * initializer first points HOME at a fresh temporary folder and registers a restart recorder with
 * Xamarin's DependencyService. Each PlayerHarness then resets the process-wide singletons, empties
 * the local storage, POP chunk file and media folder, and constructs the managers in dependency
 * order around FakeServer, FakeMedia and FakeAppSettings. Tests drive the managers through the
 * harness properties and read counters, event tallies and the fakes' records. The singletons, the
 * home folder and the static restart recorder are shared by every harness, so the assembly turns
 * off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RestSharp;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.Models.Responses;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Commands;
using Sollato.MultiPlatform.Models.SollaToApiRequests.POP;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Playlist;
using Sollato.MultiPlatform.PlayerCore.BusinessLogic;
using Sollato.MultiPlatform.PlayerCore.BusinessLogic.EventManagers;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Sollato.MultiPlatform.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sollato.MultiPlatform.Tests
{
    /// <summary>
    /// The player core joined as the program joins it, on AndroidFileSystem in a temporary home
    /// folder, with doubles for the ad server client, the media download and the settings.
    /// </summary>
    public class PlayerHarness
    {
        /// <summary>
        /// The player's files go to a temporary home; a restart only reaches the test double.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            // The "N" Guid format has no hyphens, and a new Guid per run keeps earlier runs' files
            // out of this one.
            var home = Path.Combine(Path.GetTempPath(), "player-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            // Reading PlayerRestarts runs its initializer first, so the instance registered here
            // is the same one tests read. Its Count is never reset, so it adds up over every
            // harness in the run.
            Xamarin.Forms.DependencyService.RegisterSingleton<IPlayerCommandService>(PlayerRestarts);
        }

        /// <summary>
        /// Static rather than per harness, because the registration happens once per process in
        /// Initialize.
        /// </summary>
        public static RecordingPlayerCommandService PlayerRestarts { get; } = new RecordingPlayerCommandService();

        /// <summary>
        /// Each tuple becomes one named setting; a repeated key makes ToDictionary throw before
        /// anything else is built.
        /// </summary>
        public PlayerHarness(params (string Key, string Value)[] settings)
        {
            // Runs first because CachedPlaylist, PlayerContext and PlayerInfo outlive the previous
            // harness, and the managers below would otherwise pick up its playlist, ids and flags.
            ResetSingletons();
            Settings = new FakeAppSettings(settings);
            FileSystem = AndroidFileSystem.GetInstance();
            // Only top-level files are deleted; subfolders of the local storage stay.
            foreach (var file in Directory.GetFiles(FileSystem.LocalFileStoragePath))
            {
                File.Delete(file);
            }
            // The POP chunk file is kept but emptied, so a test starts with no pending
            // proof-of-play records.
            File.WriteAllText(FileSystem.PopChunkFile, string.Empty);
            FileSystem.DeleteFilesInDirectory(FileSystem.MediaFilesStorage);

            // Construction order follows the constructor parameters: each manager receives the
            // ones built above it, ending with PlaybackManager and PopManager, which need most of
            // them.
            SettingsManager = new SettingsManager(FileSystem, Log<SettingsManager>());
            StateStore = new PlayerStateStore(SettingsManager, Log<PlayerStateStore>(), Settings);
            MediaFilesEventManager = new MediaFilesEventManager(FileSystem, Media, Log<MediaFilesEventManager>());
            PlaylistEventManager = new PlaylistEventManager(Server, FileSystem, StateStore, Log<PlaylistEventManager>());
            CommandManager = new CommandManager(Log<CommandManager>(), PlaylistEventManager, MediaFilesEventManager, StateStore, FileSystem, SettingsManager);
            EventsInteractor = new PlayerEventsInteractor(StateStore, Log<PlayerEventsInteractor>(), PlaylistEventManager, MediaFilesEventManager, Server, FileSystem, CommandManager, SettingsManager);
            // Each job gets its own discarding logger, and the hardware identity comes from a new
            // HardwareIdentityManager.
            PlaybackManager = new PlaybackManager(new HardwareIdentityManager(), StateStore, EventsInteractor, PlaylistEventManager, Log<PlaybackManager>(), MediaFilesEventManager, Server, Settings, FileSystem,
                Log<PlayerCore.Jobs.PlayerStatusHeartbeatJob>(), Log<PlayerCore.Jobs.PlaylistReloadJob>(), SettingsManager, Log<PlayerCore.Jobs.CreativesStatusJob>(),
                Log<PlayerCore.Jobs.ApplicationRestartJob>(), Log<PlayerCore.Jobs.ProcessPopsJob>(), Log<PlayerCore.Jobs.InventoryStatusJob>(), CommandManager);
            PopManager = new PopManager(StateStore, Server, FileSystem, Log<PopManager>());

            // InitializeConnection loads the settings at start, before the playlist is reloaded.
            StateStore.SetPlayerSettings(new PlayerSettings());
            // These tallies count from the moment of construction, so events raised by a test are
            // counted but nothing earlier is.
            StateStore.PlaybackStartEvent += (s, e) => PlaybackStarts++;
            StateStore.RestartApplicationEvent += (s, e) => Restarts++;
            // Every connectivity change is appended in order, so a test can check a sequence such
            // as false, true.
            StateStore.ChangeInternetConnectEvent += (s, connected) => Connection.Add(connected);
            // The two download events get handlers that record nothing.
            StateStore.MediaFilesStartDownloadingEvent += (s, e) => { };
            StateStore.MediaFilesEndDownloadingEvent += (s, e) => { };
        }

        public FakeAppSettings Settings { get; }
        public FakeServer Server { get; } = new FakeServer();
        public FakeMedia Media { get; } = new FakeMedia();
        public AndroidFileSystem FileSystem { get; }
        public SettingsManager SettingsManager { get; }
        public PlayerStateStore StateStore { get; }
        public MediaFilesEventManager MediaFilesEventManager { get; }
        public PlaylistEventManager PlaylistEventManager { get; }
        public CommandManager CommandManager { get; }
        public PlayerEventsInteractor EventsInteractor { get; }
        public PlaybackManager PlaybackManager { get; }
        public PopManager PopManager { get; }
        public int PlaybackStarts { get; private set; }
        public int Restarts { get; private set; }
        public List<bool> Connection { get; } = new List<bool>();

        /// <summary>
        /// NullLogger discards every message, keeping test output free of player logs.
        /// </summary>
        public static ILogger<T> Log<T>() => NullLogger<T>.Instance;

        /// <summary>
        /// Joins a file name onto the media folder, e.g. "vid.mp4" gives the path where a
        /// downloaded creative is expected.
        /// </summary>
        public string MediaPath(string fileName) => Path.Combine(FileSystem.MediaFilesStorage, fileName);

        /// <summary>
        /// Identifies the player and marks it registered and connected, as a heartbeat would.
        /// </summary>
        public void Identify()
        {
            // The device id and key are fixed values; tests that check requests or file names rely
            // on "duid-1".
            StateStore.SetDeviceId("duid-1");
            StateStore.SetApiKey("key-1");
            StateStore.SetIsPlayerRegistered(true);
            // Set straight on the shared context instead of through the state store.
            StateStore.GetPlayerContext().IsConnected = true;
        }

        /// <summary>
        /// Puts the three singletons back to a known state field by field; the player is left
        /// counted as registered, while ids, settings, inventory and connection are cleared.
        /// </summary>
        private static void ResetSingletons()
        {
            var cached = CachedPlaylist.Instance;
            cached.CurrentPlaylist = new PlaylistDto();
            cached.Plays = new List<PlaylistItem>();
            // MediaFiles is cleared in place, so any holder of that collection sees it emptied.
            cached.MediaFiles.Clear();
            var context = PlayerContext.Instance;
            context.PlaylistId = null;
            context.RegistrationId = null;
            context.IsConnected = false;
            context.IsPlayerRegistered = true;
            context.InventoryContext = null;
            context.PlayerSettings = null;
            context.IsInitialized = false;
            var info = PlayerInfo.Instance;
            info.DeviceId = null;
            info.InventoryId = null;
            info.IsPlayerPlaying = false;
        }

        /// <summary>
        /// A zip holding index.html, as the ad server ships HTML creatives.
        /// </summary>
        public static byte[] HtmlZip(string html)
        {
            // The ZipArchive is opened with leaveOpen true so the MemoryStream survives its
            // disposal.
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry("index.html").Open()))
                {
                    // The inner using blocks must end before ToArray: the archive writes its entry
                    // and central directory only when disposed, so reading earlier would give an
                    // incomplete zip.
                    writer.Write(html);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A playlist with one play per creative, back to back from start, each 10 s long.
        /// </summary>
        public static PlaylistDto Playlist(string id, DateTime start, params PlaylistDto.PlaylistCreative[] plays)
        {
            // Creative ids are de-duplicated to build the index map; each play then refers to its
            // creative by position. For plays a, b, a the map is [a, b], the play indexes are [0,
            // 1, 0], and play times are start, start+10 s and start+20 s.
            var creativeIds = plays.Select(p => p.Id).Distinct().ToArray();
            // The playlist was created a minute ago and expires a day from now; every play points
            // at index 0 of the single campaign and goal maps, because new int[] fills with zeros.
            var playlist = new PlaylistDto
            {
                Id = id,
                CreateDate = DateTime.Now.AddMinutes(-1),
                StartDate = start,
                ExpireDate = DateTime.Now.AddDays(1),
                MapIndexCreativeId = creativeIds,
                MapIndexCampaignId = new[] { "campaign-1" },
                MapIndexGoalId = new[] { "goal-1" },
                ItemPropertyIndexedCreativeId = plays.Select(p => Array.IndexOf(creativeIds, p.Id)).ToArray(),
                ItemPropertyIndexedCampaignId = new int[plays.Length],
                ItemPropertyIndexedGoalId = new int[plays.Length],
                ItemPropertyPlayLength = plays.Select(p => 10d).ToArray(),
                ItemPropertyPlayTime = plays.Select((p, i) => start.AddSeconds(10 * i)).ToArray()
            };
            foreach (var creative in plays)
            {
                // A repeated creative id keeps the last creative object given.
                playlist.MapIdCreative[creative.Id] = creative;
            }
            return playlist;
        }

        /// <summary>
        /// The file id equals the creative id, and the download URL is the file name under a fixed
        /// test host, which FakeMedia.Files can use as its key.
        /// </summary>
        public static PlaylistDto.PlaylistCreative Creative(string id, string type, string fileName)
        {
            return new PlaylistDto.PlaylistCreative
            {
                Id = id,
                FileId = id,
                Type = type,
                FileName = fileName,
                Url = "http://media.test/cdn/uploads/" + fileName
            };
        }

        /// <summary>
        /// Subtracts the ticks past the last whole second, e.g. 12:00:05.750 becomes 12:00:05. The
        /// new DateTime has Unspecified kind whatever the input had.
        /// </summary>
        public static DateTime WholeSecond(DateTime time) => new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond);
    }

    /// <summary>
    /// Counts the restarts asked for; the real service ends the process.
    /// </summary>
    public class RecordingPlayerCommandService : IPlayerCommandService
    {
        public int Count { get; private set; }

        public void ExecutePlayerRestart()
        {
            Count++;
        }
    }

    /// <summary>
    /// Settings by name.
    /// </summary>
    public class FakeAppSettings : IAppSettingsManager
    {
        private readonly Dictionary<string, string> _values;

        public FakeAppSettings((string Key, string Value)[] values)
        {
            // Duplicate keys throw ArgumentException here.
            _values = values.ToDictionary(v => v.Key, v => v.Value);
        }

        /// <summary>
        /// An unknown setting name gives null, not an exception.
        /// </summary>
        public string GetSettings(string name) => _values.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// Media bytes by URL, once the gate is open; an unknown URL gives null, as when neither
    /// store has the file.
    /// </summary>
    public class FakeMedia : IMediaFileService
    {
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        public List<string> Requested { get; } = new List<string>();
        public Task Gate { get; set; } = Task.CompletedTask;

        public async Task<byte[]> DownloadFile(string url)
        {
            // The URL is recorded before awaiting the gate, so a test holding the gate open with
            // an unfinished task can see which downloads have started.
            Requested.Add(url);
            await Gate;
            // The lookup happens after the gate opens, so bytes added to Files while a download
            // waits are still returned.
            return Files.TryGetValue(url, out var bytes) ? bytes : null;
        }
    }

    /// <summary>
    /// Answers as the ad server would, from what the test sets, and records what it was sent.
    /// </summary>
    public class FakeServer : ISollaToSdkClient
    {
        /// <summary>
        /// Only PlayerStatusInfo uses this code; the playlist and command calls always answer OK,
        /// and the inventory call answers NotFound whenever Inventory is null.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public PlayerStatusDto Status { get; set; } = new PlayerStatusDto();
        public PlaylistDto Playlist { get; set; }
        public InventoryContextDto Inventory { get; set; }
        public List<PlayerCommandItem> Commands { get; } = new List<PlayerCommandItem>();
        /// <summary>
        /// One queued code is taken per chunk sent, in order; once the queue is empty every chunk
        /// gets OK.
        /// </summary>
        public Queue<HttpStatusCode> PopAnswers { get; } = new Queue<HttpStatusCode>();
        public List<PopChunkRequest> SentPops { get; } = new List<PopChunkRequest>();
        public List<string> Acknowledged { get; } = new List<string>();
        public int StatusCalls { get; private set; }
        public int PlaylistCalls { get; private set; }

        public BasePlayerResponse<PlayerStatusDto> PlayerStatusInfo(StatusInfo statusRequest)
        {
            StatusCalls++;
            return Answer(StatusCode, Status);
        }

        public BasePlayerResponse<PlaylistDto> GetPlaylist(GetPlaylist playlistRequest)
        {
            PlaylistCalls++;
            return Answer(HttpStatusCode.OK, Playlist);
        }

        public BasePlayerResponse<InventoryContextDto> GetInventoryStatus(string inventoryId)
        {
            return Answer(Inventory == null ? HttpStatusCode.NotFound : HttpStatusCode.OK, Inventory);
        }

        public BasePlayerResponse<List<PlayerCommandItem>> GetPlayerCommands(GetCommands commandsRequest)
        {
            return Answer(HttpStatusCode.OK, Commands);
        }

        public BasePlayerResponse<bool> UpdatePlayerCommands(UpdateCommands commandsRequest)
        {
            // Only the acknowledged command type is recorded, not its status.
            Acknowledged.Add(commandsRequest.Type);
            return Answer(HttpStatusCode.OK, true);
        }

        public IRestResponse SendPlayerPopChunk(string duid, PopChunkRequest popChunkRequest)
        {
            SentPops.Add(popChunkRequest);
            // Each chunk is recorded even when the queued answer is a failure code.
            return new RestResponse { StatusCode = PopAnswers.Count > 0 ? PopAnswers.Dequeue() : HttpStatusCode.OK };
        }

        private static BasePlayerResponse<T> Answer<T>(HttpStatusCode statusCode, T data)
        {
            // A non-OK code drops the data, as a failed call would: null for reference types,
            // false for bool.
            return new BasePlayerResponse<T> { StatusCode = statusCode, Data = statusCode == HttpStatusCode.OK ? data : default };
        }
    }
}
