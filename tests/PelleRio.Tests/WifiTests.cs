using System;
using System.Linq;
using Xunit;

namespace PelleRio.Tests
{
    public class WifiTests
    {
        static int WithWifi(bool enabled)
        {
            int index = Boards.Find(Boards.Http, Boards.HttpKey);
            var setup = new Setup();
            setup.Set(true, "", "", "", "");
            setup.Set(enabled, false, false, "PelleNet", "", true, "", "", "", "");
            Assert.True(Boards.Ac.WriteSetup(index, setup));
            return index;
        }

        [Fact]
        public void ANormalScanListsTheNetworks()
        {
            int index = WithWifi(true);

            Boards.Ac.WifiScan(index, AC_Devices.ScanType.Normal);

            var list = Boards.Ac.deviceList[index].wifiList;
            Assert.Equal(new[] { "PelleNet", "Office", "Guest", "Workshop" }, list.Select(r => r.ssid));
            Assert.Equal(new ushort[] { 6, 1, 11, 3 }, list.Select(r => r.channel));
            Assert.Equal(new short[] { -45, -63, -77, -88 }, list.Select(r => r.rssi));
            Assert.Equal("24:a1:60:01:b2:c1", list[0].bssid);
        }

        [Fact]
        public void ACurrentScanGivesTheConnectedNetwork()
        {
            int index = WithWifi(true);

            Boards.Ac.WifiScan(index, AC_Devices.ScanType.Current);

            Assert.Equal("PelleNet", Boards.Ac.deviceList[index].wifiCurrent.ssid);
            Assert.InRange(Boards.Ac.deviceList[index].wifiCurrent.rssi, -90, -50);
        }

        [Fact]
        public void ABoardWithWifiDisabledRefusesTheScan()
        {
            int index = WithWifi(false);

            var e = Assert.Throws<InvalidOperationException>(() => Boards.Ac.WifiScan(index, AC_Devices.ScanType.Normal));
            Assert.Equal("Ethernet connected or WiFi disabled!", e.Message);
        }
    }
}
