/*
 * Implements the host's reply interface as a MarshalByRefObject, so it can be passed by reference
 * through remoting. Each reply becomes a "Method: argument" string in one locked list. Tests call
 * Next, which blocks on that list's monitor until a matching entry appears, and Add wakes every
 * waiter each time it adds an entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RemoteableEV3CommLib;

namespace EV3.Tests
{
    /// <summary>
    /// The host's side of the replies: records each one as "Method: argument".
    /// </summary>
    public class TestCallback : MarshalByRefObject, IResponseFromComLib
    {
        /// <summary>
        /// Guarded by its own lock, and also the monitor that Next waits on and Add pulses.
        /// </summary>
        private readonly List<string> replies = new List<string>();

        /// <summary>
        /// Takes the first reply to that method; replies come on worker threads in any order.
        /// </summary>
        public string Next(string method, int timeoutInMs = 10000)
        {
            // The deadline is fixed once, so wake-ups for other methods' replies cannot stretch
            // the total wait past timeoutInMs.
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutInMs);
            lock (replies)
            {
                while (true)
                {
                    // The ": " suffix stops one method name from matching a longer name that
                    // begins with it. The first match is taken and removed, so each reply is
                    // consumed once; for example, "IsConnected: x" yields "x".
                    int i = replies.FindIndex(r => r.StartsWith(method + ": "));
                    if (i >= 0)
                    {
                        string reply = replies[i];
                        replies.RemoveAt(i);
                        return reply.Substring(method.Length + 2);
                    }
                    TimeSpan left = deadline - DateTime.Now;
                    // Monitor.Wait releases the lock while it waits and returns false if no pulse
                    // came before the remaining time ran out.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(replies, left))
                        throw new TimeoutException("No reply to " + method);
                }
            }
        }

        private void Add(string method, string argument)
        {
            lock (replies)
            {
                replies.Add(method + ": " + argument);
                // PulseAll rather than Pulse, because several Next calls for different methods may
                // be waiting.
                Monitor.PulseAll(replies);
            }
        }

        public void HandleResponseIsBluetoothEnabled(string p) { Add("IsBluetoothEnabled", p); }
        public void HandleResponseIsBluetoothDisabled(string p) { Add("IsBluetoothDisabled", p); }
        public void HandleResponsePotentialEV3s(string p) { Add("PotentialEV3s", p); }
        public void HandleResponseConnectToEV3(string p) { Add("ConnectToEV3", p); }
        public void HandleResponseIsConnected(string p) { Add("IsConnected", p); }
        public void HandleResponseDisconnectFromEV3(string p) { Add("DisconnectFromEV3", p); }
        /// <summary>
        /// Disconnect notices the host did not ask for are recorded as Unplugged, kept apart from
        /// the reply to a disconnect request.
        /// </summary>
        public void HandleDisconnectFromEV3(string p) { Add("Unplugged", p); }
        public void HandleBluetoothLegacyPairingStarted() { Add("PairingStarted", ""); }
        public void HandleBluetoothLegacyPairingDone(string p) { Add("PairingDone", p); }
        public void HandleDataFromBrick(string p) { Add("DataFromBrick", p); }
        public void HandleUsbConnectedToEV3(string p) { Add("UsbConnected", p); }
        public void HandleUsbDisconnectedFromEV3(string p) { Add("UsbDisconnected", p); }
        public void HandleResponseFWUpgradeError(string p) { Add("FWUpgradeError", p); }
        public void HandleResponseFWUpgradeDownloadProgress(string p) { Add("FWUpgradeProgress", p); }
    }
}
