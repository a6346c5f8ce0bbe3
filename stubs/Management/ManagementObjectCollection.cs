// Stand-in for System.Management.ManagementObjectCollection: the result rows of a ManagementObjectSearcher query.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Only enumerates; the library class also has Count and Dispose.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }
}
