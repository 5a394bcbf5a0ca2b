/*
 * Tracks whether an EV3 is attached over USB by listening to a window's device-change messages.
 * Init hooks the window's message procedure so PortInfo can turn messages into attach and remove
 * events, then checks whether a brick is already present. Each event queries PortInfo again for
 * the vendor ID, trying the normal-mode product ID first and the upgrade-mode one second.
 * MyUSBDeviceConnected makes onEV3Connected and onEV3Disconnected fire once per brick plug and
 * unplug, not for every USB change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace EV3.USB
{
    public class USBDiscoverer
    {
        private const string tag = "USBDiscoverer";
        private const int ctx = (int)(LoggerContext.USB | LoggerContext.LowLevel);

        public Action<string, uint /*EV3UsbMode*/> onEV3AllreadyConnected;
        public Action<string, uint /*EV3UsbMode*/> onEV3Connected;
        public Action onEV3Disconnected;

        private PortInfo usbPortInfo;
        private List<PortInfo.DeviceProperties> ListOfUSBDeviceProperties;
        private bool MyUSBDeviceConnected;
        /// <summary>
        /// The vendor ID is shared; the product ID tells normal mode (0x0005) apart from upgrade
        /// mode (0x0006) and is passed to the callbacks.
        /// </summary>
        private const uint MyDeviceVID = 0x694;
        private const uint MyDevicePIDNormalMode = 0x0005;
        private const uint MyDevicePIDUpgradeMode = 0x0006;

        public USBDiscoverer()
        {
            usbPortInfo = new PortInfo();
            ListOfUSBDeviceProperties = new List<PortInfo.DeviceProperties>();
            usbPortInfo.USBDeviceAttached += new PortInfo.USBDeviceEventHandler(USBPort_USBDeviceAttached);
            usbPortInfo.USBDeviceRemoved += new PortInfo.USBDeviceEventHandler(USBPort_USBDeviceRemoved);
        }

        public void Init(Window window)
        {
            Logger.D(ctx, tag, "[Init]");
            try 
            {
                // The window needs a presentation source by this point. Otherwise source is null,
                // the next call throws, and the catch only logs it, so no device events arrive.
                var source = PresentationSource.FromVisual(window) as HwndSource;
                source.AddHook(WndProc);
                // Registers the window handle so that device-change notifications reach WndProc.
                usbPortInfo.RegisterForDeviceChange(true, source.Handle);            

                MyUSBDeviceConnected = false;
                CheckUSBAlreadyAttached();
                Logger.D(ctx, tag, "[USBDiscoverer] Init() - done");
            } 
            catch (Exception ex)
            {
                Logger.E(ctx, tag, "[Init] - exception " + ex.ToString());
            }
        }                

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            usbPortInfo.ProcessWindowsMessage(msg, wParam, lParam, ref handled);
            // PortInfo sets handled, which decides whether the window goes on to process the
            // message; the return value is always zero.
            return IntPtr.Zero;
        }
                
        private void USBPort_USBDeviceAttached(object sender, PortInfo.USBDeviceEventArgs e)
        {            
            Logger.D(ctx, tag, "Generic USB Device plugged " + MyUSBDeviceConnected.ToString());
            // Attach events are ignored while a brick is already counted as connected, so plugging
            // in other devices does not repeat the callback.
            if (MyUSBDeviceConnected == false)
            {
                uint readingModePID = MyDevicePIDNormalMode;
                // The lookup fills ListOfUSBDeviceProperties. The first entry's FriendlyName is
                // used, with "UnknownUSB" as the fallback when the list is empty.
                if (PortInfo.GetUSBDevice(MyDeviceVID, readingModePID, ref ListOfUSBDeviceProperties))
                {
                    Logger.D(ctx, tag, "EV3 USB Device plugged " + readingModePID);
                    MyUSBDeviceConnected = true;
                    string friendlyName = "UnknownUSB";
                    if (ListOfUSBDeviceProperties.Count > 0)
                        friendlyName = ListOfUSBDeviceProperties[0].FriendlyName;
                    onEV3Connected(friendlyName, readingModePID);
                }
                else
                {
                    // If no normal-mode brick is found, the same lookup runs with the upgrade-mode
                    // product ID.
                    readingModePID = MyDevicePIDUpgradeMode;
                    if (PortInfo.GetUSBDevice(MyDeviceVID, readingModePID, ref ListOfUSBDeviceProperties))
                    {
                        Logger.D(ctx, tag, "EV3 USB Device plugged " + readingModePID);
                        MyUSBDeviceConnected = true;
                        string friendlyName = "UnknownUSB";
                        if (ListOfUSBDeviceProperties.Count > 0)
                            friendlyName = ListOfUSBDeviceProperties[0].FriendlyName;
                        onEV3Connected(friendlyName, readingModePID);
                    }
                }                
            }
        }
                
        private void USBPort_USBDeviceRemoved(object sender, PortInfo.USBDeviceEventArgs e)
        {
            Logger.D(ctx, tag, "Generic USB Device unplugged");
            // Disconnect is reported only when neither product ID is present anymore; removing
            // some other USB device leaves the state as it is.
            if (MyUSBDeviceConnected == true)
            {
                if (!PortInfo.GetUSBDevice(MyDeviceVID, MyDevicePIDNormalMode, ref ListOfUSBDeviceProperties))
                {
                    if (!PortInfo.GetUSBDevice(MyDeviceVID, MyDevicePIDUpgradeMode, ref ListOfUSBDeviceProperties))
                    {
                        MyUSBDeviceConnected = false;
                        onEV3Disconnected();
                    }
                }
            }
        }

        private void CheckUSBAlreadyAttached()
        {
            Logger.D(ctx, tag, "CheckUSBAlreadyAttached");
            // Uses the same order as an attach event but reports through onEV3AllreadyConnected.
            // The fallback names differ: "Unknown USB" for normal mode and "Update Mode" for
            // upgrade mode.
            uint readingModePID = MyDevicePIDNormalMode;
            if (PortInfo.GetUSBDevice(MyDeviceVID, readingModePID, ref ListOfUSBDeviceProperties))
            {
                Logger.D(ctx, tag, "EV3 USB Device already plugged " + readingModePID);
                MyUSBDeviceConnected = true;
                string friendlyName = "Unknown USB";
                if (ListOfUSBDeviceProperties.Count > 0)
                    friendlyName = ListOfUSBDeviceProperties[0].FriendlyName;
                onEV3AllreadyConnected(friendlyName, readingModePID);
            }
            else
            {
                readingModePID = MyDevicePIDUpgradeMode;
                if (PortInfo.GetUSBDevice(MyDeviceVID, readingModePID, ref ListOfUSBDeviceProperties))
                {
                    Logger.D(ctx, tag, "EV3 USB Device already plugged " + readingModePID);
                    MyUSBDeviceConnected = true;
                    string friendlyName = "Update Mode";
                    if (ListOfUSBDeviceProperties.Count > 0)
                        friendlyName = ListOfUSBDeviceProperties[0].FriendlyName;
                    onEV3AllreadyConnected(friendlyName, readingModePID);
                }                
                else
                {
                    MyUSBDeviceConnected = false;
                    Logger.D(ctx, tag, "No EV3 USB Device plugged");
                }                
            }            
        }
    }
}
