// Stand-in for System.Management (WMI, a Windows service) off Windows. Queries of
// Win32_SerialPort and Win32_PnPEntity answer from the environment variable WMI_SERIAL_PORTS:
// entries "PNPDeviceID=DeviceID" separated by ';' (unset: no devices). The event watcher
// raises nothing.
namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
        }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
        public bool ReturnImmediately { get; set; }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object?> _properties;

        internal ManagementBaseObject(Dictionary<string, object?> properties)
        {
            _properties = properties;
        }

        public object? this[string propertyName] => _properties[propertyName];

        public PropertyDataCollection Properties => new(_properties);
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object?> properties) : base(properties)
        {
        }
    }

    public class PropertyData
    {
        public object? Value { get; }

        internal PropertyData(object? value)
        {
            Value = value;
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object?> _properties;

        internal PropertyDataCollection(Dictionary<string, object?> properties)
        {
            _properties = properties;
        }

        public PropertyData this[string propertyName] => new(_properties[propertyName]);
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>
    {
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
        }

        /// <summary>
        /// One object per WMI_SERIAL_PORTS entry, for either class queried.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var devices = new ManagementObjectCollection();
            string entries = Environment.GetEnvironmentVariable("WMI_SERIAL_PORTS") ?? string.Empty;
            foreach (string entry in entries.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] parts = entry.Split('=', 2);
                devices.Add(new ManagementObject(new Dictionary<string, object?>
                {
                    ["PNPDeviceID"] = parts[0],
                    ["DeviceID"] = parts.Length > 1 ? parts[1] : string.Empty
                }));
            }
            return devices;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; } = new(new Dictionary<string, object?>());
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// No device-change events exist off Windows, so nothing is ever raised.
    /// </summary>
    public class ManagementEventWatcher
    {
        public WqlEventQuery? Query { get; set; }

        public event EventArrivedEventHandler? EventArrived
        {
            add { }
            remove { }
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
