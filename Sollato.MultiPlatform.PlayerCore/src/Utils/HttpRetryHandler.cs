/*
 * Wraps an inner HTTP handler so each request is sent up to three times, stopping at the first
 * success status. After three failures the last response is returned. An exception from the inner
 * handler leaves the loop with no further attempt.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Sollato.MultiPlatform.PlayerCore.Utils
{
    public class HttpRetryHandler : DelegatingHandler
    {
        /// <summary>
        /// This counts total attempts, including the first one.
        /// </summary>
        private const int MaxRetries = 3;

        public HttpRetryHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        { }
        
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, 
                                                                     CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;
            for (int i = 0; i < MaxRetries; i++)
            {
                response = await base.SendAsync(request, cancellationToken); 
                if (response.IsSuccessStatusCode) 
                {
                    return response;
                }
            }

            return response; 
        }
    }
}
