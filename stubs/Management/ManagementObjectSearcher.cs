// Stand-in for System.Management.ManagementObjectSearcher (WMI queries; Mono's System.Management throws
// NotImplementedException). Answers the WQL forms the project uses -- "SELECT * FROM Class" and
// "SELECT a, b FROM Class" -- from the classes described in the stand-in machine description
// (see MachineDescription.cs).
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        #region Fields

        private static readonly Regex SelectRegex = new Regex(
            @"^\s*SELECT\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<cls>\w+)\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _scope;
        private readonly string _query;

        #endregion

        #region Constructors

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        #endregion

        #region Public methods

        /// <summary>Runs the query against the machine description; throws ManagementException for WQL it does not understand.</summary>
        public ManagementObjectCollection Get()
        {
            Match select = SelectRegex.Match(_query ?? string.Empty);
            if (!select.Success)
                throw new ManagementException("Invalid query: " + _query);

            string[] selected = null;
            string props = select.Groups["props"].Value.Trim();
            if (props != "*")
            {
                selected = props.Split(',');
                for (int i = 0; i < selected.Length; i++)
                    selected[i] = selected[i].Trim();
            }

            var result = new List<ManagementBaseObject>();
            foreach (Dictionary<string, object> instance in MachineDescription.GetInstances(_scope, select.Groups["cls"].Value))
                result.Add(new ManagementObject(instance, selected));
            return new ManagementObjectCollection(result);
        }

        /// <summary>Nothing to release: the stand-in holds no WMI connection.</summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
