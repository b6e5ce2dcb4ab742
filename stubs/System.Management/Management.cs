// Stand-in for Windows Management Instrumentation (System.Management) on machines without
// Windows. It parses the WQL the collector sends (SELECT * or a property list FROM a class, with
// an optional WHERE Property='value') and answers from wmi-data.xml beside this assembly;
// Win32_Process is answered from this machine's running processes. A class it does not hold fails
// as WMI fails for an invalid class.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// This stub parses only SELECT with * or a property list FROM one class, with at most one
        /// WHERE Property='value'. Real WQL also accepts other operators, AND, OR and LIKE, which
        /// this stub rejects as an invalid query.
        /// </summary>
        private static readonly Regex Wql = new(
            @"^\s*SELECT\s+(?<properties>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<key>\w+)\s*=\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
            : this(@"root\CIMV2", queryString)
        {
        }

        /// <summary>
        /// This stub ignores the scope and answers every namespace from the same data, whereas
        /// System.Management queries the WMI namespace it is given.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = Wql.Match(_query);
            if (!match.Success)
                throw new ManagementException("Invalid query ");
            var className = match.Groups["class"].Value;
            IEnumerable<Dictionary<string, object?>> instances = className.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase)
                ? RunningProcesses()
                : StoredInstances(className);
            if (match.Groups["key"].Success)
                instances = instances.Where(instance => instance.TryGetValue(match.Groups["key"].Value, out var value)
                    && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), match.Groups["value"].Value, StringComparison.OrdinalIgnoreCase));
            var selected = match.Groups["properties"].Value.Trim() == "*"
                ? null
                : match.Groups["properties"].Value.Split(',').Select(name => name.Trim()).ToList();
            return new ManagementObjectCollection(instances
                .Select(instance => new ManagementObject(selected is null
                    ? instance
                    : selected.ToDictionary(name => name, name => instance.TryGetValue(name, out var value) ? value : null, StringComparer.OrdinalIgnoreCase)))
                .ToList());
        }

        public void Dispose()
        {
        }

        private static IEnumerable<Dictionary<string, object?>> StoredInstances(string className)
        {
            var dataPath = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location)!, "wmi-data.xml");
            var classElement = XDocument.Load(dataPath).Root!.Elements()
                .FirstOrDefault(element => element.Name.LocalName.Equals(className, StringComparison.OrdinalIgnoreCase))
                ?? throw new ManagementException("Invalid class ");
            return classElement.Elements("object").Select(instance => instance.Elements().ToDictionary(
                property => property.Name.LocalName, ReadValue, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        private static object? ReadValue(XElement property)
        {
            var type = (string?)property.Attribute("type") ?? "String";
            if (!type.EndsWith("[]", StringComparison.Ordinal))
                return Convert.ChangeType(property.Value, Type.GetType("System." + type, true)!, CultureInfo.InvariantCulture);
            var itemType = Type.GetType("System." + type.Substring(0, type.Length - 2), true)!;
            var items = property.Elements("item").ToList();
            var array = Array.CreateInstance(itemType, items.Count);
            for (var index = 0; index < items.Count; index++)
                array.SetValue(Convert.ChangeType(items[index].Value, itemType, CultureInfo.InvariantCulture), index);
            return array;
        }

        /// <summary>
        /// A process that Mono runs counts under its .exe: name, path and command line from the
        /// .exe on, as Windows reports a managed program.
        /// </summary>
        private static IEnumerable<Dictionary<string, object?>> RunningProcesses()
        {
            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                if (!uint.TryParse(Path.GetFileName(directory), out var processId))
                    continue;
                string[] arguments;
                try { arguments = File.ReadAllText(Path.Combine(directory, "cmdline")).TrimEnd('\0').Split('\0'); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                if (arguments.Length == 0 || arguments[0].Length == 0)
                    continue;
                var start = Array.FindIndex(arguments, argument => argument.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                var executable = start >= 0
                    ? Path.GetFullPath(Path.Combine(ReadLink(Path.Combine(directory, "cwd")) ?? "/", arguments[start]))
                    : ReadLink(Path.Combine(directory, "exe")) ?? arguments[0];
                if (start < 0) start = 0;
                yield return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["ProcessId"] = processId,
                    ["Name"] = Path.GetFileName(executable),
                    ["ExecutablePath"] = executable,
                    ["CommandLine"] = string.Join(" ", arguments.Skip(start).Select(argument => argument.Contains(' ') ? "\"" + argument + "\"" : argument))
                };
            }
        }

        private static string? ReadLink(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, (IntPtr)buffer.Length).ToInt64();
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, (int)length) : null;
        }

        [DllImport("libc")]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) => _objects = objects;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object?> _properties;

        internal ManagementBaseObject(Dictionary<string, object?> properties) => _properties = properties;

        public IEnumerable<PropertyData> Properties => _properties.Select(property => new PropertyData(property.Key, property.Value));

        public object? this[string propertyName] => _properties.TryGetValue(propertyName, out var value)
            ? value
            : throw new ManagementException("Not found ");

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object?> properties)
            : base(properties)
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object? value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object? Value { get; }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
