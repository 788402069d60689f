/*
 * Stand-in for WMI (System.Management), whose NuGet package throws PlatformNotSupportedException
 * off Windows. It holds only what the library calls, over an in-process table of devices that a
 * caller fills through ManagementTable: rows of a WMI class under a scope, such as Win32_PnPEntity
 * (PNPDeviceID, Caption) under root\CIMV2 or MSSerial_PortName (InstanceName, PortName) under
 * root\WMI. A class can be made to answer with ManagementException, or with another exception
 * (a COM error, say). Adding a row raises the started watchers of __InstanceCreationEvent for its
 * class; removing one raises those of __InstanceDeletionEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObject
    {
        private Dictionary<string, object> properties;

        public string Scope { get; private set; }
        public string ClassName { get; private set; }

        public ManagementObject(string scope, string className, Dictionary<string, object> properties)
        {
            Scope = scope;
            ClassName = className;
            this.properties = properties;
        }

        /// <summary>
        /// Null for a property the row does not hold.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    /// <summary>
    /// The table behind the stand-in.
    /// </summary>
    public static class ManagementTable
    {
        private static readonly object synchObject = new object();
        private static readonly List<ManagementObject> rows = new List<ManagementObject>();
        private static readonly Dictionary<string, Exception> failingClasses = new Dictionary<string, Exception>();
        private static readonly List<ManagementEventWatcher> watchers = new List<ManagementEventWatcher>();

        public static ManagementObject Add(string scope, string className, Dictionary<string, object> properties)
        {
            var row = new ManagementObject(scope, className, properties);
            lock (synchObject)
                rows.Add(row);
            Raise("__InstanceCreationEvent", className);
            return row;
        }

        public static void Remove(ManagementObject row)
        {
            bool removed;
            lock (synchObject)
                removed = rows.Remove(row);
            if (removed)
                Raise("__InstanceDeletionEvent", row.ClassName);
        }

        /// <summary>
        /// Makes the class answer every query with the exception (ManagementException when none is
        /// given), or stops it doing so.
        /// </summary>
        public static void SetFailing(string className, bool failing, Exception exception = null)
        {
            lock (synchObject)
            {
                if (failing)
                    failingClasses[className] = exception ?? new ManagementException("Class " + className + " is not available");
                else
                    failingClasses.Remove(className);
            }
        }

        /// <summary>
        /// Empties the table and lets every class answer again.
        /// </summary>
        public static void Clear()
        {
            lock (synchObject)
            {
                rows.Clear();
                failingClasses.Clear();
            }
        }

        internal static List<ManagementObject> Select(string scope, string className)
        {
            lock (synchObject)
            {
                Exception exception;
                if (failingClasses.TryGetValue(className, out exception))
                    throw exception;
                return rows.Where(x => string.Equals(x.Scope, scope, StringComparison.OrdinalIgnoreCase) && x.ClassName == className).ToList();
            }
        }

        internal static void Watch(ManagementEventWatcher watcher, bool on)
        {
            lock (synchObject)
            {
                watchers.Remove(watcher);
                if (on)
                    watchers.Add(watcher);
            }
        }

        private static void Raise(string eventClass, string className)
        {
            List<ManagementEventWatcher> raised;
            lock (synchObject)
                raised = watchers.Where(x => x.EventClass == eventClass && x.TargetClass == className).ToList();
            foreach (var watcher in raised)
                watcher.OnEventArrived();
        }
    }

    public class ManagementObjectSearcher
    {
        private string scope;
        private string className;

        /// <summary>
        /// The query names its class after FROM, as in "SELECT * FROM Win32_PnPEntity".
        /// </summary>
        public ManagementObjectSearcher(string scope, string query)
        {
            this.scope = scope;
            className = Regex.Match(query, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public List<ManagementObject> Get()
        {
            return ManagementTable.Select(scope, className);
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        internal string EventClass { get; private set; }
        internal string TargetClass { get; private set; }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// The query names its event class after FROM and its target class after ISA, as in
        /// "SELECT * FROM __InstanceCreationEvent WITHIN 5 WHERE TargetInstance ISA 'Win32_PnPEntity'".
        /// </summary>
        public ManagementEventWatcher(string query)
        {
            EventClass = Regex.Match(query, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            TargetClass = Regex.Match(query, @"ISA\s+'(\w+)'", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public void Start()
        {
            ManagementTable.Watch(this, true);
        }

        internal void OnEventArrived()
        {
            EventArrived?.Invoke(this, new EventArrivedEventArgs());
        }

        public void Dispose()
        {
            ManagementTable.Watch(this, false);
        }
    }
}
