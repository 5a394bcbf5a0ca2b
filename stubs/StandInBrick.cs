// Stand-in for an EV3 brick, the device behind both the Bluetooth and the USB stand-ins.
// It answers every frame from that frame's own bytes; nothing is canned.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Threading;

namespace Lego.Ev3.System
{
    /// <summary>
    /// A frame is: length of the rest (2 bytes), message counter (2), command type (1), then for
    /// a direct command the global/local variable sizes (2) and byte codes, for a system command
    /// its opcode (1) and parameters. Types 0x80 and 0x81 want no reply.
    /// </summary>
    public class StandInBrick
    {
        private const byte DirectReply = 0x02;
        private const byte SystemReply = 0x03;
        private const byte BeginDownloadWithErase = 0xF0, BeginDownload = 0xF1, DownloadData = 0xF2,
                           ChipErase = 0xF3, StartApplication = 0xF4, GetChecksum = 0xF5;

        private readonly List<byte> downloaded = new List<byte>();

        /// <summary>
        /// The reply to one frame, or null when its type wants none. Bytes past the frame's own
        /// length (a padded USB report) are ignored.
        /// </summary>
        public byte[] Answer(byte[] buffer)
        {
            int length = buffer[0] | buffer[1] << 8;
            if (length < 4 || buffer.Length < length + 2)
                throw new InvalidDataException("Frame shorter than its header says: " + buffer.Length + " bytes");
            var frame = new byte[length + 2];
            Array.Copy(buffer, frame, frame.Length);

            byte type = frame[4];
            byte[] payload;
            if ((type & 0x7F) == 0x00)
            {
                // Zeroed global variables of the size the command asks for (10 bits).
                payload = new byte[frame[5] | (frame[6] & 0x03) << 8];
            }
            else
            {
                byte opcode = frame[5];
                byte[] result = SystemCommand(opcode, frame);
                payload = new byte[2 + result.Length];
                payload[0] = opcode;
                Array.Copy(result, 0, payload, 2, result.Length);
            }
            if ((type & 0x80) != 0)
                return null;

            var reply = new byte[5 + payload.Length];
            reply[0] = (byte)(reply.Length - 2);
            reply[1] = (byte)((reply.Length - 2) >> 8);
            reply[2] = frame[2];
            reply[3] = frame[3];
            reply[4] = (type & 0x7F) == 0x00 ? DirectReply : SystemReply;
            Array.Copy(payload, 0, reply, 5, payload.Length);
            return reply;
        }

        /// <summary>
        /// Keeps what the firmware-update commands send; the checksum request answers the CRC-32
        /// of all bytes downloaded since the last erase or begin. Starting the new firmware drops
        /// the link, as the brick restarts.
        /// </summary>
        private byte[] SystemCommand(byte opcode, byte[] frame)
        {
            switch (opcode)
            {
                case BeginDownloadWithErase:
                case BeginDownload:
                case ChipErase:
                    downloaded.Clear();
                    break;
                case DownloadData:
                    for (int i = 6; i < frame.Length; i++)
                        downloaded.Add(frame[i]);
                    break;
                case GetChecksum:
                    return Crc32.Hash(downloaded.ToArray());
                case StartApplication:
                    throw new IOException("The brick restarts into its new firmware and drops the link");
            }
            return new byte[0];
        }
    }

    /// <summary>
    /// A Bluetooth serial link to a stand-in brick: each written frame's reply is read back.
    /// A write throws once the brick is out of range.
    /// </summary>
    public class StandInBrickStream : Stream
    {
        private readonly StandInBrick brick;
        private readonly Func<bool> inRange;
        private readonly Queue<byte> pending = new Queue<byte>();
        private bool closed;

        public StandInBrickStream(StandInBrick brick, Func<bool> inRange)
        {
            this.brick = brick;
            this.inRange = inRange;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!inRange())
                throw new IOException("The brick is out of range");
            var frame = new byte[count];
            Array.Copy(buffer, offset, frame, 0, count);
            byte[] reply = brick.Answer(frame);
            lock (pending)
            {
                if (closed)
                    throw new IOException("The link is closed");
                if (reply != null)
                    foreach (byte b in reply)
                        pending.Enqueue(b);
                Monitor.PulseAll(pending);
            }
        }

        /// <summary>
        /// Blocks until reply bytes are there; 0 once the link is closed.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (pending)
            {
                while (pending.Count == 0 && !closed)
                    Monitor.Wait(pending);
                int n = 0;
                while (n < count && pending.Count > 0)
                    buffer[offset + n++] = pending.Dequeue();
                return n;
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (pending)
            {
                closed = true;
                Monitor.PulseAll(pending);
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
