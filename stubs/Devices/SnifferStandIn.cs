/*
 * Stand-in for the sniffer hardware on a serial line, which is not here. It opens a pseudo-terminal
 * pair through libc and links the slave under the port name the caller gives (COM7, say) in the
 * current folder, so that the library's CommonSerialPortCommunication opens it as it opens any
 * port. It answers as the device type it is set up with: a configuration frame with an acknowledge
 * carrying its speed and version, a serial-number request (as SOLROVEL965) with its serial number.
 * A script configuration with bit 3 of its type byte set is a request; any other sets its script
 * and gets no answer: the stand-in keeps, per script number, the last one with settings and the
 * CAN frame that follows it, while one without settings clears the script. A request is answered
 * with what is kept, each frame led by 0x63 as a configuration response, or, when nothing is kept,
 * with the request itself led by 0x63, which carries no settings. It keeps the frames it
 * receives, and writes bytes of its own to the port (traffic from the bus).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Calmelia.CanSnifferModel;

namespace StandIns
{
    public class SnifferStandIn : IDisposable
    {
        /// <summary>
        /// One frame as it reached the stand-in, and when, in ms since the stand-in started.
        /// </summary>
        public class ReceivedFrame
        {
            public byte[] Bytes { get; set; }
            public double Time { get; set; }
        }

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);

        private readonly int master;
        private readonly int slave;
        private readonly string link;
        private readonly Thread thread;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly object synchObject = new object();
        private readonly List<byte> buffer = new List<byte>();
        private readonly List<ReceivedFrame> received = new List<ReceivedFrame>();
        private readonly Dictionary<int, List<byte[]>> scripts = new Dictionary<int, List<byte[]>>();
        /// <summary>
        /// The script number that waits for its CAN frame, or -1.
        /// </summary>
        private int scriptAwaitingFrame = -1;
        private volatile bool disposed;

        public SnifferDeviceTypes DeviceType { get; private set; }
        public byte[] Version { get; private set; }
        public CANSpeed CanSpeed { get; private set; }
        public byte[] SerialNumber { get; private set; }

        /// <summary>
        /// As device type None it answers nothing.
        /// </summary>
        public SnifferStandIn(string portName, SnifferDeviceTypes deviceType, byte[] version, CANSpeed canSpeed, byte[] serialNumber = null)
        {
            DeviceType = deviceType;
            Version = version;
            CanSpeed = canSpeed;
            SerialNumber = serialNumber ?? new byte[0];

            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal: " + Marshal.GetLastWin32Error());
            string slaveName = Marshal.PtrToStringAnsi(ptsname(master));
            // The stand-in keeps the slave open too, in raw mode, so that the line stays up while
            // the library opens and closes its end.
            slave = open(slaveName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            link = Path.GetFullPath(portName);
            File.Delete(link);
            File.CreateSymbolicLink(link, slaveName);

            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// The frames received so far, in order.
        /// </summary>
        public List<ReceivedFrame> Received
        {
            get
            {
                lock (synchObject)
                    return received.ToList();
            }
        }

        public byte[] ReceivedBytes
        {
            get { return Received.SelectMany(x => x.Bytes).ToArray(); }
        }

        /// <summary>
        /// Writes bytes to the port, as the sniffer does with traffic from the bus.
        /// </summary>
        public void Write(byte[] bytes)
        {
            lock (synchObject)
            {
                if (!disposed)
                    write(master, bytes, (IntPtr)bytes.Length);
            }
        }

        private void Run()
        {
            byte[] chunk = new byte[4096];
            PollFd[] fds = { new PollFd { fd = master, events = POLLIN } };
            while (!disposed)
            {
                if (poll(fds, 1, 20) <= 0 || (fds[0].revents & POLLIN) == 0)
                    continue;
                int count = (int)read(master, chunk, (IntPtr)chunk.Length);
                if (count <= 0)
                    continue;
                buffer.AddRange(chunk.Take(count));
                TakeFrames();
            }
        }

        /// <summary>
        /// Cuts the buffer into frames: after the synch byte 0x43 comes a flag; with bit 6 set it
        /// is a configuration frame (type, command, flag &amp; 0x0F payload bytes), otherwise a CAN
        /// frame (a 2-byte header, or 4 with bit 7, and the data unless bit 4 marks it remote).
        /// The checksum ends both.
        /// </summary>
        private void TakeFrames()
        {
            // The answers to the frames of one read go out in one write, as one answer.
            List<byte> answers = new List<byte>();
            while (true)
            {
                int start = buffer.IndexOf(FrameLLC.Synch);
                if (start < 0)
                {
                    buffer.Clear();
                    break;
                }
                buffer.RemoveRange(0, start);
                if (buffer.Count < 2)
                    break;
                byte flag = buffer[1];
                int length = (flag & 0x40) != 0 ? 5 + (flag & 0x0F)
                    : 3 + ((flag & 0x80) != 0 ? 4 : 2) + ((flag & 0x10) != 0 ? 0 : flag & 0x0F);
                if (buffer.Count < length)
                    break;
                byte[] frame = buffer.Take(length).ToArray();
                buffer.RemoveRange(0, length);
                lock (synchObject)
                    received.Add(new ReceivedFrame { Bytes = frame, Time = clock.Elapsed.TotalMilliseconds });
                if ((flag & 0x40) != 0)
                    answers.AddRange(Answer(frame));
                else if (scriptAwaitingFrame >= 0)
                {
                    scripts[scriptAwaitingFrame].Add(frame);
                    scriptAwaitingFrame = -1;
                }
            }
            if (answers.Count > 0)
                Write(answers.ToArray());
        }

        /// <summary>
        /// The answer to a configuration frame; none as device type None.
        /// </summary>
        private byte[] Answer(byte[] frame)
        {
            byte type = frame[2];
            if (DeviceType == SnifferDeviceTypes.None)
                return new byte[0];
            if ((type & 0x07) != 0)
                return Script(frame);
            if (type == 0x18)
                return DeviceType == SnifferDeviceTypes.SOLROVEL965 ? Amended(0x18, SerialNumber) : new byte[0];
            if (DeviceType == SnifferDeviceTypes.SOLROVEL965)
                return Amended(0x08, new[] { (byte)CanSpeed, (byte)0 }.Concat(Version).ToArray());
            return new FrameCanAcknowledge(CanSpeed, Version, DeviceType).DataToBeSent;
        }

        /// <summary>
        /// Answers a script configuration request, or sets the script and answers nothing.
        /// </summary>
        private byte[] Script(byte[] frame)
        {
            int number = frame[2] >> 4;
            List<byte[]> kept;
            if ((frame[2] & 0x08) != 0)
                return scripts.TryGetValue(number, out kept) ? kept.SelectMany(AsResponse).ToArray() : AsResponse(frame);
            scripts.Remove(number);
            scriptAwaitingFrame = -1;
            if ((frame[3] & 0x01) != 0)
            {
                scripts[number] = new List<byte[]> { frame };
                scriptAwaitingFrame = number;
            }
            return new byte[0];
        }

        /// <summary>
        /// A received frame led by 0x63 instead of 0x43, with its checksum counted again.
        /// </summary>
        private static byte[] AsResponse(byte[] frame)
        {
            byte[] bytes = frame.ToArray();
            bytes[0] = FrameLLC.SynchForInterfaceResponse;
            bytes[bytes.Length - 1] = FrameLLC.CountCheckSum(bytes, 0, bytes.Length - 2);
            return bytes;
        }

        /// <summary>
        /// The answer layout that CanFrameFactory reads after 0x63: 0x40 plus the payload length,
        /// the type byte, a flags byte, the payload and the checksum.
        /// </summary>
        private static byte[] Amended(byte type, byte[] payload)
        {
            byte[] bytes = new byte[] { FrameLLC.SynchForInterfaceResponse, (byte)(0x40 + payload.Length), type, 0x00 }
                .Concat(payload).Concat(new byte[1]).ToArray();
            bytes[bytes.Length - 1] = FrameLLC.CountCheckSum(bytes, 0, bytes.Length - 2);
            return bytes;
        }

        public void Dispose()
        {
            lock (synchObject)
            {
                if (disposed)
                    return;
                disposed = true;
            }
            thread.Join();
            File.Delete(link);
            close(slave);
            close(master);
        }
    }
}
