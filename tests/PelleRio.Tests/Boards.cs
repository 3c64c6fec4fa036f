using System.ComponentModel;
using Xunit;

// every test talks to the same board stand-ins through one socket bound to port 1234
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelleRio.Tests
{
    /// <summary>
    /// The boards of the test link (stubs/testlink) and the one AC_Devices that reaches them.
    /// </summary>
    static class Boards
    {
        public const string Gateway = "0A1B2C";
        public const string GatewayKey = "PR1234";
        public const string Http = "1F2E3D";
        public const string HttpKey = "PR5678";

        public static readonly AC_Devices Ac = new AC_Devices();

        public static BackgroundWorker Worker()
        {
            return new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
        }

        /// <summary>
        /// The board's index in the device list, scanning when it is not listed, with its key set.
        /// </summary>
        public static int Find(string serial, string key)
        {
            int index = Ac.deviceList.FindIndex(d => d.Serial() == serial);
            if (index < 0)
            {
                Ac.ScanDevices("<broadcast>", 1000, 2, Worker());
                index = Ac.deviceList.FindIndex(d => d.Serial() == serial);
            }
            Assert.True(index >= 0, "board " + serial + " not found");
            Ac.deviceList[index].SetPassword(key);
            return index;
        }
    }
}
