using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FENLAFEN.Audio;
using MTSCRAWindowsStoreApp;
using Windows.Devices.HumanInterfaceDevice;
using Xunit;

namespace FENLAFEN.Tests
{
    public abstract class MTUWPDemoTestBase : IDisposable
    {
        /// <summary>
        /// Track 1 then track 2 of a test card; aHidSwipeGivesCardData checks the fields parsed
        /// from it.
        /// </summary>
        protected const string SWIPE = "%B4111111111111111^DOE/JOHN^2512101?;4111111111111111=2512101?";

        protected MTUWPDemo m_demo = new MTUWPDemo();
        protected ConcurrentQueue<string> m_events = new ConcurrentQueue<string>();

        protected MTUWPDemoTestBase()
        {
            HidReader.unplugAll();
            // Each event is recorded as text so that a whole sequence compares with one
            // Assert.Equal.
            m_demo.ConnectionStateChanged += (sender, state) => m_events.Enqueue("State " + state);
            m_demo.CardDataStateChanged += (sender, state) => m_events.Enqueue("Card state " + state);
            m_demo.CardDataReceived += (sender, cardData) => m_events.Enqueue("Card " + m_demo.getCardData());
            m_demo.DeviceResponseReceived += (sender, data) => m_events.Enqueue("Response " + data);
        }

        public void Dispose()
        {
            m_demo.closeSCRADevice();
            HidReader.unplugAll();
        }

        protected HidReader open(UInt16 pid)
        {
            HidReader reader = StandIns.plugReader(pid);
            m_demo.setAddress(reader.Id);
            m_demo.openSCRADevice(MTConnectionType.HID);
            // Waits for the demo to listen so reports the test sends are not missed.
            StandIns.waitUntil(() => reader.getListeningHandleCount() == 1);
            return reader;
        }

        // The commands the host sent, each [command][length][data] taken out of its feature report.
        protected static List<string> sentCommands(HidReader reader, int count)
        {
            StandIns.waitUntil(() => reader.getSentFeatureReports().Count >= count);
            // Skip(1) drops the report ID and byte 2 is the length, so a report 00 58 01 01 00 …
            // becomes 580101.
            return reader.getSentFeatureReports().Select(report => MTParser.getHexString(report.Skip(1).Take(2 + report[2]).ToArray())).ToList();
        }
    }

    /// <summary>
    /// Shares the collection with the HID service tests, so the two never run in parallel over the
    /// shared readers.
    /// </summary>
    [Collection("StandIns")]
    public class MTUWPDemoTests : MTUWPDemoTestBase
    {
        [Fact]
        public void scanningHidListsThePluggedReaders()
        {
            HidReader reader = StandIns.plugReader(MTDeviceConstants.PID_SWIPE);
            BlockingCollection<List<MTDeviceInformation>> lists = new BlockingCollection<List<MTDeviceInformation>>();
            m_demo.DeviceListReceived += (sender, type, deviceList) => lists.Add(deviceList);

            m_demo.requestDeviceList(MTConnectionType.HID);

            Assert.True(lists.TryTake(out List<MTDeviceInformation> devices, StandIns.WAIT_MS));
            Assert.Equal(reader.Id, devices.Single().Address);
        }

        [Fact]
        public void openingHidMakesTheReaderAvailable()
        {
            open(MTDeviceConstants.PID_TDYNAMO);

            // Opening HID raises these three states in order before any other event.
            Assert.Equal(new[] { "State Connecting", "State Connected", "State Available" }, m_events.ToArray());
            MTDeviceFeatures features = m_demo.getDeviceFeatures();
            Assert.True(features.MSR && features.Contact && features.Contactless && features.MSRPowerSaver);
            Assert.True(m_demo.isDeviceEMV());
            Assert.False(m_demo.isDeviceOEM());
            Assert.Equal("PM5", m_demo.getPowerManagementValue());
        }

        [Fact]
        public void closingGivesDisconnected()
        {
            open(MTDeviceConstants.PID_SWIPE);

            m_demo.closeSCRADevice();

            Assert.Equal("State Disconnected", m_events.Last());
            Assert.False(m_demo.isDeviceEMV());
            // Once closed, sending fails with 1 instead of 0.
            Assert.Equal(1, m_demo.sendCommandToDevice("000100"));
        }

        [Fact]
        public void aCommandGoesOutAndItsResponseIsRaised()
        {
            HidReader reader = open(MTDeviceConstants.PID_SWIPE);
            reader.queueFeatureReply(StandIns.bytes("000112"));

            // 0 means the command was accepted; the reply is raised as DeviceResponseReceived with
            // the hex of its bytes.
            Assert.Equal(0, m_demo.sendCommandToDevice("580101"));

            Assert.Equal(new[] { "580101" }, sentCommands(reader, 1));
            StandIns.waitUntil(() => m_events.Contains("Response 000112"));
        }

        [Fact]
        public void anEmptyOrNonHexCommandIsNotSent()
        {
            HidReader reader = open(MTDeviceConstants.PID_SWIPE);

            // Empty, non-hex and odd-length commands all return nonzero, and the sync form returns
            // an empty string.
            Assert.NotEqual(0, m_demo.sendCommandToDevice(""));
            Assert.NotEqual(0, m_demo.sendCommandToDevice("58G1"));
            Assert.NotEqual(0, m_demo.sendCommandToDevice("580"));
            Assert.Equal("", m_demo.sendCommandToDeviceSync("ZZ"));

            Assert.Empty(reader.getSentFeatureReports());
        }

        [Fact]
        public void syncCommandsReturnTheirRepliesInOrder()
        {
            HidReader reader = open(MTDeviceConstants.PID_EMV);
            // Replies are queued in the order the commands will be sent, and each sync call
            // returns the next one.
            reader.queueFeatureReply(StandIns.bytes("000211AA"));
            reader.queueFeatureReply(StandIns.bytes("000122"));
            reader.queueFeatureReply(StandIns.bytes("000133"));

            string firmwareId = m_demo.sendCommandToDeviceSync("000100");
            string serialNumber = m_demo.sendCommandToDeviceSync("000103");
            string securityLevel = m_demo.sendCommandToDeviceSync("1500");

            Assert.Equal(new[] { "000211AA", "000122", "000133" }, new[] { firmwareId, serialNumber, securityLevel });
            Assert.Equal(new[] { "000100", "000103", "1500" }, sentCommands(reader, 3));
            // Sync replies are returned to the caller and not also raised as
            // DeviceResponseReceived.
            Assert.DoesNotContain(m_events, e => e.StartsWith("Response"));
        }

        [Fact]
        public void aHidSwipeGivesCardData()
        {
            HidReader reader = open(MTDeviceConstants.PID_SWIPE);
            byte[] swipe = Encoding.ASCII.GetBytes(SWIPE + "\0\0");

            // Report ID 00 is prepended, and the two trailing NULs stay in the card data hex.
            reader.sendInputReport(new byte[] { 0x00 }.Concat(swipe).ToArray());

            // Skip(3) passes over the three connection states raised by open.
            Assert.Equal(new[] { "Card state Ready", "Card " + MTParser.getHexString(swipe) }, m_events.Skip(3).ToArray());
            // Here PAN, name and expiration (the first four digits after the second ^) match track
            // 1, and track 3 is empty.
            Assert.Equal("Track1=%B4111111111111111^DOE/JOHN^2512101?\nTrack2=;4111111111111111=2512101?\nTrack3=\nPAN=4111111111111111\nName=DOE/JOHN\nExpiration=2512", m_demo.getCardInfo());
        }

        [Fact]
        public void anAudioSwipeGivesCardData()
        {
            // An Unknown connection type opens an audio device, which the test reaches through
            // AudioDevice.LastOpened.
            m_demo.openSCRADevice(MTConnectionType.Unknown);
            byte[] swipe = Encoding.ASCII.GetBytes(SWIPE);

            // One final packet carrying the whole swipe, encoded as PCM samples.
            AudioDevice.LastOpened.deliverCapture(ReaderTransmission.pcm(ReaderTransmission.packet(ReaderTransmission.PACKET_ID_LAST, 0, swipe)), 1);

            // Audio raises no Connecting state, and the card state goes None then Ready before the
            // card arrives.
            Assert.Equal(new[] { "State Connected", "State Available", "Card state None", "Card state Ready", "Card " + MTParser.getHexString(swipe) }, m_events.ToArray());
        }

        [Fact]
        public void openingTcpGivesDisconnected()
        {
            m_demo.openSCRADevice(MTConnectionType.TCP);

            // TCP reports only Disconnected.
            Assert.Equal(new[] { "State Disconnected" }, m_events.ToArray());
        }

        /// <summary>
        /// Rows: tracks 2 and 3 without track 1, so PAN and expiration come from track 2 and the
        /// name is empty; track 1 alone, giving all three fields; and error tracks %E? and ;E?,
        /// where track 2 keeps ;E? and no fields are read.
        /// </summary>
        [Theory]
        [InlineData(";5500000000000004=2903101?;011234?", ";5500000000000004=2903101?", ";011234?", "5500000000000004", "", "2903")]
        [InlineData("%B5500000000000004^SMITH/ANN^3001?", "", "", "5500000000000004", "SMITH/ANN", "3001")]
        [InlineData("%E?;E?", ";E?", "", "", "", "")]
        public void readsTheCardFieldsFromItsTracks(string text, string track2, string track3, string pan, string name, string expiration)
        {
            MTCardData cardData = new MTCardData(Encoding.ASCII.GetBytes(text));

            Assert.Equal(new[] { track2, track3, pan, name, expiration }, new[] { cardData.Track2, cardData.Track3, cardData.PAN, cardData.Name, cardData.Expiration });
        }
    }
}
