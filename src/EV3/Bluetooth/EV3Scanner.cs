/*
 * Keeps a list of EV3 bricks in range by running two asynchronous discovery passes in turn: one
 * for paired and remembered devices, and one for unknown devices. Each pass's completion handler
 * starts the other pass while workerState is isRunning. StartBackgroundWorker here creates no
 * thread. It marks the state running, clears the list, and starts the paired pass, so RequestStop
 * takes effect at the next completion, which sets isStopped. Progress events from both passes go
 * to OnDeviceDiscovered, which keeps only EV3 devices and publishes each change as a new list.
 */
using System;
using System.Collections.Generic;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace EV3.Bluetooth
{
    public class EV3Scanner : BackgroundWorkerBase
    {
        private const string tag = "EV3Scanner";
        private const int ctx = (int)(LoggerContext.Bluetooth | LoggerContext.LowLevel);

        private BluetoothClient client;
        private BluetoothComponent componentPaired;
        private BluetoothComponent componentUnpaired;
        /// <summary>
        /// Initialized means a client exists; if construction throws, client stays null and the
        /// next call tries again.
        /// </summary>
        private bool IsInitilized { get { return client != null; } }

        private List<DeviceInfo> deviceList = new List<DeviceInfo>();
        private object deviceListLock = new object();

        public EV3Scanner()
        {
            className = tag;
            TryToinitialize();
        }

        #region Public interface implementation
        /// <summary>
        /// Two components share one client so that each pass can have its own completion handler,
        /// which tells the alternation which pass just ended. Both report progress to the same
        /// handler. This runs from the constructor and again before every pass, and returns false
        /// after logging if it throws.
        /// </summary>
        private bool TryToinitialize()
        {
            if (IsInitilized)
                return true;
            try
            {
                client = new BluetoothClient();

                componentPaired = new BluetoothComponent(client);
                componentPaired.DiscoverDevicesProgress += new EventHandler<DiscoverDevicesEventArgs>(component_DiscoverDevicesProgress);
                componentPaired.DiscoverDevicesComplete += new EventHandler<DiscoverDevicesEventArgs>(component_DiscoverPairedDevicesComplete);

                componentUnpaired = new BluetoothComponent(client);
                componentUnpaired.DiscoverDevicesProgress += new EventHandler<DiscoverDevicesEventArgs>(component_DiscoverDevicesProgress);
                componentUnpaired.DiscoverDevicesComplete += new EventHandler<DiscoverDevicesEventArgs>(component_DiscoverUnpairedDevicesComplete);
                return true;
            }
            catch (Exception ex)
            {
                Logger.D(ctx, tag, "EV3Scanner error: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The lock covers only reading or swapping the reference. Callers get the list object
        /// itself, which OnDeviceDiscovered never changes after publishing because it always builds
        /// a copy.
        /// </summary>
        public List<DeviceInfo> DeviceList
        {
            get
            {
                lock (deviceListLock)
                    return deviceList;
            }
            protected set
            {
                lock (deviceListLock)
                {
                    deviceList = value;
                }
            }
        }

        #endregion Public interface
        protected override void StartBackgroundWorker()
        {
            // RequestStart calls this while holding workerStateLock, and it sets isRunning
            // directly because no thread later makes that change.
            workerState = WorkerState.isRunning;
            // Each start begins with an empty list, so devices found before a restart are
            // forgotten.
            DeviceList = new List<DeviceInfo>();
            // Without a client no pass completes, so stop at once and let the next start retry.
            if (TryToinitialize() == false)
                workerState = WorkerState.isStopped;
            else
                SetupListenerForPairedDevices();
        }
        public void SetupListenerForPairedDevices()
        {
            if (TryToinitialize() == false)
                return;
            bool discoverPaired = true;
            bool discoverRemebered = true;
            bool discoverAuthenticated = false;
            bool discoverUnknown = false;
            // Finds at most 0xff devices and asks only for paired and remembered ones; the result
            // comes back through the completion event.
            componentPaired.DiscoverDevicesAsync(0xff, discoverPaired, discoverRemebered, discoverAuthenticated, discoverUnknown, null);
        }
        public void SetupListenerForUnpairedDevices()
        {
            if (TryToinitialize() == false)
                return;
            bool discoverPaired = false;
            bool discoverRemebered = false;
            bool discoverAuthenticated = false;
            bool discoverUnknown = true;
            // This pass asks only for unknown devices, so it complements the paired pass.
            componentUnpaired.DiscoverDevicesAsync(0xff, discoverPaired, discoverRemebered, discoverAuthenticated, discoverUnknown, null);
        }

        private void component_DiscoverPairedDevicesComplete(object sender, DiscoverDevicesEventArgs e)
        {
            Logger.D(ctx, tag, "Done discovering paired!");
            // The library calls this handler. Holding the lock keeps the running check and the
            // start of the next pass consistent with a concurrent RequestStop or RequestStart.
            lock (workerStateLock)
            {
                // Any state other than running, including requestedStopping, ends the cycle here
                // with isStopped.
                if (workerState == WorkerState.isRunning)
                {
                    Logger.D(ctx, tag, "Will start discovering unpaired!");
                    SetupListenerForUnpairedDevices();
                }
                else
                    workerState = WorkerState.isStopped;
            }
        }
        private void component_DiscoverUnpairedDevicesComplete(object sender, DiscoverDevicesEventArgs e)
        {
            Logger.D(ctx, tag, "Done discovering unpaired!");
            lock (workerStateLock)
            {
                if (workerState == WorkerState.isRunning)
                {
                    Logger.D(ctx, tag, "Will start discovering paired!");
                    SetupListenerForPairedDevices();
                }
                else
                    workerState = WorkerState.isStopped;
            }
        }
        private static DeviceInfo Convert(BluetoothDeviceInfo deviceInfo)
        {
            return new DeviceInfo(deviceInfo);
        }
        private void OnDeviceDiscovered(BluetoothDeviceInfo device)
        {
            // The device is converted once only to test whether it is an EV3; the stored entry is
            // converted again after Refresh.
            if (DeviceInfo.IsEV3Device(Convert(device)) == true)
            {
                // Changes are made to a copy and then swapped in, so a caller holding the previous
                // list never sees it change.
                List<DeviceInfo> deviceListTmp = new List<DeviceInfo>(DeviceList);
                // is device allready in list DevList?
                bool found = false;
                for (int i = 0; i < deviceListTmp.Count; i++)
                {
                    // Matches on the stored separator-free hex string against the address's
                    // ToString form. Every matching entry is replaced with a refreshed snapshot.
                    if (deviceListTmp[i].macAddressAsString == device.DeviceAddress.ToString())
                    {
                        found = true;
                        device.Refresh();
                        deviceListTmp[i] = Convert(device);
                    }
                }
                // A device not found in the list is refreshed and appended.
                if (!found)
                {
                    device.Refresh();
                    deviceListTmp.Add(Convert(device));
                }
                DeviceList = deviceListTmp;
            }
        }
        private void component_DiscoverDevicesProgress(object sender, DiscoverDevicesEventArgs e)
        {
            // One progress event can report several devices; each one is merged in turn.
            foreach (BluetoothDeviceInfo d in e.Devices)
                OnDeviceDiscovered(d);
        }
    }
}
