/*
 * Holds a snapshot of one library Bluetooth device: its name, connection, remembered and
 * authenticated flags, and its address in three forms. The forms are a raw 64-bit value, 12 hex
 * digits, and colon-separated hex. It also provides static helpers that compare address strings
 * with separators ignored, turn a 12-digit string into the colon form, and test whether a device
 * counts as an EV3 by its address prefix.
 */
using System;
using System.Linq;
using System.Text;
using InTheHand.Net.Sockets;

namespace EV3.Bluetooth
{
    public class DeviceInfo
    {
        public string name;
        public string macAddressAsString;
        public string macAddressAsEV3MacString;
        public UInt64 macAddress;
        public bool connected;
        public bool remembered;
        public bool authenticated;
        public BluetoothDeviceInfo deviceInfoImpl;

        public DeviceInfo(BluetoothDeviceInfo deviceInfo)
        {
            name = deviceInfo.DeviceName;
            macAddressAsString = BluetoothMacAddressToString((UInt64)deviceInfo.DeviceAddress.ToInt64());
            macAddressAsEV3MacString = BluetoothMacAddressToEV3String((UInt64)deviceInfo.DeviceAddress.ToInt64());
            macAddress = (UInt64)deviceInfo.DeviceAddress.ToInt64();
            connected = deviceInfo.Connected;
            remembered = deviceInfo.Remembered;
            authenticated = deviceInfo.Authenticated;
            deviceInfoImpl = deviceInfo;
        }

        /// <summary>
        /// Only ':' and '-' are removed; the comparison is still case-sensitive, so "0a:bc" and
        /// "0ABC" differ.
        /// </summary>
        public static bool IsEqualMacAddresses(string mac1, string mac2)
        {
            string mod1 = mac1.Replace(":", "").Replace("-", "");
            string mod2 = mac2.Replace(":", "").Replace("-", "");
            return mod1 == mod2;
        }

        private static string BluetoothMacAddressToString(UInt64 address)
        {
            StringBuilder result = new StringBuilder(10);
            // The 48-bit address sits in the low six bytes. Shifting left 16 brings its top byte
            // to bits 56-63, and each pass takes that byte and shifts again. For example,
            // 0x0123456789AB becomes "0123456789AB".
            address = address << (2 * 8);
            for (int i = 0; i < 6; i++)
            {
                UInt64 b = (address & (0xFFUL << (7 * 8))) >> 7 * 8;
                address = address << 8;
                result.Append(b.ToString("X2"));
            }
            return result.ToString();
        }

        private static string BluetoothMacAddressToEV3String(UInt64 address)
        {
            StringBuilder result = new StringBuilder(10);
            address = address << (2 * 8);
            for (int i = 0; i < 6; i++)
            {
                UInt64 b = (address & (0xFFUL << (7 * 8))) >> 7 * 8;
                address = address << 8;
                result.Append(b.ToString("X2"));
                // Adds separators after the first five bytes only, giving "01:23:45:67:89:AB" for
                // the example above.
                if (i != 5)
                    result.Append(":");
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns null unless the input is exactly 12 characters. The inserts run from the right,
        /// so earlier indices stay valid: "0123456789AB" becomes "01:23:45:67:89:AB".
        /// </summary>
        public static string BluetoothMacAddressToEV3String(string address)
        {
            if (address.Length != 12)
                return null;
            return address.Insert(10, ":").Insert(8, ":").Insert(6, ":").Insert(4, ":").Insert(2, ":");
        }

        public static bool IsEV3Device(DeviceInfo deviceInfo)
        {
            // EV3 detection is just a match on the first five characters, which are the first two
            // address bytes of the colon form.
            if (deviceInfo.macAddressAsEV3MacString.Substring(0, 5) == "00:16")
                return true;
            return false;
        }
    }
}
