/*
 * Retries the downloads of media files that the player state store lists as failed, then passes
 * the ones that succeeded back to the store. Execute is void, so it blocks on the asynchronous
 * download call. JobRegistry runs it every ten minutes without overlapping runs.
 */
using System;
using System.Linq;
using FluentScheduler;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.Jobs
{
    public class CreativesStatusJob: IJob {
        
        private readonly IMediaFilesEventManager _mediaFilesEventManager;
        private readonly IPlayerStateStore _playerStateStore;
        private readonly ILogger<CreativesStatusJob> _logger;

        public CreativesStatusJob(IMediaFilesEventManager mediaFilesEventManager, IPlayerStateStore playerStateStore, ILogger<CreativesStatusJob> logger) {
            _mediaFilesEventManager = mediaFilesEventManager;
            _playerStateStore = playerStateStore;
            _logger = logger;
        }

        public void Execute() {

            _logger.LogInformation($"Executing CreativesStatusJob() at {DateTime.UtcNow} (UTC).");
            var failedMediaFiles = _playerStateStore.GetFailedMediaFiles();

            // A null list and an empty list are treated alike: nothing is retried and only an
            // informational line is logged.
            if (failedMediaFiles != null && failedMediaFiles.Any()) {

                var failedKeys = string.Join(",", failedMediaFiles.Select(x => x.CreativeId));
                // Logged at error level with the ElastAlert prefix and the comma-joined creative
                // ids, such as "3,7,12", so every cycle that finds failures leaves an error entry.
                _logger.LogError($"ElastAlert: Retrying to download {failedMediaFiles.Count} failed media files: " + failedKeys);

                //retry downloading failed media files
                var downloadedMediaFiles = _mediaFilesEventManager.DownloadMediaFiles(failedMediaFiles).GetAwaiter().GetResult();
                // Only a non-empty result is marked as downloaded; the count line below is logged
                // either way, for example "2/5".
                if (downloadedMediaFiles.Any()){
                    _playerStateStore.MarkDownloadedMediaFiles(downloadedMediaFiles);
                }
                
                _logger.LogInformation($"{downloadedMediaFiles.Count}/{failedMediaFiles.Count} failed media files were downloaded successfully");
            }
            else 
            {
                _logger.LogInformation("There are no failed media files on the player.");
            }

        }
    }
}
