// Stand-in for System.Management (WMI), whose Mono build throws NotImplementedException: just the members the three
// syviNia loginService classes call (ManagementObjectSearcher(query).Get(), the collection, ManagementObject["UUID"]).
// The one class it answers, Win32_ComputerSystemProduct, gets its UUID from /etc/machine-id, else from the machine name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString ?? "";
        }

        public ManagementObjectCollection Get()
        {
            var items = new List<ManagementObject>();
            if (Regex.IsMatch(query, @"\bFROM\s+Win32_ComputerSystemProduct\b", RegexOptions.IgnoreCase))
            {
                var product = new ManagementObject();
                product.Properties["UUID"] = MachineUuid();
                items.Add(product);
            }
            else
            {
                // Any query on another WMI class throws NotSupportedException here, while WMI
                // answers queries on any class.
                throw new NotSupportedException("The System.Management stand-in answers only Win32_ComputerSystemProduct: " + query);
            }
            return new ManagementObjectCollection(items);
        }

        public void Dispose()
        {
        }

        // The machine id as a UUID in the form WMI gives (upper case, 8-4-4-4-12).
        private static string MachineUuid()
        {
            // The UUID comes from /etc/machine-id, else from an MD5 of the machine name, not from
            // the firmware value that Win32_ComputerSystemProduct gives on Windows.
            string hex = "";
            if (File.Exists("/etc/machine-id"))
            {
                hex = File.ReadAllText("/etc/machine-id").Trim().ToLowerInvariant();
            }
            if (!Regex.IsMatch(hex, "^[0-9a-f]{32}$"))
            {
                using (var md5 = MD5.Create())
                {
                    hex = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).Replace("-", "").ToLowerInvariant();
                }
            }
            return new Guid(hex).ToString("D").ToUpperInvariant();
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found: " + propertyName);
                }
                return value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
