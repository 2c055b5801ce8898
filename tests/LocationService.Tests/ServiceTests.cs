/*
 * xUnit tests that run the service through StandIn: they start and stop it with OnStart/OnStop and
 * open or close a session by creating or deleting a file. They then check the StandIn log, the
 * NMEA text relayed to the device file, the registry settings and named events. Each test owns a
 * StandIn, whose Dispose stops the service and removes its folder and settings key. Every wait
 * polls with StandIn.WaitFor instead of sleeping for a fixed time.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using Brimeto.LocationService.Svc.WinDesk;
using Microsoft.Win32;
using Xunit;

public class ServiceTests
{
    /// <summary>
    /// Writes port mode 1 and the port name under the settings key. The StandIn constructor deletes
    /// that key, so call this after constructing StandIn and before Start.
    /// </summary>
    static void UseSpecifiedPort(string portName)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(StandIn.Setting("SettingsKey")))
        {
            key.SetValue(StandIn.Setting("PortModeValue"), 1);
            key.SetValue(StandIn.Setting("PortNameValue"), portName);
        }
    }

    [Fact]
    public void ServiceGetsReadyAndStops()
    {
        using (StandIn standIn = new StandIn())
        {
            standIn.Start();
            // Ready means the named event exists and is signalled.
            Assert.True(StandIn.WaitFor(() => standIn.Ready));
            Assert.Contains("device enabled", standIn.Log);
            Assert.Contains("session opened on " + StandIn.DeviceFile, standIn.Log);

            Stopwatch watch = Stopwatch.StartNew();
            standIn.Stop();
            // Stop must return within 5 s of being called.
            Assert.True(watch.ElapsedMilliseconds < 5000);
            // The surrounding newlines match only a log line that is exactly "close", so "serial
            // close" does not count.
            Assert.Contains("\nclose\n", standIn.Log);
            // The service must clear its worker thread field when it stops.
            Assert.Null(standIn.Service.service_Thread);
        }
    }

    [Fact]
    public void ServiceWithoutTheDeviceRetriesAndIsNotReady()
    {
        // With device false, no hardware-id file is written.
        using (StandIn standIn = new StandIn(device: false))
        {
            standIn.Start();
            // Three or more entries show that the service keeps retrying rather than giving up
            // after one attempt.
            Assert.True(StandIn.WaitFor(() => Regex.Matches(standIn.Log, "device list: no device").Count >= 3));
            Assert.False(standIn.Ready);
            Assert.DoesNotContain("session opened", standIn.Log);
        }
    }

    [Fact]
    public void SessionConfiguresTheReceiverRelaysAndReconnects()
    {
        using (StandIn standIn = new StandIn())
        {
            UseSpecifiedPort("GNSS receiver (COM3)");
            standIn.Start();
            Assert.True(StandIn.WaitFor(() => standIn.Ready));

            standIn.Session(true);
            Assert.True(StandIn.WaitFor(() => standIn.Relayed.Contains("$GPGGA") && standIn.Relayed.Contains("$GPRMC")));
            // OpenExisting throws if the service never created the event; the wait succeeds once
            // the event is no longer signalled.
            using (EventWaitHandle dataEvent = EventWaitHandle.OpenExisting(StandIn.Token(11774)))
                Assert.True(StandIn.WaitFor(() => !dataEvent.WaitOne(0)));
            Assert.Contains("receiver at 115200 baud, protocols in 0x1 out 0x3", standIn.Log);
            // The six NMEA messages of class F0 whose rates the service must set.
            foreach (string id in new[] { "00", "02", "04", "05", "07", "08" })
                Assert.Contains("receiver rate of F0 " + id + " set", standIn.Log);
            // The whole relayed text must consist of complete GGA or RMC sentences, each ending in
            // a two-hex-digit checksum and CRLF, such as "$GPGGA,…*4F\r\n"; any other sentence or
            // a partial line fails the match.
            Assert.Matches(@"^(\$GP(GGA|RMC),[^*]*\*[0-9A-F]{2}\r\n)+$", standIn.Relayed);

            standIn.Session(false);
            Assert.True(StandIn.WaitFor(() => standIn.Log.EndsWith("serial close\n")));
            // These values are recorded before reopening so the next wait only succeeds on a new
            // open and newly relayed data.
            int relayed = standIn.Relayed.Length;
            int opened = Regex.Matches(standIn.Log, "serial open COM3 at 115200\n").Count;

            standIn.Session(true);
            Assert.True(StandIn.WaitFor(() => Regex.Matches(standIn.Log, "serial open COM3 at 115200\n").Count > opened
                && standIn.Relayed.Length > relayed));

            // Stopping in session closes the port too, so no read thread outlives the service.
            standIn.Stop();
            // The port must close immediately before the service's own close line.
            Assert.Contains("serial close\nclose\n", standIn.Log);
        }
    }

    [Fact]
    public void SearchModeSavesTheFoundPortAndSpeed()
    {
        using (StandIn standIn = new StandIn())
        {
            const string port = "GNSS receiver (COM3)";
            // Mode 2 makes the service search for the port instead of using a named one.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(StandIn.Setting("SettingsKey")))
                key.SetValue(StandIn.Setting("PortModeValue"), 2);
            using (RegistryKey arbiter = Registry.LocalMachine.CreateSubKey(StandIn.Token(11039)))
                arbiter.SetValue("port", port);
            using (RegistryKey devices = Registry.LocalMachine.CreateSubKey(StandIn.Token(11225)))
            {
                devices.CreateSubKey("device").Close();
                // The device subkey holds the port under the value these tokens name, matching the
                // port set under the other key.
                using (RegistryKey parameters = devices.CreateSubKey("device" + StandIn.Token(10989)))
                    parameters.SetValue(StandIn.Token(10496), port);
            }
            standIn.Start();
            Assert.True(StandIn.WaitFor(() => standIn.Ready));

            standIn.Session(true);
            Assert.True(StandIn.WaitFor(() => standIn.Relayed.Contains("$GPGGA")));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StandIn.Setting("SettingsKey")))
            {
                Assert.Equal(port, key.GetValue(StandIn.Setting("PortNameValue")));
                // Passes only if the speed was stored as an integer value rather than a string.
                Assert.Equal(115200, key.GetValue(StandIn.Setting("BaudRateValue")));
            }
            // These keys lie outside the settings key, which is the only key Dispose removes.
            Registry.LocalMachine.DeleteSubKeyTree(StandIn.Token(11039));
            Registry.LocalMachine.DeleteSubKeyTree(StandIn.Token(11225));
        }
    }

    [Fact]
    public void ReceiverWhereNothingProbesLeavesTheServiceIdle()
    {
        using (StandIn standIn = new StandIn(receiver: "COM4 9600"))
        {
            UseSpecifiedPort("GNSS receiver (COM3)");
            standIn.Start();
            Assert.True(StandIn.WaitFor(() => standIn.Ready));

            standIn.Session(true);
            // The service should make three refused opens, each at any baud rate, before it stops
            // trying.
            Assert.True(StandIn.WaitFor(() => Regex.Matches(standIn.Log, "serial open COM3 at \\d+ refused").Count == 3));
            Assert.True(StandIn.WaitFor(() => standIn.Service.service_State == PrivoLor.EServiceState.eIdle));
            Assert.Equal("", standIn.Relayed);
        }
    }

    [Theory]
    [InlineData("COM3 9600 57600", "receiver refused 115200 baud")]
    [InlineData("COM3 9600 0 57600", "serial open COM3 at 115200 refused")]
    public void ReceiverThatCannotWorkAt115200IsGivenUpAndTheServiceGoesIdle(string receiver, string refusal)
    {
        using (StandIn standIn = new StandIn(receiver: receiver))
        {
            UseSpecifiedPort("GNSS receiver (COM3)");
            standIn.Start();
            Assert.True(StandIn.WaitFor(() => standIn.Ready));

            standIn.Session(true);
            Assert.True(StandIn.WaitFor(() => standIn.Log.Contains(refusal)));
            // This case gets 30 s instead of the default 15 s, since it must also try 38400 before
            // going idle.
            Assert.True(StandIn.WaitFor(() => standIn.Log.Contains("serial open COM3 at 38400\n")
                && standIn.Service.service_State == PrivoLor.EServiceState.eIdle, 30000));
            Assert.Equal("", standIn.Relayed);
        }
    }
}
