// Stand-in for the Windows Runtime's Windows.Devices.Enumeration members that the library calls:
// finding the plugged readers that match a selector, and a watcher that is told when a plugged
// reader is removed or updated (see HidReader).
using System;
using System.Collections;
using System.Collections.Generic;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        internal DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Matches a plugged reader only when the selector string equals the one this stub's
        /// GetDeviceSelector builds for its IDs, whereas Windows evaluates the selector as a query.
        /// </summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string selector)
        {
            return AsyncOperation<DeviceInformationCollection>.run(() => new DeviceInformationCollection(HidReader.findAll(selector)));
        }

        public static DeviceWatcher CreateWatcher()
        {
            return new DeviceWatcher();
        }
    }

    public class DeviceInformationCollection : IEnumerable<DeviceInformation>
    {
        private List<DeviceInformation> m_devices;

        internal DeviceInformationCollection(List<DeviceInformation> devices)
        {
            m_devices = devices;
        }

        public int Count
        {
            get { return m_devices.Count; }
        }

        public IEnumerator<DeviceInformation> GetEnumerator()
        {
            return m_devices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public string Id { get; private set; }

        public IReadOnlyDictionary<string, object> Properties { get; private set; }
    }

    public class DeviceWatcher
    {
        private static List<DeviceWatcher> s_started = new List<DeviceWatcher>();

        // Plugging a reader in tells nobody: the library subscribes but does nothing on it.
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added
        {
            add { }
            remove { }
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;

        /// <summary>
        /// Only records the watcher, whereas Windows first raises Added for each device already
        /// present and then EnumerationCompleted.
        /// </summary>
        public void Start()
        {
            lock (s_started)
            {
                s_started.Add(this);
            }
        }

        public void Stop()
        {
            lock (s_started)
            {
                s_started.Remove(this);
            }
        }

        private static List<DeviceWatcher> getStarted()
        {
            lock (s_started)
            {
                return new List<DeviceWatcher>(s_started);
            }
        }

        internal static void notifyRemoved(DeviceInformationUpdate update)
        {
            foreach (DeviceWatcher watcher in getStarted())
            {
                watcher.Removed?.Invoke(watcher, update);
            }
        }

        internal static void notifyUpdated(DeviceInformationUpdate update)
        {
            foreach (DeviceWatcher watcher in getStarted())
            {
                watcher.Updated?.Invoke(watcher, update);
            }
        }
    }
}
