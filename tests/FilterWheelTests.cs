/*
 * Exercises the FilterWheel driver against the simulated FLI wheels, with the ASCOM_DATA
 * environment variable pointed at a new temporary folder, where the trace test later looks for its
 * log. Most tests pick a wheel with the SetDeviceName action, connect, and check names, positions,
 * homing, the setup dialog, tracing and the unimplemented commands; Position is polled because it
 * reads -1 until a move ends. The last test hosts a recorder at the server endpoint and checks the
 * exact calls the driver sends it. Tests run one at a time, and several put back the profile
 * values they change, because that state is shared.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ASCOM;
using ASCOM.FLI;
using ASCOM.Utilities;
using FLI.Server.Contracts;
using FLISharp;
using Xunit;

// The driver keeps its device list, the simulated wheels and the profile in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FilterWheelTests
{
    private const string DriverId = "ASCOM.FLI.FilterWheel";
    /// <summary>
    /// A new GUID per run, so each run starts from an empty folder.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "fli-tests-" + Guid.NewGuid());

    static FilterWheelTests()
    {
        Environment.SetEnvironmentVariable("ASCOM_DATA", DataFolder);
    }

    private static void SetProfile(string name, string value)
    {
        using (var profile = new Profile { DeviceType = "FilterWheel" })
        {
            profile.WriteValue(DriverId, name, value);
        }
    }

    /// <summary>
    /// The device string is "file;domain", e.g. "flifil0;514", where 514 is 0x0202, the first
    /// simulated wheel's domain; "flifil1;1026" is 0x0402.
    /// </summary>
    private static FilterWheel Connect(string device)
    {
        var wheel = new FilterWheel();
        wheel.Action("SetDeviceName", device);
        wheel.Connected = true;
        Assert.True(wheel.Connected);
        return wheel;
    }

    private static short WaitForPosition(FilterWheel wheel)
    {
        // SpinUntil gives false after 5000 ms without a slot, which fails the test instead of
        // hanging it.
        Assert.True(SpinWait.SpinUntil(() => wheel.Position != -1, 5000));
        return wheel.Position;
    }

    [Fact]
    public void RegisterAddsBothIdsAndUnregisterRemovesThem()
    {
        var ids = new[] { DriverId, "ASCOM.FLI.FilterWheel2" };
        using (var profile = new Profile { DeviceType = "FilterWheel" })
        {
            FilterWheel.RegisterASCOM(typeof(FilterWheel));
            Assert.All(ids, id => Assert.Equal("ASCOM FilterWheel Driver for FLI", profile.GetValue(id, "", "", null)));
            FilterWheel.UnregisterASCOM(typeof(FilterWheel));
            Assert.All(ids, id => Assert.Null(profile.GetValue(id, "", "", null)));
        }
    }

    [Fact]
    public void CreatingListsUsbWheelsAndSerialOnesOnlyWithScanSerial()
    {
        SetProfile("ScanSerial", "False");
        var wheel = new FilterWheel();
        // With ScanSerial off, only wheels whose domain low byte is 0x02 are listed; COM1 has low
        // byte 0x05 and appears only once serial scanning is on.
        Assert.Equal("flifil0;flifil1", wheel.Action("GetDeviceNames", ""));
        Assert.EndsWith("libfli: stand-in 1.0", wheel.DriverInfo);

        SetProfile("ScanSerial", "True");
        Assert.Equal("flifil0;flifil1;COM1", new FilterWheel().Action("GetDeviceNames", ""));
        // Put back so later tests see only the two USB wheels.
        SetProfile("ScanSerial", "False");
    }

    [Fact]
    public void ActionsChooseTheWheelByIndexOrNameAndRejectOthers()
    {
        var wheel = new FilterWheel();
        // Index 1 is the second listed wheel, flifil1, whose first filter is L.
        wheel.Action("SetDeviceId", "1");
        wheel.Connected = true;
        Assert.Equal("L", wheel.Names[0]);
        wheel.Connected = false;

        wheel.Action("SetDeviceName", "flifil0;514");
        wheel.Connected = true;
        Assert.Equal("Clear", wheel.Names[0]);
        wheel.Connected = false;

        Assert.Throws<ActionNotImplementedException>(() => wheel.Action("Park", ""));
    }

    [Fact]
    public void ConnectTakesTheSavedWheelElseTheFirstAndMovesToSlotZero()
    {
        // With no saved name, connecting is expected to take the first wheel, flifil0.
        SetProfile("DeviceName", "");
        var first = new FilterWheel { Connected = true };
        Assert.Equal("Clear", first.Names[0]);
        first.Position = 2;
        WaitForPosition(first);
        // Choosing wheel 1 while connected is expected to be kept, so the next driver opens
        // flifil1 and reads slot 0 right after connecting, although flifil0 was left at slot 2.
        first.Action("SetDeviceId", "1");
        first.Connected = false;
        Assert.False(first.Connected);

        var saved = new FilterWheel { Connected = true };
        Assert.Equal("L", saved.Names[0]);
        Assert.Equal(0, saved.Position);
        saved.Connected = false;
    }

    [Fact]
    public void NamesAndFocusOffsetsComeFromTheWheel()
    {
        var wheel = Connect("flifil1;1026");
        Assert.Equal(new[] { "L", "R", "G", "B", "Ha", "OIII", "SII" }, wheel.Names);
        // new int[7] is seven zeros, one per slot of flifil1.
        Assert.Equal(new int[7], wheel.FocusOffsets);
        wheel.Connected = false;
    }

    [Fact]
    public void PositionMovesInTheBackgroundAndChecksRangeAndConnection()
    {
        var wheel = Connect("flifil0;514");
        wheel.Position = 3;
        // Read just after the set, the move is still running: from slot 0 to 3 takes 3 × 40 = 120
        // ms on the simulated wheel.
        Assert.Equal(-1, wheel.Position);
        Assert.Equal(3, WaitForPosition(wheel));
        // flifil0 has five slots, 0 to 4, so 5 is out of range.
        Assert.Throws<InvalidValueException>(() => wheel.Position = 5);
        wheel.Connected = false;
        Assert.Throws<NotConnectedException>(() => wheel.Position);

        // A wheel that stops answering disconnects the driver, also when it homes on disconnect.
        wheel = Connect("flifil0;514");
        wheel.HomeOnDisconnect = true;
        // Closing the driver's handle behind its back makes every later call on it fail with the
        // no-device error.
        Wrapper.Close((int)typeof(FilterWheel).GetField("_dev", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wheel));
        // Run on a task with a timeout, so a driver that hangs while homing on disconnect fails
        // the test instead of blocking it.
        Assert.True(Task.Run(() => Assert.Throws<NotConnectedException>(() => wheel.Position)).Wait(5000));
        Assert.False(wheel.Connected);
        SetProfile("HomeOnDisconnect", "False");
    }

    [Fact]
    public void DisconnectDuringAMoveReturns()
    {
        var wheel = Connect("flifil0;514");
        wheel.Position = 4;
        // Disconnects during a four-slot move, 4 × 40 = 160 ms on the simulated wheel, and must
        // finish within 5 seconds.
        Assert.True(Task.Run(() => wheel.Connected = false).Wait(5000));
        Assert.False(wheel.Connected);
    }

    [Fact]
    public void HomeDrivesTheWheelToSlotZeroAndReportsItsStatus()
    {
        var wheel = Connect("flifil0;514");
        wheel.Position = 3;
        Assert.Equal(3, WaitForPosition(wheel));
        var reports = new ConcurrentQueue<string>();
        var done = new ManualResetEventSlim();
        // Home takes a report callback and a done callback; the simulated wheel reaches slot 0
        // only when it is queried at least 1000 ms after homing starts.
        wheel.Home(reports.Enqueue, done.Set);
        Assert.True(done.Wait(5000));
        Assert.DoesNotContain(reports, r => r.Contains("not found"));
        Assert.Contains("HOMED", reports.Last());
        Assert.Equal(0, wheel.Position);
        wheel.Connected = false;
    }

    [Fact]
    public void SetupDialogRenamesAFilterOfTheConnectedWheel()
    {
        var wheel = Connect("flifil0;514");
        wheel.Connected = true;
        var rows = 0;
        EventHandler idle = null;
        // SetupDialog blocks this thread in a modal loop, so the test drives the dialog from
        // Application.Idle: another form that opens first is closed, and the setup form gets a new
        // name in row 1 and an OK click.
        idle = (sender, e) =>
        {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault();
            if (form is SetupDialogForm dialog)
            {
                // Unhooked first, so the handler does not act again while the dialog closes.
                Application.Idle -= idle;
                var grid = dialog.Controls.OfType<DataGridView>().Single();
                rows = grid.Rows.Count;
                grid.Rows[1].Cells[2].Value = "Rouge";
                ((Button)dialog.AcceptButton).PerformClick();
            }
            else
            {
                form?.Close(); // the note that the wheel is already connected
            }
        };
        Application.Idle += idle;
        wheel.SetupDialog();
        // flifil0 has five filters, one row each.
        Assert.Equal(5, rows);

        var again = Connect("flifil0;514");
        // A second driver on the same wheel is expected to see the renamed slot, so the name given
        // in the dialog outlives the first driver.
        Assert.Equal(new[] { "Clear", "Rouge", "Green" }, again.Names.Take(3));
        again.Connected = false;
        wheel.Connected = false;
    }

    [Fact]
    public void TraceLevelInTheProfileTurnsTheTraceOn()
    {
        var log = Path.Combine(DataFolder, "Logs", "FLI.FW.txt");
        // A new FilterWheel is created after each setting, so only the action made while the value
        // is True is expected in the log.
        SetProfile("Trace Level", "False");
        Assert.Throws<ActionNotImplementedException>(() => new FilterWheel().Action("Untraced", ""));
        SetProfile("Trace Level", "True");
        Assert.Throws<ActionNotImplementedException>(() => new FilterWheel().Action("Traced", ""));
        SetProfile("Trace Level", "False");

        var text = File.ReadAllText(log);
        Assert.Contains("Action Traced", text);
        Assert.DoesNotContain("Untraced", text);
    }

    [Fact]
    public void CommandsNeedAConnectionAndAreNotImplemented()
    {
        var wheel = new FilterWheel();
        Assert.Throws<NotConnectedException>(() => wheel.CommandBlind("x", true));
        Assert.Throws<NotConnectedException>(() => wheel.CommandBool("x", true));
        Assert.Throws<NotConnectedException>(() => wheel.CommandString("x", true));
        wheel.Connected = true;
        Assert.Throws<MethodNotImplementedException>(() => wheel.CommandBlind("x", true));
        Assert.Throws<MethodNotImplementedException>(() => wheel.CommandBool("x", true));
        Assert.Throws<MethodNotImplementedException>(() => wheel.CommandString("x", true));
        wheel.Connected = false;
    }

    public class ServerRecorder : MarshalByRefObject, IFliCallback
    {
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

        public void ConnectFilterWheel(bool connected) => Calls.Enqueue($"Connect {connected}");

        public void SetFilterWheelAvailable(bool available) => Calls.Enqueue($"Available {available}");

        public void SetFilterWheelNames(string[] names) => Calls.Enqueue("Names " + string.Join(",", names));

        public void SetFilterWheelPos(int position) => Calls.Enqueue($"Pos {position}");
    }

    [Fact]
    public void TheServerHearsConnectMovesAndDisconnect()
    {
        var recorder = new ServerRecorder();
        // Named "recorder" because a server channel with the default name "tcp" would satisfy the
        // driver's GetChannel("tcp") check, and no client channel would then be registered for its
        // outgoing calls.
        var properties = new Hashtable { ["name"] = "recorder", ["port"] = ScsServiceDriverBase<IFliCallback>.ServerPort, ["bindTo"] = "127.0.0.1" };
        var channel = new TcpServerChannel(properties, null);
        ChannelServices.RegisterChannel(channel, false);
        RemotingServices.Marshal(recorder, ScsServiceDriverBase<IFliCallback>.ServerObjectUri);
        try
        {
            var wheel = Connect("flifil1;1026");
            wheel.Position = 3;
            Assert.True(SpinWait.SpinUntil(() => recorder.Calls.Contains("Pos 3"), 5000));
            wheel.Connected = false;
        }
        finally
        {
            // Done even when the test fails, so the port and the channel are free for later runs.
            RemotingServices.Disconnect(recorder);
            ChannelServices.UnregisterChannel(channel);
        }

        // The exact order is expected: connect, availability and the seven names, slot 0 reached
        // on connect, the move to 3, then disconnect and unavailability.
        var expected = new[] { "Connect True", "Available True", "Names L,R,G,B,Ha,OIII,SII", "Pos 0", "Pos 3", "Connect False", "Available False" };
        Assert.Equal(expected, recorder.Calls);
    }
}
