/*
 * A scheduled job that logs a notice and asks the player state store to raise its restart event;
 * the restart itself is left to whatever handles that event. JobRegistry schedules it once, at
 * 01:05.
 */
using FluentScheduler;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.Jobs
{
    public class ApplicationRestartJob : IJob
    {
        private readonly IPlayerStateStore _playerStateStore;
        private readonly ILogger<ApplicationRestartJob> _logger;

        public ApplicationRestartJob(IPlayerStateStore playerStateStore, ILogger<ApplicationRestartJob> logger)
        {
            _playerStateStore = playerStateStore;
            _logger = logger;
        }

        public void Execute()
        {
            _logger.LogInformation("Daily restart is about to be executed.");
            _playerStateStore.RaisePlayerRestartEvent();
        }
    }
}
