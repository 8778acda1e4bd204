/*
 * Maps each creative id of a playlist to a MediaFile record that says where the player should load
 * it from: the remote URL for URL creatives, a file under the media storage folder, or the
 * index.html inside a folder extracted from an HTML creative's zip. PrepareMediaFiles checks the
 * disk and downloads whatever is absent. LoadMediaFiles only checks the disk and flags gaps as
 * Failed, DownloadMediaFiles retries the records flagged Failed, and RemoveOldMediaFiles deletes
 * files or extracted folders that are handed to it. Every download goes through DownloadMediaFile,
 * which sets FilePath and Failed on the record it is given rather than returning a new one.
 */
using static Sollato.MultiPlatform.Models.DTOs.PlaylistDto;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

#nullable enable
namespace Sollato.MultiPlatform.PlayerCore.BusinessLogic.EventManagers
{
    public class MediaFilesEventManager : IMediaFilesEventManager
    {
        private readonly ILocalFileSystem _localFileSystem;
        private readonly ILogger<MediaFilesEventManager> _logger;
        private readonly IMediaFileService _mediaFileService;

        public MediaFilesEventManager(ILocalFileSystem localFileSystem,
            IMediaFileService mediaFileService,
            ILogger<MediaFilesEventManager> logger)
        {
            _localFileSystem = localFileSystem;
            _mediaFileService = mediaFileService;
            _logger = logger;
        }

        /// <summary>
        /// Walks the ids in the order given and awaits one download at a time. Each id must be a
        /// key of playlistMapIdCreative, or the indexer throws KeyNotFoundException. If an id is
        /// repeated, TryAdd returns false, so the first MediaFile is kept and the later pass
        /// updates that same object.
        /// </summary>
        public async Task<ConcurrentDictionary<string, MediaFile>> PrepareMediaFiles(string[] mapIndexCreativeId, Dictionary<string, PlaylistCreative> playlistMapIdCreative)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            ConcurrentDictionary<string, MediaFile> mediaFiles = new ConcurrentDictionary<string, MediaFile>();
            foreach (string key in mapIndexCreativeId)
            {
                PlaylistCreative playlistMapIdCreativeValue = playlistMapIdCreative[key];
                mediaFiles.TryAdd(key, new MediaFile
                {
                    Creative = playlistMapIdCreativeValue,
                    CreativeId = key,
                });
                // URL creatives are not stored locally. The player is pointed straight at the
                // remote address, and neither Existing nor Failed is set here.
                if (playlistMapIdCreativeValue.Type == "URL")
                {
                    mediaFiles[key].FilePath = playlistMapIdCreativeValue.Url;
                    continue;
                }
                // The downloaded file, zip or media, is named after FileName. For example, storage
                // /data/media and FileName a.mp4 give /data/media/a.mp4 on a system whose
                // separator is '/'.
                string filePath = $"{_localFileSystem.MediaFilesStorage}{Path.DirectorySeparatorChar}{playlistMapIdCreativeValue.FileName}";
                // If the file exists, save it for later use
                if (_localFileSystem.CheckIfFileExists(filePath))
                {
                    mediaFiles[key].Existing = true;
                    mediaFiles[key].Failed = false;
                    // For HTML, the zip being present is taken to mean it was already extracted,
                    // so playback points at the extracted index.html and not at the zip.
                    mediaFiles[key].FilePath =
                        playlistMapIdCreativeValue.Type == "HTML" ?
                            GetIndexHtmlPath(playlistMapIdCreativeValue) :
                            filePath;
                    continue;
                }
                // DownloadMediaFile updates the record in place; its bool result is not needed
                // here because FilePath and Failed already carry the outcome.
                await DownloadMediaFile(mediaFiles[key], playlistMapIdCreativeValue, filePath);
            }

            stopWatch.Stop();
            _logger.LogInformation($"Prepare media files for player took {stopWatch.ElapsedMilliseconds} ms");
            return mediaFiles;
        }

        /// <summary>
        /// Returns true only when the bytes were written and, for HTML, the zip was also extracted.
        /// Both failure paths leave FilePath on the remote Url and set Failed, so
        /// DownloadMediaFiles can pick the record up later.
        /// </summary>
        private async Task<bool> DownloadMediaFile(MediaFile mediaFile, PlaylistCreative creative, string filePath)
        {
            byte[]? rawFile = await _mediaFileService.DownloadFile(creative.Url);
            if (rawFile == null)
            {
                mediaFile.FilePath = creative.Url;
                mediaFile.Failed = true;
                _logger.LogError($@"Failed to download the creative with url:{creative.Url}");
                return false;
            }
            // The raw bytes are saved first, so an HTML zip exists on disk before extraction reads
            // it back from filePath.
            await _localFileSystem.WriteBytesAsync(filePath, rawFile);
            if (creative.Type == "HTML")
            {
                try
                {
                    string filePathHtmlRoot = GetHtmlRoot(creative);
                    // Extraction goes into a folder named after FileId, not FileName, so the zip
                    // and its contents sit side by side. ExtractToDirectory throws if a file it
                    // would write already exists, and that case lands in the catch below.
                    ZipFile.ExtractToDirectory(filePath, filePathHtmlRoot);
                    mediaFile.FilePath = GetIndexHtmlPath(creative);
                }
                catch (Exception e)
                {
                    _logger.LogError("ElastAlert: Error while extracting zip archive: " + JsonConvert.SerializeObject(creative, Formatting.Indented));
                    _logger.LogError(e.Message + ": " + e.StackTrace);
                    // As when the download fails, so the creatives status job tries it again.
                    mediaFile.FilePath = creative.Url;
                    mediaFile.Failed = true;
                    return false;
                }
            }
            else
            {
                mediaFile.FilePath = filePath;
            }
            return true;
        }

        /// <summary>
        /// Builds the folder that holds an extracted HTML creative, e.g. /data/media/abc for FileId
        /// abc.
        /// </summary>
        private string GetHtmlRoot(PlaylistCreative creative)
        {
            return $"{_localFileSystem.MediaFilesStorage}{Path.DirectorySeparatorChar}{creative.FileId}";
        }

        private string GetIndexHtmlPath(PlaylistCreative creative)
        {
            // The suffix is always joined with '/', which is the exact text RemoveOldMediaFiles
            // searches for.
            return $"{GetHtmlRoot(creative)}/index.html";
        }

        /// <summary>
        /// Rebuilds the same map as PrepareMediaFiles without any network access. FilePath is set
        /// to where the file should be even when it is absent; an absent file is only logged and
        /// flagged Failed.
        /// </summary>
        public ConcurrentDictionary<string, MediaFile> LoadMediaFiles(string[] mapIndexCreativeId, Dictionary<string, PlaylistCreative> mapIdCreative)
        {
            ConcurrentDictionary<string, MediaFile> mediaFiles = new ConcurrentDictionary<string, MediaFile>();
            foreach (string key in mapIndexCreativeId)
            {
                PlaylistCreative playlistMapIdCreativeValue = mapIdCreative[key];
                mediaFiles.TryAdd(key, new MediaFile
                {
                    Creative = playlistMapIdCreativeValue,
                    CreativeId = key
                });
                if (playlistMapIdCreativeValue.Type == "URL")
                {
                    mediaFiles[key].FilePath = playlistMapIdCreativeValue.Url;
                    continue;
                }

                string path = $"{_localFileSystem.MediaFilesStorage}/{playlistMapIdCreativeValue.FileName}";
                mediaFiles[key].FilePath = playlistMapIdCreativeValue.Type == "HTML" ?
                    GetIndexHtmlPath(playlistMapIdCreativeValue) :
                    path;
                // For HTML, the existence check is made against the zip under FileName, not
                // against the extracted index.html that the record points to.
                if (_localFileSystem.CheckIfFileExists(path))
                {
                    mediaFiles[key].Existing = true;
                    mediaFiles[key].Failed = false;
                }
                else
                {
                    mediaFiles[key].Failed = true;
                    _logger.LogError($@"File {path} is missing after restart of the player. Check what is happening");
                }
            }

            return mediaFiles;
        }

        /// <summary>
        /// Deletes only paths that exist. For HTML, the record's path is cut back to its folder:
        /// /data/media/abc/index.html gives folder /data/media/abc and zip /data/media/abc.zip, and
        /// both are deleted. An HTML path without '/index.html' is skipped.
        /// </summary>
        public void RemoveOldMediaFiles(List<MediaFile> filesForRemoval)
        {
            foreach (MediaFile mediaFile in filesForRemoval)
            {
                bool fileExists = _localFileSystem.CheckIfFileExists(mediaFile.FilePath);
                if (fileExists && mediaFile.Creative.Type != "HTML")
                {
                    _localFileSystem.DeleteFile(mediaFile.FilePath);
                    _logger.LogInformation($@"{mediaFile.FilePath} removed");
                    continue;
                }
                if (fileExists && mediaFile.Creative.Type == "HTML")
                {
                    int indexOfHtml = mediaFile.FilePath.LastIndexOf("/index.html", StringComparison.Ordinal);
                    if (indexOfHtml == -1)
                    {
                        continue;
                    }

                    string directoryPath = mediaFile.FilePath.Substring(0, indexOfHtml);
                    string zipFile = directoryPath + ".zip";
                    _localFileSystem.DeleteDirectory(directoryPath, true);
                    _localFileSystem.DeleteFile(zipFile);
                    _logger.LogInformation($@"{zipFile} and {directoryPath} removed");
                }
            }
        }

        /// <summary>
        /// Retrieves a list of missing media files and try to download them again.
        /// </summary>
        /// <returns>A list of media file ids that have been downloaded</returns>
        public async Task<List<string>> DownloadMediaFiles(List<MediaFile> mediaFiles)
        {
            List<string> downloadedMediaFileIds = new List<string>();
            foreach (MediaFile mediaFile in mediaFiles)
            {
                // Only records marked Failed are retried, whether the flag came from
                // LoadMediaFiles or from an earlier download attempt.
                if (!mediaFile.Failed)
                {
                    continue;
                }

                // The target path is rebuilt from FileName, matching the path that LoadMediaFiles
                // checks.
                string filePath = $"{_localFileSystem.MediaFilesStorage}/{mediaFile.Creative.FileName}";

                if (await DownloadMediaFile(mediaFile, mediaFile.Creative, filePath))
                {
                    // An id is reported only when its download, and for HTML its extraction,
                    // succeeded.
                    downloadedMediaFileIds.Add(mediaFile.CreativeId);
                }
            }
            return downloadedMediaFileIds;
        }
    }
}
