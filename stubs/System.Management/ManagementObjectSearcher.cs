// Stand-in for WMI (System.Management), which only Windows has. It answers the form's WQL,
// SELECT * FROM class [WHERE prop LIKE 'pattern' | WHERE prop='value'], from the instances in
// the folder named by the environment variable WMI_INSTANCES: one subfolder a class, one file an
// instance, Name=Value lines. A Name[]=Value line adds Value to an array property, as WMI gives
// HardwareID.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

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
            Match m = Regex.Match(query,
                @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(LIKE|=)\s*'([^']*)')?\s*$",
                RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ArgumentException("Invalid query: " + query);

            string folder = Path.Combine(Environment.GetEnvironmentVariable("WMI_INSTANCES") ?? "", m.Groups[1].Value);
            var instances = Directory.Exists(folder)
                ? Directory.GetFiles(folder).OrderBy(f => f).Select(ManagementObject.Load)
                : Enumerable.Empty<ManagementObject>();

            if (m.Groups[2].Success)
            {
                // Only % is a wildcard in this stub. WQL's LIKE also treats _ and bracketed
                // character sets as wildcards.
                string pattern = m.Groups[3].Value == "="
                    ? Regex.Escape(m.Groups[4].Value)
                    : string.Join(".*", m.Groups[4].Value.Split('%').Select(Regex.Escape));
                var where = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                instances = instances.Where(o => o[m.Groups[2].Value] is string s && where.IsMatch(s));
            }
            return new ManagementObjectCollection(instances.ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> properties =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property the instance does not have gives null here, whereas WMI's indexer throws
            // a ManagementException.
            get { return properties.TryGetValue(propertyName, out object value) ? value : null; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal static ManagementObject Load(string file)
        {
            var obj = new ManagementObject();
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                string name = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1);
                if (name.EndsWith("[]"))
                {
                    name = name.Substring(0, name.Length - 2);
                    obj.properties[name] = ((obj[name] as string[]) ?? new string[0]).Concat(new[] { value }).ToArray();
                }
                else
                {
                    obj.properties[name] = value;
                }
            }
            return obj;
        }
    }
}
