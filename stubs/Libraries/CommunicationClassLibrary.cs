/*
 * Stand-in for the maker's communication library (MPProject.CommunicationClassLibrary), which is on
 * no registry. It holds only the members that Calmelia.CanSnifferModel calls: the frame event types
 * and interfaces, a FrameParser that cuts a byte stream into frames through a parsing factory, and
 * a serial port connection over System.IO.Ports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;

namespace MPProject.CommunicationClassLibrary
{
    public class FrameReceivedEventArgs<T> : EventArgs
    {
        /// <summary>
        /// May be null: a caller that only wants queued frames handled passes none.
        /// </summary>
        public IEnumerable<T> Frames { get; private set; }

        public FrameReceivedEventArgs(IEnumerable<T> frames)
        {
            Frames = frames;
        }
    }

    public delegate void FrameReceivedEventHandler<T>(object sender, FrameReceivedEventArgs<T> e);

    public interface IFrameGetable<T>
    {
        void GetFrames(object sender, FrameReceivedEventArgs<T> e);
    }

    public interface IFrameDeliverable<T>
    {
        event FrameReceivedEventHandler<T> FramesReceived;
    }

    public interface IClearable
    {
        void Clear();
    }

    /// <summary>
    /// Builds one frame from the start of data. True: the frame is made from bytesTaken bytes.
    /// False with bytesTaken above 0: those bytes start no frame. False with 0: more bytes are
    /// needed.
    /// </summary>
    public interface IFrameParsingFactory<T>
    {
        bool CreateFrame(IEnumerable<byte> data, out T frame, out int bytesTaken);
        int SynchLength { get; }
        IEnumerable<byte> SynchValues { get; }
    }

    public class BytesTransferedEventArgs : EventArgs
    {
        public byte[] Bytes { get; private set; }

        public BytesTransferedEventArgs(byte[] bytes)
        {
            Bytes = bytes;
        }
    }

    public delegate void BytesTransferedEventHandler(object sender, BytesTransferedEventArgs e);

    public class BytesDeliverer
    {
        public event BytesTransferedEventHandler BytesTransfered;

        public void Deliver(object sender, byte[] bytes)
        {
            BytesTransfered?.Invoke(sender, new BytesTransferedEventArgs(bytes));
        }
    }

    /// <summary>
    /// Keeps the bytes that GetBytes receives and raises FramesReceived with the frames that the
    /// factory finds in them. Bytes that are not synch values are skipped before each frame.
    /// </summary>
    public class FrameParser<T> : IFrameDeliverable<T>, IDisposable
    {
        private IFrameParsingFactory<T> factory;
        private List<byte> buffer = new List<byte>();
        private object synchObject = new object();
        private bool disposed;

        public event FrameReceivedEventHandler<T> FramesReceived;

        public FrameParser(IFrameParsingFactory<T> factory)
        {
            this.factory = factory;
        }

        public void GetBytes(object sender, BytesTransferedEventArgs e)
        {
            List<T> frames = new List<T>();
            lock (synchObject)
            {
                if (disposed)
                    return;
                buffer.AddRange(e.Bytes);
                while (true)
                {
                    int skipped = buffer.TakeWhile(x => !factory.SynchValues.Contains(x)).Count();
                    buffer.RemoveRange(0, skipped);
                    if (buffer.Count == 0)
                        break;

                    T frame;
                    int bytesTaken;
                    bool created = factory.CreateFrame(buffer, out frame, out bytesTaken);
                    if (bytesTaken == 0)
                        break;
                    buffer.RemoveRange(0, Math.Min(bytesTaken, buffer.Count));
                    if (created)
                        frames.Add(frame);
                }
            }
            if (frames.Any())
                FramesReceived?.Invoke(this, new FrameReceivedEventArgs<T>(frames));
        }

        public void Dispose()
        {
            lock (synchObject)
            {
                disposed = true;
                buffer.Clear();
            }
        }
    }

    public interface ICommunication : INotifyPropertyChanged
    {
        bool Send(byte[] data, uint length);
        bool IsConnected { get; }
    }

    /// <summary>
    /// A serial port connection: the bytes read are raised through BytesReceivedDeliverer.
    /// </summary>
    public class CommonSerialPortCommunication : ICommunication, IDisposable
    {
        private SerialPort serialPort;
        private int readBufferSize;
        private object readLock = new object();
        private bool isConnected;

        public BytesDeliverer BytesReceivedDeliverer { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public CommonSerialPortCommunication(int readBufferSize)
        {
            this.readBufferSize = readBufferSize;
            BytesReceivedDeliverer = new BytesDeliverer();
        }

        public bool IsConnected
        {
            get { return isConnected; }
            private set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsConnected"));
                }
            }
        }

        public bool EstablishCommunication(string portName, int baudRate)
        {
            Close();
            try
            {
                var port = new SerialPort(portName, baudRate) { ReadBufferSize = readBufferSize };
                port.DataReceived += OnDataReceived;
                port.Open();
                serialPort = port;
                IsConnected = true;
            }
            catch (Exception)
            {
                IsConnected = false;
            }
            return IsConnected;
        }

        /// <summary>
        /// The events may come on several threads at once; the lock keeps the bytes in order.
        /// </summary>
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var port = sender as SerialPort;
            byte[] bytes;
            lock (readLock)
            {
                try
                {
                    int count = port.BytesToRead;
                    if (count <= 0)
                        return;
                    bytes = new byte[count];
                    count = port.Read(bytes, 0, count);
                    bytes = bytes.Take(count).ToArray();
                }
                catch (Exception)
                {
                    // The port was closed while reading.
                    return;
                }
                BytesReceivedDeliverer.Deliver(this, bytes);
            }
        }

        public bool Send(byte[] data, uint length)
        {
            var port = serialPort;
            if (port == null || !IsConnected)
                return false;
            try
            {
                port.Write(data, 0, (int)length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Close()
        {
            var port = serialPort;
            serialPort = null;
            if (port != null)
            {
                port.DataReceived -= OnDataReceived;
                try
                {
                    port.Close();
                }
                catch (Exception)
                {
                }
            }
            IsConnected = false;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
