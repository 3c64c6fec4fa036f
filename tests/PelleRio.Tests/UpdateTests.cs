using System;
using System.IO;
using System.Net;
using Xunit;

namespace PelleRio.Tests
{
    public class UpdateTests
    {
        static MemoryStream Image(int size)
        {
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            data[0] = 0xE9;
            return new MemoryStream(data);
        }

        [Fact]
        public void AnImageOfSeveralBatchesIsUploaded()
        {
            int index = Boards.Find(Boards.Gateway, Boards.GatewayKey);

            // the board checks the md5 of all it received before it answers OK
            Boards.Ac.Update(index, 4000, Image(2500), 2500, Boards.Worker());
            System.Threading.Thread.Sleep(2000); // the board restarts
        }

        [Fact]
        public void AWrongKeyIsForgottenButNotInABridgeUpdate()
        {
            int index = Boards.Find(Boards.Gateway, Boards.GatewayKey);

            // the member's key is wrong, the gateway's stays
            var e = Assert.Throws<InvalidOperationException>(() => Boards.Ac.Update(index, 4000, Image(100), 100, Boards.Worker(), "0A0001", "WRONG1"));
            Assert.Equal("Invalid authorization key!", e.Message);
            Assert.True(Boards.Ac.deviceList[index].HasValidPassword());

            Boards.Ac.deviceList[index].SetPassword("WRONG1");
            e = Assert.Throws<InvalidOperationException>(() => Boards.Ac.Update(index, 4000, Image(100), 100, Boards.Worker()));
            Assert.Equal("Invalid authorization key!", e.Message);
            Assert.False(Boards.Ac.deviceList[index].HasValidPassword());
        }

        [Fact]
        public void AFailedResponseCheckStopsTheUpload()
        {
            int index = Boards.Find(Boards.Gateway, Boards.GatewayKey);

            var e = Assert.Throws<InvalidOperationException>(() => Boards.Ac.Upload(Boards.Ac.deviceList[index].address, "WRONG1", 4000, Image(100), 100, Boards.Worker()));
            Assert.Equal("Invalid Authentication!", e.Message);
        }
    }
}
