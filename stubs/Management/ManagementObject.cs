// Stand-in for System.Management.ManagementBaseObject / ManagementObject: one WMI instance read from the stand-in
// machine description. A property the description does not give reads as null (as an unset WMI property does);
// a property left out of a "SELECT a, b" list throws ManagementException("Not found"), as WMI does.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;
        private readonly string[] _selected;

        internal ManagementBaseObject(Dictionary<string, object> properties, string[] selected)
        {
            _properties = properties;
            _selected = selected;
        }

        public object this[string propertyName]
        {
            get
            {
                if (_selected != null && Array.FindIndex(_selected, s => string.Equals(s, propertyName, StringComparison.OrdinalIgnoreCase)) < 0)
                    throw new ManagementException("Not found");
                object value;
                return _properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties, string[] selected)
            : base(properties, selected)
        {
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
