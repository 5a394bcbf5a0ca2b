using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;

namespace InterprocessUtils
{
    /// <summary>
    /// The helper process's end of the link to its host. The host starts the process with its
    /// window handle as the first argument, reaches the served objects at ipc://name/..., and
    /// waits on the named event "name" + "AdvertisingIsDone" before its first call.
    /// </summary>
    public class ClientInterprocessHandle
    {
        private readonly string name;
        private EventWaitHandle advertisingDone;

        public bool IsStandaloneExecution { get; private set; }
        public IntPtr HostWindowHandle { get; private set; }

        /// <summary>
        /// The IPC channel is registered when a host started the process, or always when
        /// serveStandalone is true.
        /// </summary>
        public ClientInterprocessHandle(string name, bool serveStandalone)
        {
            this.name = name;
            string[] args = Environment.GetCommandLineArgs();
            long hostHandle = 0;
            IsStandaloneExecution = !(args.Length > 1 && Int64.TryParse(args[1], out hostHandle));
            HostWindowHandle = new IntPtr(hostHandle);

            if (serveStandalone || !IsStandaloneExecution)
            {
                // Full deserialization lets the host pass its own MarshalByRef callback objects.
                var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
                var properties = new Hashtable { { "name", name }, { "portName", name } };
                ChannelServices.RegisterChannel(new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider), false);
            }
        }

        /// <summary>
        /// Sets the event the host waits on; the handle stays open so the signal outlives the call.
        /// </summary>
        public void NotifyAllAdvertisingIsDone()
        {
            if (advertisingDone == null)
                advertisingDone = new EventWaitHandle(false, EventResetMode.ManualReset, name + "AdvertisingIsDone");
            advertisingDone.Set();
        }
    }
}
