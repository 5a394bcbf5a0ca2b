// Stand-in for the Bluetooth stack (InTheHand.Net, .Sockets, .Bluetooth): only the members this
// project calls. The bricks in range are listed in the plain text file that the environment
// variable STANDIN_BLUETOOTH_BRICKS names, one line each: "001653AABBCC name paired|unpaired".
// Without that file there is no radio. Connecting opens a link to a StandInBrick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net.Bluetooth;
using Lego.Ev3.System;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly long address;

        internal BluetoothAddress(long address)
        {
            this.address = address;
        }

        /// <summary>
        /// Twelve hex digits, no separators.
        /// </summary>
        public static BluetoothAddress Parse(string bluetoothString)
        {
            if (bluetoothString.Length != 12)
                throw new FormatException("Not a Bluetooth address: " + bluetoothString);
            return new BluetoothAddress(Int64.Parse(bluetoothString, System.Globalization.NumberStyles.HexNumber));
        }

        public long ToInt64()
        {
            return address;
        }

        public override string ToString()
        {
            return address.ToString("X12");
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; private set; }
        public Guid Service { get; private set; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>
        /// The Serial Port Profile's service class UUID.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public enum RadioMode
    {
        PowerOff,
        Connectable,
        Discoverable
    }

    public class BluetoothRadio
    {
        /// <summary>
        /// Null when there is no radio, that is no settings file.
        /// </summary>
        public static BluetoothRadio PrimaryRadio
        {
            get { return BricksInRange.Read() == null ? null : new BluetoothRadio(); }
        }

        public RadioMode Mode
        {
            get { return RadioMode.Connectable; }
        }
    }

    /// <summary>
    /// The settings file of the bricks in range, read anew on every use.
    /// </summary>
    internal class BricksInRange
    {
        public const string Variable = "STANDIN_BLUETOOTH_BRICKS";

        public long Address;
        public string Name;
        public bool Paired;

        public static List<BricksInRange> Read()
        {
            string file = Environment.GetEnvironmentVariable(Variable);
            if (String.IsNullOrEmpty(file) || !File.Exists(file))
                return null;
            var bricks = new List<BricksInRange>();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3 || parts[0].StartsWith("#"))
                    continue;
                bricks.Add(new BricksInRange
                {
                    Address = BluetoothAddress.Parse(parts[0]).ToInt64(),
                    Name = String.Join(" ", parts, 1, parts.Length - 2),
                    Paired = parts[parts.Length - 1].Equals("paired", StringComparison.OrdinalIgnoreCase)
                });
            }
            return bricks;
        }

        public static BricksInRange Find(BluetoothAddress address)
        {
            return (Read() ?? new List<BricksInRange>()).FirstOrDefault(b => b.Address == address.ToInt64());
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
            Refresh();
        }

        public BluetoothAddress DeviceAddress { get; private set; }
        public string DeviceName { get; private set; }
        public bool Connected { get; private set; }
        public bool Remembered { get; private set; }
        public bool Authenticated { get; private set; }

        /// <summary>
        /// Reads the device's state again from the radio.
        /// </summary>
        public void Refresh()
        {
            BricksInRange brick = BricksInRange.Find(DeviceAddress);
            DeviceName = brick != null ? brick.Name : DeviceAddress.ToString();
            Remembered = Authenticated = brick != null && brick.Paired;
            Connected = BluetoothClient.IsConnectedTo(DeviceAddress);
        }
    }

    public class DiscoverDevicesEventArgs : EventArgs
    {
        public DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices)
        {
            Devices = devices;
        }

        public BluetoothDeviceInfo[] Devices { get; private set; }
    }

    public class BluetoothComponent
    {
        private const int PassDurationInMs = 200;

        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        public BluetoothComponent(BluetoothClient client)
        {
        }

        /// <summary>
        /// One discovery pass: after a short pause reports the bricks in range that match, paired
        /// ones for paired, remembered or authenticated, the others for unknown.
        /// </summary>
        public void DiscoverDevicesAsync(int maxDevices, bool paired, bool remembered, bool authenticated, bool unknown, object state)
        {
            Task.Run(() =>
            {
                Thread.Sleep(PassDurationInMs);
                BluetoothDeviceInfo[] found = (BricksInRange.Read() ?? new List<BricksInRange>())
                    .Where(b => b.Paired ? (paired || remembered || authenticated) : unknown)
                    .Take(maxDevices)
                    .Select(b => new BluetoothDeviceInfo(new BluetoothAddress(b.Address)))
                    .ToArray();
                var args = new DiscoverDevicesEventArgs(found);
                DiscoverDevicesProgress?.Invoke(this, args);
                DiscoverDevicesComplete?.Invoke(this, args);
            });
        }
    }

    public class BluetoothClient : IDisposable
    {
        private static readonly HashSet<long> connectedAddresses = new HashSet<long>();
        private Stream stream;
        private long address;

        /// <summary>
        /// Throws when there is no radio.
        /// </summary>
        public BluetoothClient()
        {
            if (BricksInRange.Read() == null)
                throw new PlatformNotSupportedException("No Bluetooth radio");
        }

        internal static bool IsConnectedTo(BluetoothAddress address)
        {
            lock (connectedAddresses)
                return connectedAddresses.Contains(address.ToInt64());
        }

        /// <summary>
        /// Throws as a socket does when no brick with that address is in range.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            if (BricksInRange.Find(remoteEP.Address) == null)
                throw new SocketException((int)SocketError.TimedOut);
            address = remoteEP.Address.ToInt64();
            stream = new StandInBrickStream(new StandInBrick(), () => BricksInRange.Find(remoteEP.Address) != null);
            lock (connectedAddresses)
                connectedAddresses.Add(address);
        }

        public bool Connected
        {
            get { return stream != null; }
        }

        public Stream GetStream()
        {
            if (stream == null)
                throw new InvalidOperationException("Not connected");
            return stream;
        }

        public void Close()
        {
            if (stream == null)
                return;
            stream.Dispose();
            stream = null;
            lock (connectedAddresses)
                connectedAddresses.Remove(address);
        }

        public void Dispose()
        {
            Close();
        }
    }
}
