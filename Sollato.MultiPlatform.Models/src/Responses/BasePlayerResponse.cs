/*
 * Pairs a payload of type T with an HTTP status code.
 */
using System.Net;

namespace Sollato.MultiPlatform.Models.Responses
{
    public class BasePlayerResponse<T>
    {
        public T Data { get; set; }

        public HttpStatusCode StatusCode { get; set; }
    }
}
