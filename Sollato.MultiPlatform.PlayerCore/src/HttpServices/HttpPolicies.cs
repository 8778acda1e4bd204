/*
 * Builds Polly policies for outgoing HttpClient calls. One retries transient failures (5xx, 408,
 * HttpRequestException) and also 404, 405 and 406 responses; the other cuts a call off after a
 * fixed time.
 */
using System;
using System.Net;
using System.Net.Http;
using Polly;
using Polly.Extensions.Http;

namespace Sollato.MultiPlatform.PlayerCore.HttpServices
{
    public static class HttpPolicies
    {
        public static IAsyncPolicy<HttpResponseMessage> RetryPolicy(int retryCount)
        {
            // The wait before each retry is 3 to the power of the attempt number, so retryCount 3
            // waits 3, 9, then 27 seconds.
            return HttpPolicyExtensions.HandleTransientHttpError()
                .OrResult(
                    msg => msg.StatusCode == HttpStatusCode.NotFound ||
                           msg.StatusCode == HttpStatusCode.MethodNotAllowed ||
                           msg.StatusCode == HttpStatusCode.NotAcceptable)
                .WaitAndRetryAsync(
                    retryCount,
                    attempt => TimeSpan.FromSeconds(Math.Pow(3, attempt)));
        }

        public static IAsyncPolicy<HttpResponseMessage> TimeoutPolicy(int minutes = 15)
        {
            return Policy.TimeoutAsync<HttpResponseMessage>(TimeSpan.FromMinutes(minutes));
        }
    }
}
