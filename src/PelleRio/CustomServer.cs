/*
 * Runs a small HTTP server on its own thread that exchanges MQTT or HTTP event settings as JSON.
 * GET on the root path returns the settings given to the constructor. POST on the root path
 * replaces the stored settings, which the owner reads through the two getters. The request
 * handlers run on server threads and write the two fields, while callers read them from their own
 * thread. Stop shuts the listener down and then ends the server thread.
 */
using Newtonsoft.Json;
using SimpleHttpServer;
using SimpleHttpServer.Models;
using System.Collections.Generic;
using System.Threading;

namespace PelleRio
{
    public class MqttCustomServerSettings
    {
        public string install_host { get; set; }
        public string install_port { get; set; }
        public string mqtt_host { get; set; }
        public string mqtt_port { get; set; }
        public string install_cuid { get; set; }
        public string install_user { get; set; }
        public string install_pass { get; set; }
        public string ca_cert { get; set; }
    }

    public class HttpCustomServerSettings
    {
        public string http_event_url { get; set; }
        public string http_event_mime { get; set; }
        public string http_event_body { get; set; }
        public string http_event_method { get; set; }
    }

    class CustomServer
    {
        /// <summary>
        /// Written by the POST handler on a server thread and read by GetMqttSettings.
        /// </summary>
        MqttCustomServerSettings MqttCustomServerSettings;
        HttpCustomServerSettings HttpCustomServerSettings;

        HttpServer httpServer;
        Thread httpServerThread;

        public CustomServer(int port, MqttCustomServerSettings mqtt_cs = null, HttpCustomServerSettings http_cs=null)
        {
            // Create routes and start web server
            string content;
            // MQTT settings win when both are given, and the text is fixed here, so a later POST
            // never changes what GET returns.
            if (mqtt_cs != null) {
                content = JsonConvert.SerializeObject(mqtt_cs);
            } else if (http_cs != null) {
                content = JsonConvert.SerializeObject(http_cs);
            }
            else {
                content = "";
            }
            var routes = new List<Route>
            {
                new Route()
                {
                    Name = "PelleRio Handler",
                    UrlRegex = @"^/$",
                    Method = "GET",
                    Callable = (HttpRequest request) => {
                        return new HttpResponse()
                        {
                            ContentAsUTF8 = content,
                            ReasonPhrase = "OK",
                            StatusCode = "200"
                        };
                    }
                },
                new Route()
                {
                    UrlRegex = @"^/$",
                    Method = "POST",
                    Callable = (HttpRequest request) => {
                        // An empty body clears both settings, so both getters return null
                        // afterwards.
                        if (request.Content == null || request.Content.Length == 0) {
                            this.MqttCustomServerSettings = null;
                            this.HttpCustomServerSettings = null;
                        } else {
                            // Convert JSON node into json object
                            this.MqttCustomServerSettings = JsonConvert.DeserializeObject<MqttCustomServerSettings>(request.Content);
                            // The same body fills both types; Json.NET ignores unknown fields by
                            // default, so each object keeps only its matching fields, and any
                            // absent field stays null.
                            this.HttpCustomServerSettings = JsonConvert.DeserializeObject<HttpCustomServerSettings>(request.Content);
                        }

                        // Return acknowledgement
                        return new HttpResponse()
                        {
                            ContentAsUTF8 = "OK",
                            ReasonPhrase = "OK",
                            StatusCode = "200"
                        };
                    }
                }
            };

            // Listen blocks in its accept loop, so it gets a dedicated thread.
            httpServer = new HttpServer(port, routes);
            httpServerThread = new Thread(httpServer.Listen);
            httpServerThread.Start();
        }

        public void Stop()
        {
            // Stopping the listener first releases the blocking accept, and then the thread is
            // aborted and joined.
            httpServer.Abort();
            httpServerThread.Abort();
            httpServerThread.Join();
        }

        /// <summary>
        /// Null until a POST with a body arrives.
        /// </summary>
        public MqttCustomServerSettings GetMqttSettings() {
            return this.MqttCustomServerSettings;
        }

        public HttpCustomServerSettings GetHttpSettings()
        {
            return this.HttpCustomServerSettings;
        }
    }
}
