// Stand-in for System.Management.ManagementObjectSearcher (WMI queries; Mono's System.Management throws
// NotImplementedException). Answers the WQL forms the project uses -- "SELECT * FROM Class",
// "SELECT a, b FROM Class", each with an optional "WHERE Prop = 'x' [AND Prop <> 2 ...]" -- from the classes
// described in the stand-in machine description (see MachineDescription.cs).
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        #region Fields

        private static readonly Regex SelectRegex = new Regex(
            @"^\s*SELECT\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex ConditionRegex = new Regex(
            @"\G\s*(?<prop>\w+)\s*(?<op>=|<>|!=)\s*(?<val>'(?:[^']|'')*'|""[^""]*""|[^\s']+)\s*(?<and>AND\b|$)",
            RegexOptions.IgnoreCase);

        private readonly string _scope;
        private readonly string _query;

        #endregion

        #region Constructors

        public ManagementObjectSearcher(string queryString)
            : this(@"root\cimv2", queryString)
        {
        }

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

            List<Condition> conditions = ParseWhere(select.Groups["where"].Success ? select.Groups["where"].Value : null);

            var result = new List<ManagementBaseObject>();
            foreach (Dictionary<string, object> instance in MachineDescription.GetInstances(_scope, select.Groups["cls"].Value))
            {
                bool matches = true;
                foreach (Condition condition in conditions)
                {
                    if (!condition.Matches(instance))
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                    result.Add(new ManagementObject(instance, selected));
            }
            return new ManagementObjectCollection(result);
        }

        /// <summary>Nothing to release: the stand-in holds no WMI connection.</summary>
        public void Dispose()
        {
        }

        #endregion

        #region Private methods

        private List<Condition> ParseWhere(string where)
        {
            var conditions = new List<Condition>();
            if (where == null)
                return conditions;

            int position = 0;
            while (position < where.Length)
            {
                Match m = ConditionRegex.Match(where, position);
                if (!m.Success || m.Length == 0)
                    throw new ManagementException("Invalid query: " + _query);
                string literal = m.Groups["val"].Value;
                if (literal.StartsWith("'"))
                    literal = literal.Substring(1, literal.Length - 2).Replace("''", "'");
                else if (literal.StartsWith("\""))
                    literal = literal.Substring(1, literal.Length - 2);
                conditions.Add(new Condition(m.Groups["prop"].Value, m.Groups["op"].Value != "=", literal));
                position = m.Index + m.Length;
                if (m.Groups["and"].Value.Length == 0)
                    break;
            }
            if (where.Substring(position).Trim().Length != 0)
                throw new ManagementException("Invalid query: " + _query);
            return conditions;
        }

        #endregion

        #region Nested types

        /// <summary>One "Prop = literal" / "Prop &lt;&gt; literal" test; WQL compares strings case-insensitively.</summary>
        private class Condition
        {
            private readonly string _property;
            private readonly bool _negated;
            private readonly string _literal;

            public Condition(string property, bool negated, string literal)
            {
                _property = property;
                _negated = negated;
                _literal = literal;
            }

            public bool Matches(Dictionary<string, object> instance)
            {
                object value;
                if (!instance.TryGetValue(_property, out value) || value == null)
                    return false;
                string text = System.Convert.ToString(value, CultureInfo.InvariantCulture);
                bool equal = string.Equals(text, _literal, StringComparison.OrdinalIgnoreCase);
                return _negated ? !equal : equal;
            }
        }

        #endregion
    }
}
