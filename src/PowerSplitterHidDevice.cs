namespace Intel.GALDETRO.Services.PowerSplitter
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using HidLibrary;

    /// <summary>
    /// The device service SDK main class.
    /// </summary>
    public class PowerSplitterHidDevice : IPowerSplitterInterface
    {
        #region Private Members

        private IList<Port> ports;

        private Boolean disposed = false;

        /* This is the HidDevice object to be used when reading
         * and writing to the device 
         */
        private HidDevice hidDevice = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the PowerSplitterHidDevice class for a defined hid device path.
        /// </summary>
        /// <param name="devicePath">The hid device path.</param>
        public PowerSplitterHidDevice(String devicePath)
            : this(HidDevices.GetDevice(devicePath))
        {
            /// Find the Power Splitter and open connection to it
        }

        /// <summary>
        /// Initializes a new instance of the PowerSplitterHidDevice class for a defined hid device.
        /// </summary>
        /// <param name="device">The HidDevice object.</param>
        public PowerSplitterHidDevice(HidDevice device)
        {
            // Port indices 0-4 are both the switch numbers sent in reports and the bit positions
            // in the status byte. The names are 1-based.
            ports = new List<Port>();
            ports.Add(new Port(0, "Port1"));
            ports.Add(new Port(1, "Port2"));
            ports.Add(new Port(2, "Port3"));
            ports.Add(new Port(3, "Port4"));
            ports.Add(new Port(4, "Port5"));

            hidDevice = device;
            hidDevice.OpenDevice();
            // Handlers are attached before monitoring is turned on, so the first insert or remove
            // event reaches them.
            hidDevice.Removed += new RemovedEventHandler(hidDevice_Removed);
            hidDevice.Inserted += new InsertedEventHandler(hidDevice_Inserted);
            hidDevice.MonitorDeviceEvents = true;
        }
        #endregion

        #region PowerSplitterHidDevice Members

        /// <summary>
        /// Occurs when a power splitter hid device is inserted.
        /// </summary>
        public event DeviceInsertedEventHandler OnDeviceInserted;

        /// <summary>
        /// Occurs when a power splitter hid device is removed.
        /// </summary>
        public event DeviceRemovedEventHandler OnDeviceRemoved;

        /// <summary>
        /// Gets a value indicating whether the power splitter hid device has been disposed.
        /// </summary>
        public Boolean Disposed { get { return disposed; } }

        #endregion

        #region Dispose

        /// <summary>
        /// Finalizes an instance of the PowerSplitterHidDevice class.
        /// </summary>
        ~PowerSplitterHidDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// The device service disposing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Resources are already released, so the finalizer would only repeat the no-op.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The device service disposing.
        /// </summary>
        /// <param name="disposing">if dispose all relative resources.</param>
        private void Dispose(Boolean disposing)
        {
            /// If this method was called on an object that was already disposed, simply return
            if (this.disposed == true)
            {
                return;
            }

            if (this.hidDevice != null)
            {
                // Close Hid device
                if (this.hidDevice.IsOpen)
                {
                    this.hidDevice.CloseDevice();
                }

                this.hidDevice.Dispose();
                
                this.hidDevice = null;
            }
            
            // Set even when there was no device, so later calls return early at the check above.
            this.disposed = true;
        }

        #endregion

        #region Event Handling
        /// <summary>
        /// Handling Hid device inserted event.
        /// </summary>
        void hidDevice_Inserted()
        {
            if (OnDeviceInserted != null)
            {
                OnDeviceInserted();
            }
        }

        /// <summary>
        /// Handling Hid device removed event.
        /// </summary>
        void hidDevice_Removed()
        {
            if (OnDeviceRemoved != null)
            {
                OnDeviceRemoved();
            }
        }
        #endregion

        #region Private Helper Methods
        /// <summary>
        /// Create an input report to turn on/off a certain switch.
        /// </summary>
        /// <param name="switchnum">Switch number.</param>
        /// <param name="offOn">ON/OFF.</param>
        /// <returns><see cref="HidReport"/>.</returns>
        private HidReport CreateSwitchReport(Byte switchnum, Byte offOn)
        {
            // 0 - always zero; 1 - command; 2... - command data
            Byte[] data = new Byte[7] { 0x0b, 0x00, 0x00, 0x00, 0x00, switchnum, offOn };
            // Bytes after the first seven stay zero in the 64-byte report.
            HidReport report = new HidReport(64);
            Array.ConstrainedCopy(data, 0, report.Data, 0, 7);

            return report;
        }

        /// <summary>
        /// create an input report for ping command.
        /// </summary>
        /// <returns><see cref="HidReport"/>.</returns>
        private HidReport CreatePingReport()
        {
            // 0 - always zero; 1 - command
            Byte[] data = new Byte[7] { 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            HidReport report = new HidReport(64);
            Array.ConstrainedCopy(data, 0, report.Data, 0, 7);

            return report;
        }
        #endregion

        #region Switch APIs
        /// <summary>
        /// Turn on a certain switch.
        /// </summary>
        /// <param name="switchNum">Switch number.</param>
        public UInt32 SwitchOn(Int32 switchNum)
        {
            // The cast keeps only the low 8 bits in the default unchecked context, so 256
            // addresses switch 0. Returns 0 when the report was written and 1 when it was not.
            if (hidDevice.WriteReport(CreateSwitchReport((Byte)switchNum, 1)))
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Turn off a certain switch.
        /// </summary>
        /// <param name="switchNum">Switch number.</param>
        public UInt32 SwitchOff(Int32 switchNum)
        {
            if (hidDevice.WriteReport(CreateSwitchReport((Byte)switchNum, 0)))
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Turn off for a period of time then set it back on a certain switch.
        /// </summary>
        /// <param name="switchNum">Switch number.</param>
        /// <param name="offMS">Off period of time.</param>
        public UInt32 PulseOff(Int32 switchNum, Int32 offMS)
        {
            // Each write adds 0 on success or 1 on failure, combined with OR, so the result is
            // nonzero if either write failed. The turn-on is still sent when the turn-off fails.
            UInt32 result = 0;
            // Turn Off
            result = (hidDevice.WriteReport(CreateSwitchReport((Byte)switchNum, 0)) ? (UInt32)0 : (UInt32)1);

            // This blocks the calling thread for the whole off period. -1 waits forever and other
            // negative values throw ArgumentOutOfRangeException.
            Thread.Sleep(offMS);

            // Turn On
            result |= (hidDevice.WriteReport(CreateSwitchReport((Byte)switchNum, 1)) ? (UInt32)0 : (UInt32)1);
            return result;
        }

        /// <summary>
        /// Get current status whether a certain switch is on or off.
        /// </summary>
        /// <param name="switchNum">Switch number.</param>
        /// <param name="state">On or off state.</param>
        private UInt32 GetStateSwitch(Int32 switchNum, out Boolean state)
        {
            state = false;

            if (!hidDevice.WriteReport(CreatePingReport()))
            {
                return 1;
            }
            else
            {
                // This read takes the reply to the ping just written, so the write and the read
                // must stay paired and in this order.
                Byte[] byteRead = hidDevice.ReadReport().Data;

                // Check if I/p buffer was not filled
                if (byteRead.Length != 64)
                {
                    // Return code 2 means a short reply. 1 means the ping write failed. 0 means
                    // state is valid.
                    return 2;
                }

                // Byte 5 of the ping reply is a bitmask with bit n for port n; 0x1F keeps the five
                // port bits. For example, 0x05 means ports 0 and 2 are on. A switchNum of 5 or
                // more always reads as off.
                state = (byteRead[5] & 0x1F & (1 << switchNum)) > 0;
                return 0;
            }
        }

        /// <summary>
        /// The device is already opened by the constructor, so there is nothing to do here.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
            // Close releases the device handle, and Open does not reacquire it.
            this.Dispose();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Get hid device Manufacturer. 
        /// </summary>
        /// <returns>Manufacturer name.</returns>
        public String GetManufacturer()
        {
            Byte[] by;
            Boolean result = true;
            String name = String.Empty;

            // Returns an empty string once disposed, and throws if the device refuses the read.
            if (hidDevice != null && !disposed)
            {
                result = hidDevice.ReadManufacturer(out by);

                if (!result)
                {
                    throw new Exception("Cannot read manufacturer");
                }
                else
                {
                    name = Encoding.Default.GetString(Encoding.Convert(Encoding.Unicode, Encoding.Default, by));
                    // The buffer must hold a '\0'. Without one, IndexOf gives -1 and Remove
                    // throws. The conversion from UTF-16 to the ANSI code page replaces characters
                    // that the page cannot represent.
                    name = name.Remove(name.IndexOf('\0'));
                }
            }

            return name;
        }

        /// <summary>
        /// Get hid device product name.
        /// </summary>
        /// <returns>Product information.</returns>
        public String GetProduct()
        {
            Byte[] by;
            Boolean result = true;
            String name = String.Empty;

            if (hidDevice != null && !disposed)
            {
                result = hidDevice.ReadProduct(out by);

                if (!result)
                {
                    throw new Exception("Cannot read product");
                }
                else
                {
                    name = Encoding.Default.GetString(Encoding.Convert(Encoding.Unicode, Encoding.Default, by));
                    name = name.Remove(name.IndexOf('\0'));
                }
            }

            return name;
        }

        /// <summary>
        /// Get hid device serial number.
        /// </summary>
        /// <returns>Device serial number.</returns>
        public String GetDeviceSerialNumber()
        {
            Byte[] by;
            Boolean result = true;
            String name = String.Empty;

            if (this.hidDevice != null && !this.disposed)
            {
                result = this.hidDevice.ReadSerialNumber(out by);

                if (!result)
                {
                    throw new Exception("Cannot read device SN");
                }
                else
                {
                    name = Encoding.Default.GetString(Encoding.Convert(Encoding.Unicode, Encoding.Default, by));
                    name = name.Remove(name.IndexOf('\0'));
                }
            }

            return name;
        }

        /// <summary>
        /// Get all current ports of the Power Splitter.
        /// </summary>
        /// <returns>All ports.</returns>
        public IList<Port> GetPorts()
        {
            UInt32 result = 0;

            Boolean state;

            for (Int32 i = 0; i < ports.Count; i++)
            {
                // Each port costs one ping write and one read. A failure marks that port UNKNOWN
                // instead of throwing.
                result = GetStateSwitch(ports[i].PortIndex, out state);

                if (result == 0)
                {
                    if (state)
                        ports[i].CurrentPortPower = POWER.ON;
                    else
                        ports[i].CurrentPortPower = POWER.OFF;
                }
                else
                {
                    ports[i].CurrentPortPower = POWER.UNKNOWN;
                }
            }

            // This is the internal list itself, so callers see later state changes and can modify
            // it.
            return ports;

        }

        /// <summary>
        /// Set power for a port.
        /// </summary>
        /// <param name="port"><see cref="Port"/> to set.</param>
        /// <param name="power"><see cref="POWER"/>.</param>
        public void SetPortPower(Port port, POWER power)
        {
            UInt32 result = 0;

            // Any other POWER value sends nothing and leaves result at 0, so that value is stored
            // as the port's state.
            switch (power)
            {
                case POWER.ON:
                    result = SwitchOn(port.PortIndex);
                    break;
                case POWER.OFF:
                    result = SwitchOff(port.PortIndex);
                    break;
            }

            if (result == 0)
            {
                port.CurrentPortPower = power;

                // The caller's Port may be a separate instance, so the internal entry with the
                // same index is updated too.
                for (Int32 i = 0; i < ports.Count; i++)
                {
                    if (port.PortIndex == ports[i].PortIndex)
                    {
                        ports[i].CurrentPortPower = power;
                        break;
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Set all the ports powered on.
        /// </summary>
        public void SetPowerON()
        {
            UInt32 result = 0;

            // Ports are switched one at a time. A failed port is marked UNKNOWN and the loop
            // carries on with the rest.
            for (Int32 i = 0; i < ports.Count; i++)
            {
                result = SwitchOn(ports[i].PortIndex);

                if (result == 0)
                {
                    ports[i].CurrentPortPower = POWER.ON;
                }
                else
                {
                    ports[i].CurrentPortPower = POWER.UNKNOWN;
                }
            }
        }

        /// <summary>
        /// Set all the ports powered off.
        /// </summary>
        public void SetPowerOFF()
        {
            UInt32 result = 0;

            for (Int32 i = 0; i < ports.Count; i++)
            {
                result = SwitchOff(ports[i].PortIndex);

                if (result == 0)
                {
                    ports[i].CurrentPortPower = POWER.OFF;
                }
                else
                {
                    ports[i].CurrentPortPower = POWER.UNKNOWN;
                }
            }
        }
        #endregion
    }
}
