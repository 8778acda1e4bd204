/*
 * Shared constants for the player models: EmptyMongoObjectId fills the id, creative, campaign and
 * goal fields of the ad that AdDto.SystemFallback builds, and the rest are plain string and number
 * values.
 */
namespace Sollato.MultiPlatform.Models
{
    public class Constants
    {
        public const string EmptyMongoObjectId = "000000000000000000000000";

        public const int ExternalPlayThresholdSeconds = 180;

        public const string WebContainerStaticFallback = "images/ralrerix_portrait.jpg";

        public const string ApiKey = "api_key";

        public const string SollatoApiUrl = "SollatoApiUrl";

        public const string SollatoPopApi = "SollatoPopApi";

        public const string StaticFallbackResourceFileName = "static-fallback-resource-filename";
    }
}
