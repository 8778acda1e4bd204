/*
 * Declares media file handling for a playlist. PrepareMediaFiles and LoadMediaFiles take the same
 * two inputs, an index array of creative ids and an id-to-creative dictionary, and both return a
 * concurrent string-keyed map of media files; only PrepareMediaFiles is asynchronous. The other
 * members remove a given list of files and download a list, returning strings.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sollato.MultiPlatform.Models.DTOs;
using Sollato.MultiPlatform.Models.PlayerEntities;
using static Sollato.MultiPlatform.Models.DTOs.PlaylistDto;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface IMediaFilesEventManager
    {
        Task<ConcurrentDictionary<string, MediaFile>> PrepareMediaFiles(string[] playlistMapIndexCreativeId, Dictionary<string, PlaylistCreative> playlistMapIdCreative);
        ConcurrentDictionary<string, MediaFile> LoadMediaFiles(string[] playlistMapIndexCreativeId, Dictionary<string, PlaylistCreative> playlistMapIdCreative);
        void RemoveOldMediaFiles(List<MediaFile> filesForRemoval);

        /// <summary>
        /// Downloads media files.
        /// </summary>
        Task<List<string>> DownloadMediaFiles(List<MediaFile> mediaFiles);
    }
}
