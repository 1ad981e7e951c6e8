/*
 * Finds, opens and talks to HID readers on Windows, and follows whether the open reader stays
 * present. Readers are found by enumerating HID devices for the fixed vendor ID and each PID in
 * PID_SCRA. Connecting opens the stored address, or the first one found, and then starts a device
 * watcher that disconnects when that address is removed or disabled. Outgoing commands are wrapped
 * in a fixed-size feature report and sent, and a feature-report read follows whose payload goes to
 * the command handler. Incoming input reports are routed by report ID to either the card-data or
 * the device-data handler.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage.Streams;

namespace FENLAFEN
{
    public class MTHIDServicePCL : MTBaseService
    {
        /// <summary>
        /// Property key read from watcher updates in onDeviceUpdated to tell whether the connected
        /// interface has been disabled.
        /// </summary>
        private const string InterfaceEnabledPropertyString = "System.Devices.InterfaceEnabled";
        
        /// <summary>
        /// The open reader, or null when none is open; set by startConnection and cleared by
        /// disconnect. Most of the device queries and the feature-report methods read its ProductId
        /// or send through it.
        /// </summary>
        HidDevice m_hidDevice = null;
        /// <summary>
        /// Watcher for device changes; created on a successful open and stopped and dropped by
        /// disconnect or the finalizer.
        /// </summary>
        DeviceWatcher m_watcher = null;

        /// <summary>
        /// Serializes input-report handling so that reports raised on different threads reach
        /// handleData one at a time.
        /// </summary>
        private object mLock = new object();

        public MTHIDServicePCL()
        {
        }

        ~MTHIDServicePCL()
        {
            // Stops the watcher if one is still running, so its handlers stop calling into this
            // instance.
            stopWatcher();
        }

        /// <summary>
        /// Shared by all instances and replaced as a whole by each requestDeviceList run.
        /// </summary>
        private static List<MTDeviceInformation> m_deviceList;
        /// <summary>
        /// Appends one entry per matching HID interface to deviceList; the usage page and usage
        /// passed to the selector are fixed, so only interfaces with those values match. Each
        /// device is briefly opened read-write only to add its product ID to the display name. If
        /// the open fails or returns null, the entry is still added with the plain name. Address is
        /// the same string as Id, and ProductId is parsed from that string rather than from the
        /// opened device.
        /// </summary>
        private static async Task addDevices(List<MTDeviceInformation> deviceList, UInt16 vid, UInt16 pid)
        {
            String selector = HidDevice.GetDeviceSelector(0xFF00, 1, vid, pid);

            DeviceInformationCollection devices = await DeviceInformation.FindAllAsync(selector);

            if (devices.Count > 0)
            {
                foreach (DeviceInformation deviceInfo in devices)
                {
                    if (deviceInfo != null)
                    {
                        String id = deviceInfo.Id;
                        String name = deviceInfo.Name;

                        try
                        {
                            // Any exception from opening is swallowed here, so a reader held by
                            // another process is still listed.
                            var hidDevice = await HidDevice.FromIdAsync(id,  Windows.Storage.FileAccessMode.ReadWrite);
                            if (hidDevice != null)
                            {
                                name += " " + hidDevice.ProductId;

                                hidDevice.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {

                        }

                        MTDeviceInformation mtDeviceInfo = new MTDeviceInformation();
                        if (mtDeviceInfo != null)
                        {
                            mtDeviceInfo.Id = deviceInfo.Id;
                            mtDeviceInfo.Name = name;
                            mtDeviceInfo.Address = deviceInfo.Id;
                            mtDeviceInfo.ProductId = GetDevicePID(deviceInfo.Id);

                            deviceList.Add(mtDeviceInfo);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Enumerates every PID in PID_SCRA on a background task and stores the combined list in
        /// m_deviceList. The callback runs on that task's thread and only when at least one device
        /// was found, so an empty search produces no callback at all. The handler is passed as the
        /// task's state object and cast back inside.
        /// </summary>
        public static void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
            UInt16[] pidArray = MTDeviceConstants.PID_SCRA;

            Task.Factory.StartNew(async eventHandler => 
            {
                List<MTDeviceInformation> deviceList = new List<MTDeviceInformation>();

                foreach (UInt16 pid in pidArray)
                {
                    await addDevices(deviceList, MTDeviceConstants.VID_TELSALIO, pid);
                }

                m_deviceList = deviceList;

                if (m_deviceList.Count > 0)
                {
                    var handler = (Action<MTConnectionType, List<MTDeviceInformation>>)eventHandler;
                    handler?.Invoke(MTConnectionType.USB, m_deviceList);
                }
            },deviceListEventHandler);
        }

        /// <summary>
        /// CreateWatcher with no selector reports every device in the system; the handlers filter
        /// by comparing each Id with m_address.
        /// </summary>
        private void startWatcher()
        {
            m_watcher = DeviceInformation.CreateWatcher();
            if (m_watcher != null)
            {
                m_watcher.Added += onDeviceAdded;
                m_watcher.Removed += onDeviceRemoved;
                m_watcher.Updated += onDeviceUpdated;
                m_watcher.Start();
            }
        }

        private void stopWatcher()
        {
            if (m_watcher != null)
            {
                m_watcher.Stop();
                // Dropping the reference lets startWatcher create a fresh watcher on the next
                // successful connection.
                m_watcher = null;
            }
        }

        /// <summary>
        /// A removal event for the connected address tears the connection down unless the state is
        /// already Disconnected, which keeps disconnect from running twice.
        /// </summary>
        private void onDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            string id = args.Id;
            if (id == m_address)
            {
                if (m_state != MTServiceState.Disconnected)
                {
                    disconnect();
                }
            }
        }

        private void onDeviceAdded(DeviceWatcher sender, DeviceInformation args)
        {
            string id = args.Id;
            if (id == m_address)
            {
            }
        }

        /// <summary>
        /// Disconnects when the interface-enabled property of the connected address parses as
        /// false. If the property is missing from the update, or its value is null or does not
        /// parse as a bool, the event is ignored; a missing key or null value raises an exception
        /// that the empty catch absorbs.
        /// </summary>
        private void onDeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            string id = args.Id;
            if (id == m_address)
            {
                try
                {
                    var valueObject = args.Properties[InterfaceEnabledPropertyString];
                    bool isEnabled = false;
                    if (bool.TryParse(valueObject.ToString(), out isEnabled))
                    {
                        if (!isEnabled)
                        {
                            if (m_state != MTServiceState.Disconnected)
                            {
                                disconnect();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {

                }
            }
        }

        public override void connect()
        {
            // With no stored address, the first reader found across all listed PIDs is used, in
            // PID_SCRA order, and its address is kept. If none is found, the state is set to
            // Disconnected.
            if (string.IsNullOrEmpty(m_address))
            {
                // The search runs on a background task, so connect returns before the state
                // changes; callers learn the result through setState.
                Task.Factory.StartNew(async () =>
                {
                    UInt16[] pidArray = MTDeviceConstants.PID_SCRA;
                    List<MTDeviceInformation> deviceList = new List<MTDeviceInformation>();

                    foreach (UInt16 pid in pidArray)
                    {
                        await addDevices(deviceList, MTDeviceConstants.VID_TELSALIO, pid);
                    }

                    if (deviceList.Count > 0)
                    {
                        m_address = deviceList[0].Address;
                        startConnection(deviceList[0].Address);
                    }
                    else
                    {
                        setState(MTServiceState.Disconnected);
                    }
                });
            }
            else
            {
                startConnection(m_address);
            }
        }

        /// <summary>
        /// Sets Connecting, opens the address read-write and ends in Connected or Disconnected. A
        /// null device means the open did not succeed. A failed or cancelled await normally
        /// surfaces as an exception, which the catch also turns into Disconnected.
        /// </summary>
        protected async void startConnection(string address)
        {
            try
            {
                setState(MTServiceState.Connecting);

                var fromIdOperation = HidDevice.FromIdAsync(address, Windows.Storage.FileAccessMode.ReadWrite);
                m_hidDevice = await fromIdOperation;

                if (fromIdOperation.Status == Windows.Foundation.AsyncStatus.Completed)
                {
                    if (m_hidDevice == null)
                    {
                        setState(MTServiceState.Disconnected);
                    }
                    else
                    {
                        // The watcher runs only while a reader is connected, so that a service
                        // that is let go is not kept alive by its handlers.
                        startWatcher();
                        setState(MTServiceState.Connected);
                        // The report handler is attached only after the state is Connected, so
                        // reports are handled only for a device marked connected.
                        m_hidDevice.InputReportReceived += OnInputReportReceived;
                    }
                }
                else if (fromIdOperation.Status == Windows.Foundation.AsyncStatus.Canceled)
                {
                    setState(MTServiceState.Disconnected);
                }
                else if (fromIdOperation.Status == Windows.Foundation.AsyncStatus.Error)
                {
                    setState(MTServiceState.Disconnected);
                }
            }
            catch( Exception ex)
            {
                setState(MTServiceState.Disconnected);
            }
        }

        /// <summary>
        /// The handler is detached before Dispose so that no input report reaches handleData for a
        /// released device. Any teardown left is done by base.disconnect.
        /// </summary>
        public override void disconnect()
        {
            if (m_hidDevice != null)
            {
                m_hidDevice.InputReportReceived -= OnInputReportReceived;
                m_hidDevice.Dispose();
                m_hidDevice = null;
            }
            stopWatcher();
            base.disconnect();
        }

        /// <summary>
        /// Null or empty data is ignored. Otherwise the data goes out as a feature report with the
        /// ID chosen by GetFeatureReportId, and any reply arrives later through the command
        /// handler, not as a return value.
        /// </summary>
        public override async void sendData(byte[] data)
        {
            if( data != null && data.Length > 0 )
            {
                byte reportId = GetFeatureReportId();
                try
                {
                    await SetFeatureReport(reportId, data);
                }
                catch (Exception ex)
                { }
            }
        }

        /// <summary>
        /// Returns false while no reader is open; otherwise it is true only for the four listed
        /// PIDs.
        /// </summary>
        public override bool isOutputChannelConfigurable()
        {
            bool configurable = false;
            if (m_hidDevice != null)
            {
                UInt16 pid = m_hidDevice.ProductId;
                if (pid == MTDeviceConstants.PID_EMV_SWIPE || pid == MTDeviceConstants.PID_SWIPE || pid == MTDeviceConstants.PID_TDYNAMO || pid == MTDeviceConstants.PID_IDYNAMO6)
                {
                    configurable = true;
                }
            }
            return configurable;
        }

        /// <summary>
        /// Reads ProductId from the open device, so it relies on a reader being connected.
        /// </summary>
        public override bool isServiceEMV()
        {
            bool isSupport = false;
            UInt16 pid = m_hidDevice.ProductId;
            if (pid == MTDeviceConstants.PID_EMV_SWIPE || pid == MTDeviceConstants.PID_EMV || pid == MTDeviceConstants.PID_TDYNAMO || pid == MTDeviceConstants.PID_KDYNAMO || pid == MTDeviceConstants.PID_DYNAWAVE || pid == MTDeviceConstants.PID_IDYNAMO6)
            {
                isSupport = true;
            }
            return isSupport;
        }

        /// <summary>
        /// Maps the open reader's PID to a short code and returns an empty string for any PID not
        /// listed.
        /// </summary>
        public override string getDevicePMValue()
        {
            string pmValue = "";

            {
                UInt16 pid = m_hidDevice.ProductId;
                if (pid == MTDeviceConstants.PID_SWIPE)
                {
                    pmValue = "PM2";
                }
                else if (pid == MTDeviceConstants.PID_EMV_SWIPE)
                {
                    pmValue = "PM3";
                }
                else if (pid == MTDeviceConstants.PID_AUDIO)
                {
                    pmValue = "PM4";
                }
                else if (pid == MTDeviceConstants.PID_TDYNAMO || pid == MTDeviceConstants.PID_KDYNAMO || pid == MTDeviceConstants.PID_IDYNAMO6 )
                {
                    pmValue = "PM5";
                }
            }

            return pmValue;
        }

        /// <summary>
        /// MSR starts true for every PID. When no reader is open the PID stays 0, so the result has
        /// only MSR set. The PID table here matches the static GetDeviceFeatures, and the two must
        /// be changed together.
        /// </summary>
        public override MTDeviceFeatures getDeviceFeatures()
        {
            MTDeviceFeatures deviceFeatures = new MTDeviceFeatures();

            deviceFeatures.MSR = true;

            UInt16 pid = 0;
            if (m_hidDevice != null)
            {
                pid = m_hidDevice.ProductId;
            }
            if (pid == MTDeviceConstants.PID_EMV_SWIPE)
            {
                deviceFeatures.Contact = true;
                deviceFeatures.BatteryBackedClock = true;
            }
            else if (pid == MTDeviceConstants.PID_EMV)
            {
                deviceFeatures.MSR = true;
                deviceFeatures.Contact = true;
                deviceFeatures.Contactless = true;

            }
            else if (pid == MTDeviceConstants.PID_TDYNAMO || pid == MTDeviceConstants.PID_KDYNAMO || pid == MTDeviceConstants.PID_IDYNAMO6)
            {
                deviceFeatures.Contact = true;
                deviceFeatures.Contactless = true;
                deviceFeatures.MSRPowerSaver = true;
            }
            else if (pid == MTDeviceConstants.PID_DYNAWAVE)
            {
                deviceFeatures.MSR = false;
                deviceFeatures.Contactless = true;
            }
            return deviceFeatures;
        }

        /// <summary>
        /// Gives the same feature mapping as getDeviceFeatures but takes the PID from a device
        /// path, so it works before any device is opened.
        /// </summary>
        public static MTDeviceFeatures GetDeviceFeatures(string path)
        {
            MTDeviceFeatures deviceFeatures = new MTDeviceFeatures();

            deviceFeatures.MSR = true;

            int pid = GetDevicePID(path);
            if (pid == MTDeviceConstants.PID_EMV_SWIPE)
            {
                deviceFeatures.Contact = true;
                deviceFeatures.BatteryBackedClock = true;
            }
            else if (pid == MTDeviceConstants.PID_EMV)
            {
                deviceFeatures.MSR = true;
                deviceFeatures.Contact = true;
                deviceFeatures.Contactless = true;

            }
            else if (pid == MTDeviceConstants.PID_TDYNAMO || pid == MTDeviceConstants.PID_KDYNAMO || pid == MTDeviceConstants.PID_IDYNAMO6)
            {
                deviceFeatures.Contact = true;
                deviceFeatures.Contactless = true;
                deviceFeatures.MSRPowerSaver = true;
            }
            else if (pid == MTDeviceConstants.PID_DYNAWAVE)
            {
                deviceFeatures.MSR = false;
                deviceFeatures.Contactless = true;
            }

            return deviceFeatures;
        }

        /// <summary>
        /// Reads the four hex digits after "pid_", or after "PID_" when the lowercase form is
        /// absent. For a path containing "&amp;pid_1A2B&amp;" it returns 0x1A2B, which is 6699. It
        /// returns 0 when neither form is present or fewer than four characters follow.
        /// Convert.ToUInt16 throws FormatException if those four characters are not hex.
        /// </summary>
        protected static UInt16 GetDevicePID(String strDevicePath)
        {
            UInt16 pid = 0;
            Int32 nIndex = strDevicePath.IndexOf("pid_");
            if (nIndex < 0)
            {
                nIndex = strDevicePath.IndexOf("PID_");
            }
            if (nIndex >= 0)
            {
                nIndex += 4;
                if (nIndex + 4 <= strDevicePath.Length)
                {
                    string strDeviceType = strDevicePath.Substring(nIndex, 4);
                    pid = Convert.ToUInt16(strDeviceType, 16);
                }
            }
            return pid;
        }

        /// <summary>
        /// Returns 0x01 for the listed PIDs and 0 otherwise, including when no device is open;
        /// GetFeatureReport treats 0 as a request for the default report.
        /// </summary>
        internal byte GetFeatureReportId()
        {
            byte reportId = 0;

            if (m_hidDevice != null)
            {
                try
                {
                    UInt16 pid = m_hidDevice.ProductId;
                    if (pid == MTDeviceConstants.PID_EMV_SWIPE || pid == MTDeviceConstants.PID_EMV || pid == MTDeviceConstants.PID_ODM_BOOTLOADER || pid == MTDeviceConstants.PID_TDYNAMO || pid == MTDeviceConstants.PID_KDYNAMO || pid == MTDeviceConstants.PID_DYNAWAVE || pid == MTDeviceConstants.PID_IDYNAMO6 )
                    {
                        reportId = 0x01;
                    }
                }
                catch (Exception ex)
                {
                }
            }

            return reportId;
        }

        /// <summary>
        /// Builds the report, then starts the send and the follow-up read on a separate task and
        /// returns without waiting for either. The catch therefore covers only building the report.
        /// The data must fit after the report ID byte, so at most 60 bytes, or the copy in
        /// getReportData throws.
        /// </summary>
        protected async Task SetFeatureReport(byte reportId, byte[] data)
        {
            if (data.Length > 0)
            {
                try
                {
                    HidFeatureReport featureReport = BuildFeatureReportData(reportId, data);
                    Task.Factory.StartNew(async state =>
                    {
                        await m_hidDevice.SendFeatureReportAsync(featureReport);
                        // The read follows the send in the same task, so it runs only after the
                        // send has completed.
                        await GetFeatureReport(reportId);
                    }, null);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Asks for the report with the given ID, or the parameterless overload when the ID is 0.
        /// It drops the first byte, which is the report ID, and passes the rest to
        /// OnFeatureReportReceived. A report of one byte or less yields nothing.
        /// </summary>
        protected async Task GetFeatureReport(byte reportId)
        {
            var getFeatureReportAsyncOperation = reportId == 0 ? m_hidDevice.GetFeatureReportAsync() : m_hidDevice.GetFeatureReportAsync(reportId);
            HidFeatureReport featureReport = await getFeatureReportAsyncOperation;
            if (getFeatureReportAsyncOperation.Status == Windows.Foundation.AsyncStatus.Completed)
            {
                try
                {
                    if (featureReport.Data.Length > 0)
                    {
                        Windows.Storage.Streams.DataReader dataReader = Windows.Storage.Streams.DataReader.FromBuffer(featureReport.Data);
                        byte[] bytes = new byte[featureReport.Data.Length];
                        dataReader.ReadBytes(bytes);
                        if (bytes != null)
                        {
                            int length = bytes.Length - 1;
                            if (length > 0)
                            {
                                byte[] data = new byte[length];
                                Array.Copy(bytes, 1, data, 0, length);
                                OnFeatureReportReceived(data);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
        /// <summary>
        /// Returns 61 for every report ID, so every outgoing feature report has the same size.
        /// </summary>
        protected int getFeatureReportLength(byte reportId)
        {
            int reportLength = 61;
            if (reportId != 0x00)
            {
                reportLength = 61;
            }
            return reportLength;
        }
        
        /// <summary>
        /// Lays out the outgoing buffer as the report ID in byte 0, the data from byte 1, and zeros
        /// in the rest. With a length of 61 and 3 data bytes, bytes 4 to 60 are zero.
        /// </summary>
        protected byte[] getReportData(int reportLength, byte reportId, byte[] data)
        {
            byte[] reportData = new byte[reportLength];
            System.Array.Clear(reportData, 0, reportLength);

            reportData[0] = reportId;
            if (data != null && data.Length > 0)
            {
                Array.Copy(data, 0, reportData, 1, data.Length);
            }
            return reportData;
        }

        /// <summary>
        /// Fills the report created for this ID with the padded buffer from getReportData.
        /// </summary>
        protected HidFeatureReport BuildFeatureReportData(byte reportId, byte[] data)
        {
            HidFeatureReport featureReport = m_hidDevice.CreateFeatureReport(reportId);
            int size = this.getFeatureReportLength(reportId);

            var writer = new Windows.Storage.Streams.DataWriter();

            byte[] bytes = getReportData(size, reportId, data);
            writer.WriteBytes(bytes);

            featureReport.Data = writer.DetachBuffer();

            return featureReport;
        }

        /// <summary>
        /// Trims the feature-report payload to the size given by its second byte plus two. For
        /// [0x00, 0x03, a, b, c, 0, 0, ...] it copies 5 bytes. Payloads of one or two bytes are cut
        /// to their first byte. If the count byte points past the end, Array.Copy throws, the catch
        /// absorbs it and no response is delivered.
        /// </summary>
        protected void OnFeatureReportReceived(byte[] data)
        {
            try
            {
                if( data != null )
                {
                    int length = data.Length;
                    if (length > 0)
                    {
                        int len = 1;
                        if (length > 2)
                        {
                            len = data[1] + 2;
                        }

                        byte[] bytes = new byte[len];
                        Array.Copy(data, 0, bytes, 0, len);

                        handleCommandResponse(bytes);
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Copies the report buffer into an array under mLock. Exceptions from reading or handling
        /// are swallowed, so one bad report does not stop later ones.
        /// </summary>
        private void OnInputReportReceived(HidDevice sender, HidInputReportReceivedEventArgs eventArgs)
        {
            lock (mLock)
            {
                try
                {
                    HidInputReport report = eventArgs.Report;
                    IBuffer buffer = report.Data;

                    var reader = DataReader.FromBuffer(buffer);

                    var bytes = new byte[report.Data.Length];
                    reader.ReadBytes(bytes);

                    handleData(bytes);
                }
                catch ( Exception ex)
                { }
            }
        }

        private void handleCommandResponse(byte[] data)
        {
            if (m_commandDataHandler != null)
            {
                m_commandDataHandler(data);
            }
        }

        /// <summary>
        /// Strips the report ID byte and routes the rest by that ID: IDs 0x00 and 0x01 go to the
        /// card-data handler and any other ID goes to the device-data handler. For [0x01, 0x20,
        /// 0x30] the card handler receives [0x20, 0x30]. A report of only the ID byte is dropped.
        /// </summary>
        private void handleData(byte[] data)
        {
            try
            {
                if (data != null)
                {
                    int len = data.Length - 1;
                    if (len > 0)
                    {
                        byte reportID = data[0];

                        byte[] bytes = new byte[len];
                        Array.Copy(data, 1, bytes, 0, len);

                        if (reportID == 0x00 || reportID == 0x01)
                        {
                            if (m_cardDataHandler != null)
                            {
                                m_cardDataHandler(bytes);
                            }
                        }
                        else
                        {
                            if (m_deviceDataHandler != null)
                            {
                                m_deviceDataHandler(bytes);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

    }
}
