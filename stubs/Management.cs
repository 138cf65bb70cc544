// Stand-in for Windows' WMI (System.Management): every query answers from the device table
// (PnpDevices), and the event watcher raises an event whenever that table changes.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Stubs;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The devices that one query found.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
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

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Answers any query with one Plug and Play device per line of the device table.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string scope, string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(PnpDevices.Read().Select(device => new ManagementBaseObject(new Dictionary<string, object>
            {
                // Windows captions a port device as "USB Serial Port (COM3)".
                ["Caption"] = $"{device.Value} ({device.Key})",
                ["Description"] = device.Value
            })).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        public ConnectionOptions Options { get; } = new ConnectionOptions();
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }

        public TimeSpan WithinInterval { get; set; }

        public string Condition { get; set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Looks at the device table every WithinInterval of its query and raises EventArrived once
    /// each time the table differs from its last look.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private readonly WqlEventQuery _query;
        private Timer _timer;
        private string _lastLook;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            _lastLook = look();
            _timer = new Timer(_ =>
            {
                var table = look();
                if (table != _lastLook)
                {
                    _lastLook = table;
                    EventArrived?.Invoke(this, new EventArrivedEventArgs());
                }
            }, null, _query.WithinInterval, _query.WithinInterval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private static string look()
        {
            return string.Join("\n", PnpDevices.Read());
        }
    }
}
