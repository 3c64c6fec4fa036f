using System.Linq;
using Xunit;

namespace PelleRio.Tests
{
    public class ScanTests
    {
        [Fact]
        public void BroadcastFindsEveryBoardOnceSortedBySerial()
        {
            var devices = Boards.Ac.ScanDevices("<broadcast>", 1000, 2, Boards.Worker());

            Assert.Equal(new[] { Boards.Gateway, Boards.Http }, devices.Select(d => d.Serial()));
            Assert.Equal("1.4.0 GW", devices[0].Version());
            Assert.Equal("10.77.0.11", devices[0].IPAddress());
            Assert.Equal("1.5.2 HT", devices[1].Version());
            Assert.Equal("10.77.1.12", devices[1].IPAddress());
        }

        [Fact]
        public void AnAddressFindsOnlyThatBoard()
        {
            var devices = Boards.Ac.ScanDevices("10.77.1.12", 1000, 1, Boards.Worker());

            Assert.Equal(new[] { Boards.Http }, devices.Select(d => d.Serial()));
        }
    }
}
