/*
 * Groups the Bluetooth pieces the application uses: a scanner that the manager starts and stops, a
 * pairer, and a Connection to one brick over the serial-port service. Connection sends each
 * command through WriteRead. WriteRead writes the bytes and, only when the command type expects an
 * answer, does one blocking read whose data must pass a length check before going to
 * onRecievedData. ConnectDevice closes any earlier client first, so a Connection holds at most one
 * link.
 */
using System;
using System.IO;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using EV3.USB.FUM;

namespace EV3.Bluetooth
{
    static class Extension
    {
        /// <summary>
        /// Returns a copy of the first len bytes, or an empty array when the buffer is shorter than
        /// len.
        /// </summary>
        public static byte[] SubByteArray(this byte[] buf, int len)
        {
            if (buf.Length < len)
                return new byte[0];
            var result = new byte[len];
            Array.Copy(buf, result, len);
            return result;
        }
    }
    public class Manager
    {
        private const string tag = "BTManager";
        private const int ctx = (int)(LoggerContext.Bluetooth | LoggerContext.LowLevel);

        public EV3.Bluetooth.EV3Scanner EV3Scanner
        {
            get { return ev3Scanner; }
        }
        public Connection DeviceConnection
        {
            get { return connection; }
        }
        public Pairer Pairer
        {
            get { return pairer; }
        }

        public class Connection
        {
            public delegate void OnRecievedData(byte[] data);
            /// <summary>
            /// Read calls this directly with each reply that passes the length check, so it must be
            /// assigned before any command that expects a reply.
            /// </summary>
            public OnRecievedData onRecievedData;

            public string LatestMacAddress = "";
            private BluetoothClient bt_client;
            private Stream ev3DataStream;

            public Connection() { }
            public void ConnectDevice(string devMacAddress)
            {
                Logger.D(ctx, tag, "[ConnectDevice] Starting");
                // Separators are removed so that both "00:16:..." and "00-16-..." parse;
                // LatestMacAddress keeps this separator-free form.
                string modMacAddress = devMacAddress.Replace(":", "").Replace("-", "");
                LatestMacAddress = modMacAddress;
                BluetoothAddress bluetoothMacAddr = BluetoothAddress.Parse(modMacAddress);
                var id = BluetoothService.SerialPort;
                var ep = new InTheHand.Net.BluetoothEndPoint(bluetoothMacAddr, id);
                // An existing client is closed before the new one is made. DisconnectDevice waits
                // five seconds when a client existed, so reconnecting takes at least that long.
                DisconnectDevice();
                bt_client = new BluetoothClient();
                Logger.D(ctx, tag, "[ConnectDevice] Connecting..");
                bt_client.Connect(ep);
                // If Connected is false, the method returns without fetching a stream.
                if (bt_client.Connected == false)
                {
                    Logger.E(ctx, tag, "[ConnectDevice] Connect failed!");
                    return;
                }
                Logger.D(ctx, tag, "[ConnectDevice] Connecting succeeded");
                ev3DataStream = bt_client.GetStream();
                Logger.D(ctx, tag, "[ConnectDevice] Stream achieved");
            }
            public void DisconnectDevice()
            {
                if (bt_client != null)
                {
                    bt_client.Close();
                    // This is a fixed five-second wait between Close and Dispose, and the calling
                    // thread is blocked during it.
                    Thread.Sleep(5000);
                    bt_client.Dispose();
                    bt_client = null;
                }
            }
            public bool IsConnected 
            { 
                get 
                {
                    if (bt_client == null)
                        return false;
                    return bt_client.Connected;
                }
            }
            private void Write(byte[] cmd)
            {                
                if (bt_client == null)
                    return;
                ev3DataStream.Write(cmd, 0, cmd.Length);
            }
            private bool DataIntegrityCheck(byte[] dataFromBrick)
            {
                if ((dataFromBrick == null) || (dataFromBrick.Length < 3))
                {
                    Logger.E(ctx, tag, "DataIntegrityCheck Failure");
                    return false;
                }
                // The first two bytes are a little-endian count of the bytes after them. For
                // example, {0x03, 0x00, a, b, c} gives a length of 3, which equals 5 - 2, so it
                // passes.
                ushort length = (ushort)(dataFromBrick[0] | dataFromBrick[1] << 8);
                if (length != (dataFromBrick.Length-2))
                {
                    Logger.E(ctx, tag, "DataIntegrityCheck Failure - size wrong. Should have been " + length + " but is " + (dataFromBrick.Length - 2));
                    return false;
                }
                return true;
            }
            private void Read()
            {
                if (bt_client == null)
                    return;
                // This is a single read of up to 1024 bytes. A reply that arrives split across
                // reads fails the length check and is dropped.
                byte[] buf = new byte[1024];
                int count = ev3DataStream.Read(buf, 0, buf.Length);
                // A read of zero bytes means the remote end closed the stream; nothing is
                // delivered.
                if (count == 0)
                {
                    Logger.D(ctx, tag, "Connection is closed");
                    return;
                }
                byte[] data = buf.SubByteArray(count);
                if (DataIntegrityCheck(data) == true)
                    onRecievedData(data);
            }
            private bool IsReplyExpected(byte[] cmd)
            {
                if (cmd.Length < 5)
                    return false;
                // The command type is at index 4. Commands shorter than five bytes are treated as
                // expecting no reply.
                int byte5 = cmd[4];
                if ((byte5 == (int)CommandType.DirectNoReply) || (byte5 == (int)CommandType.SystemNoReply))
                    return false;
                return true;
            }
            public void WriteRead(byte[] cmd)
            {
                if (bt_client == null)
                    return;
                Write(cmd);
                if (IsReplyExpected(cmd) == true)
                    Read();
            }
        }
        public static void Init()
        {
        }
        public Manager()
        {
            // Creating the scanner also tries to create its Bluetooth client right away.
            ev3Scanner = new EV3Scanner();
        }

        public void RequestStartScanning()
        {
            ev3Scanner.RequestStart();
        }
        public void RequestStopScanning()
        {
            ev3Scanner.RequestStop();
        }

        private EV3Scanner ev3Scanner;
        private Connection connection = new Connection();
        private Pairer pairer = new Pairer();
    }

}
