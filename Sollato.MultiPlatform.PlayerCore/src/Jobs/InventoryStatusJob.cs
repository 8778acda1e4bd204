/*
 * An hourly job that refreshes the inventory data in the player state store by asking the API for
 * the status of the stored inventory id. Its first run is five minutes after JobRegistry is built.
 */
using System;
using System.Net;
using FluentScheduler;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.Jobs
{
    public class InventoryStatusJob : IJob
    {
        private readonly IPlayerStateStore _playerStateStore;
        private readonly ISollaToSdkClient _sollaToSdkClient;
        private readonly ILogger<InventoryStatusJob> _logger;

        public InventoryStatusJob(IPlayerStateStore playerStateStore, ISollaToSdkClient sollaToSdkClient, ILogger<InventoryStatusJob> logger)
        {
            _playerStateStore = playerStateStore;
            _sollaToSdkClient = sollaToSdkClient;
            _logger = logger;
        }

        public void Execute()
        {
            var inventoryId = _playerStateStore.GetInventoryId();
            // As in the heartbeat, there is nothing to ask for before an inventory id is stored.
            if (string.IsNullOrEmpty(inventoryId))
            {
                return;
            }
            
            _logger.LogInformation($"Executing InventoryStatusJob for inventoryId: {inventoryId} at {DateTime.UtcNow} (UTC).");

            // A synchronous call subject to the SDK client's 10 second timeout; a failed call
            // comes back with a non-OK status and default Data.
            var response = _sollaToSdkClient.GetInventoryStatus(inventoryId);
            
            _logger.LogInformation($"InventoryStatusJob StatusCode: {response.StatusCode}");
            
            // Only an exact 200 OK overwrites the stored inventory data; any other status is just
            // logged above.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _playerStateStore.SetInventoryData(response.Data);
            }
        }
    }
}
