/*
 * Probes one serial port at one baud rate to learn which sniffer device, if any, answers there.
 * Start runs a background thread. That thread opens the port under a connection timer, sends
 * configuration frames, and then starts a second thread that gives up after the acknowledge
 * timeout. Incoming bytes go through the frame parser to OnConfigureFrameReceived. That method
 * builds CalmeliaDeviceSpec from an acknowledgement and may later add a serial number. The timer,
 * the timeout thread and the frame handler all compete to close the probe. They share synchObject,
 * and the first to find ScanningEnded false disposes the port and parser and sets it. The caller
 * polls ScanningEnded and then reads Acknowledge and CalmeliaDeviceSpec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MPProject.CommunicationClassLibrary;
using System.Threading;
using System.Timers;
using ElapsedEventHandler = System.Timers.ElapsedEventHandler;
using Timer = System.Timers.Timer;

namespace Calmelia.CanSnifferModel
{
    public class ScannerModule
    {
        private CommonSerialPortCommunication commonSerialPortCommunication;
        private FrameParser<FrameLLC> frameParser;
        private Timer connectionTimer;

        object synchObject;

        /// <summary>
        /// Always KBPS500. It is only used when building the configuration frame for device types
        /// other than the SOLROVEL965 variants.
        /// </summary>
        private CANSpeed canSpeed;
        private string comName;
        private int baudRate;

        private Thread threadStart;
        private Thread acknowledgeTimeoutThread;

        private int timeout;

        /// <summary>
        /// None means the type is taken from the device's acknowledgement. Any other value
        /// overrides what the device reports.
        /// </summary>
        private SnifferDeviceTypes deviceType;

        public FrameCanAcknowledge FrameCanAcknowledge { get; private set; }

        public CalmeliaSnifferDeviceSpec CalmeliaDeviceSpec { get; private set; }
        public bool ScanningEnded { get; private set; }

        public bool Acknowledge { get; private set; }

        public ScannerModule(string comName,int baudRate, int timeout, int connectionTimeout,SnifferDeviceTypes snifferDeviceType)
        {
            commonSerialPortCommunication = new CommonSerialPortCommunication(8000);
            frameParser = new FrameParser<FrameLLC>(new CanFrameFactory());

            synchObject = new object();

            canSpeed = CANSpeed.KBPS500;

            this.comName = comName;

            this.baudRate = baudRate;

            this.timeout = timeout;

            frameParser.FramesReceived += new FrameReceivedEventHandler<FrameLLC>(OnConfigureFrameReceived);
            // The parser is wired to the port's byte stream before any send, so a reply that
            // arrives right after Send is not lost.
            commonSerialPortCommunication.BytesReceivedDeliverer.BytesTransfered += new BytesTransferedEventHandler(frameParser.GetBytes);

            connectionTimer = new Timer();
            // Fires once. If the port has not opened within connectionTimeout ms, the elapsed
            // handler ends the probe.
            connectionTimer.AutoReset = false;
            connectionTimer.Interval = connectionTimeout;
            connectionTimer.Elapsed += new ElapsedEventHandler(OnTimeout);

            threadStart = new Thread(StartThreadFunc);
            threadStart.IsBackground = true;
            threadStart.Priority = ThreadPriority.AboveNormal;

            // The ThreadStart delegate binds to the parameterless OnTimeout overload, which sleeps
            // for the acknowledge timeout.
            acknowledgeTimeoutThread = new Thread(OnTimeout);
            acknowledgeTimeoutThread.IsBackground = true;

            deviceType = snifferDeviceType;
        }

        /// <summary>
        /// Thread.Start throws when called a second time, so each ScannerModule can probe only
        /// once.
        /// </summary>
        public void Start()
        {

            threadStart.Start();
            
        }

        // do not touch
        private void StartThreadFunc()
        {
            connectionTimer.Start();
            // The timer runs while the port is being opened. If it fires first, its handler
            // disposes the communication object and sets ScanningEnded.
            if (commonSerialPortCommunication.EstablishCommunication(comName, baudRate))
            {
                List<byte> toBeSent = new List<byte>();
                connectionTimer.Stop();
                lock (synchObject)
                {
                    // The timer ended the probe while the port was still opening: the port that
                    // opened after all is closed again and nothing is sent.
                    if (ScanningEnded)
                    {
                        commonSerialPortCommunication.Dispose();
                        return;
                    }
                }
                FrameLLC config;
                switch (deviceType)
                {
                    case SnifferDeviceTypes.SOLROVEL965Bt:
                    case SnifferDeviceTypes.SOLROVEL965:
                        config = new FrameConfiguration(false);
                        break;
                    default:
                        config = new FrameConfiguration(canSpeed, false, false, true, false);
                        break;
                }
                toBeSent.AddRange(config.DataToBeSent);
                
                switch (deviceType)
                {
                    case SnifferDeviceTypes.SOLROVEL965Bt:
                    case SnifferDeviceTypes.SOLROVEL965:
                        // For the 965 variants this frame is first sent on its own. It is then
                        // also appended after the first frame, so the combined buffer sent below
                        // carries it again.
                        var configBt = new FrameConfiguration(true);
                        commonSerialPortCommunication.Send(configBt.DataToBeSent, (uint)configBt.DataToBeSent.Length);
                        toBeSent.AddRange(configBt.DataToBeSent);
                        break;
                }
                
                commonSerialPortCommunication.Send(toBeSent.ToArray(), (uint)toBeSent.Count);
                // The acknowledge wait starts only after the configuration frames have been sent.
                acknowledgeTimeoutThread.Start();
                return;
            }

            // The open failed: the probe ends without an acknowledgement, so the scanner leaves
            // this port out.
            connectionTimer.Stop();
            commonSerialPortCommunication.Dispose();
            frameParser.Dispose();
            ScanningEnded = true;
        }

        private void OnTimeout()
        {
            // The sleep happens outside the lock, so a frame handled during the wait can still end
            // the probe first.
            Thread.Sleep(timeout);
            lock (synchObject)
            {
                if (!ScanningEnded)
                {
                    commonSerialPortCommunication.Dispose();
                    frameParser.Dispose();
                    ScanningEnded = true;
                }
            }
        }

        private void OnTimeout(object sender, ElapsedEventArgs e)
        {
            lock (synchObject)
            {
                if (!ScanningEnded)
                {
                    commonSerialPortCommunication.Dispose();
                    frameParser.Dispose();
                    ScanningEnded = true;
                }
            }
        }

        // do not touch
        private void OnConfigureFrameReceived(object sender,FrameReceivedEventArgs<FrameLLC> e)
        {
            foreach (var configFrame in e.Frames)
            {
                // A serial-number frame is only used after an acknowledgement has created the
                // spec. It adds the serial number to the existing spec and ends the probe.
                if (configFrame is FrameCanSerialNumberAcknowledge && Acknowledge && CalmeliaDeviceSpec != null)
                {
                    CalmeliaDeviceSpec.SerialNumber = (configFrame as FrameCanSerialNumberAcknowledge).SerialNumberText;
                    commonSerialPortCommunication.Dispose();
                    frameParser.Dispose();
                    ScanningEnded = true;
                }

                if (configFrame is FrameCanAcknowledge)
                {
                    lock (synchObject)
                    {
                        if (!ScanningEnded)
                        {
                            // Frames later in the same e.Frames batch are still looped over.
                            FrameCanAcknowledge = configFrame as FrameCanAcknowledge;
                            // Example: constructed with None and the device reports PCICAN, so a
                            // PCICANDeviceSpec is built and the probe ends at once.
                            SnifferDeviceTypes deviceType = this.deviceType != SnifferDeviceTypes.None ? this.deviceType : FrameCanAcknowledge.DeviceType;

                            bool endScanning = false;
                            switch (deviceType)
                            {
                                case SnifferDeviceTypes.PCICAN:
                                    CalmeliaDeviceSpec = new PCICANDeviceSpec(comName, baudRate, FrameCanAcknowledge.VersionId, string.Empty);
                                    endScanning = true;
                                    break;
                                case SnifferDeviceTypes.SOLROVEL960:
                                    CalmeliaDeviceSpec = new SOLROVEL960DeviceSpec(comName, baudRate, FrameCanAcknowledge.VersionId, string.Empty);
                                    endScanning = true;
                                    break;
                                default:
                                    // Other types reuse the SOLROVEL960 spec with DeviceType
                                    // overwritten. ScanningEnded stays false, and the probe waits
                                    // for a serial-number frame or the acknowledge timeout.
                                    CalmeliaDeviceSpec = new SOLROVEL960DeviceSpec(comName, baudRate, FrameCanAcknowledge.VersionId, string.Empty);
                                    CalmeliaDeviceSpec.DeviceType = deviceType;
                                    break;
                            }
                            // The port is closed once the probe ends; while it waits for the serial
                            // number, the port stays open to receive it.
                            if (endScanning)
                            {
                                commonSerialPortCommunication.Dispose();
                                frameParser.Dispose();
                            }
                            Acknowledge = true;
                            ScanningEnded = endScanning;
                        }
                    }
                }
                
            }
        }
    }
}
