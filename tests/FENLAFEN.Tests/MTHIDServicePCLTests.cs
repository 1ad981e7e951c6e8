using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FENLAFEN;
using Windows.Devices.HumanInterfaceDevice;
using Xunit;

namespace FENLAFEN.Tests
{
    [Collection("StandIns")]
    public class MTHIDServicePCLTests : IDisposable
    {
        /// <summary>
        /// Subclass that lets tests call GetDevicePID and OnFeatureReportReceived directly, without
        /// plugging a reader.
        /// </summary>
        private class TestableHIDService : MTHIDServicePCL
        {
            public static UInt16 pidOf(string path)
            {
                return GetDevicePID(path);
            }

            public void receiveFeatureReport(byte[] data)
            {
                OnFeatureReportReceived(data);
            }
        }

        /// <summary>
        /// Each queue collects, in arrival order, what the matching service handler reported; tests
        /// read them with Last, Single or ToArray.
        /// </summary>
        private ConcurrentQueue<MTServiceState> m_states = new ConcurrentQueue<MTServiceState>();
        private ConcurrentQueue<byte[]> m_commandData = new ConcurrentQueue<byte[]>();
        private ConcurrentQueue<byte[]> m_cardData = new ConcurrentQueue<byte[]>();
        private ConcurrentQueue<byte[]> m_deviceData = new ConcurrentQueue<byte[]>();

        public MTHIDServicePCLTests()
        {
            // Starts with no readers plugged, so device lists and address lookups see only what
            // the test itself plugs.
            HidReader.unplugAll();
        }

        public void Dispose()
        {
            HidReader.unplugAll();
        }

        private TestableHIDService connect(HidReader reader, bool withAddress = true)
        {
            TestableHIDService service = new TestableHIDService();
            // With no address the service has to find a plugged reader itself, which the last case
            // of unpluggingOrDisablingTheConnectedReaderDisconnects relies on.
            service.m_address = withAddress ? reader.Id : null;
            service.m_stateHandler = state => m_states.Enqueue(state);
            service.m_commandDataHandler = data => m_commandData.Enqueue(data);
            service.m_cardDataHandler = data => m_cardData.Enqueue(data);
            service.m_deviceDataHandler = data => m_deviceData.Enqueue(data);
            service.connect();
            // Waits until the service listens on the reader so that input reports sent right
            // afterwards reach it.
            StandIns.waitUntil(() => reader.getListeningHandleCount() == 1);
            return service;
        }

        [Fact]
        public void listsTheReadersOfListedProductIds()
        {
            HidReader swipe = StandIns.plugReader(MTDeviceConstants.PID_SWIPE);
            HidReader emv = StandIns.plugReader(MTDeviceConstants.PID_EMV);
            // A product ID outside the listed ones, which must be left out of the count of 2
            // below.
            StandIns.plugReader(0x0FFF);
            BlockingCollection<List<MTDeviceInformation>> lists = new BlockingCollection<List<MTDeviceInformation>>();

            MTHIDServicePCL.requestDeviceList((type, list) => lists.Add(list));

            Assert.True(lists.TryTake(out List<MTDeviceInformation> devices, StandIns.WAIT_MS));
            Assert.Equal(2, devices.Count);
            MTDeviceInformation first = devices.Single(device => device.Id == swipe.Id);
            // The UInt16 is concatenated in decimal, so the expected name carries the product ID
            // as a decimal number.
            Assert.Equal("Card Reader " + MTDeviceConstants.PID_SWIPE, first.Name);
            Assert.Equal(swipe.Id, first.Address);
            Assert.Equal(MTDeviceConstants.PID_SWIPE, first.ProductId);
            Assert.Equal(MTDeviceConstants.PID_EMV, devices.Single(device => device.Id == emv.Id).ProductId);
        }

        [Fact]
        public void sendsACommandAndPassesOnItsResponse()
        {
            HidReader reader = StandIns.plugReader(MTDeviceConstants.PID_EMV);
            TestableHIDService service = connect(reader);
            reader.queueFeatureReply(StandIns.bytes("0003AABBCC"));

            service.sendData(StandIns.bytes("000100"));

            StandIns.waitUntil(() => m_commandData.Count == 1);
            // For PID_EMV the feature report starts with report ID 1, then command 00, length 01
            // and data 00, zero-padded to 61 bytes.
            byte[] expected = new byte[61];
            expected[0] = 0x01;
            expected[2] = 0x01;
            Assert.Equal(expected, reader.getSentFeatureReports().Single());
            // The reply's length byte 03 matches its three data bytes, so it is passed on
            // unchanged.
            Assert.Equal(StandIns.bytes("0003AABBCC"), m_commandData.Single());
        }

        [Fact]
        public void routesInputReportsByReportId()
        {
            HidReader reader = StandIns.plugReader(MTDeviceConstants.PID_SWIPE);
            connect(reader);

            // The first byte is the report ID: IDs 00 and 01 go to the card-data handler and 02 to
            // the device-data handler, each with the ID stripped.
            reader.sendInputReport(StandIns.bytes("00252541"));
            reader.sendInputReport(StandIns.bytes("013B42"));
            reader.sendInputReport(StandIns.bytes("020000030A"));

            // Checked with no wait, so this relies on each report being handled before
            // sendInputReport returns.
            Assert.Equal(new[] { StandIns.bytes("252541"), StandIns.bytes("3B42") }, m_cardData.ToArray());
            Assert.Equal(StandIns.bytes("0000030A"), m_deviceData.Single());
        }

        [Fact]
        public void disconnectClosesTheDevice()
        {
            HidReader reader = StandIns.plugReader(MTDeviceConstants.PID_SWIPE);

            WeakReference service = connectAndDisconnect(reader);
            // Sent after disconnect to show that no handler still receives input.
            reader.sendInputReport(StandIns.bytes("00252541"));

            Assert.Equal(MTServiceState.Disconnected, m_states.Last());
            Assert.Empty(m_cardData);
            Assert.Equal(0, reader.getOpenHandleCount());
            // The disconnected service must be unreachable, or IsAlive stays true after a full
            // collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(service.IsAlive);
        }

        /// <summary>
        /// NoInlining keeps the service local in its own frame, so the calling test holds no
        /// reference to it when the garbage collector runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private WeakReference connectAndDisconnect(HidReader reader)
        {
            TestableHIDService service = connect(reader);
            service.disconnect();
            return new WeakReference(service);
        }

        [Fact]
        public void unpluggingOrDisablingTheConnectedReaderDisconnects()
        {
            HidReader reader = StandIns.plugReader(MTDeviceConstants.PID_SWIPE);
            connect(reader);
            reader.unplug();
            Assert.Equal(MTServiceState.Disconnected, m_states.Last());

            HidReader other = StandIns.plugReader(MTDeviceConstants.PID_SWIPE);
            connect(other);
            // Disabling alone must both report Disconnected and close every open handle.
            other.disable();
            Assert.Equal(MTServiceState.Disconnected, m_states.Last());
            Assert.Equal(0, other.getOpenHandleCount());
            other.unplug();

            HidReader found = StandIns.plugReader(MTDeviceConstants.PID_SWIPE);
            // Connects without an address, so the reader is found rather than named.
            connect(found, false);
            found.unplug();
            Assert.Equal(MTServiceState.Disconnected, m_states.Last());
        }

        [Fact]
        public void connectingToAnAbsentReaderGivesDisconnected()
        {
            TestableHIDService service = new TestableHIDService();
            // An address that no plugged reader has.
            service.m_address = "\\\\?\\HID#VID_1A2B&PID_0011#absent";
            service.m_stateHandler = state => m_states.Enqueue(state);

            service.connect();

            StandIns.waitUntil(() => m_states.Contains(MTServiceState.Disconnected));
            // Exactly two states, Connecting then Disconnected, with nothing in between.
            Assert.Equal(new[] { MTServiceState.Connecting, MTServiceState.Disconnected }, m_states.ToArray());
        }

        [Fact]
        public void readsTheProductIdFromTheDevicePath()
        {
            // PID_ matches in either case and the hex digits after it are read, so pid_0011 gives
            // 0x0011 and PID_00AB gives 0x00AB.
            Assert.Equal(0x0011, TestableHIDService.pidOf("\\\\?\\hid#vid_1a2b&pid_0011#7"));
            Assert.Equal(0x00AB, TestableHIDService.pidOf("\\\\?\\HID#VID_1A2B&PID_00AB#7"));
            // A path with no PID_ and one whose digits are 00 both give 0, while non-hex digits
            // throw FormatException.
            Assert.Equal(0, TestableHIDService.pidOf("\\\\?\\HID#VID_1A2B#7"));
            Assert.Equal(0, TestableHIDService.pidOf("x&PID_00"));
            Assert.Throws<FormatException>(() => TestableHIDService.pidOf("x&PID_ZZZZ"));
        }

        /// <summary>
        /// Each row gives a product ID, its expected feature names as built by describe, whether it
        /// counts as EMV, its power-management value and its feature report ID; in these rows EMV
        /// models use report ID 1 and the others 0.
        /// </summary>
        [Theory]
        [InlineData(MTDeviceConstants.PID_SWIPE, "MSR", false, "PM2", 0)]
        [InlineData(MTDeviceConstants.PID_EMV_SWIPE, "MSR Contact Clock", true, "PM3", 1)]
        [InlineData(MTDeviceConstants.PID_AUDIO, "MSR", false, "PM4", 0)]
        [InlineData(MTDeviceConstants.PID_EMV, "MSR Contact Contactless", true, "", 1)]
        [InlineData(MTDeviceConstants.PID_TDYNAMO, "MSR Contact Contactless PowerSaver", true, "PM5", 1)]
        [InlineData(MTDeviceConstants.PID_KDYNAMO, "MSR Contact Contactless PowerSaver", true, "PM5", 1)]
        [InlineData(MTDeviceConstants.PID_DYNAWAVE, "Contactless", true, "", 1)]
        [InlineData(MTDeviceConstants.PID_IDYNAMO6, "MSR Contact Contactless PowerSaver", true, "PM5", 1)]
        public void reportsEachModelsFeatures(UInt16 pid, string features, bool emv, string pmValue, byte reportId)
        {
            HidReader reader = StandIns.plugReader(pid);
            TestableHIDService service = connect(reader);

            Assert.Equal(features, describe(service.getDeviceFeatures()));
            // The static lookup by address must agree with the connected instance.
            Assert.Equal(features, describe(MTHIDServicePCL.GetDeviceFeatures(reader.Id)));
            Assert.Equal(emv, service.isServiceEMV());
            Assert.Equal(pmValue, service.getDevicePMValue());
            Assert.Equal(reportId, service.GetFeatureReportId());
        }

        /// <summary>
        /// Joins the set flags in a fixed order so one string compares all five; MSR, Contact and
        /// BatteryBackedClock give "MSR Contact Clock", and no flags give an empty string.
        /// </summary>
        private static string describe(MTDeviceFeatures features)
        {
            List<string> names = new List<string>();
            if (features.MSR) names.Add("MSR");
            if (features.Contact) names.Add("Contact");
            if (features.Contactless) names.Add("Contactless");
            if (features.MSRPowerSaver) names.Add("PowerSaver");
            if (features.BatteryBackedClock) names.Add("Clock");
            return string.Join(" ", names);
        }

        [Fact]
        public void cutsACommandResponseToItsLength()
        {
            // No connect is needed, since reports are fed straight to OnFeatureReportReceived.
            TestableHIDService service = new TestableHIDService();
            service.m_commandDataHandler = data => m_commandData.Enqueue(data);

            service.receiveFeatureReport(StandIns.bytes("05"));
            service.receiveFeatureReport(StandIns.bytes("0509"));
            // Byte 1 is the data length, so 000211220000 keeps status, length and two data bytes
            // and drops the trailing zeros.
            service.receiveFeatureReport(StandIns.bytes("000211220000"));
            service.receiveFeatureReport(StandIns.bytes("00091122"));

            // Only three outputs: 05 passes as is, 0509 comes out as 05, and 00091122, whose
            // length 09 exceeds its two data bytes, raises nothing.
            Assert.Equal(new[] { StandIns.bytes("05"), StandIns.bytes("05"), StandIns.bytes("00021122") }, m_commandData.ToArray());
        }
    }
}
