// Stand-in for System.Management (WMI, a Windows service) off Windows. Queries of
// Win32_SerialPort and Win32_PnPEntity answer from the environment variable WMI_SERIAL_PORTS:
// entries "PNPDeviceID=DeviceID" separated by ';' (unset: no devices). The event watcher looks at
// those entries a few times a second and raises a Win32_DeviceChangeEvent (EventType 2) when a
// DeviceID path appears and one (EventType 3) when it goes.
namespace System.Management
{
    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored in this stub, while the real ManagementScope uses it as the WMI
        /// namespace to connect to.
        /// </summary>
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

        /// <summary>
        /// An unknown property name throws KeyNotFoundException in this stub, whereas the real
        /// class throws ManagementException.
        /// </summary>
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

    public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Scope, query and options are all ignored in this stub, so any query, including its
        /// timeout, gets the same device list; the real searcher runs the WQL query it is given.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
        }

        /// <summary>
        /// One object per WMI_SERIAL_PORTS entry, for either class queried.
        /// </summary>
        public ManagementObjectCollection Get() => ReadSerialPorts();

        public void Dispose()
        {
        }

        internal static ManagementObjectCollection ReadSerialPorts()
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
        public ManagementBaseObject NewEvent { get; }

        internal EventArrivedEventArgs(ushort eventType)
        {
            NewEvent = new(new Dictionary<string, object?> { ["EventType"] = eventType });
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Answers the device-change query: after Start, it reads WMI_SERIAL_PORTS afresh at each look
    /// and raises EventType 2 for each DeviceID path that exists now and did not at the last look,
    /// and 3 for each that no longer exists.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private const int LookIntervalMilliseconds = 250;
        private const ushort DeviceArrival = 2;
        private const ushort DeviceRemoval = 3;

        private readonly object _lookLock = new();
        private Timer? _lookTimer;
        private HashSet<string> _presentDevices = [];

        /// <summary>
        /// The query is stored but never read in this stub, so any watcher gets device-change
        /// events; the real watcher subscribes with this query.
        /// </summary>
        public WqlEventQuery? Query { get; set; }

        public event EventArrivedEventHandler? EventArrived;

        public void Start()
        {
            lock (_lookLock)
            {
                _presentDevices = PresentDevices();
                _lookTimer = new Timer(_ => Look(), null, LookIntervalMilliseconds, LookIntervalMilliseconds);
            }
        }

        public void Stop()
        {
            lock (_lookLock)
            {
                _lookTimer?.Dispose();
                _lookTimer = null;
            }
        }

        public void Dispose() => Stop();

        private void Look()
        {
            lock (_lookLock)
            {
                if (_lookTimer is null)
                {
                    return;
                }
                HashSet<string> present = PresentDevices();
                foreach (string device in present.Except(_presentDevices))
                {
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(DeviceArrival));
                }
                foreach (string device in _presentDevices.Except(present))
                {
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(DeviceRemoval));
                }
                _presentDevices = present;
            }
        }

        private static HashSet<string> PresentDevices() =>
            ManagementObjectSearcher.ReadSerialPorts()
                .Select(device => (string)device["DeviceID"]!)
                .Where(path => path.Length > 0 && File.Exists(path))
                .ToHashSet();
    }
}
