/*
 * Forwards proof-of-play records from the player to the POP service and keeps a local JSON backlog
 * of records that could not be sent. Each call reads the backlog first, then sends the new records
 * with the organization, version and UTC offset taken from the player state store. When that send
 * succeeds, up to 1000 backlog records go out in a second request and whatever remains is written
 * back. When it fails, the new records join the backlog and the whole backlog is rewritten. The
 * backlog file is the only state carried from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Sollato.MultiPlatform.Models.SollaToApiRequests.POP;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Sollato.MultiPlatform.PlayerCore.Utils;
using Microsoft.Extensions.Logging;
using RestSharp;

namespace Sollato.MultiPlatform.PlayerCore.BusinessLogic
{
    public class PopManager : IPopManager
    {
        private readonly ILogger<PopManager> _logger;
        private readonly IPlayerStateStore _playerStateStore;
        private readonly ISollaToSdkClient _sollaToSdkClient;
        private readonly ILocalFileSystem _localFileSystem;

        public PopManager(IPlayerStateStore playerStateStore, ISollaToSdkClient sollaToSdkClient, ILocalFileSystem localFileSystem, ILogger<PopManager> logger)
        {
            _playerStateStore = playerStateStore;
            _sollaToSdkClient = sollaToSdkClient;
            _localFileSystem = localFileSystem;
            _logger = logger;
        }

        public async Task ProcessPopsComingFromPlayerAsync(List<Models.ApiRequest.PlayerPopRequest> playerPops)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // The backlog is read before the new send so that a failure can append to it. A null
            // result is treated the same as an empty backlog.
            var popFileData = await GetPopFileData();
            var playerDuid = _playerStateStore.GetPlayerDuid();
            var playerVersion = _playerStateStore.GetPlayerVersion();
            var organizationId = _playerStateStore.GetOrganizationId();
            var utcOffset = _playerStateStore.GetInventoryUtcOffset();
            var popChunks = playerPops.ToPopRequestList();

            // This is the count of the converted chunk list, and it is the number reported in the
            // logs.
            var popsCount = popChunks.Count;

            var requestModel = new PopChunkRequest()
            {
                OrganizationId = organizationId,
                OffsetInMinutes = utcOffset,
                Version = playerVersion,
                ProofOfPlayChunks = popChunks
            };

            var response = _sollaToSdkClient.SendPlayerPopChunk(playerDuid, requestModel);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The stopwatch is stopped only on this branch, so execution time is logged only
                // after a successful first send.
                stopwatch.Stop();
                _logger.LogInformation($"Successfully send {popsCount} POP records towards POP Micro Service. " +
                                       $"POP Execution time: {stopwatch.ElapsedMilliseconds} (ms). ");

                if (popFileData != null && popFileData.ProofOfPlayChunks.Any())
                {
                    _logger.LogInformation($"Retrying to send POP. Found {popFileData.ProofOfPlayChunks.Count} unprocessed records.");

                    // At most 1000 records are drained per call. With 2500 stored, 1000 are sent
                    // and 1500 stay in the list. On success the file is emptied and then rewritten
                    // with the 1500. On failure the 1000 go back in front, and all 2500 are
                    // written.
                    var takeCount = Math.Min(1000, popFileData.ProofOfPlayChunks.Count);
                    var batchToSend = popFileData.ProofOfPlayChunks.GetRange(0, takeCount);
                    popFileData.ProofOfPlayChunks.RemoveRange(0, takeCount);

                    // The retried batch carries the header values saved in the file, not the
                    // current ones from the state store.
                    var chunkRequest = new PopChunkRequest
                    {
                        OrganizationId = popFileData.OrganizationId,
                        OffsetInMinutes = popFileData.OffsetInMinutes,
                        Version = popFileData.Version,
                        ProofOfPlayChunks = batchToSend
                    };
                    var secondSendResponse = _sollaToSdkClient.SendPlayerPopChunk(playerDuid, chunkRequest);
                    if (secondSendResponse.StatusCode == HttpStatusCode.OK)
                    {
                        // The file is cleared first because the JSON write below is skipped when
                        // the list is empty. Without this, a fully sent backlog would stay on
                        // disk.
                        await _localFileSystem.WriteTextAsync(_localFileSystem.PopChunkFile, string.Empty);
                        _logger.LogInformation($"Successfully sent {batchToSend.Count} records from pop-chunk.txt file towards POP Micro Service");
                    }
                    else
                    {
                        _logger.LogError(
                            $"Failed to send locally stored POP chunks. {secondSendResponse.StatusCode}: {secondSendResponse.ErrorMessage} {secondSendResponse.ErrorException}");
                        // Putting the batch back at index 0 keeps the original record order for
                        // the next attempt.
                        popFileData.ProofOfPlayChunks.InsertRange(0, batchToSend);
                    }

                    if (popFileData.ProofOfPlayChunks.Any())
                    {
                        await _localFileSystem.WriteJsonAsync(_localFileSystem.PopChunkFile, popFileData);
                    }
                }
            }
            else
            {
                if (popFileData == null || !popFileData.ProofOfPlayChunks.Any())
                {
                    // With no backlog, the current request becomes the backlog, header values
                    // included. Otherwise only its chunks are appended, and the stored
                    // organization, offset and version are kept.
                    popFileData = requestModel;
                }
                else
                {
                    popFileData.ProofOfPlayChunks.AddRange(requestModel.ProofOfPlayChunks);
                }
                _logger.LogError($"{popsCount} POPs couldn't be sent to POP Micro Service. " +
                                 $"Chunk file already contains {popFileData.ProofOfPlayChunks.Count} records. " +
                                 $"Response: {response.StatusCode}: {response.ErrorMessage} {response.ErrorException}");
                // The whole backlog is rewritten rather than appended, so the file matches the
                // in-memory list after this write.
                await _localFileSystem.WriteJsonAsync(_localFileSystem.PopChunkFile, popFileData);
                _logger.LogInformation("Chunk file has been updated. " +
                                       $"Contains {popFileData.ProofOfPlayChunks.Count} records in total.");
            }
        }

        private async Task<PopChunkRequest> GetPopFileData()
        {
            return await _localFileSystem.ReadJsonAsync<PopChunkRequest>(_localFileSystem.PopChunkFile);
        }
    }
}
