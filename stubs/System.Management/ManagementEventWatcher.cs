// Stand-in for System.Management (WMI), a Windows service these machines lack; the served package
// throws PlatformNotSupportedException off Windows. The watcher raises EventArrived once for each
// subfolder that appears in the USB device folder (USB_DEVICES_PATH, or /sys/bus/usb/devices when
// that is unset), looking every WithinInterval. Only the members this project calls are here.
namespace System.Management
{
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ConnectionOptions Options { get; } = new ConnectionOptions();

        public ManagementScope(string path)
        {
        }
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

    public class ManagementEventWatcher : IDisposable
    {
        readonly WqlEventQuery query;
        HashSet<string> seen;
        Timer timer;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            this.query = query;
        }

        public void Start()
        {
            seen = new HashSet<string>(Folders());
            timer = new Timer(_ => Look(), null, query.WithinInterval, query.WithinInterval);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        void Look()
        {
            foreach (var folder in Folders())
            {
                if (seen.Add(folder))
                {
                    EventArrived?.Invoke(this, new EventArrivedEventArgs());
                }
            }
        }

        static string[] Folders()
        {
            var path = Environment.GetEnvironmentVariable("USB_DEVICES_PATH") ?? "/sys/bus/usb/devices";
            return Directory.Exists(path) ? Directory.GetDirectories(path) : new string[0];
        }
    }
}
