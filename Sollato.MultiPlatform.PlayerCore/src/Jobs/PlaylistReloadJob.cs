/*
 * A daily job, run at 04:00 by JobRegistry, that reloads the player's current playlist. It reads
 * the playlist id from the stored player context and blocks until ReloadPlaylist finishes, passing
 * false as its second argument.
 */
using System;
using FluentScheduler;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.Jobs
{
    public class PlaylistReloadJob : IJob {
        private readonly IPlayerEventsInteractor _playerEventsInteractor;
        private readonly IPlayerStateStore _playerStateStore;
        private readonly ILogger<PlaylistReloadJob> _logger;

        public PlaylistReloadJob(IPlayerEventsInteractor playerEventsInteractor, IPlayerStateStore playerStateStore, ILogger<PlaylistReloadJob> logger)
        {
            _playerEventsInteractor = playerEventsInteractor;
            _playerStateStore = playerStateStore;
            _logger = logger;
        }

        public void Execute() {
            _logger.LogInformation($"Starting PlaylistReloadJob() at {DateTime.UtcNow} (UTC).");
            var playlistId = _playerStateStore.GetPlayerInfoAndContext().PlayerContext.PlaylistId;
            _logger.LogInformation("Current playlistId: " + playlistId);
            // There is no try/catch here, so an exception from the reload propagates out of
            // Execute to the scheduler.
            _playerEventsInteractor.ReloadPlaylist(playlistId, false).GetAwaiter().GetResult();
            _logger.LogInformation("Executed job to refresh the playlist with Id " + playlistId);
        }
    }
}
