/*
 * Drives the communication library by hand and logs every callback it receives. The constructor
 * creates EV3CommLib as the request side. Run performs the network Init and passes this object, so
 * the library reports back through the IResponseFromComLib methods, and each of those logs its
 * text at Debug under the Test context. The Simulate and Connect methods script request sequences,
 * pumping the WPF dispatcher with DoEvent and sleeping between steps. HandleDataFromBrick also
 * turns the JSON byte list back into bytes for the log.
 */
using System.Threading;
using System.Text;
using System;
using System.Windows;
using System.Windows.Threading;

namespace ProcessHelpers
{
    using EV3;
    using RemoteableEV3CommLib;
    using EV3.WinDesktop.ComLib;

    class InteractiveStandaloneTest : IResponseFromComLib
    {
        private const string tag = "TestMode";
        private const int ctx = (int)LoggerContext.Test;

        /// <summary>
        /// Request side of the library; the same object is also cast to IRemotableEV3CommLib for
        /// Init.
        /// </summary>
        private IRequestToComLib comLib;

        /// <summary>
        /// Synchronously runs an empty action at Background priority, so it returns only after
        /// queued higher-priority dispatcher work has run; it needs a running WPF Application, or
        /// Application.Current is null.
        /// </summary>
        void DoEvent()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action((() => { })));
        }

        public InteractiveStandaloneTest()
        {
            comLib = new EV3CommLib();
        }

        private void DoNetworkInit()
        {
            Logger.D(ctx, tag, "[DoNetworkInit]: Will now do a network Init ..");
            // Passing this registers the object as the receiver of every Handle callback; the cast
            // throws InvalidCastException if the library does not implement IRemotableEV3CommLib.
            bool result = ((IRemotableEV3CommLib)comLib).Init(this);
            Logger.D(ctx, tag, "[DoNetworkInit]: Result from Init = " + result);
        }
        
        private void SimulateGetEV3List(int activityId)
        {
            comLib.StartScanningForEV3s();

            // Polls 20 times one second apart, about 20 seconds in all, with the same activityId
            // for every poll.
            for (int i = 0; i < 20; i++)
            {
                DoEvent();
                comLib.RequestPotentialEV3s(activityId);
                Thread.Sleep(1000);
            }

            comLib.StopScanningForEV3s();
        }

        private void SimulateConnectDisconnect(string ev3MacAddress)
        {
            Logger.D(ctx, tag, "[SimulateConnectDisconnect]");

            // Incremented after each request, so the four requests here carry IDs 1, 2, 3 and 4
            // and their responses can be told apart.
            int activityId = 1;

            DoEvent();
            comLib.RequestIsConnected(activityId++);

            Logger.D(ctx, tag, "[SimulateConnectDisconnect] - connecting");

            DoEvent();
            comLib.RequestConnectToEV3(activityId++, ev3MacAddress);

            DoEvent();
            comLib.RequestIsConnected(activityId++);

            DoEvent();
            // Blocks the calling thread for five seconds; the dispatcher is only pumped again
            // afterward.
            Thread.Sleep(5000);
            Logger.D(ctx, tag, "[SimulateConnectDisconnect] ... done sleeping!");

            Logger.D(ctx, tag, "[SimulateConnectDisconnect] - disconnecting");

            DoEvent();
            comLib.Disconnect();

            DoEvent();
            comLib.RequestIsConnected(activityId++);
            DoEvent();
        }

        private void SimulateSendRecData(string ev3MacAddress)
        {
            Logger.D(ctx, tag, "[SimulateSendRecData]");

            // Same numbering as the connect test: requests here use IDs 1 to 4 in order.
            int activityId = 1;

            DoEvent();
            comLib.RequestIsConnected(activityId++);

            DoEvent();
            Logger.D(ctx, tag, "[SimulateSendRecData] - connecting");
            comLib.RequestConnectToEV3(activityId++, ev3MacAddress);

            DoEvent();
            comLib.RequestIsConnected(activityId++);

            DoEvent();
            Logger.D(ctx, tag, "[SimulateSendRecData] ... done sleeping!");

            DoEvent();
            comLib.SendData(toSend01);

            Logger.D(ctx, tag, "[SimulateSendRecData] - disconnecting");

            DoEvent();
            comLib.Disconnect();

            DoEvent();
            comLib.RequestIsConnected(activityId++);
            DoEvent();
        }

        private void ConnectAndSendViaUsb()
        {
            // Pumps the dispatcher 20 times at 500 ms, about ten seconds, before sending the same
            // command twice.
            for (int i = 0; i < 20; i++)
            {
                DoEvent();

                // sleep
                Thread.Sleep(500);
            }

            comLib.SendData(toSend01);
            comLib.SendData(toSend01);
        }

        private void ConnectAndIdentifyEV3InUpgradeModeViaUSB()
        {
            for (int i = 0; i < 20; i++)
            {
                DoEvent();

                // sleep
                Thread.Sleep(500);
            }
        }

        public void Run()
        {
            DoNetworkInit();
        }

        /// <summary>
        /// Fixed command bytes passed unchanged to SendData.
        /// </summary>
        private static readonly byte[] toSend01 = new byte[] { 0x17, // Length

                                                               0x00, 0x01, // Msg counter
                                                               0x00, 0x00, // Reply header and -location
                                                               0x31,       // Direct command, with reply

                                                               // Byte codes
                                                               0x00, 0x81, 0x12,
                                                               0xE1, 0x30, 0xD3, 0x0D, 0x0D, 0x60,
                                                               0x81, 0x0A, 0x15, 0xE1, 0x10, 0xC5, 0xE1, 0x28, 0xE1, 0x2C
                                                             };
        void IResponseFromComLib.HandleResponseIsBluetoothEnabled(string paramsInJSONFormat)
        {
        }

        void IResponseFromComLib.HandleResponseIsBluetoothDisabled(string paramsInJSONFormat)
        {
        }

        void IResponseFromComLib.HandleResponseIsConnected(string paramsInJSONFormat)
        {
            Logger.D(ctx, tag, "HandleResponseIsConnected: " + paramsInJSONFormat);
        }

        void IResponseFromComLib.HandleResponseConnectToEV3(string paramsInJSONFormat)
        {
            Logger.D(ctx, tag, "HandleResponseConnectToEV3: " + paramsInJSONFormat);
        }

        void IResponseFromComLib.HandleResponseDisconnectFromEV3(string paramsInJSONFormat)
        {
            Logger.D(ctx, tag, "HandleResponseDisconnectFromEV3: " + paramsInJSONFormat);
        }

        void IResponseFromComLib.HandleDisconnectFromEV3(string brickMacAddress)
        {
            Logger.D(ctx, tag, "HandleDisconnectFromEV3 " + brickMacAddress);
        }

        void IResponseFromComLib.HandleResponsePotentialEV3s(string paramsInJSONFormat)
        {
            Logger.D(ctx, tag, "HandleResponsePotentialEV3s " + paramsInJSONFormat);
        }

        /// <summary>
        /// Example: "{"0":23,"1":0}" loses its outer characters and splits into pairs; the text
        /// after each ':' gives bytes 23 and 0. Keys are ignored and order follows the text. Input
        /// "{}" leaves one empty pair and throws IndexOutOfRangeException, and values outside 0–255
        /// throw OverflowException.
        /// </summary>
        public static byte[] convertJSONArryToByteArray(string jsonArray)
        {
            //removing brackets
            jsonArray = jsonArray.Substring(1, jsonArray.Length - 2);

            string[] pairDataList = jsonArray.Split(',');
            byte[] data = new byte[pairDataList.Length];
            
            for (int i = 0; i < pairDataList.Length; i++)
            {
                string[] value = pairDataList[i].Split(':');
                data[i] = byte.Parse(value[1]);
            }
           
            return data;
        }

        void IResponseFromComLib.HandleDataFromBrick(string dataByteArrayInJSONFormat)
        {
            Logger.D(ctx, tag, "HandleDataFromBrick in JSON format: " + dataByteArrayInJSONFormat);

            // Compares with the JSON text "null", not a C# null reference.
            if (dataByteArrayInJSONFormat != "null")
            {
                //Convert JSON byte array to native byte array
                byte[] data = convertJSONArryToByteArray(dataByteArrayInJSONFormat);

                StringBuilder stringBuilder = new StringBuilder("new byte[] { ");
                foreach (var b in data)
                {
                    // Each byte is written in decimal followed by ", ", so the logged text keeps a
                    // trailing separator and has no closing brace.
                    stringBuilder.Append(b + ", ");
                }

                //Write native byte array to log
                Logger.D(ctx, tag, "HandleDataFromBrick in native: " + data.Length + " " + stringBuilder.ToString());
            }
        }

        void IResponseFromComLib.HandleBluetoothLegacyPairingStarted()
        {
            Logger.D(ctx, tag, "HandleBluetoothLegacyPairingStarted");
        }

        void IResponseFromComLib.HandleBluetoothLegacyPairingDone(string paramsInJSONFormat)
        {
            Logger.D(ctx, tag, "HandleBluetoothLegacyPairingDone: " + paramsInJSONFormat);
        }


        void IResponseFromComLib.HandleUsbConnectedToEV3(string paramsInJSONFormat)
        {
            Logger.D(ctx, tag, "HandleUsbConnectedToEV3: " + paramsInJSONFormat);
        }

        void IResponseFromComLib.HandleUsbDisconnectedFromEV3(string brickMacAddress)
        {
            Logger.D(ctx, tag, "HandleUsbDisconnectedFromEV3: " + brickMacAddress);
        }

        void IResponseFromComLib.HandleResponseFWUpgradeError(string paramsInJSONFormat)
        {
            Logger.D(ctx, tag, "HandleResponseFWUpgradeError: " + paramsInJSONFormat);
        }

        void IResponseFromComLib.HandleResponseFWUpgradeDownloadProgress(string paramsInJSONFormat)
        {
            Logger.D(ctx, tag, "HandleResponseFWUpgradeDownloadProgress: " + paramsInJSONFormat);
        }
    }
}
