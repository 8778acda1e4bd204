/*
 * Turns a file extension into a MIME type through a fixed table, and a MIME type into a
 * CreativeType by its prefix. Chained together, an unknown extension ends as CreativeType.URL.
 */
using System;
using System.Collections.Generic;
using Sollato.MultiPlatform.Models.PlayerEntities;

namespace Sollato.MultiPlatform.PlayerCore.Utils
{
    /// <summary>
    /// Maps the file extensions of the media the player plays to MIME types, and MIME types to
    /// creative types.
    /// </summary>
    public static class MimeTypeMap
    {
        /// <summary>
        /// Keys keep their leading dot and match in any case: ".MP4" gives "video/mp4", but "mp4"
        /// is not found.
        /// </summary>
        private static readonly Dictionary<string, string> _mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".png", "image/png" },
            { ".gif", "image/gif" },
            { ".bmp", "image/bmp" },
            { ".webp", "image/webp" },
            { ".mp4", "video/mp4" },
            { ".m4v", "video/x-m4v" },
            { ".mov", "video/quicktime" },
            { ".webm", "video/webm" },
            { ".mkv", "video/x-matroska" },
            { ".avi", "video/x-msvideo" },
            { ".html", "text/html" },
            { ".htm", "text/html" }
        };

        /// <summary>
        /// An unknown extension gives application/octet-stream.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            // A null extension makes TryGetValue throw ArgumentNullException.
            return _mimeTypes.TryGetValue(extension, out var mimeType) ? mimeType : "application/octet-stream";
        }

        public static CreativeType GetCreativeType(string mimeType)
        {
            // Prefix tests ignore case, so "Image/PNG" still counts as an image.
            if (mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return CreativeType.Image;
            }

            if (mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            {
                return CreativeType.Video;
            }

            // Only text/html maps to Html. Anything else falls through to URL, such as the
            // application/octet-stream that ".txt" gets.
            return mimeType.Equals("text/html", StringComparison.OrdinalIgnoreCase) ? CreativeType.Html : CreativeType.URL;
        }
    }
}
