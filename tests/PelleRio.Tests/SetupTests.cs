using System.Linq;
using Xunit;

namespace PelleRio.Tests
{
    public class SetupTests
    {
        static Setup Read(int index)
        {
            Assert.True(Boards.Ac.ReadSetup(index));
            return Boards.Ac.deviceList[index].Setup();
        }

        [Fact]
        public void AManualSetupIsWrittenAndReadBack()
        {
            int index = Boards.Find(Boards.Http, Boards.HttpKey);
            var setup = new Setup();
            setup.Set(false, "10.77.1.12", "255.255.255.0", "10.77.1.1", "10.77.1.2");
            setup.Set(true, true, true, "Workshop", "secret-pass", false, "192.168.5.20", "255.255.0.0", "192.168.5.1", "192.168.5.2");

            Assert.True(Boards.Ac.WriteSetup(index, setup));
            Setup read = Read(index);

            Assert.False(read.DHCP());
            Assert.Equal("10.77.1.12", read.IPAddress());
            Assert.Equal("255.255.255.0", read.Netmask());
            Assert.Equal("10.77.1.1", read.Gateway());
            Assert.Equal("10.77.1.2", read.DNS());
            Assert.True(read.WiFi_Enabled());
            Assert.True(read.WiFi_SmartAP());
            Assert.True(read.WiFi_KeepOn());
            Assert.False(read.WiFi_DHCP());
            Assert.Equal("Workshop", read.WiFi_SSID().TrimEnd('\0'));
            Assert.Equal("secret-pass", read.WiFi_Pass().TrimEnd('\0'));
            Assert.Equal("192.168.5.20", read.WiFi_IPAddress());
            Assert.Equal("255.255.0.0", read.WiFi_Netmask());
            Assert.Equal("192.168.5.1", read.WiFi_Gateway());
            Assert.Equal("192.168.5.2", read.WiFi_DNS());
        }

        [Fact]
        public void DhcpWritesZeroAddresses()
        {
            int index = Boards.Find(Boards.Http, Boards.HttpKey);
            var setup = new Setup();
            setup.Set(true, "10.0.0.5", "255.0.0.0", "10.0.0.1", "10.0.0.1");
            setup.Set(true, false, false, "Office", "", true, "10.0.0.6", "255.0.0.0", "10.0.0.1", "10.0.0.1");

            Assert.True(Boards.Ac.WriteSetup(index, setup));
            Setup read = Read(index);

            Assert.True(read.DHCP());
            Assert.Equal("0.0.0.0", read.IPAddress());
            Assert.Equal("0.0.0.0", read.DNS());
            Assert.True(read.WiFi_DHCP());
            Assert.Equal("0.0.0.0", read.WiFi_IPAddress());
            Assert.Equal("0.0.0.0", read.WiFi_DNS());
        }

        [Fact]
        public void DefaultRestoresTheFactorySetup()
        {
            int index = Boards.Find(Boards.Http, Boards.HttpKey);
            var setup = new Setup();
            setup.Set(false, "10.77.1.12", "255.255.255.0", "10.77.1.1", "10.77.1.1");
            setup.Set(true, false, false, "Office", "pw", true, "", "", "", "");
            Assert.True(Boards.Ac.WriteSetup(index, setup));

            Assert.True(Boards.Ac.EraseSetup(index));
            Setup read = Read(index);

            Assert.True(read.DHCP());
            Assert.Equal("0.0.0.0", read.IPAddress());
            Assert.False(read.WiFi_Enabled());
            Assert.True(read.WiFi_DHCP());
            Assert.Equal("", read.WiFi_SSID().TrimEnd('\0'));
        }

        [Fact]
        public void RebootAndResetCredentialsAreAccepted()
        {
            int index = Boards.Find(Boards.Http, Boards.HttpKey);

            Assert.True(Boards.Ac.ResetCredentials(index));
            Assert.True(Boards.Ac.Reboot(index));
            System.Threading.Thread.Sleep(2000); // the board restarts
        }

        static byte[] Frame(byte flags, byte dhcp, byte address, string ssid)
        {
            // a reply less its status: header(6) then the setup at the offsets the board sends
            byte[] frame = new byte[137];
            frame[6] = flags;
            frame[7] = dhcp;
            for (int i = 8; i < 24; i++) frame[i] = address;
            System.Text.Encoding.ASCII.GetBytes(ssid).CopyTo(frame, 24);
            frame[120] = 0x01;
            for (int i = 121; i < 137; i++) frame[i] = address;
            return frame;
        }

        [Fact]
        public void SetIgnoresAShortFrameAndKeepsAHalfWhoseFlagIsClear()
        {
            var setup = new Setup();
            setup.Set(Frame(3, 1, 0, "x").Take(136).ToArray());
            Assert.False(setup.IsUpdated());

            setup.Set(Frame(3, 0, 7, "First"));
            setup.Set(Frame(1, 1, 9, "Second"));

            Assert.True(setup.IsUpdated());
            Assert.True(setup.DHCP());
            Assert.Equal("9.9.9.9", setup.IPAddress());
            Assert.Equal("First", setup.WiFi_SSID().TrimEnd('\0'));
            Assert.Equal("7.7.7.7", setup.WiFi_IPAddress());

            setup.Set(Frame(2, 0, 5, "Third"));
            Assert.True(setup.DHCP());
            Assert.Equal("Third", setup.WiFi_SSID().TrimEnd('\0'));
        }
    }
}
