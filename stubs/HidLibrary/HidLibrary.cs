// A stand-in for the HidLibrary package and the USB HID power splitter board behind it: the package
// is not served here and these machines have no HID device. On real hardware the real package takes
// its place. It holds the members that the SDK calls, and PlugIn, Remove and Insert, with which a
// caller plugs a device in and pulls it out. Two power splitter boards start plugged in, as on a bench.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HidLibrary
{
    public delegate void InsertedEventHandler();

    public delegate void RemovedEventHandler();

    public static class HidDevices
    {
        private static readonly List<HidDevice> devices = new List<HidDevice>();

        static HidDevices()
        {
            PlugIn(0x04D8, 0xFEDC, "PS-0001");
            PlugIn(0x04D8, 0xFEDC, "PS-0002");
        }

        /// <summary>
        /// Plugs in one more device and returns it.
        /// </summary>
        public static HidDevice PlugIn(int vendorId, int productId, string serialNumber)
        {
            HidDevice device = new HidDevice($"hid#vid_{vendorId:x4}&pid_{productId:x4}#{devices.Count}", vendorId, productId, serialNumber);
            devices.Add(device);
            return device;
        }

        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            return devices.Where(d => d.IsConnected && d.VendorId == vendorId && productIds.Contains(d.ProductId)).ToList();
        }

        public static HidDevice GetDevice(string devicePath)
        {
            return devices.FirstOrDefault(d => d.IsConnected && d.DevicePath == devicePath);
        }
    }

    public class HidReport
    {
        public HidReport(int reportSize)
        {
            Data = new byte[reportSize];
        }

        public byte[] Data { get; set; }
    }

    /// <summary>
    /// A power splitter board with five switches, all off at power-up.
    /// </summary>
    public class HidDevice : IDisposable
    {
        private readonly string serialNumber;

        // Bit n is set while switch n is on.
        private byte switches;

        // The board's answer to the last ping, until it is read.
        private HidReport answer;

        internal HidDevice(string devicePath, int vendorId, int productId, string serialNumber)
        {
            DevicePath = devicePath;
            VendorId = vendorId;
            ProductId = productId;
            this.serialNumber = serialNumber;
        }

        public event InsertedEventHandler Inserted;

        public event RemovedEventHandler Removed;

        public string DevicePath { get; }

        internal int VendorId { get; }

        internal int ProductId { get; }

        internal bool IsConnected { get; private set; } = true;

        public bool IsOpen { get; private set; }

        public bool MonitorDeviceEvents { get; set; }

        public void OpenDevice()
        {
            IsOpen = true;
        }

        public void CloseDevice()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            MonitorDeviceEvents = false;
            CloseDevice();
        }

        /// <summary>
        /// Pulls the device out.
        /// </summary>
        public void Remove()
        {
            IsConnected = false;
            if (MonitorDeviceEvents)
                Removed?.Invoke();
        }

        /// <summary>
        /// Puts the device back.
        /// </summary>
        public void Insert()
        {
            IsConnected = true;
            if (MonitorDeviceEvents)
                Inserted?.Invoke();
        }

        public bool WriteReport(HidReport report)
        {
            if (!IsOpen || !IsConnected)
                return false;

            byte[] data = report.Data;
            if (data[0] == 0x0b && data[5] < 5)
            {
                // Switch data[5] goes on when data[6] is 1, and off when it is 0.
                byte bit = (byte)(1 << data[5]);
                switches = data[6] == 1 ? (byte)(switches | bit) : (byte)(switches & ~bit);
            }
            else if (data[0] == 0x08)
            {
                answer = new HidReport(64);
                answer.Data[5] = switches;
            }
            return true;
        }

        public HidReport ReadReport()
        {
            HidReport read = answer ?? new HidReport(0);
            answer = null;
            return read;
        }

        public bool ReadManufacturer(out byte[] data)
        {
            return ReadString("Bench power splitter maker", out data);
        }

        public bool ReadProduct(out byte[] data)
        {
            return ReadString("USB power splitter", out data);
        }

        public bool ReadSerialNumber(out byte[] data)
        {
            return ReadString(serialNumber, out data);
        }

        // The strings come as UTF-16 bytes ended by '\0'.
        private bool ReadString(string value, out byte[] data)
        {
            data = Encoding.Unicode.GetBytes(value + "\0");
            return IsOpen && IsConnected;
        }
    }
}
