using SimpleHttpServer.Models;

namespace SimpleHttpServer
{
    class HttpBuilder
    {
        public static HttpResponse InternalServerError()
        {
            string responseString = "Error";
            return new HttpResponse()
            {
                ReasonPhrase = "InternalServerError",
                StatusCode = "500",
                ContentAsUTF8 = responseString
            };
        }

        public static HttpResponse NotFound()
        {
            string responseString = "Error";
            return new HttpResponse()
            {
                ReasonPhrase = "NotFound",
                StatusCode = "404",
                ContentAsUTF8 = responseString
            };
        }
    }
}
