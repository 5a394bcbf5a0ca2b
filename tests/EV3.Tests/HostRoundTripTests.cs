using System;
using System.Runtime.Remoting;
using System.Threading;
using EV3.WinDesktop.ComLib;
using InterprocessUtils;
using RemoteableEV3CommLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EV3.Tests
{
    public class HostRoundTripTests
    {
        [Fact]
        public void HostReachesTheServedCommLibAndGetsRepliesThroughItsCallback()
        {
            Environment.SetEnvironmentVariable("STANDIN_BLUETOOTH_BRICKS", null);
            // As ProcessManager.InitializeRemoting serves it (its class needs WPF to load).
            var handle = new ClientInterprocessHandle("EV3CommLib", true);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(EV3CommLib), "RemotableEV3CommLib", WellKnownObjectMode.Singleton);
            handle.NotifyAllAdvertisingIsDone();

            // The host waits for advertising, then reaches the singleton by its ipc URL.
            Assert.True(new EventWaitHandle(false, EventResetMode.ManualReset, "EV3CommLibAdvertisingIsDone").WaitOne(5000));
            var comLib = (IRemotableEV3CommLib)Activator.GetObject(typeof(IRemotableEV3CommLib), "ipc://EV3CommLib/RemotableEV3CommLib");
            var callback = new TestCallback();

            // No WPF dispatcher here, so the USB start in Init fails, but the callback is kept.
            Assert.False(comLib.Init(callback));
            ((IRequestToComLib)comLib).RequestIsBluetoothEnabled(7);

            Assert.Equal("{\"activityId\":7,\"resAsStr\":\"False\"}", callback.Next("IsBluetoothEnabled"));
        }
    }
}
