/*
 * Splits a storage URL into account, container and file name. The account is the host text before
 * its first dot, the container is the first path segment, and the file name is the last path
 * segment.
 */
using System;
using System.Linq;

namespace Sollato.MultiPlatform.PlayerCore.Utils
{
    public class AzureUrl
    {
        private string Protocol { get; set; }
        private string HostName { get; set; }
        private string[] FilePathHierarchy { get; set; }

        public AzureUrl() {}

        public AzureUrl(string url)
        {
            var uri = new Uri(url);
            Protocol = uri.Scheme;
            HostName = uri.Host;
            // Empty segments are dropped, so a path of /cont//dir/a.mp4 gives cont, dir, a.mp4.
            FilePathHierarchy = uri.AbsolutePath
                .Split("/")
                .Where(x => !string.IsNullOrEmpty(x))
                .ToArray();
        }

        public string GetAccountName()
        {
            // A host with no dot makes IndexOf return -1, and Substring then throws.
            return HostName.Substring(0, HostName.IndexOf('.'));
        }

        public string GetContainerName()
        {
            // This returns null when the path has no segments. With a single segment, the
            // container and file name are the same value.
            return FilePathHierarchy.FirstOrDefault();
        }

        public string GetFileName()
        {
            return FilePathHierarchy.LastOrDefault();
        }
    }
}
