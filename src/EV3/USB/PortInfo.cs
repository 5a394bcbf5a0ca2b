/*
 * Watches USB devices arrive and leave, and lists the devices that are attached now, all through
 * Win32 calls. A window first registers through RegisterForDeviceChange. The messages that window
 * then receives are passed to ProcessWindowsMessage, which turns device-interface arrivals and
 * removals into the USBDeviceAttached and USBDeviceRemoved events; these carry no device details.
 * The notification handle is the only state kept between calls, so register and unregister pair up
 * on one instance. GetUSBDevice is static and uses none of that state: it walks SetupAPI's list of
 * present USB devices and collects the names of those whose hardware ID has the given vendor and
 * product ID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace EV3.USB
{
    /// <summary>
    /// USB device arrival and removal through WM_DEVICECHANGE, and the list of present devices
    /// through SetupAPI (Windows only).
    /// </summary>
    public class PortInfo
    {
        private const string tag = "PortInfo";
        private const int ctx = (int)(LoggerContext.USB | LoggerContext.LowLevel);

        public delegate void USBDeviceEventHandler(object sender, USBDeviceEventArgs e);
        public event USBDeviceEventHandler USBDeviceAttached;
        public event USBDeviceEventHandler USBDeviceRemoved;

        public class USBDeviceEventArgs : EventArgs
        {
        }

        public class DeviceProperties
        {
            public string FriendlyName;
        }

        /// <summary>
        /// Handle returned by RegisterDeviceNotification; zero means nothing is registered, which
        /// the unregister branch checks.
        /// </summary>
        private IntPtr notificationHandle = IntPtr.Zero;

        #region Win32
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private const int DIGCF_PRESENT = 0x02;
        private const int DIGCF_ALLCLASSES = 0x04;
        private const int SPDRP_DEVICEDESC = 0x00;
        private const int SPDRP_HARDWAREID = 0x01;
        private const int SPDRP_FRIENDLYNAME = 0x0C;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Device interface class of USB devices; the filter limits notifications to interfaces of
        /// this class.
        /// </summary>
        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_HDR
        {
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// Start of the variable-length device name; Marshal.SizeOf counts it as part of the
            /// filter size, and no name is set.
            /// </summary>
            public short dbcc_name;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            /// <summary>
            /// Pointer-sized, so Marshal.SizeOf gives SetupAPI the cbSize it expects in both 32-bit
            /// and 64-bit processes.
            /// </summary>
            public IntPtr Reserved;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
            int property, out int propertyRegDataType, byte[] propertyBuffer, int propertyBufferSize, out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);
        #endregion Win32

        /// <summary>
        /// Registers the window for USB device interface notifications, or ends a registration.
        /// </summary>
        public void RegisterForDeviceChange(bool register, IntPtr windowHandle)
        {
            if (register)
            {
                var filter = new DEV_BROADCAST_DEVICEINTERFACE();
                filter.dbcc_size = Marshal.SizeOf(filter);
                filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
                filter.dbcc_classguid = GUID_DEVINTERFACE_USB_DEVICE;
                // The call takes a raw pointer, so the filter is copied to unmanaged memory; the
                // finally block frees it whether registration succeeds or not.
                IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
                try
                {
                    Marshal.StructureToPtr(filter, buffer, false);
                    notificationHandle = RegisterDeviceNotification(windowHandle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
                    if (notificationHandle == IntPtr.Zero)
                        Logger.E(ctx, tag, "[RegisterForDeviceChange] failed, error " + Marshal.GetLastWin32Error());
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            else if (notificationHandle != IntPtr.Zero)
            {
                UnregisterDeviceNotification(notificationHandle);
                notificationHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Raises USBDeviceAttached or USBDeviceRemoved for a device interface change message.
        /// </summary>
        public void ProcessWindowsMessage(int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other messages, and device-change messages without a broadcast structure, return
            // with handled left unchanged.
            if (msg != WM_DEVICECHANGE || lParam == IntPtr.Zero)
                return;
            int eventType = wParam.ToInt32();
            if (eventType != DBT_DEVICEARRIVAL && eventType != DBT_DEVICEREMOVECOMPLETE)
                return;
            // Only the common header is read; its device type decides whether lParam is a
            // device-interface broadcast at all.
            var header = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HDR));
            if (header.dbch_devicetype != DBT_DEVTYP_DEVICEINTERFACE)
                return;

            // The message counts as handled even when no one subscribes to the event.
            handled = true;
            var handler = eventType == DBT_DEVICEARRIVAL ? USBDeviceAttached : USBDeviceRemoved;
            handler?.Invoke(this, new USBDeviceEventArgs());
        }

        /// <summary>
        /// Fills the list with the present devices whose hardware ID names this vendor and product
        /// ID; true when at least one is found.
        /// </summary>
        public static bool GetUSBDevice(uint vid, uint pid, ref List<DeviceProperties> listOfDeviceProperties)
        {
            listOfDeviceProperties.Clear();
            // Example: vid 0x1A2B and pid 5 give "VID_1A2B&PID_0005"; the hex digits are upper
            // case, so they match the upper-cased hardware IDs below.
            string id = String.Format("VID_{0:X4}&PID_{1:X4}", vid, pid);
            // The "USB" enumerator with DIGCF_ALLCLASSES and DIGCF_PRESENT yields attached devices
            // of every setup class that the USB enumerator reports.
            IntPtr deviceInfoSet = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            if (deviceInfoSet == INVALID_HANDLE_VALUE)
                return false;
            try
            {
                var deviceInfoData = new SP_DEVINFO_DATA();
                // SetupDiEnumDeviceInfo requires cbSize to be set before the first call.
                deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
                // The loop stops at the first index SetupDiEnumDeviceInfo rejects, normally one
                // past the last device.
                for (int i = 0; SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData); i++)
                {
                    string hardwareIds = GetDeviceProperty(deviceInfoSet, ref deviceInfoData, SPDRP_HARDWAREID);
                    // The hardware IDs arrive joined by ';', so a match in any one of them counts;
                    // devices without the property are skipped.
                    if (hardwareIds == null || hardwareIds.ToUpperInvariant().IndexOf(id) < 0)
                        continue;
                    // If there is no friendly name, the device description is used; when both are
                    // missing, an entry with a null name is still added.
                    string name = GetDeviceProperty(deviceInfoSet, ref deviceInfoData, SPDRP_FRIENDLYNAME)
                               ?? GetDeviceProperty(deviceInfoSet, ref deviceInfoData, SPDRP_DEVICEDESC);
                    listOfDeviceProperties.Add(new DeviceProperties { FriendlyName = name });
                }
            }
            finally
            {
                // The device information list is destroyed even if a property read throws.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            // The list was cleared at the start, so the count covers only this call's matches.
            return listOfDeviceProperties.Count > 0;
        }

        /// <summary>
        /// A string or multi-string registry property with its parts joined by ';', or null.
        /// </summary>
        private static string GetDeviceProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, int property)
        {
            // The buffer is 1024 bytes, so it holds 512 UTF-16 characters; a longer property makes
            // the call fail and null is returned.
            var buffer = new byte[1024];
            int regType, requiredSize;
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, property, out regType, buffer, buffer.Length, out requiredSize))
                return null;
            // requiredSize is in bytes. Example: the multi-string "A\0B\0\0" trims to "A\0B" and
            // becomes "A;B", while a plain string just loses its terminator.
            return Encoding.Unicode.GetString(buffer, 0, requiredSize).TrimEnd('\0').Replace('\0', ';');
        }
    }
}
