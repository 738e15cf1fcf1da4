// The SDK's example: lists the power splitters, reads each one's identity and ports, switches its
// ports and closes them all.
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.GALDETRO.Services.PowerSplitter;

// Each splitter is opened inside the loop before its identity and ports are read, and the whole
// list is closed together after the loop.
IList<IPowerSplitterInterface> splitters = PowerSplitterInterfcaeControl.GetPowerSplitterInterfaces();
Console.WriteLine($"{splitters.Count} power splitter(s) found");
foreach (IPowerSplitterInterface splitter in splitters)
{
    splitter.Open();
    Console.WriteLine($"{splitter.GetManufacturer()}, {splitter.GetProduct()}, serial number {splitter.GetDeviceSerialNumber()}");
    IList<Port> ports = splitter.GetPorts();
    Print("read", ports);
    // ports[2] is the third entry, printed as Port3, so this line needs the list to hold at least
    // three ports.
    splitter.SetPortPower(ports[2], POWER.ON);
    Print("Port3 on", splitter.GetPorts());
    splitter.SetPowerON();
    Print("all on", splitter.GetPorts());
    splitter.SetPowerOFF();
    Print("all off", splitter.GetPorts());
}
PowerSplitterInterfcaeControl.Close(splitters);

static void Print(string step, IList<Port> ports)
{
    // {step,-8} pads the step name to eight characters, aligned left, so that the port lists line
    // up under each other.
    Console.WriteLine($"  {step,-8} " + string.Join(", ", ports.Select(p => $"{p.PortName} {p.CurrentPortPower}")));
}
