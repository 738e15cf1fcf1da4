/*
 * Declares the contract a power splitter device meets: its open and close lifetime, identity
 * strings, ports, and per-port or whole-device power switching, plus events for insertion and
 * removal.
 */
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.PowerSplitter
{
    /// <summary>
    /// Handlers take no arguments, so subscribers learn only that a change happened.
    /// </summary>
    public delegate void DeviceRemovedEventHandler();

    public delegate void DeviceInsertedEventHandler();

    public interface IPowerSplitterInterface
    {
        event DeviceInsertedEventHandler OnDeviceInserted;
        event DeviceRemovedEventHandler OnDeviceRemoved;

        void Open();

        void Close();

        string GetDeviceSerialNumber();

        string GetManufacturer();

        string GetProduct();

        IList<Port> GetPorts();

        void SetPortPower(Port port, POWER power);

        void SetPowerON();

        void SetPowerOFF();
    }
}
