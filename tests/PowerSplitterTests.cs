/*
 * Tests the power splitter SDK against HidLibrary boards that each test plugs in under its own
 * serial numbers. HidDevices keeps every board plugged in during the run in one static list and
 * never drops any, so each test checks only its own boards. Each test drives the SDK and then
 * reads the board directly, writing reports and reading the answer without going through the SDK.
 * Pulling a board out with Remove makes its reads and writes fail. The tests use this to check the
 * failure paths: exceptions, UNKNOWN power, power left unchanged, and a return of 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HidLibrary;
using Xunit;

// The HidLibrary stand-in keeps its devices in one place for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.GALDETRO.Services.PowerSplitter.Tests
{
    /// <summary>
    /// One test a job of the SDK, each on boards of its own plugged in through the HidLibrary stand-in.
    /// </summary>
    public class PowerSplitterTests
    {
        private static HidDevice PlugIn(string serialNumber)
        {
            // These are the same vendor and product ids as the two boards plugged in at start-up,
            // and the find test expects the SDK to list boards with these ids.
            return HidDevices.PlugIn(0x04D8, 0xFEDC, serialNumber);
        }

        // Writes a report to the board past the SDK: 0x0b switches switch Data[5] on (Data[6] 1) or
        // off (0); 0x08 pings.
        private static void Write(HidDevice board, params byte[] head)
        {
            // The report is 64 bytes and zero past the head, so a one-byte head such as 0x08
            // leaves every other byte at zero.
            HidReport report = new HidReport(64);
            head.CopyTo(report.Data, 0);
            board.WriteReport(report);
        }

        // The switches that are on, bit n for switch n, as the board answers a ping.
        private static byte SwitchesOn(HidDevice board)
        {
            Write(board, 0x08);
            // The ping makes the board put its switch byte at Data[5] of the next answer.
            // ReadReport hands that answer out once and then clears it, so every call pings again.
            // For example, with only switch 3 on, this returns 0x08.
            return board.ReadReport().Data[5];
        }

        [Fact]
        public void FindListsThePluggedInSplittersOnly()
        {
            PlugIn("find-1");
            PlugIn("find-2");
            // One board differs only in product id and one only in vendor id. The pulled-out board
            // has IsConnected false, so none of the three is expected in the list.
            HidDevices.PlugIn(0x04D8, 0xFEDD, "find-other-product");
            HidDevices.PlugIn(0x04D9, 0xFEDC, "find-other-vendor");
            PlugIn("find-pulled-out").Remove();

            IList<IPowerSplitterInterface> found = PowerSplitterInterfcaeControl.GetPowerSplitterInterfaces();
            // Boards from other tests may also be listed, so the checks use Contains and no count.
            // The serial numbers are read before Close, because a closed splitter is expected to
            // give empty strings.
            List<string> serialNumbers = found.Select(s => s.GetDeviceSerialNumber()).ToList();
            PowerSplitterInterfcaeControl.Close(found);

            Assert.Contains("find-1", serialNumbers);
            Assert.Contains("find-2", serialNumbers);
            Assert.DoesNotContain(serialNumbers, n => n.StartsWith("find-other") || n == "find-pulled-out");
        }

        [Fact]
        public void OpenByPathWrapsTheDeviceAtThatPath()
        {
            HidDevice board = PlugIn("path-1");
            // A second board gives the lookup a path it must not match. Paths differ only in the
            // device count at their end.
            PlugIn("path-2");

            Assert.Equal("path-1", new PowerSplitterHidDevice(board.DevicePath).GetDeviceSerialNumber());
        }

        [Fact]
        public void IdentityIsReadFromTheBoardThrowsWhenRefusedAndIsEmptyOnceClosed()
        {
            HidDevice board = PlugIn("identity");
            PowerSplitterHidDevice splitter = new PowerSplitterHidDevice(board);

            Assert.Equal("Bench power splitter maker", splitter.GetManufacturer());
            Assert.Equal("USB power splitter", splitter.GetProduct());
            Assert.Equal("identity", splitter.GetDeviceSerialNumber());

            board.Remove();
            // With the board out, the Read calls return false. Assert.Throws passes only when the
            // exception is exactly Exception, not a subclass of it.
            Assert.Throws<Exception>(() => splitter.GetManufacturer());
            Assert.Throws<Exception>(() => splitter.GetProduct());
            Assert.Throws<Exception>(() => splitter.GetDeviceSerialNumber());

            // The board is put back before Close, so the empty strings come from the closed
            // splitter and not from a missing board.
            board.Insert();
            splitter.Close();
            Assert.Equal("", splitter.GetManufacturer());
            Assert.Equal("", splitter.GetProduct());
            Assert.Equal("", splitter.GetDeviceSerialNumber());
        }

        [Fact]
        public void GetPortsReadsEachPortFromThePingReplyAndUnknownWhereThePingFails()
        {
            HidDevice board = PlugIn("ports");
            PowerSplitterHidDevice splitter = new PowerSplitterHidDevice(board);
            // Data[5] picks the switch and Data[6] 1 turns it on, so switches 0 and 2 give the
            // byte 0x05, read as Port1 and Port3 ON.
            Write(board, 0x0b, 0, 0, 0, 0, 0, 1);
            Write(board, 0x0b, 0, 0, 0, 0, 2, 1);

            IList<Port> ports = splitter.GetPorts();
            Assert.Equal(new[] { "Port1", "Port2", "Port3", "Port4", "Port5" }, ports.Select(p => p.PortName));
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, ports.Select(p => p.PortIndex));
            Assert.Equal(new[] { POWER.ON, POWER.OFF, POWER.ON, POWER.OFF, POWER.OFF }, ports.Select(p => p.CurrentPortPower));

            board.Remove();
            // With the board out the ping fails, and every port is expected to be UNKNOWN.
            Assert.All(splitter.GetPorts(), p => Assert.Equal(POWER.UNKNOWN, p.CurrentPortPower));
        }

        [Fact]
        public void SetPortPowerSwitchesTheBoardAndKeepsThePowerWhenItFails()
        {
            HidDevice board = PlugIn("one-port");
            PowerSplitterHidDevice splitter = new PowerSplitterHidDevice(board);
            IList<Port> entries = splitter.GetPorts();
            // This is a new Port with index 3, not taken from GetPorts. The test expects both it
            // and the listed entry at index 3 to change.
            Port port = new Port(3, "Port4");

            splitter.SetPortPower(port, POWER.ON);
            // Only switch 3 on gives 1 << 3 = 0x08.
            Assert.Equal(0x08, SwitchesOn(board));
            Assert.Equal(POWER.ON, port.CurrentPortPower);
            Assert.Equal(POWER.ON, entries[3].CurrentPortPower);

            board.Remove();
            splitter.SetPortPower(port, POWER.OFF);
            // After a failed single-port write, both Port objects are expected to stay ON. They do
            // not become OFF or UNKNOWN.
            Assert.Equal(POWER.ON, port.CurrentPortPower);
            Assert.Equal(POWER.ON, entries[3].CurrentPortPower);
        }

        [Fact]
        public void SetPowerOnAndOffSwitchAllFivePortsAndMarkFailedOnesUnknown()
        {
            HidDevice board = PlugIn("all-ports");
            PowerSplitterHidDevice splitter = new PowerSplitterHidDevice(board);
            IList<Port> ports = splitter.GetPorts();

            splitter.SetPowerON();
            // 0x1F has bits 0 to 4 set, so all five switches are on.
            Assert.Equal(0x1F, SwitchesOn(board));
            Assert.All(ports, p => Assert.Equal(POWER.ON, p.CurrentPortPower));
            board.Remove();
            splitter.SetPowerOFF();
            Assert.All(ports, p => Assert.Equal(POWER.UNKNOWN, p.CurrentPortPower));

            // Remove leaves the switch byte as it was, so the board still reads 0x1F here, and
            // this SetPowerOFF really changes it.
            board.Insert();
            splitter.SetPowerOFF();
            Assert.Equal(0, SwitchesOn(board));
            Assert.All(ports, p => Assert.Equal(POWER.OFF, p.CurrentPortPower));
            board.Remove();
            splitter.SetPowerON();
            Assert.All(ports, p => Assert.Equal(POWER.UNKNOWN, p.CurrentPortPower));
        }

        [Fact]
        public async Task RawCommandsSwitchTheBoardAndReturnOneWhenNotWritten()
        {
            HidDevice board = PlugIn("raw");
            PowerSplitterHidDevice splitter = new PowerSplitterHidDevice(board);

            // A return of 0 means written. 0x02 is bit 1, so switch 1 is on.
            Assert.Equal(0u, splitter.SwitchOn(1));
            Assert.Equal(0x02, SwitchesOn(board));
            // PulseOff runs on another task so the test can poll the board while the call is
            // running. It expects the switch to be off during the call and back on (0x02) after
            // the call returns.
            Task<uint> pulse = Task.Run(() => splitter.PulseOff(1, 1000));
            Assert.True(SpinWait.SpinUntil(() => SwitchesOn(board) == 0, 1000), "off during the pulse");
            Assert.Equal(0u, await pulse);
            Assert.Equal(0x02, SwitchesOn(board));
            Assert.Equal(0u, splitter.SwitchOff(1));
            Assert.Equal(0, SwitchesOn(board));

            board.Remove();
            // With the board out, each raw command is expected to return 1, even the pulse with 0
            // as its second argument.
            Assert.Equal(1u, splitter.SwitchOn(1));
            Assert.Equal(1u, splitter.SwitchOff(1));
            Assert.Equal(1u, splitter.PulseOff(1, 0));
        }

        [Fact]
        public void PullingOutAndPuttingBackRaiseTheEvents()
        {
            HidDevice board = PlugIn("events");
            PowerSplitterHidDevice splitter = new PowerSplitterHidDevice(board);
            List<string> raised = new List<string>();
            // The handlers go on the splitter. The board raises Removed and Inserted only while
            // MonitorDeviceEvents is true, so the events arrive here only if that flag has been
            // set.
            splitter.OnDeviceRemoved += () => raised.Add("removed");
            splitter.OnDeviceInserted += () => raised.Add("inserted");

            board.Remove();
            board.Insert();
            Assert.Equal(new[] { "removed", "inserted" }, raised);
        }

        [Fact]
        public void CloseReleasesEachSplitterAndIgnoresNull()
        {
            HidDevice board = PlugIn("release-1");
            PowerSplitterHidDevice one = new PowerSplitterHidDevice(board);
            PowerSplitterHidDevice two = new PowerSplitterHidDevice(PlugIn("release-2"));
            PowerSplitterHidDevice three = new PowerSplitterHidDevice(PlugIn("release-3"));

            PowerSplitterInterfcaeControl.Close(one);
            PowerSplitterInterfcaeControl.Close(new List<IPowerSplitterInterface> { two, three });
            // The casts pick an overload for null, which would otherwise match both Close methods.
            PowerSplitterInterfcaeControl.Close((IPowerSplitterInterface)null);
            PowerSplitterInterfcaeControl.Close((IList<IPowerSplitterInterface>)null);

            Assert.True(one.Disposed && two.Disposed && three.Disposed);
            // The test checks that closing the splitter also left the board's HidDevice closed.
            Assert.False(board.IsOpen);
        }
    }
}
