/*
 * Describes one splitter port by a fixed index and name, with a power state that callers can
 * change.
 */
namespace Intel.GALDETRO.Services.PowerSplitter
{
    public class Port
    {
        public int PortIndex { get; private set;}

        public string PortName { get; private set;}

        public POWER CurrentPortPower { get; set;}

        public Port(int portIndex, string portName)
        {
            this.PortIndex = portIndex;
            this.PortName = portName;
            // A new port reports UNKNOWN until a power state is assigned.
            this.CurrentPortPower = POWER.UNKNOWN;
        }
    }
}
