/*
 * Finds attached power splitters through HidLibrary and wraps each matching HID device in a
 * PowerSplitterHidDevice. The Close overloads call Close on a single interface or on each
 * interface in a list.
 */
using HidLibrary;
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.PowerSplitter
{
    public static class PowerSplitterInterfcaeControl
    {
        public static IList<IPowerSplitterInterface> GetPowerSplitterInterfaces()
        {
            // Matches vendor ID 0x04D8 and the single product ID 0xFEDC, so if nothing matches,
            // the method returns an empty list rather than null.
            IEnumerable<HidDevice> hidDevices = HidDevices.Enumerate(0x04D8, new int[] { 0xFEDC });
            List<IPowerSplitterInterface> powerSplitterInterfaces = new List<IPowerSplitterInterface>();
            foreach (HidDevice hidDevice in hidDevices)
            {
                powerSplitterInterfaces.Add(new PowerSplitterHidDevice(hidDevice));
            }
            return powerSplitterInterfaces;
        }

        public static void Close(IPowerSplitterInterface openedInterface)
        {
            // A null interface is ignored.
            if (openedInterface != null)
                openedInterface.Close();
        }

        public static void Close(IList<IPowerSplitterInterface> openedInterfaces)
        {
            // A null list is ignored rather than throwing.
            if (openedInterfaces != null)
            {
                for (int i = 0; i < openedInterfaces.Count; i++)
                {
                    openedInterfaces[i].Close();
                }
            }
        }
    }
}
