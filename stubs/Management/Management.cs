// Stand-in for System.Management (WMI), which throws NotImplementedException under Mono.
// It answers the one query the program runs, "SELECT ProcessId, Name, ExecutablePath FROM
// Win32_Process", from this machine's /proc. A program run by an interpreter (mono, python, a
// shell) is named after, and located at, the program file it runs. Other WMI classes are not
// served: they throw, and their callers fall back to their placeholders.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only the FROM clause is checked: the selected columns and any WHERE clause are
            // ignored, so every readable process comes back with the same three properties, where
            // WMI would filter and select as the query asks.
            if (query.IndexOf("FROM Win32_Process", StringComparison.OrdinalIgnoreCase) < 0)
                throw new NotSupportedException("WMI query not served: " + query);

            var processes = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                try
                {
                    string path = ProgramPath(dir);
                    if (path == null)
                        continue;
                    var process = new ManagementObject();
                    process.values["ProcessId"] = pid;
                    process.values["Name"] = Path.GetFileName(path);
                    process.values["ExecutablePath"] = path;
                    processes.Add(process);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return new ManagementObjectCollection(processes);
        }

        // The program file: the executable itself, or the first existing file an interpreter runs.
        private static string ProgramPath(string procDir)
        {
            string[] args = File.ReadAllText(Path.Combine(procDir, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0)
                return null;

            string interpreter = Path.GetFileName(args[0]);
            if (interpreter.StartsWith("mono") || interpreter.StartsWith("python") || interpreter == "sh" || interpreter == "bash")
            {
                foreach (string arg in args.Skip(1).Where(a => !a.StartsWith("-")))
                {
                    string file = Path.IsPathRooted(arg) ? arg : Path.Combine(ResolveLink(Path.Combine(procDir, "cwd")), arg);
                    if (File.Exists(file))
                        return Path.GetFullPath(file);
                }
            }

            string exe = ResolveLink(Path.Combine(procDir, "exe"));
            return exe ?? args[0];
        }

        [Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string ResolveLink(string link)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(link, buffer, buffer.Length);
            return length > 0 ? Text.Encoding.UTF8.GetString(buffer, 0, length) : null;
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal ManagementObject() { }

        public ManagementObject(string path)
        {
            throw new NotSupportedException("WMI object not served: " + path);
        }

        /// <summary>
        /// A property that was never set throws KeyNotFoundException from the dictionary, where WMI
        /// throws ManagementException.
        /// </summary>
        public object this[string propertyName] => values[propertyName];

        public PropertyDataCollection Properties => new PropertyDataCollection(values);

        /// <summary>
        /// Does nothing in this stub, where WMI fetches the object's properties.
        /// </summary>
        public void Get() { }

        public void Dispose() { }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path) { }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(new List<ManagementObject>());
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public PropertyData this[string propertyName] => new PropertyData { Value = values[propertyName] };
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }
}
