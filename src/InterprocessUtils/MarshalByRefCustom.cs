using System;

namespace InterprocessUtils
{
    /// <summary>
    /// Base of every object served to the host over Remoting. A null lease makes the remoted
    /// instance live as long as the process, so the host's proxy never expires between calls.
    /// </summary>
    public class MarshalByRefCustom : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
