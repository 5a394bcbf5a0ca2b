/*
 * Drives EV3CommLib through IRequestToComLib the way the host does and checks each JSON reply that
 * TestCallback collects. The Bluetooth layer reads its device list from a temp file named by the
 * STANDIN_BLUETOOTH_BRICKS environment variable, one line per device with address, name and a
 * paired flag. The tests expect that clearing the variable reports no radio, and that rewriting
 * the file moves bricks in or out of range. The variable is process-wide, so these tests rely on
 * the assembly's setting that turns off parallel test runs. Replies come on worker threads, so
 * each one is fetched by method name, not by arrival order.
 */
using System;
using System.IO;
using System.Threading;
using EV3.WinDesktop.ComLib;
using RemoteableEV3CommLib;
using Xunit;

namespace EV3.Tests
{
    /// <summary>
    /// Radio, scanning, pairing, connecting, disconnecting and sending over Bluetooth, through
    /// EV3CommLib as the host calls it, on the stand-in radio.
    /// </summary>
    public class BluetoothTests
    {
        /// <summary>
        /// The colon form of the first list entry, 001653000001, which the list marks as paired.
        /// </summary>
        private const string PairedBrick = "00:16:53:00:00:01";
        private readonly TestCallback callback = new TestCallback();
        private readonly IRequestToComLib comLib;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a fresh temp list,
        /// the variable pointed at it, and its own EV3CommLib and callback.
        /// </summary>
        public BluetoothTests()
        {
            string bricks = Path.GetTempFileName();
            File.WriteAllLines(bricks, new[] { "001653000001 EV3 One paired", "001653000002 EV3Two unpaired", "0017E9000003 Headset paired" });
            Environment.SetEnvironmentVariable("STANDIN_BLUETOOTH_BRICKS", bricks);
            var lib = new EV3CommLib();
            ((IRemotableEV3CommLib)lib).Init(callback);
            comLib = lib;
        }

        [Fact]
        public void RadioIsReportedEnabledOnlyWhenThereIsOne()
        {
            comLib.RequestIsBluetoothEnabled(1);
            comLib.RequestIsBluetoothDisabled(2);
            // Both requests are sent before either reply is read; Next matches by method name, so
            // the order in which the worker threads answer does not matter.
            Assert.Equal("{\"activityId\":1,\"resAsStr\":\"True\"}", callback.Next("IsBluetoothEnabled"));
            Assert.Equal("{\"activityId\":2,\"resAsStr\":\"False\"}", callback.Next("IsBluetoothDisabled"));

            // With the variable cleared there is no radio, so the same two questions are expected
            // to flip their answers.
            Environment.SetEnvironmentVariable("STANDIN_BLUETOOTH_BRICKS", null);
            comLib.RequestIsBluetoothEnabled(3);
            comLib.RequestIsBluetoothDisabled(4);
            Assert.Equal("{\"activityId\":3,\"resAsStr\":\"False\"}", callback.Next("IsBluetoothEnabled"));
            Assert.Equal("{\"activityId\":4,\"resAsStr\":\"True\"}", callback.Next("IsBluetoothDisabled"));
        }

        /// <summary>
        /// The expected reply when scanning finds both EV3 entries: the address-to-name map is
        /// itself JSON, carried escaped inside resAsStr, and the headset entry from the list file
        /// is not in it.
        /// </summary>
        private const string BothBricks = "{\"activityId\":5,\"resAsStr\":\"{\\\"00:16:53:00:00:01\\\":\\\"EV3 One\\\",\\\"00:16:53:00:00:02\\\":\\\"EV3Two\\\"}\"}";

        /// <summary>
        /// Asks for the potential bricks until both are listed, for up to five seconds.
        /// </summary>
        private string Scan(IRequestToComLib scanner, TestCallback replies)
        {
            scanner.StartScanningForEV3s();
            string list = null;
            // Polls at most 50 times, 100 ms apart, and stops at the first poll that returns both
            // bricks; each poll consumes its own reply, so an older list is never read twice.
            for (int i = 0; i < 50 && list != BothBricks; i++)
            {
                Thread.Sleep(100);
                scanner.RequestPotentialEV3s(5);
                list = replies.Next("PotentialEV3s");
            }
            // The last list is returned even when it never matched, so a failing assert shows what
            // the scan had found.
            scanner.StopScanningForEV3s();
            return list;
        }

        [Fact]
        public void ScanListsOnlyTheBricksPairedOrNot()
        {
            Assert.Equal(BothBricks, Scan(comLib, callback));
        }

        [Fact]
        public void ScanStartedWhileTheRadioIsOffFindsTheBricksOnceItIsOn()
        {
            string bricks = Environment.GetEnvironmentVariable("STANDIN_BLUETOOTH_BRICKS");
            // The variable is cleared before Init and the scan start, so the new library starts
            // scanning with no radio; once it is restored, the same scan must still find both
            // bricks.
            Environment.SetEnvironmentVariable("STANDIN_BLUETOOTH_BRICKS", null);
            var lib = new EV3CommLib();
            var replies = new TestCallback();
            ((IRemotableEV3CommLib)lib).Init(replies);
            ((IRequestToComLib)lib).StartScanningForEV3s();

            Environment.SetEnvironmentVariable("STANDIN_BLUETOOTH_BRICKS", bricks);
            Assert.Equal(BothBricks, Scan(lib, replies));
        }

        [Fact]
        public void ConnectSendAndDisconnect()
        {
            comLib.RequestConnectToEV3(1, PairedBrick);
            Assert.Equal("{\"activityId\":1,\"resAsStr\":\"True\"}", callback.Next("ConnectToEV3"));
            comLib.RequestIsConnected(2);
            Assert.Equal("{\"activityId\":2,\"resAsStr\":\"True\"}", callback.Next("IsConnected"));

            // Direct command with reply, message counter 0x0201, four bytes of global variables.
            comLib.SendData(new byte[] { 0x0B, 0x00, 0x01, 0x02, 0x00, 0x04, 0x00, 0x81, 0x9A, 0x00, 0x00, 0x60, 0x01 });
            // Traced through StandInBrick.Answer: the header asks for 4 global bytes, so the reply
            // is 9 bytes: length field 7, the echoed counter 0x01 0x02, 0x02 for a direct reply,
            // then four zeroed globals; each byte becomes a JSON entry keyed by its index.
            Assert.Equal("{\"0\":7,\"1\":0,\"2\":1,\"3\":2,\"4\":2,\"5\":0,\"6\":0,\"7\":0,\"8\":0}", callback.Next("DataFromBrick"));

            comLib.RequestDisconnectFromEV3(3, PairedBrick);
            Assert.Equal("{\"activityId\":3,\"resAsStr\":\"False\"}", callback.Next("DisconnectFromEV3"));
            comLib.RequestIsConnected(4);
            Assert.Equal("{\"activityId\":4,\"resAsStr\":\"False\"}", callback.Next("IsConnected"));
        }

        [Fact]
        public void ABrickThatLeavesTheRangeIsReportedGoneAndConnectsAgainOnReturn()
        {
            string bricks = Environment.GetEnvironmentVariable("STANDIN_BLUETOOTH_BRICKS");
            comLib.RequestConnectToEV3(1, PairedBrick);
            Assert.Equal("{\"activityId\":1,\"resAsStr\":\"True\"}", callback.Next("ConnectToEV3"));

            // Rewriting the list without the connected brick puts it out of range, so the next
            // send fails on the link and the host is expected to get Unplugged with the brick's
            // address.
            File.WriteAllLines(bricks, new[] { "001653000002 EV3Two unpaired" });
            comLib.SendData(new byte[] { 0x07, 0x00, 0x2A, 0x00, 0x00, 0x02, 0x00, 0x01, 0x01 });
            Assert.Equal(PairedBrick, callback.Next("Unplugged"));

            // Once the brick is back in the list, a new connect request on the same library is
            // expected to succeed.
            File.WriteAllLines(bricks, new[] { "001653000001 EV3 One paired" });
            comLib.RequestConnectToEV3(2, PairedBrick);
            Assert.Equal("{\"activityId\":2,\"resAsStr\":\"True\"}", callback.Next("ConnectToEV3"));
            comLib.RequestIsConnected(3);
            Assert.Equal("{\"activityId\":3,\"resAsStr\":\"True\"}", callback.Next("IsConnected"));
        }

        [Fact]
        public void ConnectToAnUnpairedBrickOutOfRangeFails()
        {
            // Not paired, so pairing is tried first; the Windows pairing call fails here.
            comLib.RequestConnectToEV3(1, "00:16:53:FF:FF:FF");
            // The address matches no list entry; the expected sequence is pairing started, pairing
            // done with False, then the connect reply with False.
            Assert.Equal("", callback.Next("PairingStarted"));
            Assert.Equal("{\"resAsStr\":\"False\"}", callback.Next("PairingDone"));
            Assert.Equal("{\"activityId\":1,\"resAsStr\":\"False\"}", callback.Next("ConnectToEV3"));
        }
    }
}
