// Stand-in for the FLISharp wrapper of the FLI library: no wheel is attached here, so it simulates
// three wheels in memory. As in the library, a call returns 0 on success and a negative code on error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FLISharp
{
    [Flags]
    public enum FliFilterWheelStatus
    {
        FLI_FILTER_WHEEL_PHYSICALLY_PRESENT = 0x01,
        FLI_FILTER_WHEEL_HOMED = 0x02,
        FLI_FILTER_WHEEL_MOVING = 0x04,
        FLI_FILTER_WHEEL_HOMING = 0x08,
        DeviceStateMask = FLI_FILTER_WHEEL_MOVING | FLI_FILTER_WHEEL_HOMING
    }

    public static class FilterWheelDevice
    {
        public static int ActiveWheel { get; }
    }

    /// <summary>Where the wrapper logs; the driver points these at its trace.</summary>
    public static class Prelude
    {
        public static Action<Exception> LogError;
        public static Action<string> LogErrorMsg;
        public static Action<string> LogMessage;
    }

    public static class Wrapper
    {
        private const int NoDevice = -19;
        private const int InvalidArgument = -22;
        private const int SlotMilliseconds = 40;
        private const int HomeMilliseconds = 1000;

        private class Wheel
        {
            public string File, Model, Serial;
            public int Domain, Position = -1;
            public string[] Filters;
            public FliFilterWheelStatus Status = FliFilterWheelStatus.FLI_FILTER_WHEEL_PHYSICALLY_PRESENT;
            public DateTime HomeEnd;
        }

        private static readonly Wheel[] Wheels =
        {
            new Wheel { File = "flifil0", Model = "CFW-1-5", Domain = 0x0202, Serial = "CF0001", Filters = new[] { "Clear", "Red", "Green", "Blue", "H-alpha" } },
            new Wheel { File = "flifil1", Model = "CFW-HS-7", Domain = 0x0402, Serial = "HS0002", Filters = new[] { "L", "R", "G", "B", "Ha", "OIII", "SII" } },
            new Wheel { File = "COM1", Model = "CFW-2-7", Domain = 0x0205, Filters = Enumerable.Range(1, 7).Select(i => "Filter " + i).ToArray() }
        };

        private static readonly Dictionary<int, Wheel> Handles = new Dictionary<int, Wheel>();
        private static int _lastHandle;
        private static List<Wheel> _list;
        private static int _listNext;

        public static int GetLibVersion(out string version)
        {
            // Returns a fixed version string, where the library reports the version of the library
            // itself.
            version = "stand-in 1.0";
            return 0;
        }

        /// <summary>Lists the wheels on the interface that the domain's low byte names.</summary>
        public static int CreateList(int domain)
        {
            _list = Wheels.Where(w => (w.Domain & 0xFF) == (domain & 0xFF)).ToList();
            _listNext = 0;
            return 0;
        }

        public static int ListFirst(out int domain, out string file, out string name)
        {
            domain = 0;
            file = name = null;
            _listNext = 0;
            return ListNext(ref domain, ref file, ref name);
        }

        public static int ListNext(ref int domain, ref string file, ref string name)
        {
            if (_list == null || _listNext >= _list.Count)
            {
                return NoDevice;
            }
            var wheel = _list[_listNext++];
            domain = wheel.Domain;
            file = wheel.File;
            name = wheel.Model;
            return 0;
        }

        public static int DeleteList()
        {
            _list = null;
            return 0;
        }

        public static void HandleError(int err)
        {
            if (err != 0)
            {
                var ex = new InvalidOperationException($"FLI call failed with error {err}");
                Prelude.LogError?.Invoke(ex);
                throw ex;
            }
        }

        public static int Open(ref int dev, string name, int domain)
        {
            var wheel = Wheels.FirstOrDefault(w => w.File == name && (w.Domain & 0xFF) == (domain & 0xFF));
            if (wheel == null)
            {
                return Fail(NoDevice, $"FLIOpen: no device '{name}' in domain {domain}");
            }
            lock (Handles)
            {
                dev = ++_lastHandle;
                Handles[dev] = wheel;
            }
            Prelude.LogMessage?.Invoke($"FLIOpen: '{name}' opened as {dev}");
            return 0;
        }

        public static int Close(int dev)
        {
            lock (Handles)
            {
                return Handles.Remove(dev) ? 0 : Fail(NoDevice, $"FLIClose: no device {dev}");
            }
        }

        /// <summary>
        /// Only checks that the handle is open; the library's lock gives exclusive use of the
        /// device, which is not enforced here.
        /// </summary>
        public static int LockDevice(int dev) => Find(dev, out var err) == null ? err : 0;

        public static int UnlockDevice(int dev) => LockDevice(dev);

        /// <summary>
        /// Ignores the wheel argument and only checks the handle, where the library selects that
        /// wheel on a device with several wheels.
        /// </summary>
        public static int SetActiveWheel(int dev, int wheel) => LockDevice(dev);

        public static int GetModel(int dev, ref string model)
        {
            var wheel = Find(dev, out var err);
            model = wheel?.Model ?? model;
            return err;
        }

        public static int GetSerialString(int dev, ref string serial)
        {
            var wheel = Find(dev, out var err);
            if (wheel?.Serial == null)
            {
                return wheel == null ? err : Fail(InvalidArgument, $"FLIGetSerialString: device {dev} has no serial number");
            }
            serial = wheel.Serial;
            return 0;
        }

        public static int GetFilterCount(int dev, ref int count)
        {
            var wheel = Find(dev, out var err);
            count = wheel?.Filters.Length ?? count;
            return err;
        }

        public static int GetFilterName(int dev, int filter, ref string name)
        {
            var wheel = Find(dev, out var err);
            if (wheel == null || filter < 0 || filter >= wheel.Filters.Length)
            {
                return wheel == null ? err : Fail(InvalidArgument, $"FLIGetFilterName: no filter {filter}");
            }
            name = wheel.Filters[filter];
            return 0;
        }

        public static int GetFilterPos(int dev, out int position)
        {
            var wheel = Find(dev, out var err);
            position = wheel?.Position ?? -1;
            return err;
        }

        /// <summary>Turns the wheel to the slot and returns when it is there.</summary>
        public static int SetFilterPos(int dev, int slot)
        {
            var wheel = Find(dev, out var err);
            if (wheel == null || slot < 0 || slot >= wheel.Filters.Length)
            {
                return wheel == null ? err : Fail(InvalidArgument, $"FLISetFilterPos: no slot {slot}");
            }
            int slots;
            lock (wheel)
            {
                slots = Math.Max(1, Math.Abs(slot - wheel.Position));
                wheel.Status |= FliFilterWheelStatus.FLI_FILTER_WHEEL_MOVING;
            }
            Thread.Sleep(slots * SlotMilliseconds);
            lock (wheel)
            {
                wheel.Position = slot;
                wheel.Status &= ~FliFilterWheelStatus.FLI_FILTER_WHEEL_MOVING;
            }
            return 0;
        }

        /// <summary>Starts homing and returns at once; the wheel reaches slot 0 a second later.</summary>
        public static int HomeDevice(int dev)
        {
            var wheel = Find(dev, out var err);
            if (wheel != null)
            {
                lock (wheel)
                {
                    wheel.Position = -1;
                    wheel.Status |= FliFilterWheelStatus.FLI_FILTER_WHEEL_HOMING;
                    wheel.HomeEnd = DateTime.UtcNow.AddMilliseconds(HomeMilliseconds);
                }
            }
            return err;
        }

        public static (int, int) GetDeviceStatus(int dev)
        {
            var wheel = Find(dev, out var err);
            return (wheel == null ? 0 : (int)wheel.Status, err);
        }

        /// <summary>The wheel of an open handle, with a home that has run its time finished.</summary>
        private static Wheel Find(int dev, out int err)
        {
            Wheel wheel;
            lock (Handles)
            {
                Handles.TryGetValue(dev, out wheel);
            }
            err = wheel == null ? Fail(NoDevice, $"no open device {dev}") : 0;
            if (wheel != null)
            {
                lock (wheel)
                {
                    if ((wheel.Status & FliFilterWheelStatus.FLI_FILTER_WHEEL_HOMING) != 0 && DateTime.UtcNow >= wheel.HomeEnd)
                    {
                        wheel.Position = 0;
                        wheel.Status = (wheel.Status & ~FliFilterWheelStatus.FLI_FILTER_WHEEL_HOMING) | FliFilterWheelStatus.FLI_FILTER_WHEEL_HOMED;
                    }
                }
            }
            return wheel;
        }

        private static int Fail(int err, string message)
        {
            Prelude.LogErrorMsg?.Invoke(message);
            return err;
        }
    }
}
