/*
 * Downloads a media file into a byte array, trying an Azure blob container first and plain HTTP
 * second. The constructor reads the connection string and container name from settings and builds
 * the container reference and request options once. Each download then looks up the blob by the
 * file name that AzureUrl extracts from the URL. Both paths log their failures and return null
 * instead of throwing, so a null from DownloadFile means neither source produced the file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Sollato.MultiPlatform.PlayerCore.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Polly;

namespace Sollato.MultiPlatform.PlayerCore.HttpServices
{
    public class MediaFileService : IMediaFileService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<MediaFileService> _logger;
        private readonly IAppSettingsManager _appSettingsManager;
        private CloudBlobContainer _cloudBlobContainer;
        private BlobRequestOptions _blobRequestOptions;

        public MediaFileService(HttpClient httpClient, ILogger<MediaFileService> logger, IAppSettingsManager appSettingsManager)
        {
            _httpClient = httpClient;
            _logger = logger;
            _appSettingsManager = appSettingsManager;

            // Runs inside the constructor, so an unparsable connection string makes constructing
            // the service throw.
            InitializeAzureStorage();
        }

        private void InitializeAzureStorage()
        {
            var azureConnectionString = _appSettingsManager.GetSettings("azureConnectionString");
            var containerName = _appSettingsManager.GetSettings("azureContainerName");

            var storageAccount = CloudStorageAccount.Parse(azureConnectionString);
            var blobClient = storageAccount.CreateCloudBlobClient();

            // The fixed sub-path is appended to the container name, so the file name from
            // GetFileName is looked up beneath cdn/uploads in that container.
            _cloudBlobContainer = blobClient.GetContainerReference(containerName + "/cdn/uploads/");

            // A single server call may take up to 15 minutes and the whole download up to 30,
            // retries included. The storage client itself retries up to 3 times with exponential
            // back-off based on 3 seconds.
            _blobRequestOptions = new BlobRequestOptions
            {
                ServerTimeout = TimeSpan.FromMinutes(15),
                MaximumExecutionTime = TimeSpan.FromMinutes(30),
                RetryPolicy = new Microsoft.WindowsAzure.Storage.RetryPolicies.ExponentialRetry(TimeSpan.FromSeconds(3), 3)
            };

        }

        public async Task<byte[]> DownloadFile(string url)
        {
            // The Azure path returns null only from its catch block, so HTTP is used just when the
            // blob download threw.
            var fileBytes = await DownloadFileViaAzureStorage(url);
            if (fileBytes == null)
            {
                fileBytes = await DownloadFileUsingHttpClient(url);
            }

            return fileBytes;
        }

        private async Task<byte[]> DownloadFileUsingHttpClient(string url)
        {
            try
            {
                using (var result = await _httpClient.GetAsync(url))
                {
                    // A non-success status falls through to return null without any log entry.
                    if (result.IsSuccessStatusCode)
                    {
                        return await result.Content.ReadAsByteArrayAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("An unexpected error while downloading the url " + url);
                _logger.LogError($"{ex.Message}: {ex.StackTrace}");
            }

            return null;
        }

        private async Task<byte[]> DownloadFileViaAzureStorage(string url)
        {
            // These two calls sit outside the try block, so an exception from them leaves
            // DownloadFile instead of reaching the HTTP fallback.
            var azureUrl = new AzureUrl(url);
            var fileName = azureUrl.GetFileName();

            try
            {
                var blob = _cloudBlobContainer.GetBlobReference(fileName);
                // Fetching attributes fills Properties.Length, which the progress handler divides
                // by. For a missing blob this throws and lands in the catch.
                await blob.FetchAttributesAsync();
                var blobSize = blob.Properties.Length;

                using (var ms = new MemoryStream())
                {
                    // Progress is logged at most once per 25 percent step: threshold starts at 0
                    // and rises by 25 after each log line.
                    var threshold = 0L;
                    var downloadedPercentage = 0L;

                    IProgress<Microsoft.WindowsAzure.Storage.Core.Util.StorageProgress> progress = new Progress<Microsoft.WindowsAzure.Storage.Core.Util.StorageProgress>((notification) => {

                        // Repeated percentages are skipped, and so is the first 0 percent. For
                        // example, with a 1000 byte blob, reports at 100, 300 and 600 bytes give
                        // 10, 30 and 60 percent. 10 is at least 0, so it logs and threshold
                        // becomes 25; 30 logs and threshold becomes 50; 60 logs and threshold
                        // becomes 75.
                        if(downloadedPercentage == notification.BytesTransferred  * 100 / blobSize)
                            return;

                        downloadedPercentage = notification.BytesTransferred * 100 / blobSize;

                        if (downloadedPercentage >= threshold)
                        {
                            _logger.LogInformation($"{fileName} download progress: {notification.BytesTransferred}B/{blobSize}B  ({downloadedPercentage}%)");
                            threshold += 25;
                        }
                    });

                    // The whole blob is buffered in memory, using the timeouts and retry options
                    // set in the constructor and no cancellation.
                    await blob.DownloadToStreamAsync(ms, null, _blobRequestOptions, null, progress, CancellationToken.None);
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"The following error has occurred while downloading a file from Azure storage: {ex}");
            }

            return null;

        }
    }
}
