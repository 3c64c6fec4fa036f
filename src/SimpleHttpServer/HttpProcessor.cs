using SimpleHttpServer.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SimpleHttpServer
{
    /// <summary>
    /// Answers one HTTP/1.x request per connection with the first route that matches it.
    /// </summary>
    public class HttpProcessor
    {
        private List<Route> Routes = new List<Route>();

        public void AddRoute(Route route)
        {
            Routes.Add(route);
        }

        /// <summary>
        /// Reads the request line, the headers and a Content-Length body, writes the route's
        /// response and closes the connection.
        /// </summary>
        public void HandleClient(TcpClient tcpClient)
        {
            try
            {
                using (tcpClient)
                using (Stream stream = tcpClient.GetStream())
                {
                    WriteResponse(stream, RouteRequest(GetRequest(stream)));
                }
            }
            catch (Exception)
            {
                // a broken connection ends only this request
            }
        }

        private HttpResponse RouteRequest(HttpRequest request)
        {
            Route route = Routes.FirstOrDefault(r => r.Method == request.Method && Regex.IsMatch(request.Url, r.UrlRegex));

            if (route == null)
            {
                return HttpBuilder.NotFound();
            }

            try
            {
                return route.Callable(request);
            }
            catch (Exception)
            {
                return HttpBuilder.InternalServerError();
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) != -1 && c != '\n')
            {
                if (c != '\r')
                    line.Append((char)c);
            }
            return line.ToString();
        }

        private static HttpRequest GetRequest(Stream stream)
        {
            string[] tokens = ReadLine(stream).Split(' ');
            if (tokens.Length < 3)
                throw new InvalidDataException("Invalid HTTP request line");

            int length = 0;
            string line;
            while ((line = ReadLine(stream)).Length > 0)
            {
                int separator = line.IndexOf(':');
                if (separator > 0 && line.Substring(0, separator).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(separator + 1).Trim());
            }

            byte[] content = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(content, read, length - read);
                if (n == 0)
                    break;
                read += n;
            }

            return new HttpRequest()
            {
                Method = tokens[0].ToUpper(),
                Url = tokens[1],
                Content = Encoding.UTF8.GetString(content, 0, read)
            };
        }

        private static void WriteResponse(Stream stream, HttpResponse response)
        {
            byte[] content = Encoding.UTF8.GetBytes(response.ContentAsUTF8 ?? "");
            string head = string.Format("HTTP/1.0 {0} {1}\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n",
                response.StatusCode, response.ReasonPhrase, content.Length);
            byte[] headBytes = Encoding.ASCII.GetBytes(head);

            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }
    }
}
