using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PelleRio.Tests
{
    public class M2MTests
    {
        [Fact]
        public void MqttSettingsAreWrittenReadAndErased()
        {
            int index = Boards.Find(Boards.Gateway, Boards.GatewayKey);
            var mqtt = new MqttCustomServerSettings()
            {
                install_host = "install.pellerio.test", install_port = "8443", mqtt_host = "mqtt.pellerio.test", mqtt_port = "8883",
                install_cuid = "cuid-1", install_user = "user", install_pass = "pass", ca_cert = "-----BEGIN CERTIFICATE-----"
            };

            Assert.True(Boards.Ac.WriteCustomServer(index, mqtt, null));
            Assert.True(Boards.Ac.ReadCustomServer(index));

            var read = Boards.Ac.deviceList[index].MqttCustomServer();
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(mqtt), Newtonsoft.Json.JsonConvert.SerializeObject(read));

            Assert.True(Boards.Ac.EraseCustomServer(index));
            Assert.True(Boards.Ac.ReadCustomServer(index));
            Assert.Null(Boards.Ac.deviceList[index].MqttCustomServer());
        }

        [Fact]
        public void HttpSettingsAreReadForAnHttpBoardThroughTheGivenAddress()
        {
            // no local address shares this board's /24: the address FormInput would ask for
            FormInput.ip_address = System.Net.IPAddress.Parse("10.77.0.1");
            int index = Boards.Find(Boards.Http, Boards.HttpKey);
            var http = new HttpCustomServerSettings() { http_event_url = "http://sink.pellerio.test/event", http_event_mime = "application/json", http_event_body = "{}", http_event_method = "POST" };

            Assert.True(Boards.Ac.WriteCustomServer(index, null, http));
            Assert.True(Boards.Ac.ReadCustomServer(index, true));

            var read = Boards.Ac.deviceList[index].HttpCustomServer();
            Assert.Equal("http://sink.pellerio.test/event", read.http_event_url);
            Assert.Equal("application/json", read.http_event_mime);
            Assert.Equal("{}", read.http_event_body);
            Assert.Equal("POST", read.http_event_method);
        }

        /// <summary>
        /// Closes FormInput once it shows, as a user cancelling it does.
        /// </summary>
        static void CancelAddressDialog()
        {
            new Thread(() =>
            {
                FormInput form;
                while ((form = Application.OpenForms.OfType<FormInput>().FirstOrDefault(f => f.IsHandleCreated)) == null)
                {
                    Thread.Sleep(100);
                }
                form.Invoke(new Action(form.Close));
            }).Start();
        }

        [Fact]
        public void CancellingTheAddressDialogLeavesTheServerPortFree()
        {
            FormInput.ip_address = null;
            int index = Boards.Find(Boards.Http, Boards.HttpKey);

            CancelAddressDialog();
            Assert.Throws<InvalidOperationException>(() => Boards.Ac.ReadCustomServer(index, true));
            CancelAddressDialog();
            Assert.Throws<InvalidOperationException>(() => Boards.Ac.WriteCustomServer(index, null, new HttpCustomServerSettings()));

            var listener = new TcpListener(IPAddress.Any, 40001);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void ACertificateShowsItsDetailsAndAnythingElseIsRefused()
        {
            string pem =
                "-----BEGIN CERTIFICATE-----\n" +
                "MIIBjDCCATGgAwIBAgIUH3Y3DCPtRYFpYkrwloL1Xbc87OwwCgYIKoZIzj0EAwIw\n" +
                "GzEZMBcGA1UEAwwQUGVsbGVSaW8gVGVzdCBDQTAeFw0yNjEyMTMxNjMwNDRaFw0z\n" +
                "NjEyMTAxNjMwNDRaMBsxGTAXBgNVBAMMEFBlbGxlUmlvIFRlc3QgQ0EwWTATBgcq\n" +
                "hkjOPQIBBggqhkjOPQMBBwNCAAQkDeVqJOMXP5aH9YGe7UvECLJRpA1iXZd10PwH\n" +
                "O6N06XQ7IUeXJy3x355Q/gGAA5mWsFbPFlOtQyyPEyedZbL7o1MwUTAdBgNVHQ4E\n" +
                "FgQUGAzbIHRXW45CJHtkVyEE/2ECq1EwHwYDVR0jBBgwFoAUGAzbIHRXW45CJHtk\n" +
                "VyEE/2ECq1EwDwYDVR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAgNJADBGAiEA7SXA\n" +
                "Q7EHeYnQ0ZLgYL/WQwwkk70lllOR3UQYCOXpjdoCIQC9mvuPBPDVjw8v7HDb/8v2\n" +
                "UojX6G0hzPDrhbcZciO/qQ==\n" +
                "-----END CERTIFICATE-----\n";

            Assert.Contains("CN=PelleRio Test CA", CA_Cert.ToString(pem));
            Assert.Equal("File must be a .crt file.", CA_Cert.ToString("not a certificate"));
        }
    }
}
