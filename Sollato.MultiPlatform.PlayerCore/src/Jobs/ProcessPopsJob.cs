/*
 * A job whose only action is to ask the player state store to raise its process-pop event;
 * JobRegistry schedules it every ten minutes, and only when popRecurringJobEnabled is true.
 */
using FluentScheduler;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.Jobs
{
    public class ProcessPopsJob : IJob {
        private readonly IPlayerStateStore _playerStateStore;
        private readonly ILogger<ProcessPopsJob> _logger;

        public ProcessPopsJob(IPlayerStateStore playerStateStore, ILogger<ProcessPopsJob> logger) {
            _playerStateStore = playerStateStore;
            _logger = logger;
        }

        public void Execute() {
            _playerStateStore.RaiseProcessPopEvent();
        }
    }
}
