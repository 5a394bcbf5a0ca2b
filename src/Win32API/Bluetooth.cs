using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Win32API
{
    using EV3;

	// https://docs.microsoft.com/en-us/windows/win32/bluetooth/bluetooth-functions
	// https://social.msdn.microsoft.com/Forums/vstudio/en-US/fa4adc86-f8e1-4dca-8acb-f7019bdfa152/getting-the-hardware-address-of-a-remote-bluetooth-device?forum=csharpgeneral
	
	public class Bluetooth
	{
		private const string tag = "BT.Win32API";
		private const int ctx = (int)(LoggerContext.Bluetooth | LoggerContext.LowLevel);
		private const int BLUETOOTH_MAX_NAME_SIZE = 248;

		#region (Bluetooth) dll
		[StructLayout(LayoutKind.Sequential)]
		public struct SYSTEMTIME
		{
			[MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
			public short Year;
			[MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
			public short Month;
			[MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
			public short DayOfWeek;
			[MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
			public short Day;
			[MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
			public short Hour;
			[MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
			public short Minute;
			[MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
			public short Second;
			[MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
			public short Milliseconds;

			public SYSTEMTIME(DateTime dt)
			{
				// Converted to UTC before splitting into fields.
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
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct BLUETOOTH_DEVICE_INFO
		{
			/// <summary>
			/// Must be set through Initialize before passing the struct to the Bluetooth calls.
			/// </summary>
			public uint dwSize;//sizeof this structure
			public UInt64 Address;//48 bit? or 6 byte
			public uint ulClassofDevice;
			public bool fConnected;
			public bool fRemembered;
			public bool fAuthenticated;
			public SYSTEMTIME stLastSeen;
			public SYSTEMTIME stLastUsed;
			//max number of characters is 248
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = BLUETOOTH_MAX_NAME_SIZE)]
			public string szName;

			public void Initialize()
			{
				// The size is computed from the marshalled layout, not the managed one, which is
				// what the native side checks.
				dwSize = (uint)Marshal.SizeOf(typeof(BLUETOOTH_DEVICE_INFO));
			}
		};

		[StructLayout(LayoutKind.Sequential)]
		public struct BLUETOOTH_DEVICE_SEARCH_PARAMS
		{
			internal uint dwSize;

			internal bool fReturnAuthenticated;
			internal bool fReturnRemembered;
			internal bool fReturnUnknown;
			internal bool fReturnConnected;

			internal bool fIssueInquiry;
			/// <summary>
			/// Native inquiry time is this multiplier times 1.28 seconds, with a maximum of 48.
			/// </summary>
			internal byte cTimeoutMultiplier;
			internal IntPtr hRadio;

			internal void Initialize()
			{
				dwSize = (uint)Marshal.SizeOf(typeof(BLUETOOTH_DEVICE_SEARCH_PARAMS));
			}
		}

		/// <summary>
		/// Returns a find handle; IntPtr.Zero means no device was found or the call failed, with
		/// the reason in the last Win32 error.
		/// </summary>
		[DllImport("irprops.cpl", SetLastError = true)]
		public static extern IntPtr BluetoothFindFirstDevice(ref BLUETOOTH_DEVICE_SEARCH_PARAMS searchParams, ref BLUETOOTH_DEVICE_INFO deviceInfo);

		[System.Runtime.InteropServices.DllImport("Irprops.cpl", SetLastError = true)]
		public static extern bool BluetoothFindNextDevice(IntPtr hFind, ref BLUETOOTH_DEVICE_INFO pbtdi);

		#endregion
		#region socket library

		[StructLayout(LayoutKind.Sequential)]
		public struct SOCKET_ADDRESS
		{
			public IntPtr lpSockaddr;
			public int iSockaddrLength;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct WSAData
		{
			internal short version;
			internal short highVersion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256 + 1)]
			internal string description;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128 + 1)]
			internal string systemStatus;
			internal short maxSockets;
			internal short maxUdpDg;
			internal IntPtr vendorInfo;
		}

		[DllImport("ws2_32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern int WSAGetLastError();

		[DllImport("ws2_32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern int WSAStartup(ushort wVersionRequested, out WSAData wsaData);

		[DllImport("ws2_32.dll", SetLastError = true)]
		private static extern int WSACleanup();

		internal enum ADDRESS_FAMILIES : short
		{
			AF_UNSPEC = 0,
			AF_UNIX = 1,           /* local to host (pipes, portals) */
			AF_INET = 2,           /* internetwork: UDP, TCP, etc. */
			AF_IMPLINK = 3,        /* arpanet imp addresses */
			AF_PUP = 4,            /* pup protocols: e.g. BSP */
			AF_CHAOS = 5,          /* mit CHAOS protocols */
			AF_NS = 6,             /* XEROX NS protocols */
			/// <summary>
			/// Has the same value as AF_NS; enum parsing or ToString of 6 may give either name.
			/// </summary>
			[ObsoleteAttribute] AF_IPX = 6,             /* IPX protocols: IPX, SPX, etc. */
			AF_ISO = 7,            /* ISO protocols */
			/// <summary>
			/// Has the same value as AF_ISO.
			/// </summary>
			[ObsoleteAttribute] AF_OSI = 7,             /* OSI is ISO */
			AF_ECMA = 8,           /* european computer manufacturers */
			AF_DATAKIT = 9,        /* datakit protocols */
			AF_CCITT = 10,         /* CCITT protocols, X.25 etc */
			AF_SNA = 11,           /* IBM SNA */
			AF_DECnet = 12,        /* DECnet */
			AF_DLI = 13,           /* Direct data link interface */
			AF_LAT = 14,           /* LAT */
			AF_HYLINK = 15,        /* NSC Hyperchannel */
			AF_APPLETALK = 16,     /* AppleTalk */
			AF_NETBIOS = 17,       /* NetBios-style addresses */
			AF_VOICEVIEW = 18,     /* VoiceView */
			AF_FIREFOX = 19,       /* Protocols from Firefox */
			AF_UNKNOWN1 = 20,      /* Somebody is using this! */
			AF_BAN = 21,           /* Banyan */
			AF_ATM = 22,           /* Native ATM Services */
			AF_INET6 = 23,     /* Internetwork Version 6 */
			AF_CLUSTER = 24,       /* Microsoft Wolfpack */
			AF_12844 = 25,         /* IEEE 1284.4 WG AF */
			AF_IRDA = 26,          /* IrDA */
			AF_NETDES = 28,        /* Network Designers OSI & gateway */

			AF_TCNPROCESS = 29,
			AF_TCNMESSAGE = 30,
			AF_ICLFXBM = 31,
		}

        [DllImport("Ws2_32.dll", EntryPoint = "WSAAddressToStringW", CharSet = CharSet.Unicode)]
        public static extern uint WSAAddressToString(ref sockaddr_in lpsaAddress, int dwAddressLength, IntPtr lpProtocolInfo, StringBuilder lpszAddressString, ref int lpdwAddressStringLength);

        /// <summary>
        /// Explicit layout overlays bytes, words and the full 32-bit value at the same four bytes,
        /// so all views stay in step.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        public struct in_addr{
            /* byte related members, obsolete in Winsock 2 */
            [FieldOffset(0)]
            internal byte s_b1;
            [FieldOffset(1)]
            internal byte s_b2;
            [FieldOffset(2)]
            internal byte s_b3;
            [FieldOffset(3)]
            internal byte s_b4;

            /* word related members, obsolete in Winsock 2 */
            [FieldOffset(0)]
            internal ushort s_w1;
            [FieldOffset(2)]
            internal ushort s_w2;

            /* address in network byte order */
            [FieldOffset(0)]
            internal uint S_addr;

            internal uint s_addr { get { return S_addr; } }
            internal byte s_host
            {
                get
                {
                    return s_b2;
                }
            }
            internal byte s_net
            {
                get
                {
                    return s_b1;
                }
            }
            internal ushort s_imp
            {
                get
                {
                    return s_w2;
                }
            }
            internal byte s_impno
            {
                get
                {
                    return s_b4;
                }
            }
            internal byte s_lh
            {
                get
                {
                    return s_b3;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct sockaddr_in{
            internal ADDRESS_FAMILIES sin_family;
            /// <summary>
            /// Stored in network byte order.
            /// </summary>
            internal ushort sin_port;

            //As is very common in network I/O, both the sin_port and sin_addr values must be 
            //in network byte order. 
            //The sin_zero field must also be zero because the field is unused. 
            internal in_addr sin_addr;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            internal byte[] sin_zero;

            /// <summary>
            /// Formats the address through Winsock and returns the text before the first ':'.
            /// </summary>
            internal string Host
            {
                get
                {
                    // A local copy is needed because the struct is passed by ref and
                    // Marshal.SizeOf needs a value.
                    sockaddr_in ine = this; //copy for size determination
                    int len = 256;
                    StringBuilder remotebufw = new StringBuilder(len);
                    WSAData data = new WSAData();
                    // Starts and stops Winsock on every read; the result of the formatting is not
                    // checked, so failure gives an empty or partial string.
                    var ccode0 = WSAStartup(2, out data);
                    WSAAddressToString(ref ine, Marshal.SizeOf(ine), IntPtr.Zero, remotebufw, ref len);
                    if (ccode0 == 0) WSACleanup();
                    return remotebufw.ToString().Split(':')[0];
                }
            }
            internal string Port
            {
                get
                {
                    sockaddr_in ine = this; //copy for size determination
                    int len = 256;
                    StringBuilder remotebufw = new StringBuilder(len);
                    WSAData data = new WSAData();
                    var ccode0 = WSAStartup(2, out data);
                    WSAAddressToString(ref ine, Marshal.SizeOf(ine), IntPtr.Zero, remotebufw, ref len);
                    if (ccode0 == 0) WSACleanup();
                    // Takes the text after the first ':'; empty when the formatted string has no
                    // port part (port zero, or formatting failed).
                    string[] parts = remotebufw.ToString().Split(':');
                    return parts.Length > 1 ? parts[1] : "";
                }
            }

        }
		#endregion
		#region class to handle error

		/// <summary>
		/// Captures the last Win32 error when constructed, so it must be created right after the
		/// failing call.
		/// </summary>
		public class LastError
		{
			public int errorCode;
			public string errorMessage;
			internal LastError()
			{
				errorCode = Marshal.GetLastWin32Error();
				if (errorCode != 0)
				{
					errorMessage = new System.ComponentModel.Win32Exception(errorCode).Message;

				}
			}
		}
		#endregion
		#region help run lib
		//The high-order byte specifies the minor version (revision) number of the Windows Sockets specification.
		//The low-order byte specifies the major version number.
		public static uint MakeWord(byte low, byte high)
		{
			return (uint)high << 8 | (uint)low;
		}
		#endregion
		#region actions
	    public static void Init()
		{
			WSAData wsaData;
			// A nonzero return from startup is logged as a missing library; every failure code is
			// treated the same way.
			if (WSAStartup((ushort)Bluetooth.MakeWord(2, 2), out wsaData) != 0)
			{
				// dll not found
				Logger.D(ctx, tag, "The Winsock dll not found!");
				return;
			}
			else
			{
				Logger.D(ctx, tag, "The Winsock dll found!");

				// The high byte holds the minor number and the low byte the major number, so
				// "high.low" here prints minor first.
				int highVersion = wsaData.version >> 8;
				int lowVersion = wsaData.version & 0xFF;
				Logger.D(ctx, tag, "The Winsock version found: " + highVersion + "." + lowVersion);
			}
		}

		/// <summary>
		/// Returns null when the last error code is 0.
		/// </summary>
		public LastError GetLastError()
		{
			LastError lr = new LastError();
			if (lr.errorCode != 0)
			{
				return lr;
			}
			return null;
		}

		#endregion
		public Bluetooth()
		{
		}
	}
}
