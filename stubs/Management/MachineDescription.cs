// Stand-in support: reads the stand-in machine description (stubs/machine/sample.machine, format documented at
// its top) for the WMI stand-in below. Path: env var PRISARIX_MACHINE, else the first stubs/machine/sample.machine
// found walking up from the folder of this assembly.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Management
{
    internal static class MachineDescription
    {
        #region Constants

        private const string EnvVar = "PRISARIX_MACHINE";
        private const string DefaultRelativePath = "stubs/machine/sample.machine";
        private const string DefaultNamespace = @"root\cimv2";

        #endregion

        #region Public methods

        /// <summary>
        /// The instances of a class in a WMI namespace: one property table per matching section, in file order.
        /// Keys starting with "Native." belong to the native stand-in and are not WMI properties.
        /// </summary>
        public static List<Dictionary<string, object>> GetInstances(string wmiNamespace, string className)
        {
            var instances = new List<Dictionary<string, object>>();
            Dictionary<string, object> current = null;
            string path = FindMachineFile();
            int lineNumber = 0;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                lineNumber++;
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';')
                    continue;

                if (line[0] == '[')
                {
                    if (!line.EndsWith("]"))
                        throw new FormatException(string.Format("{0}:{1}: section header without ']'", path, lineNumber));
                    current = null;
                    string header = line.Substring(1, line.Length - 2).Trim();
                    string sectionNamespace = DefaultNamespace;
                    int colon = header.LastIndexOf(':');
                    if (colon >= 0)
                    {
                        sectionNamespace = header.Substring(0, colon).Trim();
                        header = header.Substring(colon + 1).Trim();
                    }
                    if (string.Equals(sectionNamespace, wmiNamespace, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(header, className, StringComparison.OrdinalIgnoreCase))
                    {
                        current = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        instances.Add(current);
                    }
                    continue;
                }

                if (current == null)
                    continue;

                int equals = line.IndexOf('=');
                if (equals <= 0)
                    throw new FormatException(string.Format("{0}:{1}: expected Name=Value or Name:type=Value", path, lineNumber));
                string name = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                string type = "string";
                int typeColon = name.IndexOf(':');
                if (typeColon >= 0)
                {
                    type = name.Substring(typeColon + 1).Trim();
                    name = name.Substring(0, typeColon).Trim();
                }
                if (name.StartsWith("Native.", StringComparison.OrdinalIgnoreCase))
                    continue;
                current[name] = Convert(value, type, path, lineNumber);
            }
            return instances;
        }

        #endregion

        #region Private methods

        private static string FindMachineFile()
        {
            string fromEnv = Environment.GetEnvironmentVariable(EnvVar);
            if (!string.IsNullOrEmpty(fromEnv))
            {
                if (!File.Exists(fromEnv))
                    throw new FileNotFoundException("Machine description named by " + EnvVar + " not found", fromEnv);
                return fromEnv;
            }

            string dir = Path.GetDirectoryName(typeof(MachineDescription).Assembly.Location);
            while (!string.IsNullOrEmpty(dir))
            {
                string candidate = Path.Combine(dir, DefaultRelativePath);
                if (File.Exists(candidate))
                    return candidate;
                dir = Path.GetDirectoryName(dir);
            }
            throw new FileNotFoundException("No " + EnvVar + " set and no " + DefaultRelativePath + " above " +
                typeof(MachineDescription).Assembly.Location);
        }

        private static object Convert(string value, string type, string path, int lineNumber)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Only these types are read; other CIM types that WMI properties can have, such as
            // sint32, real64 or arrays, throw FormatException here.
            switch (type.ToLowerInvariant())
            {
                case "string":
                case "datetime":
                    return value;
                case "boolean":
                    return bool.Parse(value);
                case "uint16":
                    return ushort.Parse(value, inv);
                case "uint32":
                    return uint.Parse(value, inv);
                case "uint64":
                    return ulong.Parse(value, inv);
                default:
                    throw new FormatException(string.Format("{0}:{1}: unknown type '{2}'", path, lineNumber, type));
            }
        }

        #endregion
    }
}
