/*
 * Sets up the FluentScheduler schedule for the player's background jobs, creating each job once
 * with the shared state store, SDK client, event interactor and its own logger. Every job is
 * NonReentrant, so a run that is still going makes the next due run be skipped rather than
 * overlap. Two settings shape the schedule: the heartbeat interval, and whether ProcessPopsJob is
 * scheduled at all.
 */
using System;
using FluentScheduler;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.Jobs
{
    public class JobRegistry : Registry
    {
        /// <summary>
        /// Only the Hours and Minutes parts are used below, giving a daily playlist reload at
        /// 04:00.
        /// </summary>
        private static readonly TimeSpan PlaylistReloadTimeSpan = new TimeSpan(hours: 04, minutes: 00, seconds: 00);

        public JobRegistry(
            IPlayerEventsInteractor playerEventsInteractor,
            IMediaFilesEventManager mediaFilesEventManager,
            IPlayerStateStore playerStateStore,
            ISollaToSdkClient sollaToSdkClient,
            ILogger<PlayerStatusHeartbeatJob> loggerPlayerStatusHeartbeatJob,
            ILogger<PlaylistReloadJob> loggerPlaylistReloadJob,
            ILogger<CreativesStatusJob> loggerCreativesStatusJob,
            ILogger<ApplicationRestartJob> loggerApplicationRestartJob,
            ILogger<ProcessPopsJob> loggerProcessPopsJob,
            ILogger<InventoryStatusJob> loggerInventoryStatusJob,
            IAppSettingsManager appSettingsManager)
        {
            var heartbeatIntervalSeconds = appSettingsManager.GetSettings("recurringHeartbeatJobIntervalInSeconds");
            // A missing or non-numeric setting falls back to 60 seconds; a value of "30" gives a
            // heartbeat every 30 seconds.
            if (!int.TryParse(heartbeatIntervalSeconds, out var recurringHeartbeatJobIntervalInSeconds))
                recurringHeartbeatJobIntervalInSeconds = 60;
            // The heartbeat runs straight away at startup and then repeats at the interval.
            Schedule(new PlayerStatusHeartbeatJob(playerEventsInteractor, playerStateStore, sollaToSdkClient, loggerPlayerStatusHeartbeatJob))
                .NonReentrant()
                .ToRunNow()
                .AndEvery(recurringHeartbeatJobIntervalInSeconds)
                .Seconds();

            Schedule(new PlaylistReloadJob(playerEventsInteractor, playerStateStore, loggerPlaylistReloadJob))
                .NonReentrant()
                .ToRunEvery(1)
                .Days()
                .At(PlaylistReloadTimeSpan.Hours, PlaylistReloadTimeSpan.Minutes);

            // Hours then minutes: runs once at 01:05.
            Schedule(new ApplicationRestartJob(playerStateStore, loggerApplicationRestartJob))
                .NonReentrant()
                .ToRunOnceAt(1, 5);

            // Retries the downloads of failed media files.
            Schedule(new CreativesStatusJob(mediaFilesEventManager, playerStateStore, loggerCreativesStatusJob))
                .NonReentrant()
                .ToRunEvery(10)
                .Minutes();

            var popRecurringJobEnabled = appSettingsManager.GetSettings("popRecurringJobEnabled");
            // The TryParse result is ignored. A missing or unparsable value leaves the flag false,
            // so the job is scheduled only when the setting parses as true, in any letter case.
            bool.TryParse(popRecurringJobEnabled, out var isPopRecurringJobEnabled);
            if (isPopRecurringJobEnabled)
            {
                Schedule(new ProcessPopsJob(playerStateStore, loggerProcessPopsJob))
                    .NonReentrant()
                    .ToRunEvery(10)
                    .Minutes();
            }

            // DateTime.Now is read here, so the first run is five minutes after this constructor
            // executes, then every hour.
            Schedule(new InventoryStatusJob(playerStateStore, sollaToSdkClient, loggerInventoryStatusJob))
                .NonReentrant()
                .ToRunOnceAt(DateTime.Now.AddMinutes(5))
                .AndEvery(1)
                .Hours();

        }
    }
}
