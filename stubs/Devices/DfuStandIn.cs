/*
 * Stand-in for the DFU firmware-update driver and device (the DFU_Example interfaces), which are
 * not here. It presents the DFU devices it is set up with, reads the DfuSe suffix of a firmware
 * file and checks its CRC, and takes a file's image into a device in steps on a thread of its
 * own, raising progress events up to 100 percent, or one failed event for an unknown device or a
 * file it can't read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using System.Threading;
using DFU_Example;

namespace StandIns
{
    public class DfuStandIn : IFirmwareUpdate, IFirmwareUpdateDevicesFindable
    {
        /// <summary>
        /// One device the stand-in presents.
        /// </summary>
        public class Device
        {
            public string DevicePath { get; set; }
            public string SerialNumber { get; set; }
            public ushort Vid { get; set; }
            public ushort Pid { get; set; }
        }

        private const int SuffixLength = 16;
        private const int Steps = 4;

        private readonly List<Device> devices;
        private readonly Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();
        private readonly object synchObject = new object();

        public event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress;

        public DfuStandIn(params Device[] devices)
        {
            this.devices = devices.ToList();
        }

        /// <summary>
        /// The image last taken into the device, or null.
        /// </summary>
        public byte[] GetImage(string devicePath)
        {
            lock (synchObject)
                return images.TryGetValue(devicePath, out byte[] image) ? image : null;
        }

        public List<DFUDevice> FindDFU_Devices()
        {
            return devices.Select(x => new DFUDevice(x.DevicePath, x.SerialNumber)).ToList();
        }

        public List<DFUDevice> FindDFU_Devices(ushort vid, ushort pid)
        {
            return devices.Where(x => x.Vid == vid && x.Pid == pid).Select(x => new DFUDevice(x.DevicePath, x.SerialNumber)).ToList();
        }

        /// <summary>
        /// The suffix is the file's last 16 bytes: bcdDevice, idProduct, idVendor and bcdDFU (each
        /// two bytes, least significant first), the signature "UFD", its length 16 and the CRC: the
        /// CRC-32 of all the file's bytes but the last four, left uncomplemented as DFU keeps it.
        /// </summary>
        public bool ParseDFU_File(string Filepath, out ushort VID, out ushort PID, out ushort Version)
        {
            VID = PID = Version = 0;
            byte[] file;
            try
            {
                file = File.ReadAllBytes(Filepath);
            }
            catch (Exception)
            {
                return false;
            }
            if (file.Length < SuffixLength)
                return false;
            int suffix = file.Length - SuffixLength;
            if (Encoding.ASCII.GetString(file, suffix + 8, 3) != "UFD" || file[suffix + 11] != SuffixLength)
                return false;
            if (BitConverter.ToUInt32(file, file.Length - 4) != ~Crc32.HashToUInt32(file.AsSpan(0, file.Length - 4)))
                return false;
            Version = BitConverter.ToUInt16(file, suffix);
            PID = BitConverter.ToUInt16(file, suffix + 2);
            VID = BitConverter.ToUInt16(file, suffix + 4);
            return true;
        }

        public void UpdateFirmware(string devicePath, string DFU_FilePath, bool DoMassErase)
        {
            new Thread(() => Update(devicePath, DFU_FilePath, DoMassErase)) { IsBackground = true }.Start();
        }

        private void Update(string devicePath, string filePath, bool massErase)
        {
            if (!devices.Any(x => x.DevicePath == devicePath))
            {
                Report(0, "Unknown device " + devicePath, true);
                return;
            }
            if (!ParseDFU_File(filePath, out ushort vid, out ushort pid, out ushort version))
            {
                Report(0, "Not a DfuSe file: " + filePath, true);
                return;
            }
            if (massErase)
                MassErase();
            byte[] file = File.ReadAllBytes(filePath);
            byte[] image = file.Take(file.Length - SuffixLength).ToArray();
            for (int step = 1; step <= Steps; step++)
            {
                Thread.Sleep(20);
                if (step == Steps)
                {
                    lock (synchObject)
                        images[devicePath] = image;
                }
                Report(100f * step / Steps, step == Steps ? "Done" : "Writing", false);
            }
        }

        private void Report(float percentage, string message, bool failed)
        {
            OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(percentage, message, failed));
        }

        public void MassErase()
        {
            lock (synchObject)
                images.Clear();
        }
    }
}
