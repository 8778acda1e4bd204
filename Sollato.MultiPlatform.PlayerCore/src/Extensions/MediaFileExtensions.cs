using System;
using System.IO;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.PlayerCore.Utils;

namespace Sollato.MultiPlatform.PlayerCore.Extensions
{
    public static class MediaFileExtensions
    {
        public static string TransformToHttpAddress(this string mediaFileFilePath, string appBaseUrl)
        {
            var index = mediaFileFilePath.IndexOf("fs", StringComparison.Ordinal);
            if (index >= 0)
            {
                var httpAddress = mediaFileFilePath.Remove(0, index);
                httpAddress = $"{appBaseUrl}/{httpAddress}";
                return httpAddress;
            }
            return mediaFileFilePath;
        }

        /// <summary>
        /// VAST is decided by the creative's type string; every other type comes from the file
        /// extension, falling back to the creative URL when no local path exists.
        /// </summary>
        public static CreativeType IdentifyMediaType(this MediaFile resultMediaFile)
        {
            if (resultMediaFile.Creative.Type == CreativeType.VAST.ToString())
            {
                return CreativeType.VAST;
            }

            var fileExtension = Path.GetExtension(resultMediaFile.FilePath ?? resultMediaFile.Creative.Url);
            return MimeTypeMap.GetCreativeType(fileExtension != null ? MimeTypeMap.GetMimeType(fileExtension) : string.Empty);
        }
    }
}
