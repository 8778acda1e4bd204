/*
 * Posts the player's status to the API on each heartbeat and applies the server's answer to the
 * player state store. Identity fields are always sent; playback, playlist, memory, storage and CPU
 * details are added only once the player is registered. On 200 OK it marks the player connected,
 * stores the ids, offset and registration flag, fetches commands when the server flags them, fills
 * in missing inventory data, and asks for the playlist id to be verified. On any other status it
 * marks the player disconnected and forces playback if nothing is playing.
 */
using System;
using System.Diagnostics;
using System.Net;
using FluentScheduler;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.SollaToApiRequests.Playlist;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.Jobs
{
    public class PlayerStatusHeartbeatJob: IJob
    {
        private readonly IPlayerEventsInteractor _playerEventsInteractor;
        private readonly IPlayerStateStore _playerStateStore;
        private readonly ISollaToSdkClient _sollaToSdkClient;
        private readonly ILogger<PlayerStatusHeartbeatJob> _logger;

        public PlayerStatusHeartbeatJob(IPlayerEventsInteractor playerEventsInteractor, 
            IPlayerStateStore playerStateStore,
            ISollaToSdkClient sollaToSdkClient, 
            ILogger<PlayerStatusHeartbeatJob> logger)
        {
            _playerEventsInteractor = playerEventsInteractor;
            _playerStateStore = playerStateStore;
            _sollaToSdkClient = sollaToSdkClient;
            _logger = logger;
        }
        
        public void Execute()
        {
            try
            {
                // The stopwatch stops right after the status call returns, so the follow-up work
                // below is not part of the logged execution time.
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                var startTime = DateTime.UtcNow;
                var (playerInfo, playerContext) = _playerStateStore.GetPlayerInfoAndContext();
                
                var statusInfoRequest = new StatusInfo
                {
                    api_key = playerInfo.ApiKey,
                    Duid = playerInfo.DeviceId,
                    Version = playerInfo.Version,
                    Firmware = playerInfo.Firmware,
                    MacAddresses = playerInfo.MacAddresses
                };

                // An unregistered player sends only identity fields; the context fields keep their
                // default values in the request.
                if (playerContext.IsPlayerRegistered)
                {
                    statusInfoRequest.CreativeCount = playerContext.CreativeCount;
                    statusInfoRequest.CurrentMedia = playerContext.CurrentMedia;
                    statusInfoRequest.NextMedia = playerContext.NextMedia;
                    statusInfoRequest.PlaybackStatus = playerContext.PlaybackStatus;
                    statusInfoRequest.PlaylistExpireTime = playerContext.PlaylistExpireTime;
                    statusInfoRequest.PlaylistId = playerContext.PlaylistId;
                    // The player's local time is sent, while the start time logged below is UTC.
                    statusInfoRequest.LocalPlayerTime = DateTime.Now;
                    statusInfoRequest.MediaStatus = playerContext.MediaStatus;
                    statusInfoRequest.IsDownloadingMedia = playerContext.IsDownloadingMedia.ToString();
                    statusInfoRequest.Back2BackCount = playerContext.Back2BackCount;
                    statusInfoRequest.TotalMemory = playerContext.TotalMemory;
                    statusInfoRequest.AvailableMemory = playerContext.AvailableMemory;
                    statusInfoRequest.TotalStorage = playerContext.TotalStorage;
                    statusInfoRequest.AvailableStorage = playerContext.AvailableStorage;
                    statusInfoRequest.CpuLoad = playerContext.CpuLoad;
                }

                // A synchronous call subject to the SDK client's 10 second timeout.
                var response = _sollaToSdkClient.PlayerStatusInfo(statusInfoRequest);
                stopWatch.Stop();

                _logger.LogInformation($"Heartbeat job executed. " +
                                       $"Start: {startTime} (UTC). " +
                                       $"Execution time: {stopWatch.ElapsedMilliseconds} (ms). " +
                                       $"StatusCode: {response.StatusCode}.");

                // Only an exact 200 OK counts as connected; any other status, including other 2xx
                // codes, takes the disconnected branch.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _playerStateStore.SetPlayerConnection(true);
                    // Each value from the response overwrites the stored one on every heartbeat,
                    // so a changed id on the server takes effect within one interval.
                    _playerStateStore.SetRegistrationId(response.Data.UniqueCode);
                    _playerStateStore.SetIsPlayerRegistered(response.Data.IsRegistered);
                    _playerStateStore.SetOrganizationId(response.Data.OrganizationId);
                    _playerStateStore.SetOffsetInMinutes(response.Data.OffsetInMinutes);
                    _playerStateStore.SetInventoryId(response.Data.InventoryId);

                    if (response.Data.Commands)
                    {
                        _logger.LogInformation("Raise an event to get Commands from Server");
                        // Blocks until the command event finishes; because the job is
                        // NonReentrant, a slow handler makes later heartbeats be skipped rather
                        // than overlap.
                        _playerEventsInteractor.RaiseServerHasCommandsEvent(playerInfo.DeviceId, playerInfo.ApiKey, playerInfo.Version).GetAwaiter().GetResult();
                    }

                    // Read after SetInventoryId above, so a newly received inventory id gets its
                    // data on the same heartbeat instead of waiting for the hourly
                    // InventoryStatusJob.
                    var inventoryData = _playerStateStore.GetInventoryData();
                    var inventoryId = _playerStateStore.GetInventoryId();

                    //Retry requesting the inventory data again!
                    if (inventoryData == null && !string.IsNullOrEmpty(inventoryId))
                    {
                        var invStatus = _sollaToSdkClient.GetInventoryStatus(inventoryId);
                        if (invStatus.StatusCode == HttpStatusCode.OK)
                        {
                            _playerStateStore.SetInventoryData(invStatus.Data);
                        }
                    }
                    
                    //Verify that the player is on the updated playlist, if not, run playlist reload!
                    _playerEventsInteractor.RaiseVerifyPlaylistIdEvent(response.Data.PlaylistId).GetAwaiter().GetResult();
                }
                else
                {
                    _logger.LogInformation("Set Player Connection to False");
                    _playerStateStore.SetPlayerConnection(false);
                    // Losing the connection does not stop playback; an idle player is pushed to
                    // start playing content.
                    if (!_playerStateStore.IsPlayerPlaying())
                    {
                        _logger.LogInformation("Forcing player to start playing content.");
                        _playerEventsInteractor.ForcePlayerToStartPlayingContentAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the state store, the API call or an event handler ends this
                // run and is only logged; the next scheduled heartbeat runs as usual.
                _logger.LogError($"Exception occured while executing PlayerStatusHeartbeatJob. Exception: {ex.Message}, StackTrace: {ex.StackTrace}");
            }
        }
    }
}
