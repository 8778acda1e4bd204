/*
 * Declares synchronous calls to the remote player API for status reporting, playlist fetch,
 * inventory status lookup, and reading and updating player commands. Each of these calls wraps its
 * result in BasePlayerResponse of the matching type.
 */
using System.Collections.Generic;
using Sollato.MultiPlatform.Models;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Commands;
using Sollato.MultiPlatform.Models.SollaToApiRequests.POP;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Playlist;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.Models.Responses;
using RestSharp;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface ISollaToSdkClient
    {
        BasePlayerResponse<PlayerStatusDto> PlayerStatusInfo(StatusInfo statusRequest);

        BasePlayerResponse<PlaylistDto> GetPlaylist(GetPlaylist playlistRequest);

        BasePlayerResponse<InventoryContextDto> GetInventoryStatus(string inventoryId);

        BasePlayerResponse<List<PlayerCommandItem>> GetPlayerCommands(GetCommands commandsRequest);

        BasePlayerResponse<bool> UpdatePlayerCommands(UpdateCommands commandsRequest);

        /// <summary>
        /// Unlike the other members, this returns the raw RestSharp response rather than a
        /// BasePlayerResponse, so callers read status and content from that response.
        /// </summary>
        IRestResponse SendPlayerPopChunk(string duid, PopChunkRequest popChunkRequest);
    }
}
