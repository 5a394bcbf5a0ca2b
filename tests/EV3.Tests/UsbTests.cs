/*
 * Exercises the device connection of EV3.USB.Manager directly, and the USB path of EV3CommLib,
 * checking replies that StandInBrick computes from each frame's header. The firmware tests call
 * StartFirmwareUpgrade and then ContinueFirmwareUpgrade again from each progress callback. They
 * collect the progress values and error codes in order through a blocking queue. xUnit creates a
 * new instance for each test, so each test gets a new Manager.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using EV3.USB;
using EV3.WinDesktop.ComLib;
using RemoteableEV3CommLib;
using Xunit;

namespace EV3.Tests
{
    /// <summary>
    /// Sending, plug and unplug, and the firmware upgrade over USB, through EV3.USB.Manager as
    /// EV3CommLib calls it, on the stand-in USB library and brick.
    /// </summary>
    public class UsbTests
    {
        /// <summary>
        /// Passed unchanged as the mode to the start call and to every continue call.
        /// </summary>
        private const int FirmwareUpdateMode = 6;
        private readonly Manager.Connection connection = new Manager().DeviceConnection;

        [Fact]
        public void DirectCommandReplyReachesTheReceiver()
        {
            byte[] received = null;
            connection._onRecievedData += data => received = data;
            connection.ConnectDevice();

            connection.WriteRead(new byte[] { 0x07, 0x00, 0x2A, 0x00, 0x00, 0x02, 0x00, 0x01, 0x01 }, Manager.Connection.ReadWaitType.FastCall, null);

            // The frame's header asks for two global bytes under counter 0x2A 0x00, so the reply
            // is 7 bytes: length 5, the echoed counter, 0x02 for a direct reply and two zeroed
            // globals. The brick does not read the command's trailing bytes.
            Assert.Equal(new byte[] { 0x05, 0x00, 0x2A, 0x00, 0x02, 0x00, 0x00 }, received);
        }

        [Fact]
        public void PlugAndUnplugReachTheHost()
        {
            var callback = new TestCallback();
            var lib = new EV3CommLib();
            ((IRemotableEV3CommLib)lib).Init(callback);
            IRequestToComLib comLib = lib;
            // The discoverer calls the delegates EV3CommLib joined to its own handlers.
            var discoverer = ((Manager)typeof(EV3CommLib).GetField("usbManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lib)).USBDiscoverer;

            // Calling the discoverer's delegates by hand stands for plugging the brick in; the
            // address in the expected JSON is the one the later Unplugged reply must repeat.
            discoverer.onEV3Connected("EV3", 5);
            Assert.Equal("{\"name\":\"EV3\",\"mac\":\"00:16:53:12:34:56\",\"pid\":5}", callback.Next("UsbConnected"));
            comLib.RequestIsConnected(1);
            Assert.Equal("{\"activityId\":1,\"resAsStr\":\"True\"}", callback.Next("IsConnected"));
            comLib.SendData(new byte[] { 0x07, 0x00, 0x2A, 0x00, 0x00, 0x02, 0x00, 0x01, 0x01 });
            // Same frame as in the direct-command test, so the reply bytes 05 00 2A 00 02 00 00
            // arrive as JSON entries, with 0x2A shown as 42.
            Assert.Equal("{\"0\":5,\"1\":0,\"2\":42,\"3\":0,\"4\":2,\"5\":0,\"6\":0}", callback.Next("DataFromBrick"));

            discoverer.onEV3Disconnected();
            Assert.Equal("00:16:53:12:34:56", callback.Next("Unplugged"));
            comLib.RequestIsConnected(2);
            Assert.Equal("{\"activityId\":2,\"resAsStr\":\"False\"}", callback.Next("IsConnected"));
        }

        /// <summary>
        /// Drives the upgrade as the host does: ContinueFirmwareUpgrade again after each progress
        /// reply, until 100 or an error; returns the progress values, or "error N". The brick is
        /// unplugged once the progress reaches unplugAt.
        /// </summary>
        private string Upgrade(int imageSize, int unplugAt = 100)
        {
            var image = new byte[imageSize];
            // Seeding Random with the size makes the image content repeatable between runs.
            new Random(imageSize).NextBytes(image);
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, image);

            var replies = new BlockingCollection<string>();
            Action<int> onError = code => replies.Add("error " + code);
            Action<int> onProgress = null;
            Action recall = null;
            // recall is declared before it is assigned so that the lambda can refer to itself;
            // each run asks for the next step with the same callbacks.
            recall = () => connection.ContinueFirmwareUpgrade(FirmwareUpdateMode, onError, onProgress, recall);
            onProgress = progress =>
            {
                replies.Add(progress.ToString());
                // With the default unplugAt of 100, the brick is unplugged only after the final
                // progress.
                if (progress >= unplugAt)
                    connection.DisconnectDevice();
                // Each intermediate progress schedules the next step on another task, so the
                // callback returns before the next step runs; 0 and 100 schedule nothing.
                if (progress > 0 && progress < 100)
                    Task.Run(recall);
            };

            connection.ConnectDevice();
            connection.StartFirmwareUpgrade(new Uri(file).AbsoluteUri, "1.10", FirmwareUpdateMode, onError, onProgress);
            // The first continue step is started here, since a progress of 0 schedules none.
            Task.Run(recall);

            string all = "", reply;
            // Waits up to 30 s for each reply; collection stops at 100, at the first error, or
            // when a wait times out, and the values are returned separated by spaces.
            while (replies.TryTake(out reply, 30000))
            {
                all += reply + " ";
                if (reply == "100" || reply.StartsWith("error"))
                    break;
            }
            return all.Trim();
        }

        [Fact]
        public void FirmwareUpgradeDownloadsTheImageAndReachesHundredPercent()
        {
            // Download reaches 93%, the checksum matches, the brick restarts into the new firmware.
            string progress = Upgrade(3 * 1018 + 100);
            Assert.StartsWith("0 1 ", progress);
            Assert.EndsWith(" 93 100", progress);
        }

        [Fact]
        public void UnpluggingDuringTheDownloadFailsTheUpgrade()
        {
            // Unplugging once progress reaches 45 is expected to make the next continue step
            // report error -1.
            Assert.EndsWith(" 45 error -1", Upgrade(3 * 1018 + 100, 45));
        }
    }
}
