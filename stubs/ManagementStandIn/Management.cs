// Stand-in used only when not on Windows: the System.Management (WMI) types that HkeyTray calls,
// with only the members it calls. The firmware's GARNELIA_GET methods are played by Firmware.cs,
// the host's events and window messages by HostConsole.cs. Not the framework's assembly.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>A WMI object: named properties. Reading a property it does not have throws, as WMI does.</summary>
    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (propertyName != null && props.TryGetValue(propertyName, out value))
                    return value;
                throw new ManagementException("Not found");
            }
            set { props[propertyName] = value; }
        }

        public object GetPropertyValue(string propertyName) { return this[propertyName]; }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }

        internal bool Has(string propertyName) { return propertyName != null && props.ContainsKey(propertyName); }

        public void Dispose() { }
    }

    public class PropertyDataCollection
    {
        readonly ManagementBaseObject owner;
        internal PropertyDataCollection(ManagementBaseObject owner) { this.owner = owner; }

        public PropertyData this[string propertyName]
        {
            get
            {
                if (!owner.Has(propertyName))
                    throw new ManagementException("Not found");
                return new PropertyData(owner, propertyName);
            }
        }
    }

    public class PropertyData
    {
        readonly ManagementBaseObject owner;
        readonly string name;
        internal PropertyData(ManagementBaseObject owner, string name) { this.owner = owner; this.name = name; }

        public object Value { get { return owner[name]; } }
    }

    /// <summary>
    /// An instance: GARNELIA_GET (the firmware, Firmware.cs) or a Win32 class instance
    /// (Win32_OperatingSystem answers Reboot by printing it).
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal readonly string ClassName;

        /// <summary>pathString is "Class.Key='...'" or a bare class name.</summary>
        public ManagementObject(string scopeString, string pathString, ObjectGetOptions options)
        {
            ClassName = (pathString ?? "").Split('.')[0].Trim();
        }

        internal ManagementObject(string className) { ClassName = className; }

        /// <summary>An empty parameter object that takes any property.</summary>
        public ManagementBaseObject GetMethodParameters(string methodName) { return new ManagementBaseObject(); }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (ClassName == "GARNELIA_GET")
                return Firmware.Invoke(methodName, inParameters);
            if (ClassName == "Win32_OperatingSystem" && methodName == "Reboot")
            {
                HostConsole.Print("wmi: Win32_OperatingSystem.Reboot()");   // never reboots
                var outParams = new ManagementBaseObject();
                outParams["ReturnValue"] = 0;
                return outParams;
            }
            throw new ManagementException("Method not found: " + ClassName + "." + methodName);
        }

        /// <summary>
        /// The instances of the classes the tray asks for, one each; any property may be set in the
        /// data file as "Class.Property=value". A drive's SMART data (hex bytes) is one drive; without
        /// that line there is none.
        /// </summary>
        internal static List<ManagementObject> Instances(string className)
        {
            string[] defaults;
            switch (className)
            {
                case "Win32_BaseBoard": defaults = new[] { "Product", "NB-Base", "Manufacturer", "Notebook" }; break;
                case "Win32_OperatingSystem": defaults = new string[0]; break;
                case "MSStorageDriver_ATAPISmartData":
                    string smart = Firmware.Value(className + ".VendorSpecific");
                    if (smart == null)
                        return new List<ManagementObject>();
                    var drive = new ManagementObject(className);
                    drive["VendorSpecific"] = Firmware.ParseHex(smart);
                    return new List<ManagementObject> { drive };
                default: throw new ManagementException("Invalid class: " + className);
            }
            var instance = new ManagementObject(className);
            for (int i = 0; i < defaults.Length; i += 2)
                instance[defaults[i]] = Firmware.Value(className + "." + defaults[i]) ?? defaults[i + 1];
            return new List<ManagementObject> { instance };
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(null, path, null) { Scope = new ManagementScope(@"root\cimv2"); }

        public ManagementScope Scope { get; set; }

        public ManagementObjectCollection GetInstances() { return new ManagementObjectCollection(Instances(ClassName)); }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ManagementObjectSearcher
    {
        readonly string className;

        /// <summary>queryString: "SELECT * FROM Class".</summary>
        public ManagementObjectSearcher(string scope, string queryString) { className = new WqlEventQuery(queryString).EventClassName; }

        public ManagementObjectCollection Get() { return new ManagementObjectCollection(ManagementObject.Instances(className)); }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) { Options = new ConnectionOptions(); }
        public ConnectionOptions Options { get; set; }
        public void Connect() { }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    /// <summary>A full "SELECT * FROM Class [WHERE condition]" or a bare event class name.</summary>
    public class WqlEventQuery
    {
        internal readonly string EventClassName;
        internal readonly string Condition;

        public WqlEventQuery(string queryOrEventClassName)
        {
            string q = (queryOrEventClassName ?? "").Trim();
            Match m = Regex.Match(q, @"^SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            EventClassName = m.Success ? m.Groups[1].Value : q;
            Condition = m.Success ? m.Groups[2].Value : "";
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; private set; }
    }

    /// <summary>Raised by the console (HostConsole) while started.</summary>
    public class ManagementEventWatcher
    {
        internal readonly WqlEventQuery Query;

        public ManagementEventWatcher(WqlEventQuery query) : this(null, query) { }
        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query) { Query = query; }

        public event EventArrivedEventHandler EventArrived;

        public void Start() { HostConsole.Add(this); }
        public void Stop() { HostConsole.Remove(this); }

        internal void Raise(ManagementBaseObject newEvent)
        {
            EventArrivedEventHandler handlers = EventArrived;
            if (handlers != null)
                handlers(this, new EventArrivedEventArgs(newEvent));
        }
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(string message) : base(message) { }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }
}
