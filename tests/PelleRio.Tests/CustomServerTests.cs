using System;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace PelleRio.Tests
{
    public class CustomServerTests
    {
        static string Request(string method, string url, string body = null)
        {
            using (var client = new WebClient())
            {
                for (int i = 0; ; i++)
                {
                    try
                    {
                        return method == "GET" ? client.DownloadString(url) : client.UploadString(url, method, body);
                    }
                    catch (WebException e) when (e.Status == WebExceptionStatus.ConnectFailure && i < 20)
                    {
                        Thread.Sleep(100); // the server starts on its own thread
                    }
                }
            }
        }

        [Fact]
        public void ServesItsSettingsAndTakesPostedOnes()
        {
            var mqtt = new MqttCustomServerSettings() { install_host = "install.example", mqtt_port = "8883", ca_cert = "" };
            var server = new CustomServer(40001, mqtt, null);
            try
            {
                Assert.Equal(JsonConvert.SerializeObject(mqtt), Request("GET", "http://127.0.0.1:40001/"));

                Assert.Equal("OK", Request("POST", "http://127.0.0.1:40001/", "{\"mqtt_host\":\"broker\",\"http_event_url\":\"http://sink/\"}"));
                Assert.Equal("broker", server.GetMqttSettings().mqtt_host);
                Assert.Equal("http://sink/", server.GetHttpSettings().http_event_url);

                Request("POST", "http://127.0.0.1:40001/", "");
                Assert.Null(server.GetMqttSettings());

                var e = Assert.Throws<WebException>(() => Request("GET", "http://127.0.0.1:40001/other"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);

                e = Assert.Throws<WebException>(() => Request("POST", "http://127.0.0.1:40001/", "{not json"));
                Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)e.Response).StatusCode);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
