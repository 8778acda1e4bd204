// A stand-in for the ad server (not a rebuild of it): a plain minimal API that answers the routes
// the player calls, from the files of a data folder.
// Start: dotnet run --project stubs/AdServer -- <data folder> [url]   (url defaults to http://127.0.0.1:5080)

using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sollato.MultiPlatform.Stubs.AdServer
{
    /// <summary>
    /// Entry point: publishes media/ to the blob store, then serves the player routes.
    /// </summary>
    public static class Program
    {
        private const string JsonType = "application/json";

        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project stubs/AdServer -- <data folder> [url]");
                return 2;
            }

            var data = new DataFolder(args[0]);
            var url = args.Length > 1 ? args[1] : "http://127.0.0.1:5080";
            Console.WriteLine($"ad server stand-in: data folder {data.Root}");
            await data.PublishMediaAsync();

            // The arguments are not handed on: a path such as /tmp/x reads as a config switch.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions());
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add(url);
            app.Use(async (context, next) =>
            {
                await next();
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
            });
            Map(app, data);

            Console.WriteLine($"listening on {url}");
            await app.RunAsync();
            return 0;
        }

        private static void Map(WebApplication app, DataFolder data)
        {
            app.MapPost("/v2/players/{duid}/status/info", async (string duid, HttpRequest request) =>
            {
                var text = await ReadBodyAsync(request);
                var body = TryParse(text);
                if (body == null)
                {
                    return Results.BadRequest();
                }

                if (!KeyMatches(data, (string?)DataFolder.Get(body, "api_key")))
                {
                    return Results.Unauthorized();
                }

                data.WriteText(text, "status", duid + ".json");
                var player = DataFolder.Get(data.ReadJson("players.json"), duid);
                var isRegistered = (bool?)DataFolder.Get(player, "isRegistered") ?? false;
                var playlistId = isRegistered ? DataFolder.Get(data.ReadJson("playlist.json"), "id")?.ToString() : null;
                return Json(new
                {
                    uniqueCode = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(duid)))[..6],
                    isRegistered,
                    organizationId = (int?)DataFolder.Get(player, "organizationId") ?? 0,
                    offsetInMinutes = (int?)DataFolder.Get(player, "offsetInMinutes") ?? 0,
                    inventoryId = DataFolder.Get(player, "inventoryId")?.ToString(),
                    playlistId,
                    commands = data.ReadCommands(duid).Count > 0,
                    isActive = isRegistered
                });
            });

            app.MapGet("/v2/players/{duid}/playlist/deffered", (string duid, string? api_key) =>
            {
                if (!KeyMatches(data, api_key))
                {
                    return Results.Unauthorized();
                }

                var playlist = data.ReadText("playlist.json");
                return playlist == null ? Results.NotFound() : Results.Content(playlist, JsonType);
            });

            app.MapGet("/v2/players/{duid}/commands", (string duid, string? api_key) =>
            {
                if (!KeyMatches(data, api_key))
                {
                    return Results.Unauthorized();
                }

                return Json(data.ReadCommands(duid));
            });

            app.MapPut("/v2/players/{duid}/commands", async (string duid, string? api_key, HttpRequest request) =>
            {
                if (!KeyMatches(data, api_key))
                {
                    return Results.Unauthorized();
                }

                var type = (string?)DataFolder.Get(TryParse(await ReadBodyAsync(request)), "Type");
                if (string.IsNullOrEmpty(type))
                {
                    return Results.BadRequest();
                }

                data.RemoveCommands(duid, type);
                return Json(true);
            });

            app.MapGet("/v2/players/inventory/{id}/status", (string id) =>
            {
                var inventory = data.ReadText("inventory", id + ".json");
                return inventory == null ? Results.NotFound() : Results.Content(inventory, JsonType);
            });

            app.MapPost("/player-pops/{duid}", async (string duid, HttpRequest request) =>
            {
                // The player sends the JSON as a JSON string literal (serialized twice); a plain
                // object is taken as well.
                var body = TryParse(await ReadBodyAsync(request));
                if (body?.Type == JTokenType.String)
                {
                    body = TryParse((string?)body);
                }

                if (DataFolder.Get(body, "playerProofOfPlayChunks") is not JArray chunks)
                {
                    return Results.BadRequest();
                }

                data.AppendLines(chunks.Select(c => c.ToString(Formatting.None)), "pops", duid + ".jsonl");
                return Results.Ok();
            });

            app.MapGet("/media/{name}", (string name) =>
            {
                var path = data.PathOf("media", name);
                if (!File.Exists(path))
                {
                    return Results.NotFound();
                }

                var known = new FileExtensionContentTypeProvider().TryGetContentType(name, out var contentType);
                return Results.File(path, known ? contentType : "application/octet-stream");
            });
        }

        /// <summary>
        /// True when the key is config.json's api_key; without one there, no key matches.
        /// </summary>
        private static bool KeyMatches(DataFolder data, string? key)
        {
            var expected = (string?)DataFolder.Get(data.ReadJson("config.json"), "api_key");
            return expected == key;
        }

        private static async Task<string> ReadBodyAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        private static JToken? TryParse(string? text)
        {
            try
            {
                return text == null ? null : DataFolder.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static IResult Json(object value)
        {
            return Results.Content(JsonConvert.SerializeObject(value), JsonType);
        }
    }
}
