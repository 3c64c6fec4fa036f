using System;

namespace SimpleHttpServer.Models
{
    /// <summary>
    /// A request handler, chosen by HTTP method and a regular expression on the URL.
    /// </summary>
    public class Route
    {
        public string Name { get; set; }
        public string UrlRegex { get; set; }
        public string Method { get; set; }
        public Func<HttpRequest, HttpResponse> Callable { get; set; }
    }
}
