// Stand-in for the ASCOM platform, which is not served here: the filter wheel interface, the profile
// store (kept in a text file, so its values last between runs), the trace logger and the exceptions.
// Both files lie in the folder that ASCOM_DATA names, else in the user's application data folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ASCOM
{
    public class NotConnectedException : Exception
    {
        public NotConnectedException(string message) : base(message) { }
    }

    public class InvalidValueException : Exception
    {
        public InvalidValueException(string property, string value, string range)
            : base($"{property} set to {value}, outside the range {range}") { }
    }

    public class ActionNotImplementedException : Exception
    {
        public ActionNotImplementedException(string message) : base(message) { }
    }

    public class MethodNotImplementedException : Exception
    {
        public MethodNotImplementedException(string method) : base(method + " is not implemented") { }
    }
}

namespace ASCOM.DeviceInterface
{
    public interface IFilterWheelV2
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        ArrayList SupportedActions { get; }
        int[] FocusOffsets { get; }
        string[] Names { get; }
        short Position { get; set; }
        void SetupDialog();
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw);
        bool CommandBool(string command, bool raw);
        string CommandString(string command, bool raw);
        void Dispose();
    }
}

namespace ASCOM.Utilities
{
    /// <summary>
    /// One value a line: device type, driver id, sub key, name and value, separated by tabs. A driver's
    /// description is its value with the empty name.
    /// </summary>
    public class Profile : IDisposable
    {
        private static readonly object Sync = new object();

        internal static string Folder => Environment.GetEnvironmentVariable("ASCOM_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ASCOM");

        private static string FilePath => Path.Combine(Folder, "Profile.txt");

        public string DeviceType { get; set; }

        public void Register(string driverId, string description) => WriteValue(driverId, "", description);

        public void Unregister(string driverId)
        {
            var prefix = DeviceType + "\t" + driverId + "\t";
            Change(values => values.Keys.Where(k => k.StartsWith(prefix)).ToList().ForEach(k => values.Remove(k)));
        }

        /// <summary>
        /// A name with no stored value gives defaultValue here, and nothing is written, unlike the
        /// ASCOM Profile, which also writes that default into the profile.
        /// </summary>
        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            lock (Sync)
            {
                return Load().TryGetValue(Key(driverId, name, subKey), out var value) ? value : defaultValue;
            }
        }

        public void WriteValue(string driverId, string name, string value, string subKey = "")
        {
            Change(values => values[Key(driverId, name, subKey)] = value);
        }

        /// <summary>
        /// Dispose does nothing in this stub, because each call already opens, reads and rewrites
        /// the text file under the lock, so no handle stays open between calls.
        /// </summary>
        public void Dispose() { }

        private string Key(string driverId, string name, string subKey) => string.Join("\t", DeviceType, driverId, subKey, name);

        private static Dictionary<string, string> Load()
        {
            return !File.Exists(FilePath)
                ? new Dictionary<string, string>()
                : File.ReadAllLines(FilePath).Select(l => l.Split(new[] { '\t' }, 5))
                    .ToDictionary(p => string.Join("\t", p.Take(4)), p => p[4]);
        }

        private static void Change(Action<Dictionary<string, string>> change)
        {
            lock (Sync)
            {
                var values = Load();
                change(values);
                Directory.CreateDirectory(Folder);
                File.WriteAllLines(FilePath, values.Select(v => v.Key + "\t" + v.Value));
            }
        }
    }

    /// <summary>Appends each message to Logs/(name).txt in the profile's folder while Enabled.</summary>
    public class TraceLogger
    {
        private static readonly object Sync = new object();
        private readonly string _path;

        public TraceLogger(string name)
        {
            _path = Path.Combine(Profile.Folder, "Logs", name + ".txt");
        }

        public bool Enabled { get; set; }

        public void LogMessage(string identifier, string message)
        {
            if (!Enabled)
            {
                return;
            }

            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.AppendAllText(_path, $"{DateTime.Now:HH:mm:ss.fff} {identifier,-16} {message}{Environment.NewLine}");
            }
        }
    }
}
