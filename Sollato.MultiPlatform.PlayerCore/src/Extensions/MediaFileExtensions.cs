/*
 * Helpers that turn a local file path into a URL under the app base URL and classify a media file
 * as VAST or by the MIME type of its file extension.
 */
using System;
using System.IO;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.PlayerCore.Utils;

namespace Sollato.MultiPlatform.PlayerCore.Extensions
{
    public static class MediaFileExtensions
    {
        public static string TransformToHttpAddress(this string filePath, string appBaseUrl)
        {
            var index = filePath.IndexOf("fs", StringComparison.Ordinal);
            if (index >= 0)
            {
                return $"{appBaseUrl}/{filePath.Remove(0, index)}";
            }
            return filePath;
        }

        public static CreativeType IdentifyMediaType(this MediaFile mediaFile)
        {
            if (mediaFile.Creative.Type == CreativeType.VAST.ToString())
            {
                return CreativeType.VAST;
            }

            // FilePath is used first, and Creative.Url only when FilePath is null.
            var fileExtension = Path.GetExtension(mediaFile.FilePath ?? mediaFile.Creative.Url);
            return MimeTypeMap.GetCreativeType(fileExtension != null ? MimeTypeMap.GetMimeType(fileExtension) : string.Empty);
        }
    }
}
