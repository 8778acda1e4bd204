/*
 * A synchronous RestSharp client for the player API and a separate pop API, each with its own base
 * URL. Every main-API call builds a relative request and goes through ExecuteApiRestRequest, which
 * wraps the status code and, on success, the JSON-deserialized body in a BasePlayerResponse. On
 * failure, Data is the type's default: null for reference types, false for bool.
 * SendPlayerPopChunk instead returns the raw RestSharp response from the pop client.
 */
using System.Collections.Generic;
using Sollato.MultiPlatform.Models;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Commands;
using Sollato.MultiPlatform.Models.SollaToApiRequests.POP;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Playlist;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.Models.Responses;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Newtonsoft.Json;
using RestSharp;

namespace Sollato.MultiPlatform.PlayerCore.SollaToSdk
{
    public class SollaToSdkClient : ISollaToSdkClient
    {
        private readonly RestClient _restClient;
        private readonly RestClient _popRestClient;

        public SollaToSdkClient(string sollatoApiUrl, string sollatoPopApiUrl)
        {
            // RestSharp's Timeout is in milliseconds, so each request on either client is limited
            // to 10 seconds.
            _restClient = new RestClient(sollatoApiUrl) { Timeout = 10000 };
            _popRestClient = new RestClient(sollatoPopApiUrl) { Timeout = 10000 };
        }

        public BasePlayerResponse<PlaylistDto> GetPlaylist(GetPlaylist playlistRequest)
        {
            // The :s format writes both date-times in sortable yyyy-MM-ddTHH:mm:ss form with no
            // time zone.
            var restRequest =
                new RestRequest(
                        $"/v2/players/{playlistRequest.Duid}/playlist/deffered?api_key={playlistRequest.api_key}&startDateTime={playlistRequest.StartDateTime:s}&endDateTime={playlistRequest.EndDateTime:s}",
                        Method.GET)
                    {RequestFormat = DataFormat.Json};

            return ExecuteApiRestRequest<PlaylistDto>(restRequest);
        }

        public BasePlayerResponse<InventoryContextDto> GetInventoryStatus(string inventoryId)
        {
            // Unlike the other calls, this one sends no api_key or device id; only the inventory
            // id in the path identifies it.
            var restRequest =
                new RestRequest($"/v2/players/inventory/{inventoryId}/status", Method.GET) { RequestFormat = DataFormat.Json };
            return ExecuteApiRestRequest<InventoryContextDto>(restRequest);
        }

        public BasePlayerResponse<List<PlayerCommandItem>> GetPlayerCommands(GetCommands commandsRequest)
        {
            var restRequest =
                new RestRequest(
                        $"/v2/players/{commandsRequest.Duid}/commands?api_key={commandsRequest.api_key}", Method.GET)
                    {RequestFormat = DataFormat.Json};

            return ExecuteApiRestRequest<List<PlayerCommandItem>>(restRequest);
        }

        public BasePlayerResponse<bool> UpdatePlayerCommands(UpdateCommands commandsRequest)
        {
            var restRequest =
                new RestRequest(
                        $"/v2/players/{commandsRequest.Duid}/commands?api_key={commandsRequest.api_key}", Method.PUT)
                    {RequestFormat = DataFormat.Json};
            // The whole UpdateCommands object, Duid and api_key included, is serialized as the
            // JSON body as well as appearing in the URL.
            restRequest.AddJsonBody(commandsRequest);

            return ExecuteApiRestRequest<bool>(restRequest);
        }

        public BasePlayerResponse<PlayerStatusDto> PlayerStatusInfo(StatusInfo statusRequest)
        {
            var playerUrl = $"/v2/players/{statusRequest.Duid}/status/info";

            var restRequest =
                new RestRequest(playerUrl, Method.POST)
                    {RequestFormat = DataFormat.Json};

            // The StatusInfo built by the heartbeat job is posted as JSON, and a successful body
            // is deserialized as PlayerStatusDto.
            restRequest.AddJsonBody(statusRequest);

            return ExecuteApiRestRequest<PlayerStatusDto>(restRequest);
        }

        public IRestResponse SendPlayerPopChunk(string duid, PopChunkRequest popChunkRequest)
        {
            var restRequest =
                new RestRequest($"/player-pops/{duid}", Method.POST)
                {
                    RequestFormat = DataFormat.Json
                };

            var jsonData = JsonConvert.SerializeObject(popChunkRequest);
            restRequest.AddJsonBody(jsonData);

            // This bypasses ExecuteApiRestRequest, so callers read the raw IRestResponse
            // themselves.
            return _popRestClient.Execute(restRequest);
        }

        private BasePlayerResponse<T> ExecuteApiRestRequest<T>(RestRequest request)
        {
            var response = _restClient.Execute(request);

            // IsSuccessful requires a 2xx status and a completed transfer. A 404 or a timeout
            // therefore leaves Data at default(T), while StatusCode still reports what happened.
            return new BasePlayerResponse<T>
            {
                StatusCode = response.StatusCode,
                Data = response.IsSuccessful ? JsonConvert.DeserializeObject<T>(response.Content) : default(T)
            };
        }
    }
}
