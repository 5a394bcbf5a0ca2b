// Stand-in for the maker's EV3 USB library (Lego.Ev3.Core, Lego.Ev3.Desktop): only the members
// this project calls, talking to a StandInBrick instead of a USB HID device.
using System;
using System.IO;
using System.Threading.Tasks;
using Lego.Ev3.Core;
using Lego.Ev3.System;

namespace Lego.Ev3.Core
{
    public class ReportReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// One reply frame from the brick, as long as its length header says.
        /// </summary>
        public byte[] Report { get; set; }
    }
}

namespace Lego.Ev3.Desktop
{
    public interface ILog
    {
        void Debug(string msg);
        void Error(string msg);
    }

    /// <summary>
    /// A USB link to one brick; each written report's reply comes back through ReportReceived.
    /// </summary>
    public class UsbCommunication
    {
        public event EventHandler<ReportReceivedEventArgs> ReportReceived;

        private readonly Action<string> onReadError;
        private readonly ILog log;
        private StandInBrick brick;

        public UsbCommunication(Action<string> onReadError, ILog log)
        {
            this.onReadError = onReadError;
            this.log = log;
        }

        public Task ConnectAsync()
        {
            brick = new StandInBrick();
            log.Debug("UsbCommunication: connected to the brick");
            return Task.FromResult(true);
        }

        public void Write(byte[] data)
        {
            if (brick == null)
                throw new IOException("UsbCommunication: not connected");
            byte[] reply;
            try
            {
                reply = brick.Answer(data);
            }
            catch (InvalidDataException e)
            {
                log.Error(e.Message);
                onReadError(e.Message);
                return;
            }
            if (reply != null && ReportReceived != null)
                ReportReceived(this, new ReportReceivedEventArgs { Report = reply });
        }

        public Task WriteAsync(byte[] data)
        {
            return Task.Run(() => Write(data));
        }

        public void Disconnect()
        {
            brick = null;
            log.Debug("UsbCommunication: disconnected");
        }
    }
}
