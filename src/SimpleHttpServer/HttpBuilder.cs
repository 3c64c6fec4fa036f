/*
 * Builds the canned 500 and 404 responses, each with the body "Error", for the HTTP server to
 * send.
 */
using SimpleHttpServer.Models;

namespace SimpleHttpServer
{
    class HttpBuilder
    {
        public static HttpResponse InternalServerError()
        {
            return new HttpResponse()
            {
                ReasonPhrase = "InternalServerError",
                StatusCode = "500",
                ContentAsUTF8 = "Error"
            };
        }

        /// <summary>
        /// Each call returns a new object, so changing one response leaves the others untouched.
        /// </summary>
        public static HttpResponse NotFound()
        {
            return new HttpResponse()
            {
                ReasonPhrase = "NotFound",
                StatusCode = "404",
                ContentAsUTF8 = "Error"
            };
        }
    }
}
