using System;
using Xunit;

namespace PelleRio.Tests
{
    public class AuthorizationTests
    {
        [Fact]
        public void TheBoardsKeyIsAccepted()
        {
            int index = Boards.Find(Boards.Http, Boards.HttpKey);
            Boards.Ac.deviceList[index].ResetPassword();

            Assert.True(Boards.Ac.ValidatePassword(index, Boards.HttpKey));
        }

        [Fact]
        public void ABoardWithoutAValidKeyIsRefusedWithoutSending()
        {
            int index = Boards.Find(Boards.Http, Boards.HttpKey);
            Boards.Ac.deviceList[index].ResetPassword();

            // an empty key cannot even be framed: a false return means nothing was sent
            Assert.False(Boards.Ac.ReadSetup(index));
            Assert.False(Boards.Ac.deviceList[index].SetPassword("12345"));
            Assert.False(Boards.Ac.deviceList[index].HasValidPassword());
        }

        [Fact]
        public void AWrongKeyIsForgotten()
        {
            int index = Boards.Find(Boards.Http, "WRONG1");

            var e = Assert.Throws<InvalidOperationException>(() => Boards.Ac.WifiScan(index, AC_Devices.ScanType.Normal));
            Assert.Equal("Invalid authorization key!", e.Message);
            Assert.False(Boards.Ac.deviceList[index].HasValidPassword());
        }
    }
}
