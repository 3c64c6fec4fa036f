using System;
using System.IO;
using Xunit;

namespace PelleRio.Tests
{
    public class GatewayTests
    {
        [Fact]
        public void GroupsSettingsAndModeAreWrittenAndReadBack()
        {
            int index = Boards.Find(Boards.Gateway, Boards.GatewayKey);
            var groups = new Groups();
            groups.GroupZ[0] = 0x0A0001;
            groups.GroupA[9] = 0x0A0002;
            groups.GroupD[4] = 0x0A0004;
            groups.SetDigitalInputConf(new uint[] { 1, 2, 3, 4, 5, 6 });
            groups.SetDigitalOutputConf(new uint[] { 16, 15, 14, 13, 12, 11 });
            groups.SetMode(0x0102030405060708);

            Assert.True(Boards.Ac.WriteGroups(index, groups.GetBytes()));
            Boards.Ac.deviceList[index].groups = new Groups();
            Assert.True(Boards.Ac.ReadGroups(index));

            Groups read = Boards.Ac.deviceList[index].groups;
            Assert.Equal(groups.GroupZ, read.GroupZ);
            Assert.Equal(groups.GroupA, read.GroupA);
            Assert.Equal(groups.GroupD, read.GroupD);
            Assert.Equal(new uint[] { 1, 2, 3, 4, 5, 6 }, read.GetDigitalInputConf());
            Assert.Equal(new uint[] { 16, 15, 14, 13, 12, 11 }, read.GetDigitalOutputConf());
            Assert.Equal(0x0102030405060708UL, read.GetMode());
            Assert.True(read.inGroupZ(0x0A0001));
        }

        [Fact]
        public void StatusFollowsBlockAndUnblock()
        {
            int index = Boards.Find(Boards.Gateway, Boards.GatewayKey);
            Groups groups = Boards.Ac.deviceList[index].groups;

            Assert.True(Boards.Ac.Block(index));
            Assert.True(Boards.Ac.UpdateStatus(index));
            Assert.True(groups.Blocked());
            Assert.True(groups.IsOnLine(0x0A0001));
            Assert.True(groups.IsOnLine(0x0A0003));
            Assert.False(groups.IsOnLine(0x0A0002));

            Assert.True(Boards.Ac.Unblock(index));
            Assert.True(Boards.Ac.UpdateStatus(index));
            Assert.False(groups.Blocked());
        }

        [Fact]
        public void AMembersVersionIsReadWithItsType()
        {
            int index = Boards.Find(Boards.Gateway, Boards.GatewayKey);

            Assert.Equal(new[] { "2.1.0", "A18" }, Boards.Ac.ReadGroupVer(index, "0A0001"));
        }

        [Fact]
        public void ABridgeImageOfSeveralChunksIsSent()
        {
            int index = Boards.Find(Boards.Gateway, Boards.GatewayKey);
            byte[] image = new byte[2500];
            new Random(1).NextBytes(image);

            Boards.Ac.UpdateBridge(index, "0A0002", (ulong)image.Length, new MemoryStream(image));
        }
    }
}
