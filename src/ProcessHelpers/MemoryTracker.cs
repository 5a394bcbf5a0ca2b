/*
 * Logs each object that .NET remoting reports as disconnected, with the current time. This happens
 * once Register has added an instance to TrackingServices. Marshal and unmarshal events are
 * ignored.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;

namespace ProcessHelpers
{
    using EV3;

    public class MemoryTracker : ITrackingHandler
    {
        private const string tag = "MemoryTracker";
        private const int ctx = (int)LoggerContext.App;

        public static void Register()
        {
            TrackingServices.RegisterTrackingHandler(new MemoryTracker());
        }
        public void DisconnectedObject(object obj)
        {
            Logger.D(ctx, tag, "Tracker: Disconnect " + obj + " at " + DateTime.Now);
        }
        public void MarshaledObject(object obj, ObjRef objRef)
        {
        }
        public void UnmarshaledObject(object obj, ObjRef objRef)
        {
        }

    }
}
