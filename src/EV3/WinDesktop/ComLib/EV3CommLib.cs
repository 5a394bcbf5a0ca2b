/*
 * Serves requests that arrive from another process to find, connect to, talk to and
 * firmware-upgrade a brick over Bluetooth or USB, and sends each answer back through the
 * IResponseFromComLib callback via MarshalReplies. The constructor wires Bluetooth pairing and
 * data events and USB plug events to private handlers, and Init must then supply the callback
 * before any reply can be made. Every request and device event takes the dataProtect lock, so they
 * run one at a time and share one connectionState. That state selects where SendData writes and
 * what a disconnect closes. Data from the brick is turned into a JSON object keyed by byte index
 * and passed straight to the callback.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using InterprocessUtils;
using RemoteableEV3CommLib;
using EV3.USB;
using EV3.Bluetooth;
using EV3ComLibProcess;

namespace EV3.WinDesktop.ComLib
{
    /// <summary>
    /// Do not call any of the fucntions below directly. They are all called by commucnation across a process boundary.
    /// </summary>
    public class EV3CommLib : MarshalByRefCustom, IRemotableEV3CommLib, IRequestToComLib
    {

        #region Private Declarations

        /// <summary>
        /// Log tag and logger context passed to every Logger call in this class.
        /// </summary>
        private const string tag = "ComLib";

        private const int ctx = (int)LoggerContext.Interface;

        /// <summary>
        /// Reply target set by Init. It stays null until then, so Device_OnDataReceived drops
        /// incoming data before Init has run.
        /// </summary>
        private IResponseFromComLib cb;

        private Bluetooth.Manager btManager;

        /// <summary>
        /// Set only at the end of a constructor that threw nothing; Init returns false while it is
        /// still false.
        /// </summary>
        private bool constructionStateIsOk;

        /// <summary>
        /// Which transport the class takes to be active. The numeric values matter: a USB state is
        /// cast to int and handed to the firmware upgrade calls, and connected_usb_normal shares
        /// its value 5 with the product id tested in OnConnectToEV3ViaUSB.
        /// </summary>
        enum ConnectionState
		{
			not_connected = 0,
			connected_bt = 1,
			connected_usb_normal = 5,
		    connected_usb_FUM = 6
		}

        private USB.Manager usbManager;
        private ConnectionState connectionState;   
        /// <summary>
        /// Single lock for all requests and device callbacks. Monitor locks are reentrant, so
        /// methods that already hold it can take it again without deadlocking, such as
        /// RequestConnectToEV3 calling DisconnectAll or Disconnect calling SoftDisconnect.
        /// </summary>
        private object dataProtect = new Object();
        #endregion Private Declarations

        #region Constructor and Init 

        /// <summary>
        /// Hooks both managers' events to handlers in this class. Any exception is logged and
        /// swallowed, leaving constructionStateIsOk false, so the failure shows up later as Init
        /// returning false rather than as a failed construction.
        /// </summary>
        public EV3CommLib()
        {
            try {
                Logger.D(ctx, tag, "C'tor EV3CommLib called!");
                lock (dataProtect)
                {
                    btManager = new Bluetooth.Manager();

                    btManager.Pairer.pairingStarted  = OnPairingStarted;
                    btManager.Pairer.pairingDone     = OnPairingDone;

                    // Both transports feed the same data handler, so received bytes reach the
                    // callback the same way whichever link is open.
                    btManager.DeviceConnection.onRecievedData += Device_OnDataReceived;

                    usbManager = new USB.Manager();

                    usbManager.USBDiscoverer.onEV3AllreadyConnected += OnEV3AlreadyPluggedViaUSB;
                    usbManager.USBDiscoverer.onEV3Connected         += OnUSBPluggedIn;
                    usbManager.USBDiscoverer.onEV3Disconnected      += OnUSBUnPlugged;

                    usbManager.DeviceConnection._onRecievedData     += Device_OnDataReceived;

                    constructionStateIsOk = true;
                }
            }
            catch (Exception e)
            {
                Logger.F(ctx, tag, "C'tor EV3CommLib Failed!: " + e.ToString());
            }
        } // EV3CommLib

        #endregion Constructor and Init 

        #region Synchronization Helpers

        /// <summary>
        /// Runs the action on the WPF dispatcher thread and blocks the caller until it finishes;
        /// Background priority lets pending input and rendering work go first.
        /// </summary>
        private void DoSyncOnMainThread(Action action)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { action(); }));
        } // DoSyncOnMainThread

        /// <summary>
        /// Queues the action on the dispatcher at Background priority and returns at once, without
        /// waiting for or observing its result.
        /// </summary>
        private void DoAsyncOnMainThread(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {   action();  }));
        } // DoAsyncOnMainThread

        #endregion Synchronization Helpers

        #region IRemotableEV3CommLib Impl

        /// <summary>
        /// Stores the callback and queues the USB discoverer start on the dispatcher. It returns
        /// true as soon as that is queued, so USB plug events, including the one for a brick
        /// already attached, can only arrive after this returns. An exception inside the queued
        /// action is raised on the dispatcher, not caught here.
        /// </summary>
        bool IRemotableEV3CommLib.Init(IResponseFromComLib callback)
        {
            Logger.D(ctx, tag, "IRemotableEV3CommLib.Init called! - nice!");
            lock (dataProtect)
            {
                try
                {
                    if (!constructionStateIsOk) 
						return false;

                    // Every later reply goes through cb, so this must be set before any request is
                    // answered.
                    cb = callback;

                    DoAsyncOnMainThread(() =>
                        {
                            // Only this one *must* be called on main thread! Because calls to USB APIs are blocking!
                            usbManager.USBDiscoverer.Init(ProcessManager.RootWindow);
                        }
                    );
                }
                catch
                {
                    return false;
                }

                return true;
            }
        } // IRemotableEV3CommLib.Init

        #endregion IRemotableEV3CommLib Impl


        #region IRequestToComLib Impl
        /// <summary>
        /// Answers whether the radio is off. An exception is logged and reported as false, meaning
        /// not disabled. The reply is sent from finally, so it is made whether or not the radio
        /// query threw.
        /// </summary>
        void IRequestToComLib.RequestIsBluetoothDisabled(int activityId)
        {
            lock (dataProtect)
            {
                bool isBluetoothDisabled = false;

                try
                {
                    isBluetoothDisabled = !Bluetooth.Radio.IsRadioEnabled;
                }
                catch (Exception ex)
                {
                    isBluetoothDisabled = false;
                    Logger.E(ctx, tag, "IRequestToComLib.RequestIsBluetoothDisabled - Unexpected Exception: " + ex.ToString());
                }
                finally
                {
                    MarshalReplies.Reply(cb.HandleResponseIsBluetoothDisabled, activityId, isBluetoothDisabled);
                }
            }
        } // RequestIsBluetoothDisabled


        /// <summary>
        /// Mirror of RequestIsBluetoothDisabled. A failed radio query also replies false here, so
        /// both questions answer false when the radio state cannot be read.
        /// </summary>
        void IRequestToComLib.RequestIsBluetoothEnabled(int activityId)
        {
            lock (dataProtect)
            {
                bool isBluentoothEnalbled = false;

                try
                {
                    isBluentoothEnalbled = Bluetooth.Radio.IsRadioEnabled;
                }
                catch (Exception ex)
                {
                    Logger.E(ctx, tag, "IRequestToComLib.RequestIsBluetoothEnabled - Unexpected Exception: " + ex.ToString());
                }
                finally 
                {
                    MarshalReplies.Reply(cb.HandleResponseIsBluetoothEnabled, activityId, isBluentoothEnalbled);
                }
            }
        } // RequestIsBluetoothEnabled


        /// <summary>
        /// Starts a Bluetooth scan, then at once takes the scanner's current DeviceList and replies
        /// with it. On an exception the reply carries whatever deviceList held, which is still the
        /// empty list created first if the failure came before the assignment.
        /// </summary>
        void IRequestToComLib.RequestPotentialEV3s(int activityId)
        {
            lock (dataProtect) 
            {
                List<Bluetooth.DeviceInfo> deviceList = new List<Bluetooth.DeviceInfo>();
                try
                {
                    ((IRequestToComLib)this).StartScanningForEV3s();
                    deviceList = btManager.EV3Scanner.DeviceList;

                    if (deviceList.Count < 1)
                    {
                        Logger.D(ctx, tag, "[RequestPotentialEV3s] LEGO EV3 device List: { empty! }");
                    }
                    else
                    {
                        // Numbers the logged entries from 1; the lambda captures nr and increments
                        // it once per device.
                        int nr = 1;
                        deviceList.ForEach((Bluetooth.DeviceInfo deviceInfo) =>
                        {
                            Logger.D(ctx, tag, "[RequestPotentialEV3s] " + nr++ + " " + deviceInfo.name + " mac = " + deviceInfo.macAddressAsEV3MacString + " Conn = " + deviceInfo.connected.ToString() + " Rem = " + deviceInfo.remembered.ToString() + " Auth = " + deviceInfo.authenticated.ToString());
                        });
                        Logger.D(ctx, tag, "[RequestPotentialEV3s] }");
                    }
                }
                catch (Exception ex)
                {
                    Logger.E(ctx, tag, "IRequestToComLib.RequestPotentialEV3s - Unexpected Exception: " + ex.ToString());
                }
                finally 
                {
                    MarshalReplies.Reply(cb.HandleResponsePotentialEV3s, activityId, deviceList);
                }
            }
        } // RequestPotentialEV3s

        /// <summary>
        /// Errors are only logged; neither scan request sends a reply.
        /// </summary>
        void IRequestToComLib.StartScanningForEV3s()
        {
            lock (dataProtect) 
            {
                try
                {
                    btManager.RequestStartScanning();
                }
                catch (Exception ex)
                {
                    Logger.E(ctx, tag, "IRequestToComLib.StartScanningForEV3s - Unexpected Exception: " + ex.ToString());
                }
            }

        } // StartScanningForEV3s

        void IRequestToComLib.StopScanningForEV3s()
        {
            lock (dataProtect) 
            {
                try{
                    btManager.RequestStopScanning();
                }
                catch (Exception ex)
                {
                    Logger.E(ctx, tag, "IRequestToComLib.StopScanningForEV3s - Unexpected Exception: " + ex.ToString());
                }
            }
        } // StopScanningForEV3s


        /// <summary>
        /// Pairing notifications from the Bluetooth pairer are forwarded without taking the lock
        /// and without an activityId.
        /// </summary>
        private void OnPairingStarted()
        {
            MarshalReplies.Reply(cb.HandleBluetoothLegacyPairingStarted);
        }

        private void OnPairingDone(bool pairingSucceeded)
        {
            MarshalReplies.Reply(cb.HandleBluetoothLegacyPairingDone, pairingSucceeded);
        }

        /// <summary>
        /// Shared by both USB plug handlers. USB takes over from Bluetooth: an open Bluetooth link
        /// is closed first. The state then comes from the product id: pid 5 gives
        /// connected_usb_normal, and any other value, such as 6, gives connected_usb_FUM. The
        /// callback is then told the name, the USB connection's latest MAC address and the pid.
        /// </summary>
        private void OnConnectToEV3ViaUSB(string name, uint pid)
        {
            Logger.D(ctx, tag, "OnConnectToEV3ViaUSB '" + name + "'");
            lock (dataProtect) 
            {
                if (btManager.DeviceConnection.IsConnected)
                {
                    btManager.DeviceConnection.DisconnectDevice();
                    connectionState = ConnectionState.not_connected;
                }

                usbManager.DeviceConnection.ConnectDevice();

                if (pid == 5)
                    connectionState = ConnectionState.connected_usb_normal;
                else
                    connectionState = ConnectionState.connected_usb_FUM;              
                 

                MarshalReplies.Reply(cb.HandleUsbConnectedToEV3, name, usbManager.DeviceConnection.LatestMacAddress, pid);
            }
        }

        /// <summary>
        /// Closes the USB link only when the state says USB is active, and sends no reply.
        /// </summary>
        private void DisconnectFromEV3ViaUSB()
        {
            lock (dataProtect) 
            {
                Logger.D(ctx, tag, "DisconnectFromEV3ViaUSB");
                if (IsConnectedUSB(connectionState))
                {
                    usbManager.DeviceConnection.DisconnectDevice();
                    connectionState = ConnectionState.not_connected;
                }
            }
        }

        private void OnEV3AlreadyPluggedViaUSB(string name, uint pid)
        {
            Logger.D(ctx, tag, "OnEV3AlreadyPluggedViaUSB " + name);
            OnConnectToEV3ViaUSB(name, pid);
        }

        private void OnUSBPluggedIn(string name, uint pid)
        {
            Logger.D(ctx, tag, "OnUSBPluggedIn " + name);
            OnConnectToEV3ViaUSB(name, pid);
        }

        /// <summary>
        /// Acts only in a USB state, so an unplug while Bluetooth is active or nothing is connected
        /// changes nothing and sends nothing.
        /// </summary>
        private void OnUSBUnPlugged()
        {
            Logger.D(ctx, tag, "OnUSBUnPlugged");
            lock (dataProtect) 
            {
                if (IsConnectedUSB(connectionState))
                {
                    // Read before DisconnectDevice so the disconnect reply names the brick that
                    // was attached.
                    string latestMac = usbManager.DeviceConnection.LatestMacAddress;
                    usbManager.DeviceConnection.DisconnectDevice();
                    connectionState = ConnectionState.not_connected;
                    MarshalReplies.Reply(cb.HandleDisconnectFromEV3, latestMac);
                }       
            }
        }


        /// <summary>
        /// True for both USB states, 5 and 6; connected_bt and not_connected give false.
        /// </summary>
        private bool IsConnectedUSB(ConnectionState cs)
        {
            return 
                cs == ConnectionState.connected_usb_normal || 
                cs == ConnectionState.connected_usb_FUM;
        }

        /// <summary>
        /// Asks both managers' links directly rather than relying on connectionState, so the answer
        /// is true if either transport reports a connection. The reply has its own try, so a
        /// failure while replying is logged instead of escaping.
        /// </summary>
        void IRequestToComLib.RequestIsConnected(int activityId)
        {
            lock (dataProtect)
            {
                bool isCnnectedResult = false;
                try
                {
                    isCnnectedResult = (btManager.DeviceConnection.IsConnected) ||
                                       (usbManager.DeviceConnection.IsConnected);
                }
                catch (Exception ex)
                {
                    isCnnectedResult = false;
                    Logger.E(ctx, tag, "IRequestToComLib.RequestIsConnected - " + activityId + " Unexpected Exception: " + ex.ToString());
                }
                finally 
                {
                    try
                    {
                        MarshalReplies.Reply(cb.HandleResponseIsConnected, activityId, isCnnectedResult);
                    }
                    catch (Exception ex)
                    {
                        Logger.E(ctx, tag, "IRequestToComLib.RequestIsConnected - finally Unexpected Exception: " + activityId + " In CB: " + ex.ToString());
                    }
                }
            }
        } // RequestIsConnected


        /// <summary>
        /// Only a Bluetooth connection can match: it compares the requested address with the
        /// Bluetooth link's latest MAC using DeviceInfo.IsEqualMacAddresses. In the USB and
        /// not-connected states it only logs and returns false.
        /// </summary>
        private bool IsAlreadyConnectedToSameBrick(string PBrickAddress)
        {
 			lock (dataProtect)
			{
                bool isAlreadyInSameState = false;

                Logger.D(ctx, tag, "IsAlreadyConnectedToSameBrick");
				if (connectionState == ConnectionState.connected_bt)
				{
                    Logger.D(ctx, tag, "IsAlreadyConnectedToSameBrick connectionState == ConnectionState.connected_bt");
                    isAlreadyInSameState = DeviceInfo.IsEqualMacAddresses(PBrickAddress, btManager.DeviceConnection.LatestMacAddress);
				}
				else if (IsConnectedUSB(connectionState))
				{
					Logger.D(ctx, tag,"IsAlreadyConnectedToSameBrick connectionState == ConnectionState.connected_usb");
				}
				else if (connectionState == ConnectionState.not_connected)
				{
					Logger.D(ctx, tag,"IsAlreadyConnectedToSameBrick connectionState == ConnectionState.not_connected");
				}

				return isAlreadyInSameState;
			}
        } // IsAlreadyConnectedToSameBrick

        /// <summary>
        /// Connects over Bluetooth to PBrickAddress. Only an existing Bluetooth link to the same
        /// address counts as success straight away. A Bluetooth link to another address is dropped,
        /// then pairing is done if needed and the device is connected. The finally sets
        /// connectionState to connected_bt or not_connected to match the outcome and replies with
        /// it whatever path was taken.
        /// </summary>
        void IRequestToComLib.RequestConnectToEV3(int activityId, string PBrickAddress)
        {
            Logger.D(ctx, tag, "RequestConnectToEV3");
            lock (dataProtect) 
            {
                bool connectionWasMade = false;
                try
                {
                    // USB and Bluetooth are not kept open together here; the USB link is closed
                    // before any Bluetooth work starts.
                    if (IsConnectedUSB(connectionState))
                    {
                        DisconnectAll(() => { }); // hard disconnect!						
                    }

                    if (IsAlreadyConnectedToSameBrick(PBrickAddress))
                    {
                        connectionWasMade = true;
                        Logger.D(ctx, tag, "RequestConnectToEV3 - IsAlreadyConnectedToSameBrick");
                    }
                    else
                    {
                        Logger.D(ctx, tag, "RequestConnectToEV3 - New Mac " + PBrickAddress + " " + btManager.DeviceConnection.LatestMacAddress);
                        if (connectionState == ConnectionState.connected_bt)
                        {
                            DisconnectAll(() => { });  // hard disconnect!	
                        }

                        Logger.D(ctx, tag, "RequestConnectToEV3 mac = " + PBrickAddress);
                        
                        if (btManager.Pairer.DoPairingIfNeeded(PBrickAddress))
                        {
                            Logger.D(ctx, tag, "RequestConnectToEV3 ... Before sleep!");
                            // Sleep(0) only gives up the rest of this thread's time slice; it adds
                            // no fixed delay.
                            Thread.Sleep(0);
                            Logger.D(ctx, tag, "RequestConnectToEV3 ... Before ConnectDevice!");
                            btManager.DeviceConnection.ConnectDevice(PBrickAddress);

                            // ConnectDevice's outcome is judged by IsConnected afterwards, so a
                            // failed connect that throws nothing is still reported as failure.
                            if (btManager.DeviceConnection.IsConnected)
                            {
                                connectionWasMade = true;
                                Logger.D(ctx, tag, "RequestConnectToEV3 ... done connecting!");
                            }
                            else
                            {
                                Logger.D(ctx, tag, "RequestConnectToEV3 ... connection failed!");
                            }
                        }
                        else
                        {
                            Logger.D(ctx, tag, "RequestConnectToEV3 ... pairing failed!");
                        }
                    }
                }
                catch (Exception ex)
                {
                    connectionWasMade = false;
                    Logger.E(ctx, tag, "RequestConnectToEV3 ... connection failed: " + ex.ToString());
                }
                finally
                {                   
                    if (connectionWasMade)
                    {
                        connectionState = ConnectionState.connected_bt;
                    }
                    else
                    {
                        connectionState = ConnectionState.not_connected;
                    }
                    MarshalReplies.Reply(cb.HandleResponseConnectToEV3, activityId, connectionWasMade);
                }
            }
        } // RequestConnectToEV3

        /// <summary>
        /// Closes whichever transport connectionState names. The finally then resets the state to
        /// not_connected and runs the callback even if DisconnectDevice throws. With no catch, that
        /// exception still reaches the caller after the callback. The callback runs while the lock
        /// is held.
        /// </summary>
        private void DisconnectAll(Action afterDisconnectingDo)
        {
            Logger.D(ctx, tag, "DisconnectAll");
            lock (dataProtect)
            {
                try
                {
                    if (connectionState == ConnectionState.connected_bt)
                    {
                        btManager.DeviceConnection.DisconnectDevice();
                    }
                    else if (IsConnectedUSB(connectionState))
                    {
                        usbManager.DeviceConnection.DisconnectDevice();
                    }
                }
                finally
                {
                    connectionState = ConnectionState.not_connected;
                    afterDisconnectingDo();
                }
            } // lock
        } // DisconnectAll


        /// <summary>
        /// Disconnects whatever is open and replies HandleResponseDisconnectFromEV3 with false and
        /// no activityId. The reply is made inside DisconnectAll's finally, so it is sent even when
        /// the disconnect throws; that exception is then logged here.
        /// </summary>
        void IRequestToComLib.SoftDisconnect()
        {
            Logger.D(ctx, tag, "SoftDisconnect");
            lock (dataProtect) 
            {
                try
                {
                    DisconnectAll(() => {
                        MarshalReplies.Reply(cb.HandleResponseDisconnectFromEV3, false);
                    });
                }
                catch (Exception ex)
                {
                    Logger.E(ctx, tag, "IRequestToComLib.SoftDisconnect - Unexpected Exception: " + ex.ToString());
                }
            }
        } // SoftDisconnect    # do not touch!


        /// <summary>
        /// Same effect as SoftDisconnect, which it calls while already holding the lock.
        /// </summary>
        void IRequestToComLib.Disconnect()
        {
            Logger.D(ctx, tag, "Disconnect");
            lock (dataProtect) 
            {
                try
                {
                    ((IRequestToComLib)this).SoftDisconnect();

                }
                catch (Exception ex)
                {
                    Logger.E(ctx, tag, "IRequestToComLib.Disconnect - Unexpected Exception: " + ex.ToString());
                }
            }
        } // Disconnect        # do not touch!


        /// <summary>
        /// PBrickAddress is not used: whatever link is open is closed, and the reply carries
        /// activityId and false.
        /// </summary>
        void IRequestToComLib.RequestDisconnectFromEV3(int activityId, string PBrickAddress)
        {
            Logger.D(ctx, tag, "RequestDisconnectFromEV3");
            lock (dataProtect) 
            {
                try
                {
                    DisconnectAll(() => {
                        MarshalReplies.Reply(cb.HandleResponseDisconnectFromEV3, activityId, false);
                    });
                }
                catch (Exception ex)
                {
                    Logger.E(ctx, tag, "IRequestToComLib.RequestDisconnectFromEV3 - Unexpected Exception: " + ex.ToString());
                }
            }
        } // RequestDisconnectFromEV3

        /// <summary>
        /// Runs only while a USB state is active; otherwise nothing happens and no reply is sent.
        /// The state, 5 or 6, is passed as an int. Error codes and download progress are forwarded
        /// as {"val":n} replies.
        /// </summary>
        void IRequestToComLib.StartFirmwareUpgrade(string firmwareURL, string firmwareVersion)
        {
            Logger.D(ctx, tag, "FirmwareUpgrade '" + firmwareURL + "' version = '" + firmwareVersion + "'");
            lock (dataProtect) 
            {
                if (IsConnectedUSB(connectionState))
                {

                    Action<int> errorCodeCb = (int errorCode) =>  { MarshalReplies.Reply(cb.HandleResponseFWUpgradeError, errorCode); };
                    Action<int> progressCb  = (int progress)  =>  { MarshalReplies.Reply(cb.HandleResponseFWUpgradeDownloadProgress, progress); };

                    usbManager.DeviceConnection.StartFirmwareUpgrade(firmwareURL, firmwareVersion, (int)connectionState, errorCodeCb, progressCb);
                }
            }
        } // StartFirmwareUpgrade

        void IRequestToComLib.ContinueFirmwareUpgrade()
        {
            lock (dataProtect) 
            {
                if (IsConnectedUSB(connectionState))
                {
                    Action<int> errorCodeCb = (int errorCode) => { MarshalReplies.Reply(cb.HandleResponseFWUpgradeError, errorCode); };
                    Action<int> progressCb  = (int progress)  => { MarshalReplies.Reply(cb.HandleResponseFWUpgradeDownloadProgress, progress); };
                    // Gives the upgrade a way to run this method again; each rerun takes the lock
                    // and checks the USB state anew.
                    Action restartFwProcess = () => { ((IRequestToComLib)this).ContinueFirmwareUpgrade(); };

                    usbManager.DeviceConnection.ContinueFirmwareUpgrade((int)connectionState, errorCodeCb, progressCb, restartFwProcess);
                }
            }
        } // ContinueFirmwareUpgrade

        /// <summary>
        /// Logs a byte array as an array literal, so {1, 2, 3} is logged as "new byte[] { 1, 2,
        /// 3}". Arrays longer than five bytes whose bytes at index 4 and 5 match one of the four
        /// listed pairs are not logged.
        /// </summary>
        private void DebugWriteBuffer(string dbgStr, byte[] cmd)
        {
            // Filter out the ones that we just send all the time!
            if (cmd.Length > 5)
            {
                if (cmd[4] == 0 && cmd[5] == 64)
                    return;
                else if (cmd[4] == 0 && cmd[5] == 49)
                    return;
                else if (cmd[4] == 2 && cmd[5] == 0)
                    return;
                else if (cmd[4] == 2 && cmd[5] == 83)
                    return;
            }


            // Write stuff in C syntax (easy to copy-paste ...)
            StringBuilder txtBuf = new StringBuilder("new byte[] { ");
            int idx = 0;
            foreach (byte b in cmd)
            {
                if (idx++ > 0)
                    txtBuf.Append(", ");
                txtBuf.Append(b);
            }
            txtBuf.Append("}");
            Logger.D(ctx, tag, dbgStr + txtBuf.ToString());
        }

        void IRequestToComLib.SendData(byte[] cmd)
        {
            lock (dataProtect)
            {
                try
                {
                    if (connectionState == ConnectionState.connected_bt)
                    {
                        btManager.DeviceConnection.WriteRead(cmd);
                    }
                    else if (IsConnectedUSB(connectionState))
                    {
                        // The IsConnected check below turns a silent close into an exception, so
                        // the catch handles both transports the same way.
                        usbManager.DeviceConnection.WriteRead(cmd, USB.Manager.Connection.ReadWaitType.FastCall, null);
                        // A failed USB write closes the device instead of throwing.
                        if (!usbManager.DeviceConnection.IsConnected)
                            throw new System.IO.IOException("USB write failed");
                    }

                }
                catch (Exception ex)
                {
                    Logger.E(ctx, tag, "IRequestToComLib.SendData - Unexpected Exception: " + ex.ToString());
                    // Value reported when neither transport was marked active.
                    string devMac = "no mac address";

                    // Any write failure drops the link and is reported to the other process as a
                    // disconnect.
                    if (connectionState == ConnectionState.connected_bt)
                    {
                        // A Bluetooth address is converted to the EV3 string form before it is
                        // sent; the USB address is sent as the connection stores it.
                        devMac = Bluetooth.DeviceInfo.BluetoothMacAddressToEV3String(btManager.DeviceConnection.LatestMacAddress);
                        btManager.DeviceConnection.DisconnectDevice();
                    }
                    else if (IsConnectedUSB(connectionState))
                    {
                        devMac = usbManager.DeviceConnection.LatestMacAddress;
                        usbManager.DeviceConnection.DisconnectDevice();
                    }
                    Logger.E(ctx, tag, "IRequestToComLib.SendData - Disconnecting dev-mac: " + devMac);
                    connectionState = ConnectionState.not_connected;
                    MarshalReplies.Reply(cb.HandleDisconnectFromEV3, devMac);
                }
            }
        } // SendData

        /// <summary>
        /// Checks a frame whose first two bytes hold the length of the rest, read by BitConverter
        /// in the machine's byte order, low byte first on little-endian machines. For example {3,
        /// 0, 10, 20, 30} gives length 3, which equals 5 - 2, so it is logged as OK. Null or fewer
        /// than three bytes is logged as a failure. It only logs and never rejects or changes the
        /// data.
        /// </summary>
        void DataIntegrityCheck(byte[] dataFromBrick)
        {
            if (    dataFromBrick == null || dataFromBrick.Length < 3)
            {
                Logger.E(ctx, tag, "DataIntegrityCheck Failure");
                return;
            }

            //First two bytes have the length of the frame
            //Third byte onwards data
            ushort dataLen = BitConverter.ToUInt16(new byte[] {dataFromBrick[0], dataFromBrick[1]}, 0);
         
            if ((dataFromBrick.Length - 2) != dataLen)
            {
                    Logger.E(ctx, tag, "DataIntegrityCheck Failure - size wrong. Should have been " + dataLen + " but is " + (dataFromBrick.Length-2));

            }
            else
            {
                StringBuilder txtBuf = new StringBuilder("new byte[] { ");

                foreach (byte b in dataFromBrick)
                {
                    txtBuf.Append(b+", ");
                }
                txtBuf.Append("}");
                Logger.D(ctx, tag, "DataIntegrityCheck OK - size = " + dataLen + " data = " + txtBuf);
            }
        }//DataIntegrityCheck

        /// <summary>
        /// Encodes each byte as a property named by its index, so {7, 9} becomes {"0":7,"1":9}, and
        /// an empty array gives {}.
        /// </summary>
        private string DataFromBrick2JSON(byte[] dataFromBrick)
        {

            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            
            for (int i = 0; i < dataFromBrick.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(",");
                }

                sb.Append("\"" + i + "\":" + dataFromBrick[i]);
            }
            sb.Append("}");

            return sb.ToString();

        }//DataFromBrick2JSON
        
        /// <summary>
        /// Handler for data received on both transports. Unlike the other replies, it calls the
        /// callback directly on the calling thread while holding the lock, so a slow callback holds
        /// up every other request. Data that arrives before Init has set cb is dropped.
        /// </summary>
        private void Device_OnDataReceived(byte[] data)
        {
            lock (dataProtect)
            {
                if (cb != null)
                {
                    string JSONtoSend = DataFromBrick2JSON(data);
                    cb.HandleDataFromBrick(JSONtoSend);
                }
            }
        }
        #endregion IRequestToComLib Impl
    }

}
