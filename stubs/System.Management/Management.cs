// Stand-in for the few System.Management (WMI) members that ConstantManager calls: WMI does not
// run under Mono. Win32_OperatingSystem has one instance whose "Version" is the running system's
// version (major.minor.build); no other class or property is served.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string _path;

        public ManagementClass(string path)
        {
            _path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            if (_path == "Win32_OperatingSystem")
            {
                Version v = Environment.OSVersion.Version;
                instances.Add(new ManagementObject("Version", v.Major + "." + v.Minor + "." + Math.Max(v.Build, 0)));
            }
            return new ManagementObjectCollection(instances);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        internal ManagementObject(string name, object value)
        {
            _properties[name] = value;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                // A property this object does not hold gives null here, unlike System.Management,
                // where reading an unknown property throws a ManagementException.
                return _properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }
}
