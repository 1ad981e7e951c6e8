/*
 * Tests the EMV side of m_demo from MTUWPDemoTestBase through the HidReader that open returns for
 * the EMV product ID. It checks the commands the demo sends, as hex strings from sentCommands, and
 * the events its notifications raise when they arrive as 64-byte input reports. The constructor
 * labels every event into m_events, so one list shows which event fired and with what payload.
 * sendNotifications clears that list, sends each message in chunks and returns a copy. The last
 * tests call MTParser's TLV parsing and EMVLanguage directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Devices.HumanInterfaceDevice;
using Xunit;

namespace FENLAFEN.Tests
{
    /// <summary>
    /// Shares the StandIns collection with AudioReaderTests, so the two never run in parallel over
    /// the static list of plugged readers.
    /// </summary>
    [Collection("StandIns")]
    public class EMVTests : MTUWPDemoTestBase
    {
        /// <summary>
        /// F9 with length 0x1B = 27 wraps three tags: DFDF25 (3 + 1 + 4 = 8 bytes), DFDF54 (3 + 1 +
        /// 10 = 14) and DFDF55 (3 + 1 + 1 = 5), and 8 + 14 + 5 = 27.
        /// </summary>
        private const string ARQC_TLV = "F91B" + "DFDF2504A1B2C3D4" + "DFDF540A00112233445566778899" + "DFDF55016E";

        public EMVTests()
        {
            m_demo.DeviceExtendedResponseReceived += (sender, data) => m_events.Enqueue("Extended " + data);
            m_demo.TransactionStatusReceived += (sender, data) => m_events.Enqueue("Status " + MTParser.getHexString(data));
            m_demo.DisplayMessageRequestReceived += (sender, data) => m_events.Enqueue("Display " + Encoding.UTF8.GetString(data));
            m_demo.UserSelectionRequestReceived += (sender, data) => m_events.Enqueue("Selection " + MTParser.getHexString(data));
            m_demo.ARQCReceived += (sender, data) => m_events.Enqueue("ARQC " + MTParser.getHexString(data));
            m_demo.TransactionResultReceived += (sender, data) => m_events.Enqueue("Result " + MTParser.getHexString(data));
            m_demo.EMVCommandResultReceived += (sender, data) => m_events.Enqueue("Command result " + MTParser.getHexString(data));
        }

        private List<string> sendNotifications(HidReader reader, params string[] messages)
        {
            // The list is cleared first so that events from earlier steps of a test don't count;
            // ToList returns a copy taken after the last chunk is sent.
            m_events.Clear();
            foreach (string message in messages)
            {
                sendExtendedMessage(reader, StandIns.bytes(message));
            }
            return m_events.ToList();
        }

        // The reader's extended message in 64-byte input reports of ID 2: [offset 2] + up to 61
        // bytes, zero-padded.
        private static void sendExtendedMessage(HidReader reader, byte[] message)
        {
            // The 104-byte display message of eachNotificationRaisesItsEvent (2 + 2 + 100) goes
            // out as chunks at offsets 0 and 61, holding 61 and 43 bytes.
            for (int offset = 0; offset < message.Length; offset += 61)
            {
                sendChunk(reader, offset, message.Skip(offset).Take(61).ToArray());
            }
        }

        private static void sendChunk(HidReader reader, int offset, byte[] bytes)
        {
            byte[] report = new byte[64];
            report[0] = 0x02;
            // The offset is big-endian in bytes 1 and 2: 61 gives 0x00, 0x3D.
            report[1] = (byte)(offset >> 8);
            report[2] = (byte)offset;
            Array.Copy(bytes, 0, report, 3, bytes.Length);
            reader.sendInputReport(report);
        }

        [Fact]
        public void getTerminalConfigurationGoesOutAsOneChunk()
        {
            HidReader reader = open(MTDeviceConstants.PID_EMV);

            m_demo.sendExtendedCommand("0306" + "0003" + "010F00");

            // 0x49 comes first, then the length 0x09 = 2 offset bytes + 7 message bytes, then
            // offset 0000 and the message itself.
            Assert.Equal(new[] { "4909" + "0000" + "03060003010F00" }, sentCommands(reader, 1));
        }

        [Fact]
        public void aLongAcquirerResponseGoesOutInTwoChunks()
        {
            HidReader reader = open(MTDeviceConstants.PID_EMV);
            byte[] response = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
            // Bytes 0 and 1 become 0x003E = 62, the count of the bytes after them.
            response[0] = 0x00;
            response[1] = 0x3E;

            m_demo.setAcquirerResponse(response);

            string responseHex = MTParser.getHexString(response);
            // The message 0384 plus the 64-byte response is 66 bytes. The first report carries
            // offset 0 and 56 of those bytes (length 0x3A = 58 = 2 + 56, that is 108 hex digits of
            // the response). The second carries offset 0x38 = 56 and the last 10 bytes (length
            // 0x0C = 12).
            Assert.Equal(new[] { "493A" + "0000" + "0384" + responseHex.Substring(0, 108), "490C" + "0038" + responseHex.Substring(108) }, sentCommands(reader, 2));
        }

        [Fact]
        public void emvCommandsGoOutAsExtendedCommands()
        {
            HidReader reader = open(MTDeviceConstants.PID_EMV);

            m_demo.startTransaction(0x3C, 0x02, 0x80);
            // The count is a running total, since the last call gets all three commands back; each
            // call here comes before the next command is issued.
            sentCommands(reader, 1);
            m_demo.cancelTransaction();
            sentCommands(reader, 2);
            m_demo.setUserSelectionResult(MTEMVDeviceConstants.SELECTION_STATUS_COMPLETED, 0x01);

            // Each command is 0x49, the length, offset 0000, then type, data length and data: 0381
            // with 3 bytes 3C0280 (length 9), 0382 with none (6), and 0383 with 2 bytes (8), where
            // SELECTION_STATUS_COMPLETED goes out as 00.
            Assert.Equal(new[] { "49090000" + "0381" + "0003" + "3C0280", "49060000" + "0382" + "0000", "49080000" + "0383" + "0002" + "0001" }, sentCommands(reader, 3));
        }

        [Fact]
        public void eachNotificationRaisesItsEvent()
        {
            HidReader reader = open(MTDeviceConstants.PID_EMV);
            string longMessage = new string('A', 100);

            // Each notification is a type, a 2-byte data length and the data; 0x64 = 100 makes the
            // display message span two chunks, and type 0999 is none of 0391 to 0396.
            List<string> events = sendNotifications(reader,
                "0391" + "0002" + "0102",
                "0392" + "0064" + MTParser.getHexString(Encoding.UTF8.GetBytes(longMessage)),
                "0393" + "000A" + "010A4C616E6700656E00",
                "0394" + "001F" + "001D" + ARQC_TLV,
                "0395" + "0006" + "010003" + "9F2701",
                "0396" + "0001" + "00",
                "0999" + "0002" + "ABCD");

            // Every payload except the display text is the data after type and length, in hex. The
            // ARQC keeps its own 001D prefix, and the unrecognised 0999 message reaches the
            // extended-response event whole.
            Assert.Equal(new[] { "Status 0102", "Display " + longMessage, "Selection 010A4C616E6700656E00", "ARQC 001D" + ARQC_TLV, "Result 0100039F2701", "Command result 00", "Extended 09990002ABCD" }, events);
        }

        [Fact]
        public void aChunkAtAWrongOffsetDropsItsMessage()
        {
            HidReader reader = open(MTDeviceConstants.PID_EMV);
            byte[] message = StandIns.bytes("0392" + "0064" + MTParser.getHexString(new byte[100]));
            m_events.Clear();

            // Offset 60 overlaps the 61 bytes already held, and the test expects the message to be
            // dropped there, so the chunk at 61 that would have completed it raises nothing
            // either.
            sendChunk(reader, 0, message.Take(61).ToArray());
            sendChunk(reader, 60, message.Skip(60).ToArray());
            sendChunk(reader, 61, message.Skip(61).ToArray());

            Assert.Empty(m_events);
        }

        [Fact]
        public void anARQCWithAMacKsnTurnsTheMessageFormatToOne()
        {
            HidReader reader = open(MTDeviceConstants.PID_EMV);
            int formatInHandler = -1;
            // Added after the constructor's handler, it reads the format while the ARQC event is
            // being raised.
            m_demo.ARQCReceived += (sender, data) => formatInHandler = m_demo.getEMVMessageFormat();

            // This ARQC holds only DFDF25 inside F9 (length 6 = 3 + 1 + 2) and leaves the format
            // 0; the full ARQC_TLV, which also has DFDF54 and DFDF55, turns it to 1.
            sendNotifications(reader, "0394" + "000A" + "0008" + "F906DFDF2502A1B2");
            Assert.Equal(0, formatInHandler);

            sendNotifications(reader, "0394" + "001F" + "001D" + ARQC_TLV);
            Assert.Equal(1, formatInHandler);
        }

        [Fact]
        public void parsesConstructedAndMultiByteTags()
        {
            // With the second argument true, the 001D prefix yields no entry; F9 comes back with
            // its whole inner hex as value, and its three children follow as their own entries.
            List<Dictionary<string, string>> parsed = MTParser.parseEMVData(StandIns.bytes("001D" + ARQC_TLV), true, "");

            Assert.Equal(new[] { "F9", "DFDF25", "DFDF54", "DFDF55" }, parsed.Select(tlv => tlv["tag"]));
            Assert.Equal(ARQC_TLV.Substring(4), parsed[0]["value"]);
            // len is decimal, so 0x0A bytes gives 10. getTagValue matches tags in any letter case
            // and gives an empty string for a tag that is not present.
            Assert.Equal("10", parsed[2]["len"]);
            Assert.Equal("00112233445566778899", MTParser.getTagValue(parsed, "dfdf54"));
            Assert.Equal("", MTParser.getTagValue(parsed, "9F27"));
        }

        [Fact]
        public void parsesLongFormLengthsAndStopsAtTruncatedData()
        {
            string value = MTParser.getHexString(Enumerable.Repeat((byte)0x5A, 130).ToArray());

            // 81 82 is a long-form length of 0x82 = 130 bytes, and 9A 03 gives 251214. 9F02 05
            // promises 5 bytes with none left, so it yields no entry and nothing is thrown.
            List<Dictionary<string, string>> parsed = MTParser.parseEMVData(StandIns.bytes("5F208182" + value + "9A03251214" + "9F0205"), false, "");

            Assert.Equal(new[] { "5F20", "9A" }, parsed.Select(tlv => tlv["tag"]));
            Assert.Equal(value, parsed[0]["value"]);
            Assert.Equal("130", parsed[0]["len"]);
            Assert.Equal("251214", MTParser.getTagValue(parsed, "9a"));
        }

        [Fact]
        public void findsLanguagesByTheirCode()
        {
            // Codes are matched as the bytes of two letters; an unknown code gives null.
            Assert.Equal("English", EMVLanguage.GetLanguage(Encoding.UTF8.GetBytes("en")).Name);
            Assert.Equal("French", EMVLanguage.GetLanguage(Encoding.UTF8.GetBytes("fr")).Name);
            Assert.Null(EMVLanguage.GetLanguage(Encoding.UTF8.GetBytes("xx")));
        }
    }
}
