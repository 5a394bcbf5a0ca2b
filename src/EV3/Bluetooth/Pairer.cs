/*
 * Checks and sets up pairing with a brick given its address. Both public methods remove ':' and
 * '-', wrap the address in a library device object, and call Refresh to read its Authenticated
 * flag. DoPairingIfNeeded pairs only when that flag is false. Pairing goes through the native
 * BluetoothAuthenticateDevice call with a fixed PIN and a local BluetoothDeviceInfo struct laid
 * out for that call. The attempt is bracketed by the pairingStarted and pairingDone callbacks,
 * which are invoked directly and so must be set beforehand.
 */
using System;
using InTheHand.Net.Sockets;
using InTheHand.Net;
using System.Runtime.InteropServices;

namespace EV3.Bluetooth
{
    public class Pairer
    {
        private const string tag = "BTPairer";
        private const int ctx = (int)(LoggerContext.Bluetooth | LoggerContext.LowLevel);

        public Action pairingStarted;
        public Action<bool> pairingDone;

        /// <summary>
        /// Returns true only if the refreshed device reports Authenticated. An address that does
        /// not parse throws out of this method.
        /// </summary>
        public bool IsPaired(string PBrickAddress)
        {
            bool result = false;
            {
                InTheHand.Net.Sockets.BluetoothDeviceInfo deviceInfo = new InTheHand.Net.Sockets.BluetoothDeviceInfo(BluetoothAddress.Parse(PBrickAddress.Replace(":", "").Replace("-", "")));
                deviceInfo.Refresh();
                if (deviceInfo.Authenticated == true)
                {
                    result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns true at once when the device is already authenticated; otherwise it returns the
        /// pairing result. The callbacks fire only on the pairing path.
        /// </summary>
        public bool DoPairingIfNeeded(string PBrickAddress)
        {
            Logger.D(ctx, tag, "[Pairer] DoPairingIfNeeded - starting");
            bool result = false;
            {
                InTheHand.Net.Sockets.BluetoothDeviceInfo deviceInfo = new InTheHand.Net.Sockets.BluetoothDeviceInfo(BluetoothAddress.Parse(PBrickAddress.Replace(":", "").Replace("-", "")));
                deviceInfo.Refresh();
                if (deviceInfo.Authenticated == false)
                {
                    Logger.D(ctx, tag, "[DoPairingIfNeeded] - starting to pair");
                    result = DoPairingAutoPairing(deviceInfo);
                }
                else
                {
                    Logger.D(ctx, tag, "[DoPairingIfNeeded] - already paired");
                    result = true;
                }
            }
            return result;
        }

        #region Windows api stuffs
        /// <summary>
        /// The native layout is eight 16-bit fields in this order. The constructor converts to UTC
        /// first, so the fields hold UTC values.
        /// </summary>
        public struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            public short Year;
            [MarshalAs(UnmanagedType.U2)]
            public short Month;
            [MarshalAs(UnmanagedType.U2)]
            public short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            public short Day;
            [MarshalAs(UnmanagedType.U2)]
            public short Hour;
            [MarshalAs(UnmanagedType.U2)]
            public short Minute;
            [MarshalAs(UnmanagedType.U2)]
            public short Second;
            [MarshalAs(UnmanagedType.U2)]
            public short Milliseconds;

            public SYSTEMTIME(DateTime dt)
            {
                dt = dt.ToUniversalTime();
                Year = (short)dt.Year;
                Month = (short)dt.Month;
                DayOfWeek = (short)dt.DayOfWeek;
                Day = (short)dt.Day;
                Hour = (short)dt.Hour;
                Minute = (short)dt.Minute;
                Second = (short)dt.Second;
                Milliseconds = (short)dt.Millisecond;
            }
        }
        /// <summary>
        /// Sequential layout keeps the fields in declaration order. Unicode makes szName a fixed
        /// 248-character wide buffer. dwSize has to hold the marshalled size of the whole struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BluetoothDeviceInfo
        {
            public uint dwSize;
            public ulong Address;
            public uint ulClassofDevice;
            /// <summary>
            /// These bool fields use the default marshalling as a 4-byte BOOL.
            /// </summary>
            public bool fConnected;
            public bool fRemembered;
            public bool fAuthenticated;
            public SYSTEMTIME stLastSeen;
            public SYSTEMTIME stLastUsed;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string szName;

            /// <summary>
            /// Sets only dwSize, which suits a default-constructed struct whose other fields are
            /// already zero.
            /// </summary>
            public void Initialize()
            {
                dwSize = (uint)Marshal.SizeOf(typeof(BluetoothDeviceInfo));
            }
            /// <summary>
            /// A null address throws. Every other field is zeroed or set empty, so only the address
            /// and size go to the native call.
            /// </summary>
            public BluetoothDeviceInfo(BluetoothAddress address)
            {
                if (address == null)
                    throw new ArgumentNullException("address");
                dwSize = (uint)Marshal.SizeOf(typeof(BluetoothDeviceInfo));
                Address = (ulong)address.ToInt64();
                ulClassofDevice = 0;
                fConnected = false;
                fRemembered = false;
                fAuthenticated = false;
                stLastSeen = new SYSTEMTIME();
                stLastUsed = new SYSTEMTIME();
                szName = "";
            }
        }
        /// <summary>
        /// The passkey is sent as a wide string with an explicit length; CustomPairRequest treats a
        /// return of zero as success.
        /// </summary>
        [DllImport("irprops.cpl", SetLastError = true, CharSet = CharSet.None, ExactSpelling = false, EntryPoint = "BluetoothAuthenticateDevice")]
        private static extern uint BluetoothAuthenticateDevice(
            IntPtr hwndParent,
             IntPtr hRadio,
            ref BluetoothDeviceInfo pbtdi,
            [MarshalAs(UnmanagedType.LPWStr)] string pszPasskey,
            uint ulPasskeyLength);
        /// <summary>
        /// This variant takes out-of-band data and an authentication requirement in place of a
        /// passkey.
        /// </summary>
        [DllImport("bthprops.cpl", SetLastError = true, CharSet = CharSet.None, ExactSpelling = false, EntryPoint = "BluetoothAuthenticateDeviceEx")]
        private static extern uint BluetoothAuthenticateDeviceEx(
            IntPtr hwndParentIn,
            IntPtr hRadioIn,
            ref BluetoothDeviceInfo pbtdiInout,
            byte[] pbtOobData,
            uint authenticationRequirement);
        #endregion Windows api stuffs
        private bool CustomPairRequest(BluetoothAddress address, string pin)
        {
            BluetoothDeviceInfo bdi = new BluetoothDeviceInfo(address);
            // A null pin is sent with length 0.
            uint pinlength = 0;
            if (pin != null)
                pinlength = (uint)pin.Length;
            // Both handles are zero. Any nonzero result is printed to the console and reported as
            // false.
            uint result = BluetoothAuthenticateDevice(IntPtr.Zero, IntPtr.Zero, ref bdi, pin, pinlength);
            if (result != 0)
            {
                Console.WriteLine("PairRequest/BAD failed with: " + result);
                return false;
            }
            return true;
        }
        private bool DoPairingAutoPairing(InTheHand.Net.Sockets.BluetoothDeviceInfo deviceInfo)
        {
            bool pairingResult = false;
            // Records whether pairingDone was reached, so an exception thrown by pairingDone
            // itself does not cause a second call with false. An exception earlier, for example
            // from pairingStarted, still sends false.
            bool subscribersInformed = false;
            try
            {
                Logger.D(ctx, tag, "[DoPairingAutoPairing] - starting to pair with pin '1234'");
                pairingStarted();
                if (CustomPairRequest(deviceInfo.DeviceAddress, "1234") == true)
                {
                    Logger.D(ctx, tag, "[DoPairingAutoPairing] - pairing succeeded");
                    pairingResult = true;
                }
                else
                {
                    Logger.E(ctx, tag, "[DoPairingAutoPairing] - pairing failed");
                    pairingResult = false;
                }

                Logger.D(ctx, tag, "[DoPairingAutoPairing] - informing subscribers " + pairingResult.ToString());
                subscribersInformed = true;
                pairingDone(pairingResult);
                Logger.D(ctx, tag, "[DoPairingAutoPairing] - informing subscribers .. done ");
            }
            catch (Exception ex)
            {
                Logger.E(ctx, tag, "[DoPairingAutoPairing] Exception - DoPairing - informing subscribers " + ex.ToString());
                if (!subscribersInformed)
                    pairingDone(false);
                Logger.E(ctx, tag, "[DoPairingAutoPairing] Exception - DoPairing .. done ");
            }
            finally
            {
                Logger.D(ctx, tag, "[DoPairingAutoPairing] Done - DoPairing ");
            }
            // Returns false when an exception happened before a result was set. It returns true if
            // pairing succeeded but pairingDone then threw.
            return pairingResult;
        }
    }
}
