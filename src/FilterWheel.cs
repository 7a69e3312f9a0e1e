/*
 * Implements an ASCOM filter wheel driver for FLI wheels by calling native library functions
 * through Wrapper and reporting state to a server through the base class's proxy. The constructor
 * loads the profile settings and enumerates the attached wheels into a static list. Setting
 * Connected to true opens the chosen entry, reads its filter names (overlaid by custom names
 * stored per serial number), moves to slot 0 and connects to the server. Position changes and
 * homing each run on a background task; `_movingTask` and `_movingCts` are shared under `_sync`,
 * and each task clears them when it finishes. Disconnect can return the wheel to slot 0 first,
 * saves settings, waits for any running move and closes the device handle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using FLI.Server.Contracts;
using FLISharp;

namespace ASCOM.FLI
{

    /// <summary>
    /// COM-visible driver class; the fixed Guid is its COM identity, and no class interface is
    /// generated, so COM clients reach it only through the interfaces it implements.
    /// </summary>
    [Guid("5f86c670-b20b-4a39-a868-8fff72918b88")]
    [ClassInterface(ClassInterfaceType.None)]
    public class FilterWheel : ScsServiceDriverBase<IFliCallback>, IFilterWheelV2, IAscomFilterWheelDriver
    {
        #region Constructor

        public FilterWheel()
        {
            // -1 means no position has been read yet; the field is only updated by the position
            // getter and by the value passed along after a move.
            _fwPosition = -1;

            _sync = new object();

            // Starts empty and is refilled from the device on each successful Connect, so position
            // range checks fail until then.
            WheelNames = new List<FilterWheelItem>();

            // Routes the library's logging hooks to this driver's log, so messages from Wrapper
            // calls appear in the same trace.
            Prelude.LogError = LogError;
            Prelude.LogErrorMsg = LogError;
            Prelude.LogMessage = LogMessage;

            // Profile settings must be loaded before enumeration, because ScanSerial decides
            // whether the second domain is scanned below.
            ReadProfile();

            var ver = GetType().Assembly.GetName().Version;

            // A non-zero result from the library call leaves the version as "unknown"; DriverInfo
            // reports this string later.
            _libVersion = Wrapper.GetLibVersion(out var libVersion) == 0 ? libVersion : "unknown";
            LogMessage($"VERSION: v.{_libVersion} - ({ver})");
            LogMessage("Starting initialization");
            IsConnected = false;

            try
            {
                // ListNames is static, so each new driver instance throws away the list built by
                // earlier instances and rebuilds it here.
                ListNames.Clear();
                // If this enumeration throws, the catch below logs it and the second domain is not
                // scanned at all.
                EnumerateFilterWheels(514);
                if (ScanSerial)
                {
                    LogMessage("Scanning Serial ports...If it hangs here - set ScanSerial = False");
                    // The second domain is scanned only on request, and its results are appended
                    // after those of the first, so index 0 in ListNames is still a first-domain
                    // entry when one was found.
                    EnumerateFilterWheels(517);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            LogMessage("Completed initialisation");
        }

        #endregion

        #region Private Implementation

        /// <summary>
        /// Runs once when the type is first used, before any instance exists; a failure to set the
        /// DPI mode is ignored so driver creation still succeeds.
        /// </summary>
        static FilterWheel()
        {
            try
            {
                Win32.SetProcessDpiAwareness(Win32.PROCESS_DPI_AWARENESS.PROCESS_DPI_UNAWARE);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Native device handle; -1 means no device is open, and Connect, Disconnect and the move
        /// tasks all check or reset it.
        /// </summary>
        int _dev = -1;

        /// <summary>
        /// Guard at the top of the members that need an open device; the caller's member name is
        /// put into the exception when not connected.
        /// </summary>
        private void CheckConnected([CallerMemberName] string function = "")
        {
            if (!IsConnected)
            {
                throw new NotConnectedException(function);
            }
        }

        #endregion Private Implementation

        #region ASCOM Registration

        /// <summary>
        /// Both driver ids are registered under the same description. With bRegister false both
        /// are removed.
        /// </summary>
        private static void RegUnregASCOM(bool bRegister)
        {
            // Each driver id gets its own Profile instance with the device type set before the
            // Register or Unregister call.
            using (var profile = new Profile())
            {
                profile.DeviceType = StrFilterWheel;
                if (bRegister)
                {
                    profile.Register(DriverId, DriverDescription);
                }
                else
                {
                    profile.Unregister(DriverId);
                }
            }

            using (var profile = new Profile())
            {
                profile.DeviceType = StrFilterWheel;
                if (bRegister)
                {
                    profile.Register("ASCOM.FLI.FilterWheel2", DriverDescription);
                }
                else
                {
                    profile.Unregister("ASCOM.FLI.FilterWheel2");
                }
            }
        }

        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            RegUnregASCOM(true);
        }

        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            RegUnregASCOM(false);
        }

        #endregion

        #region Profile and custom names

        /// <summary>
        /// Overlays stored custom names onto the wheel slots, keyed by slot index under a subkey
        /// named by the device serial number, so two wheels with different serials keep separate
        /// names. Blank stored values leave a slot's AltName unchanged. It must run after
        /// GetFilterWheelNames, since it only walks the slots already in WheelNames.
        /// </summary>
        private void ReadCustomWheelNames()
        {
            using (var profile = new Profile())
            {
                profile.DeviceType = StrFilterWheel;

                for (var i = 0; i < WheelNames.Count; i++)
                {
                    var name = profile.GetValue(DriverId, $"Name-{i}", DeviceSerialNo, string.Empty);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        WheelNames[i].AltName = name;
                    }
                }
            }
        }

        /// <summary>
        /// Writes every slot's AltName under the serial-number subkey; called after the setup
        /// dialog and on disconnect, so edits survive to the next Connect of the same wheel.
        /// </summary>
        private void WriteCustomWheelNames()
        {
            using (var profile = new Profile())
            {
                profile.DeviceType = StrFilterWheel;

                for (var i = 0; i < WheelNames.Count; i++)
                {
                    profile.WriteValue(DriverId, $"Name-{i}", WheelNames[i].AltName, DeviceSerialNo);
                }
            }
        }

        private const string TraceStateProfileName = "Trace Level";
        /// <summary>
        /// Boolean defaults are stored as text, matching the Convert.ToBoolean parsing in
        /// ReadProfile.
        /// </summary>
        private static readonly string TraceStateDefault = false.ToString();

        private const string ScanSerialProfileName = "ScanSerial";
        private static readonly string ScanSerialDefault = false.ToString();

        private const string HomeOnDisconnectProfileName = "HomeOnDisconnect";
        private static readonly string HomeOnDisconnectDefault = false.ToString();

        private const string DeviceNameProfileName = "DeviceName";
        private const string DeviceNameDefault = "";
        /// <summary>
        /// Domain of the selected device; Connect passes it to Wrapper.Open and derives the
        /// high-speed flag from its upper byte.
        /// </summary>
        internal int DeviceDomain { get; set; }

        private const string DeviceDomainProfileName = "DeviceDomain";
        /// <summary>
        /// The default domain is the same one the constructor always enumerates first.
        /// </summary>
        private static readonly string DeviceDomainDefault = 514.ToString();

        /// <summary>
        /// Read the device configuration from the ASCOM Profile store
        /// </summary>
        protected override void ReadProfile(ASCOM.Utilities.Profile driverProfile)
        {
            // A null profile leaves every setting at its current value.
            if (driverProfile == null)
            {
                return;
            }

            driverProfile.DeviceType = StrFilterWheel;
            IsLogEnabled = Convert.ToBoolean(driverProfile.GetValue(DriverId, TraceStateProfileName, string.Empty, TraceStateDefault));
            ScanSerial = Convert.ToBoolean(driverProfile.GetValue(DriverId, ScanSerialProfileName, string.Empty, ScanSerialDefault));
            HomeOnDisconnect = Convert.ToBoolean(driverProfile.GetValue(DriverId, HomeOnDisconnectProfileName, string.Empty, HomeOnDisconnectDefault));
            DeviceName = driverProfile.GetValue(DriverId, DeviceNameProfileName, string.Empty, DeviceNameDefault);
            // Convert.ToInt32 throws if the stored domain text is not a number.
            DeviceDomain = Convert.ToInt32(driverProfile.GetValue(DriverId, DeviceDomainProfileName, string.Empty, DeviceDomainDefault));
        }

        /// <summary>
        /// Write the device configuration to the  ASCOM  Profile store
        /// </summary>
        protected override void WriteProfile(ASCOM.Utilities.Profile driverProfile)
        {
            if (driverProfile == null)
            {
                return;
            }

            driverProfile.DeviceType = StrFilterWheel;
            driverProfile.WriteValue(DriverId, TraceStateProfileName, IsLogEnabled.ToString());
            driverProfile.WriteValue(DriverId, ScanSerialProfileName, ScanSerial.ToString());
            driverProfile.WriteValue(DriverId, HomeOnDisconnectProfileName, HomeOnDisconnect.ToString());
            driverProfile.WriteValue(DriverId, DeviceNameProfileName, DeviceName);
            driverProfile.WriteValue(DriverId, DeviceDomainProfileName, DeviceDomain.ToString());
        }

        #endregion

        #region Fields

        private const string StrFilterWheel = "FilterWheel";
        private const string DriverId = "ASCOM.FLI.FilterWheel";
        private const string DriverDescription = "ASCOM FilterWheel Driver for FLI";
        private const string StrCommunicationsErrorWithFilterWheelDisconnecting = "Communications error with filter wheel, disconnecting";
        private readonly object _sync;
        /// <summary>
        /// Static list of enumerated devices as (file, name, domain), shared by every instance;
        /// Action and Connect select devices by index or by file.
        /// </summary>
        internal static readonly List<(string File, string Name, int Domain)> ListNames = new List<(string File, string Name, int Domain)>();
        internal bool IsConnected { get; private set; }
        protected override string LogName => "FLI.FW";
        protected override AscomDriver AscomDriver => AscomDriver.FilterWheel;
        internal bool ScanSerial { get; set; }
        internal bool HomeOnDisconnect { get; set; }
        internal string DeviceName { get; set; }
        internal string DeviceSerialNo { get; private set; }
        /// <summary>
        /// Set only at the end of a successful Connect and cleared by any real change of the
        /// Connected state.
        /// </summary>
        internal static FilterWheel CurrentFilterWheel { get; set; }
        internal List<FilterWheelItem> WheelNames { get; }
        private readonly string _libVersion;
        /// <summary>
        /// Last position read from or reported by the wheel; passed by reference to
        /// SendMessageToServer after each move.
        /// </summary>
        private short _fwPosition;
        /// <summary>
        /// True when the connected domain's upper byte is 0x400; in that mode the position setter
        /// skips its pre-read and MoveSlot reports the requested slot instead of reading it back.
        /// </summary>
        private bool _highSpeed;
        private string _deviceModel;
        private int _filterCount;
        private Task _movingTask;
        /// <summary>
        /// Non-null from the start of a move or home until DisposeMovingResources; Home uses it to
        /// refuse a second start.
        /// </summary>
        private CancellationTokenSource _movingCts;

        #endregion

        #region IFilterWheel Members

        #region ActionList
        private const string StrGetDeviceNames = "GetDeviceNames";
        private const string StrSetDeviceName = "SetDeviceName";
        private const string StrSetDeviceId = "SetDeviceId";

        /// <summary>
        /// The only action names Action accepts; the same list object is returned by
        /// SupportedActions.
        /// </summary>
        private static readonly ArrayList SupportedActionsList = new ArrayList
        {
            StrGetDeviceNames,
            StrSetDeviceName,
            StrSetDeviceId
        };

        #endregion

        public string Description
        {
            get
            {
                LogMessage(DriverDescription);
                return DriverDescription;
            }
        }

        public string DriverInfo
        {
            get
            {
                var ver = Assembly.GetExecutingAssembly().GetName().Version;
                var info = "Version: " + string.Format(CultureInfo.InvariantCulture, "{0}.{1}", ver.Major, ver.Minor) + ", libfli: " + _libVersion;
                LogMessage(info);
                return info;
            }
        }

        public string DriverVersion
        {
            get
            {
                Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                var info = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", ver.Major, ver.Minor);
                LogMessage(info);
                return info;
            }
        }

        public short InterfaceVersion
        {
            get
            {
                LogMessage("2");
                return 2;
            }
        }

        public string Name
        {
            get
            {
                LogMessage("FLI Filter Wheel driver");
                return "FLI Filter Wheel driver";
            }
        }

        public ArrayList SupportedActions
        {
            get
            {
                LogMessage(string.Join(",", SupportedActionsList.ToArray()));
                return SupportedActionsList;
            }
        }

        /// <summary>
        /// A move or home is in progress exactly while `_movingTask` is set, since both tasks clear
        /// it on completion.
        /// </summary>
        private bool IsMoving()
        {
            lock (_sync)
            {
                return _movingTask != null;
            }
        }

        /// <summary>
        /// While the dialog is open, ServerCommand is false and is restored in the finally block
        /// whatever the dialog returns.
        /// </summary>
        public void SetupDialog()
        {
            if (IsConnected)
            {
                MessageBox.Show(@"Already connected, just press OK");
            }

            ServerCommand = false;
            using (var form = new SetupDialogForm())
            {
                try
                {
                    // Any result other than OK returns before the names are written, so cancelled
                    // edits are not saved; an exception from the dialog is logged and still
                    // reaches the write below.
                    if (form.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                finally
                {
                    ServerCommand = true;
                }

                WriteCustomWheelNames();
            }
        }

        /// <summary>
        /// Forwards to FilterWheelNames, so custom names are returned when set.
        /// </summary>
        public string[] Names
        {
            get { return FilterWheelNames; }
        }

        public string Action(string actionName, string actionParameters)
        {
            if (SupportedActionsList.Contains(actionName))
            {
                switch (actionName)
                {
                    case StrGetDeviceNames:

                        // Returns the device files in ListNames order joined by semicolons; the
                        // position of a file in this string is the index SetDeviceId expects.
                        return string.Join(";", ListNames.Select(x => x.File));

                    // Parameters are "file" or "file;domain". For example "dev1;1026" gives
                    // DeviceName "dev1" and DeviceDomain 1026, while "dev1;abc" gives domain 0; an
                    // empty parameter leaves both reset. Nothing is reopened here, and Connect
                    // uses the values on the next connection.
                    case StrSetDeviceName:
                        DeviceName = "";
                        DeviceDomain = 0;
                        if (!string.IsNullOrWhiteSpace(actionParameters))
                        {
                            var parts = actionParameters.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length == 1)
                            {
                                DeviceName = parts[0];
                            }
                            else if (parts.Length > 1)
                            {
                                DeviceName = parts[0];
                                DeviceDomain = int.TryParse(parts[1], out var domain) ? domain : 0;
                            }
                        }

                        return string.Empty;

                    // Selects by position in ListNames; an unparsable or out-of-range index leaves
                    // DeviceName empty, so the next Connect falls back to the first listed device.
                    case StrSetDeviceId:

                        DeviceName = "";
                        DeviceDomain = 0;
                        if (!string.IsNullOrWhiteSpace(actionParameters))
                        {
                            if (int.TryParse(actionParameters, out var index))
                            {
                                if (index >= 0 && index < ListNames.Count)
                                {
                                    DeviceName = ListNames[index].File;
                                    DeviceDomain = ListNames[index].Domain;
                                }
                            }
                        }

                        return string.Empty;
                }
            }

            // Any name not in SupportedActionsList ends here and throws.
            LogMessage("", "Action " + actionName + ", parameters " + actionParameters + " not implemented");
            throw new ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");
        }

        public void CommandBlind(string command, bool raw)
        {
            CheckConnected("CommandBlind");
            CommandString(command, raw);

            throw new MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string command, bool raw)
        {
            CheckConnected("CommandBool");
            CommandString(command, raw);

            throw new MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            CheckConnected("CommandString");

            throw new MethodNotImplementedException("CommandString");
        }

        /// <summary>
        /// Logs the slot items, then returns each slot's AltName in slot order.
        /// </summary>
        public string[] FilterWheelNames
        {
            get
            {
                LogMessage(string.Join(", ", WheelNames));
                return WheelNames.Select(c => c.AltName).ToArray();
            }
        }

        public short Position
        {
            get
            {
                return FilterWheelPosition;
            }
            set
            {
                FilterWheelPosition = value;
            }
        }

        /// <summary>
        /// Returns -1 while a move or home task is running instead of blocking. Otherwise it
        /// selects the active wheel, reads the slot, and on a read error disconnects and throws
        /// NotConnectedException.
        /// </summary>
        public short FilterWheelPosition
        {
            get
            {
                CheckConnected("FilterWheelPosition");
                if (IsMoving())
                {
                    LogError("FILTER WHEEL ALREADY MOVING...");
                    return -1;
                }
                Wrapper.SetActiveWheel(_dev, FilterWheelDevice.ActiveWheel);
                if (Wrapper.GetFilterPos(_dev, out var pos) != 0)
                {
                    LogError(StrCommunicationsErrorWithFilterWheelDisconnecting);
                    Disconnect(); // sets IsConnected = false
                    throw new NotConnectedException(StrCommunicationsErrorWithFilterWheelDisconnecting);
                }
                // A negative reading starts a move to slot 0 through the setter, waits for that
                // task and reads again. The recomputed value is not checked for a second failure.
                if (pos < 0)
                {
                    LogMessage("Restarting FW at a valid position 0");
                    FilterWheelPosition = 0;
                    _movingTask?.Wait();
                    Wrapper.GetFilterPos(_dev, out pos);
                }

                _fwPosition = (short)pos;
                LogMessage(pos.ToString());
                return _fwPosition;
            }
            // Validates the slot and returns at once, with the move running on a background task.
            // A call made while another move is running is logged and ignored rather than queued.
            set
            {
                CheckConnected("FilterWheelPosition");

                LogMessage(value.ToString());

                // Valid slots are 0 to Count - 1; for 5 filters, 5 throws and 4 is accepted. With
                // no slots loaded maxFilter is -1, so every value throws.
                var maxFilter = WheelNames.Count - 1;
                if (value < 0 || value > maxFilter)
                {
                    LogMessage($"Throwing InvalidValueException - Position: {value}, Range: 0 to {maxFilter}");
                    throw new InvalidValueException("Position", value.ToString(), $"0 to {maxFilter}");
                }

                if (IsMoving())
                {
                    LogError("FILTER WHEEL ALREADY MOVING...");
                    return;
                }

                Wrapper.SetActiveWheel(_dev, FilterWheelDevice.ActiveWheel);
                // Outside high-speed mode the current slot is read first, and asking for the slot
                // the wheel is already at does nothing; for example, at slot 2 setting 2 returns
                // without starting a task.
                if (!_highSpeed)
                {
                    if (Wrapper.GetFilterPos(_dev, out var pos) != 0)
                    {
                        LogError(StrCommunicationsErrorWithFilterWheelDisconnecting);
                        Disconnect(); // sets IsConnected = false
                        throw new NotConnectedException(StrCommunicationsErrorWithFilterWheelDisconnecting);
                    }
                    if (value == pos)
                    {
                        return;
                    }
                }

                // Waits for any task left running before a new one starts, since both share the
                // same two fields.
                WaitForMovingTask();

                // The token source and task are created under `_sync`, so IsMoving and Home see
                // both set together.
                lock (_sync)
                {
                    _movingCts = new CancellationTokenSource();
                    _movingTask = Task.Factory.StartNew(() => MoveSlot(_dev, value),
                        CancellationToken.None,
                            TaskCreationOptions.LongRunning,
                            TaskScheduler.Current);
                }
            }
        }

        /// <summary>
        /// Background body of a position change. The device is locked only around the set call. The
        /// slot is then read back outside high-speed mode, so the reported value is the wheel's
        /// actual slot. Failures are logged, and the cleanup and server update below run in every
        /// case.
        /// </summary>
        private void MoveSlot(int dev, int slot)
        {
            try
            {
                LogMessage($"Moving to {slot}...");
                Wrapper.LockDevice(dev);
                if (Wrapper.SetFilterPos(dev, slot) != 0)
                {
                    LogError("Failed to set filter position");
                }
                Wrapper.UnlockDevice(dev);
                Wrapper.SetActiveWheel(dev, FilterWheelDevice.ActiveWheel);
                if (!_highSpeed)
                {
                    Wrapper.GetFilterPos(dev, out slot);
                }
                LogMessage($"..done at {slot}");
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            // Clearing the task fields before notifying the server means IsMoving is already false
            // when the new position is sent.
            DisposeMovingResources();
            // Hands over the cached position field, the final slot and a callback that pushes that
            // slot to the server proxy.
            SendMessageToServer(ref _fwPosition, (short)slot, proxy => proxy.SetFilterWheelPos(slot));
        }

        public bool Connected
        {
            get => IsConnected;
            set => ConnectDisconnect(value);
        }

        public int[] FocusOffsets
        {
            get
            {
                LogMessage(string.Join(", ", WheelNames));
                return WheelNames.Select(c => c.Offset).ToArray();
            }
        }

        #endregion

        #region Support Code

        /// <summary>
        /// Does nothing when the requested state equals the current one. All exceptions are logged
        /// and not rethrown, so a failed connect shows up only as Connected staying false.
        /// </summary>
        private void ConnectDisconnect(bool value)
        {
            try
            {
                LogMessage($"Set {value}");
                if (value == IsConnected)
                {
                    return;
                }

                // CurrentFilterWheel is cleared on a real change of state. Only a successful Connect
                // restores it.
                CurrentFilterWheel = null;

                if (value)
                {
                    Connect();
                }
                else
                {
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Opens the device named by DeviceName, reads its model, serial and filter names, moves to
        /// slot 0 and connects to the server. An empty device list or a failed open leaves the
        /// driver disconnected without throwing.
        /// </summary>
        private void Connect()
        {
            // called by ASCOM when setting Connect to the device driver to true

            IsConnected = false;

            if (ListNames.Count < 1)
            {
                return;
            }

            // FirstOrDefault returns an all-default tuple when no entry matches, which the test
            // below treats as "not found". A stale or empty DeviceName therefore falls back to the
            // first enumerated device, and that choice is saved to the profile.
            var noDeviceName = string.IsNullOrWhiteSpace(DeviceName);
            var found = ListNames.FirstOrDefault(x => x.File == DeviceName);
            if (found.File == null && found.Name == null && found.Domain == 0)
            {
                //no device - reset
                noDeviceName = true;
            }

            if (noDeviceName)
            {
                DeviceName = ListNames[0].File;
                DeviceDomain = ListNames[0].Domain;

                LogMessage($"Selected device '{DeviceName}'");

                WriteProfile();
            }

            string serial = null;
            try
            {
                if (Wrapper.Open(ref _dev, DeviceName, DeviceDomain) < 0 || _dev < 0)
                {
                    LogError("Could not connect to device");
                    return;
                }

                // Only the upper byte of the domain is compared. For example 0x0402 & 0xFF00 gives
                // 0x0400, so high speed is on, while the default 514 (0x0202) gives 0x0200, so it
                // is off.
                _highSpeed = ((DeviceDomain & 0xFF00) == 0x400);

                if (Wrapper.GetModel(_dev, ref _deviceModel) != 0)
                {
                    LogError("Could not get device model");
                }
                else
                {
                    LogMessage("Device model '" + _deviceModel + "'");
                }

                // A failed serial read leaves DeviceSerialNo empty, so custom names are then read
                // and written under an empty subkey.
                if (Wrapper.GetSerialString(_dev, ref serial) != 0)
                {
                    DeviceSerialNo = string.Empty;
                    LogError("Could not get device serial");
                }
                else
                {
                    DeviceSerialNo = serial;
                    LogMessage("Device serial '" + serial + "'");
                }

                // Must be true before ResetPosition, because the position accessors call
                // CheckConnected.
                IsConnected = true;

                // ServerCommand stays false while the names are loaded and the wheel is reset;
                // Closing is cleared so a later Disconnect is not skipped.
                ServerCommand = false;
                Closing = false;

                GetFilterWheelNames();
                // Custom names are applied after the device names are loaded, because they
                // overwrite the AltName of existing slots.
                ReadCustomWheelNames();

                ResetPosition();
                CurrentFilterWheel = this;
                ServerCommand = true;

                CreateAndConnectToServer();
            }
            catch (Exception ex)
            {
                LogError(ex);
                // A wheel whose filters cannot be read is closed again and left disconnected.
                IsConnected = false;
                Wrapper.Close(_dev);
                _dev = -1;
            }
        }

        /// <summary>
        /// Rebuilds WheelNames from the device, one item per slot in slot order; the count read
        /// here sets the valid position range.
        /// </summary>
        internal void GetFilterWheelNames()
        {
            // HandleError turns a failing call into an exception, which Connect's catch logs
            // before it clears IsConnected again.
            Wrapper.HandleError(Wrapper.GetFilterCount(_dev, ref _filterCount));
            LogMessage("Connecting to Device '" + DeviceName + "', model " + _deviceModel + ", s/n '" + DeviceSerialNo + "', filter count = " + _filterCount);

            WheelNames.Clear();
            string name = null;
            for (var i = 0; i < _filterCount; i++)
            {
                Wrapper.HandleError(Wrapper.GetFilterName(_dev, i, ref name));
                LogMessage($"Filter wheel #{i} name '{name}'");
                WheelNames.Add(new FilterWheelItem(name));
            }
        }

        /// <summary>
        /// Moves to slot 0, waits for that move and reads the position back for the log. Failures
        /// are logged only, so a reset that fails does not stop Connect or Disconnect.
        /// </summary>
        private void ResetPosition()
        {
            try
            {
                LogMessage("Reset Filter wheel position to 0...");
                FilterWheelPosition = 0;

                _movingTask?.Wait();

                var pos = FilterWheelPosition;
                LogMessage("After reset Filter wheel position is " + pos);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        private void Disconnect()
        {
            // called by ASCOM when setting Connect to the device driver to false

            // A position call that fails during this method's own home calls it again; the
            // running call finishes the disconnect.
            if (Closing)
            {
                return;
            }
            Closing = true;
            // This moves to slot 0 through the position setter; it does not run the homing
            // sequence.
            if (HomeOnDisconnect)
            {
                ResetPosition();
            }
            WriteProfile();
            WriteCustomWheelNames();

            CloseClient();

            // The handle is copied and `_dev` set to -1 before Close, after any running move has
            // finished with the old handle.
            var dev = _dev;
            if (dev < 0)
            {
                LogMessage($"Disconnecting from device - invalid DeviceID {dev}");
            }
            else
            {
                WaitForMovingTask();
                _dev = -1;
                if (Wrapper.Close(dev) >= 0)
                {
                    LogMessage("Disconnected from device '" + DeviceName + "'");
                }
                else
                {
                    LogMessage("Disconnected from device '" + DeviceName + "' failed!");
                }
            }

            // The server is told the wheel is unavailable whether or not closing the handle
            // succeeded.
            SendMessageToServer(c => c.SetFilterWheelAvailable(false), true);
            IsConnected = false;
            ServerCommand = false;
        }

        /// <summary>
        /// Signals cancellation on the current token source when asked, then waits for the task,
        /// which clears the task fields itself. With no running task this returns at once.
        /// </summary>
        private void WaitForMovingTask(bool cancel = true)
        {
            LogMessage("Start");
            // The Wait runs outside _sync, because MoveSlot's and Homing's final
            // DisposeMovingResources needs _sync.
            Task task;
            lock (_sync)
            {
                task = _movingTask;
                if (_movingTask != null)
                {
                    if (cancel)
                    {
                        _movingCts.Cancel();
                    }
                }
            }
            task?.Wait();
            LogMessage("Done!");
        }

        /// <summary>
        /// Tells the server the filter wheel is connected and then pushes its availability, names
        /// and position.
        /// </summary>
        protected override void ConnectClient(IFliCallback proxy)
        {
            proxy?.ConnectFilterWheel(true);

            InitializeClient();
        }

        protected override void CloseClient(IFliCallback proxy)
        {
            proxy?.ConnectFilterWheel(false);
        }

        /// <summary>
        /// Appends one entry to ListNames for each device the library lists in the given domain; a
        /// failed first lookup just logs and leaves the list unchanged. Any exception is rethrown
        /// with the domain in its text, and the library's list is deleted in every case.
        /// </summary>
        internal void EnumerateFilterWheels(int enumDomain)
        {
            try
            {
                Wrapper.HandleError(Wrapper.CreateList(enumDomain));
                if (Wrapper.ListFirst(out var domain, out var file, out var filterWheelName) != 0)
                {
                    LogMessage($"ListFirst failed for domain {enumDomain}");
                    return;
                }

                do
                {
                    ListNames.Add((file, filterWheelName, domain));
                    LogMessage($"Domain = {domain}, file = {file}, name = {filterWheelName}");

                } while (Wrapper.ListNext(ref domain, ref file, ref filterWheelName) == 0);
            }
            catch (Exception ex)
            {
                throw new Exception($"EnumerateFilterWheels({enumDomain}) -> exception {ex}");
            }
            finally
            {
                Wrapper.DeleteList();
            }
        }

        /// <summary>
        /// Starts homing on a background task and returns at once. If a move or home is already
        /// running, the call returns without starting a task and `done` is never invoked.
        /// </summary>
        public void Home(Action<string> report, Action done)
        {
            lock (_sync)
            {
                if (_movingCts != null)
                {
                    return;
                }
                _movingCts = new CancellationTokenSource();
                _movingTask = Task.Factory.StartNew(() => Homing(report, done),
                    CancellationToken.None,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Current);
            }
        }

        /// <summary>
        /// Clears both task fields under `_sync`; called as the last step of MoveSlot and Homing,
        /// which is what lets IsMoving return false and a new move or home start.
        /// </summary>
        private void DisposeMovingResources()
        {
            lock (_sync)
            {
                try
                {
                    _movingCts?.Dispose();
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                _movingCts = null;
                _movingTask = null;
            }
        }

        /// <summary>
        /// Background body of Home. It checks the status bits, runs the home command with the
        /// device locked, then polls the status every 500 ms until no bit of DeviceStateMask is
        /// set. Each status is passed to `report`, and the presence test is repeated at the end.
        /// </summary>
        private void Homing(Action<string> report, Action done)
        {
            try
            {
                (var status, var err) = CheckStatus();

                // A wheel that shows neither PHYSICALLY_PRESENT nor HOMED is reported as not found,
                // and any other is driven home. The same two-bit test is repeated after the wait loop.
                if ((status & FliFilterWheelStatus.FLI_FILTER_WHEEL_PHYSICALLY_PRESENT) == 0 &&
                    (status & FliFilterWheelStatus.FLI_FILTER_WHEEL_HOMED) == 0)
                {
                    var text = $"FW home position not found (status = {status})";
                    LogError(text);
                    report?.Invoke(text);
                }
                else
                {
                    LogMessage($"FLIGetDeviceStatus({_dev}) = {err}, status = {status}");
                    report?.Invoke(status.ToString());

                    Wrapper.LockDevice(_dev);
                    err = Wrapper.HomeDevice(_dev);
                    Wrapper.UnlockDevice(_dev);

                    if (err != 0)
                    {
                        var text = $"FLIHomeDevice({_dev}) = {err}";
                        LogError(text);
                        report?.Invoke(text);
                    }
                    else
                    {
                        do
                        {
                            Thread.Sleep(500);
                            (status, err) = CheckStatus();
                            LogMessage($"FLIGetDeviceStatus({_dev}) = {err}, status = {status}");
                            report?.Invoke(status.ToString());

                        } while ((status & FliFilterWheelStatus.DeviceStateMask) != 0);

                        if ((status & FliFilterWheelStatus.FLI_FILTER_WHEEL_PHYSICALLY_PRESENT) == 0 &&
                            (status & FliFilterWheelStatus.FLI_FILTER_WHEEL_HOMED) == 0)
                        {
                            var text = $"FW home position not found (status = {status})";
                            LogError(text);
                            report?.Invoke(text);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            // Cleanup happens before `done`, so by the time the caller is told homing has
            // finished, a new move can already be started.
            DisposeMovingResources();
            done?.Invoke();
        }

        /// <summary>
        /// Reads the device status, logs a non-zero library result, and returns the raw status cast
        /// to the flag enum together with that result.
        /// </summary>
        private (FliFilterWheelStatus, int) CheckStatus()
        {
            var (status, err) = Wrapper.GetDeviceStatus(_dev);
            if (err != 0)
            {
                LogError($"FLIGetDeviceStatus({_dev}) = {err}");
            }
            return ((FliFilterWheelStatus)status, err);
        }
        #endregion

        #region IFliDriver

        public AscomDriver GetClientType()
        {
            return AscomDriver.FilterWheel;
        }

        /// <summary>
        /// Pushes availability, names and position to the server proxy. It does nothing when the
        /// client state check fails or there is no proxy. When disconnected, reading Position
        /// throws after availability and names were sent, and the catch logs it.
        /// </summary>
        public void InitializeClient()
        {
            try
            {
                LogStart("FLI FilterWheel initializing...");

                if (!CheckClientState())
                {
                    return;
                }

                var proxy = ServiceProxy;
                if (proxy == null)
                {
                    return;
                }
                proxy.SetFilterWheelAvailable(IsConnected);
                proxy.SetFilterWheelNames(Names);
                proxy.SetFilterWheelPos(Position);

                LogFinish("FLI FilterWheel initialized OK");
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        #endregion IFliDriver
    }
}
