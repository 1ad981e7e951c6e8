// Stand-in for the Windows Runtime's Windows.Devices.HumanInterfaceDevice members that the library
// calls, and for the USB HID card reader itself: HidReader is a plain reader played by whoever
// drives it (a test). It is plugged in and out, sends input reports to every open handle, answers
// the host's feature-report reads with the replies queued for it, and keeps the feature reports
// the host sent.
using System;
using System.Collections.Generic;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Devices.HumanInterfaceDevice
{
    public class HidReader
    {
        private const int FEATURE_REPORT_LENGTH = 61;
        private const string INTERFACE_ENABLED_PROPERTY = "System.Devices.InterfaceEnabled";

        private static List<HidReader> s_plugged = new List<HidReader>();

        private List<HidDevice> m_handles = new List<HidDevice>();
        private Queue<byte[]> m_replies = new Queue<byte[]>();
        private List<byte[]> m_sentFeatureReports = new List<byte[]>();

        private HidReader(string id, string name, ushort vendorId, ushort productId)
        {
            Id = id;
            Name = name;
            VendorId = vendorId;
            ProductId = productId;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public ushort VendorId { get; private set; }

        public ushort ProductId { get; private set; }

        public static HidReader plug(string id, string name, ushort vendorId, ushort productId)
        {
            HidReader reader = new HidReader(id, name, vendorId, productId);
            lock (s_plugged)
            {
                s_plugged.Add(reader);
            }
            return reader;
        }

        public static void unplugAll()
        {
            foreach (HidReader reader in getPlugged())
            {
                reader.unplug();
            }
        }

        public void unplug()
        {
            lock (s_plugged)
            {
                s_plugged.Remove(this);
            }
            DeviceWatcher.notifyRemoved(new DeviceInformationUpdate(Id, new Dictionary<string, object>()));
        }

        public void disable()
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties[INTERFACE_ENABLED_PROPERTY] = false;
            DeviceWatcher.notifyUpdated(new DeviceInformationUpdate(Id, properties));
        }

        public void sendInputReport(byte[] report)
        {
            List<HidDevice> handles;
            lock (m_handles)
            {
                handles = new List<HidDevice>(m_handles);
            }
            foreach (HidDevice handle in handles)
            {
                handle.raiseInputReport(report);
            }
        }

        public void queueFeatureReply(byte[] reply)
        {
            lock (m_replies)
            {
                m_replies.Enqueue(reply);
            }
        }

        public List<byte[]> getSentFeatureReports()
        {
            lock (m_sentFeatureReports)
            {
                return new List<byte[]>(m_sentFeatureReports);
            }
        }

        public int getOpenHandleCount()
        {
            lock (m_handles)
            {
                return m_handles.Count;
            }
        }

        // Open handles with an input report listener: the host attaches it a moment after it
        // opens the device, and input reports sent before that reach nobody.
        public int getListeningHandleCount()
        {
            lock (m_handles)
            {
                return m_handles.FindAll(handle => handle.isListening()).Count;
            }
        }

        private static List<HidReader> getPlugged()
        {
            lock (s_plugged)
            {
                return new List<HidReader>(s_plugged);
            }
        }

        internal static List<DeviceInformation> findAll(string selector)
        {
            List<DeviceInformation> devices = new List<DeviceInformation>();
            foreach (HidReader reader in getPlugged())
            {
                if (HidDevice.GetDeviceSelector(0xFF00, 1, reader.VendorId, reader.ProductId) == selector)
                {
                    devices.Add(new DeviceInformation(reader.Id, reader.Name));
                }
            }
            return devices;
        }

        internal static HidDevice open(string id)
        {
            foreach (HidReader reader in getPlugged())
            {
                if (reader.Id == id)
                {
                    HidDevice handle = new HidDevice(reader);
                    lock (reader.m_handles)
                    {
                        reader.m_handles.Add(handle);
                    }
                    return handle;
                }
            }
            return null;
        }

        internal void close(HidDevice handle)
        {
            lock (m_handles)
            {
                m_handles.Remove(handle);
            }
        }

        internal uint receiveFeatureReport(byte[] report)
        {
            lock (m_sentFeatureReports)
            {
                m_sentFeatureReports.Add(report);
            }
            return (uint)report.Length;
        }

        internal byte[] replyFeatureReport(ushort reportId)
        {
            byte[] report = new byte[FEATURE_REPORT_LENGTH];
            report[0] = (byte)reportId;
            lock (m_replies)
            {
                if (m_replies.Count > 0)
                {
                    byte[] reply = m_replies.Dequeue();
                    Array.Copy(reply, 0, report, 1, Math.Min(reply.Length, FEATURE_REPORT_LENGTH - 1));
                }
            }
            return report;
        }
    }

    public class HidDevice : IDisposable
    {
        private HidReader m_reader;
        private bool m_disposed;

        internal HidDevice(HidReader reader)
        {
            m_reader = reader;
        }

        public ushort ProductId
        {
            get { return m_reader.ProductId; }
        }

        public event TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs> InputReportReceived;

        /// <summary>
        /// Builds a readable string that only this stub's FindAllAsync compares, whereas Windows
        /// returns an Advanced Query Syntax string for the device search.
        /// </summary>
        public static string GetDeviceSelector(ushort usagePage, ushort usageId, ushort usageVendorId, ushort usageProductId)
        {
            return string.Format("HID usage {0:X4}:{1:X4} VID_{2:X4}&PID_{3:X4}", usagePage, usageId, usageVendorId, usageProductId);
        }

        public static IAsyncOperation<HidDevice> FromIdAsync(string deviceId, FileAccessMode accessMode)
        {
            return AsyncOperation<HidDevice>.run(() => HidReader.open(deviceId));
        }

        /// <summary>
        /// The report's Data holds only the report ID byte, whereas on Windows it is sized to the
        /// device's feature report length.
        /// </summary>
        public HidFeatureReport CreateFeatureReport(ushort reportId)
        {
            return new HidFeatureReport(new byte[] { (byte)reportId });
        }

        public IAsyncOperation<uint> SendFeatureReportAsync(HidFeatureReport featureReport)
        {
            checkOpen();
            return AsyncOperation<uint>.run(() => m_reader.receiveFeatureReport(((ByteBuffer)featureReport.Data).toArray()));
        }

        public IAsyncOperation<HidFeatureReport> GetFeatureReportAsync()
        {
            return GetFeatureReportAsync(0);
        }

        /// <summary>
        /// Every reply is 61 bytes, with the report ID in byte 0 and the next queued reply after
        /// it, and stays zero-filled when none is queued; Windows reads the report from the device
        /// instead.
        /// </summary>
        public IAsyncOperation<HidFeatureReport> GetFeatureReportAsync(ushort reportId)
        {
            checkOpen();
            return AsyncOperation<HidFeatureReport>.run(() => new HidFeatureReport(m_reader.replyFeatureReport(reportId)));
        }

        public void Dispose()
        {
            m_disposed = true;
            m_reader.close(this);
        }

        private void checkOpen()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("HidDevice");
            }
        }

        internal bool isListening()
        {
            return InputReportReceived != null;
        }

        internal void raiseInputReport(byte[] report)
        {
            InputReportReceived?.Invoke(this, new HidInputReportReceivedEventArgs(new HidInputReport(new ByteBuffer(report))));
        }
    }

    public class HidFeatureReport
    {
        internal HidFeatureReport(byte[] data)
        {
            Data = new ByteBuffer(data);
        }

        public IBuffer Data { get; set; }
    }

    public class HidInputReport
    {
        internal HidInputReport(IBuffer data)
        {
            Data = data;
        }

        public IBuffer Data { get; private set; }
    }

    public class HidInputReportReceivedEventArgs
    {
        internal HidInputReportReceivedEventArgs(HidInputReport report)
        {
            Report = report;
        }

        public HidInputReport Report { get; private set; }
    }
}
