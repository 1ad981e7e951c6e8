/*
 * Exercises MTAudioService and AudioReader from FENLAFEN.Audio through AudioDevice.LastOpened:
 * tests connect or open, hand the device PCM that ReaderTransmission builds from reader packets,
 * and check what the handlers receive. The constructor wires every handler into concurrent queues,
 * so results can be read after the callbacks have run. xUnit builds a new instance, with a new
 * service and reader, for each test and calls Dispose after it. Other tests check the PCM a
 * command turns into, how configuration strings are parsed and written back, and the bit limits
 * derived from the input sample rate.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using FENLAFEN.Audio;
using Xunit;

namespace FENLAFEN.Tests
{
    /// <summary>
    /// Shares the StandIns collection with EMVTests, so xUnit runs these tests one after another
    /// instead of in parallel; they read static state such as AudioDevice.LastOpened.
    /// </summary>
    [Collection("StandIns")]
    public class AudioReaderTests : IDisposable
    {
        /// <summary>
        /// Long enough to be cut: joinsCardDataSplitOverTwoPackets splits it after its 20th byte,
        /// and the timeout test sends only the first 20 bytes of its packet.
        /// </summary>
        private const string SWIPE = "%B4111111111111111^DOE/JOHN^2512101?;4111111111111111=2512101?";

        private MTAudioService m_service = new MTAudioService();
        private AudioReader m_reader = new AudioReader();
        private ConcurrentQueue<MTServiceState> m_states = new ConcurrentQueue<MTServiceState>();
        private ConcurrentQueue<MTCardDataState> m_cardDataStates = new ConcurrentQueue<MTCardDataState>();
        private ConcurrentQueue<byte[]> m_cardData = new ConcurrentQueue<byte[]>();
        private ConcurrentQueue<MTCardDataError> m_errors = new ConcurrentQueue<MTCardDataError>();

        public AudioReaderTests()
        {
            // Card data from the service and from the reader go into the same m_cardData queue;
            // each test uses only one of the two, so Single and Empty still speak for that one.
            m_service.m_stateHandler = state => m_states.Enqueue(state);
            m_service.m_cardDataStateHandler = state => m_cardDataStates.Enqueue(state);
            m_service.m_cardDataHandler = data => m_cardData.Enqueue(data);
            m_reader.DeviceEventDataChange += (sender, data) => m_cardData.Enqueue(data);
            m_reader.DeviceEventDataError += (sender, error) => m_errors.Enqueue(error);
        }

        public void Dispose()
        {
            // Both are called after every test, though each test uses only the service or only the
            // reader.
            m_service.disconnect();
            m_reader.closeDevice();
        }

        [Fact]
        public void openPlaysTheCarrierAndRecords()
        {
            m_service.connect();

            AudioDevice device = AudioDevice.LastOpened;
            Assert.True(device.IsPlaying);
            Assert.NotEmpty(device.LoopedPlayback);
            Assert.Equal(44100, device.RecordingSampleRate);
            Assert.Equal(new[] { MTServiceState.Connected }, m_states.ToArray());
        }

        [Fact]
        public void aSwipeReachesTheCardDataHandler()
        {
            m_service.connect();

            byte[] swipe = Encoding.ASCII.GetBytes(SWIPE);
            // The whole swipe goes in one packet with the last-packet ID and number 0, given to
            // the device as one capture.
            AudioDevice.LastOpened.deliverCapture(ReaderTransmission.pcm(ReaderTransmission.packet(ReaderTransmission.PACKET_ID_LAST, 0, swipe)), 1);

            Assert.Equal(swipe, m_cardData.Single());
            Assert.Equal(new[] { MTCardDataState.None }, m_cardDataStates.ToArray());
        }

        [Fact]
        public void aCommandBecomesCommandPcm()
        {
            m_service.connect();

            m_service.sendData(new byte[] { 0x58, 0x01, 0x01 });

            byte[] pcm = AudioDevice.LastOpened.CommandPlayback;
            // frameCount is 20, so the expected PCM length is 2 × 20 × 10 × 6 × 2 = 4800 bytes;
            // frames recovers the 20 frame bytes from that PCM.
            int frameCount = 14 + 2 * 3;
            Assert.Equal(2 * frameCount * 10 * 6 * 2, pcm.Length);
            byte[] frames = ReaderTransmission.frames(pcm, frameCount);
            Assert.Equal(new byte[] { 0x55, 0x55, 0x55, 0x55, 0xF0, 0xF0, 0x99 }, frames.Take(7).ToArray());
            byte[] expectedData = new byte[] { 0x04, 0x58, 0x01, 0x01 }.SelectMany(ReaderTransmission.manchester).ToArray();
            // Frames 8 to 15 are 0x04 followed by the three command bytes, each Manchester-coded
            // into two frames, 4 × 2 = 8.
            Assert.Equal(expectedData, frames.Skip(8).Take(8).ToArray());
            // Frames 6 to 17 must equal what ReaderTransmission.packet builds for the same three
            // bytes, the builder the other tests use for the reader's own packets, so a command
            // goes out in that same packet layout.
            Assert.Equal(ReaderTransmission.packet(ReaderTransmission.PACKET_ID_LAST, 0, new byte[] { 0x58, 0x01, 0x01 }), frames.Skip(6).Take(12).ToArray());
        }

        [Fact]
        public void closeDisconnects()
        {
            m_service.connect();

            m_service.disconnect();

            Assert.Equal(new[] { MTServiceState.Connected, MTServiceState.Disconnected }, m_states.ToArray());
            Assert.False(AudioDevice.LastOpened.IsPlaying);
            Assert.Equal(0, AudioDevice.LastOpened.RecordingSampleRate);
        }

        [Fact]
        public void aBadPacketGivesItsErrorAndNoData()
        {
            m_reader.openDevice();
            byte[] data = Encoding.ASCII.GetBytes(";123=4?");

            // The test expects the packet built with the extra 1 to fail its checksum. Packet 1,
            // which then has no accepted packet 0 before it, must give MISSING_PACKET_ERROR, and
            // neither packet may yield card data.
            AudioDevice.LastOpened.deliverCapture(ReaderTransmission.pcm(ReaderTransmission.packet(ReaderTransmission.PACKET_ID_LAST, 0, data, 1)), 1);
            AudioDevice.LastOpened.deliverCapture(ReaderTransmission.pcm(ReaderTransmission.packet(ReaderTransmission.PACKET_ID_LAST, 1, data)), 1);

            Assert.Equal(new[] { MTCardDataError.CHECKSUM_ERROR, MTCardDataError.MISSING_PACKET_ERROR }, m_errors.ToArray());
            Assert.Empty(m_cardData);
        }

        [Fact]
        public void joinsCardDataSplitOverTwoPackets()
        {
            m_reader.openDevice();
            byte[] swipe = Encoding.ASCII.GetBytes(SWIPE);

            // Packet 0 with the standard ID carries the first 20 bytes and packet 1 with the
            // last-packet ID carries the rest, both in one capture; the swipe must come back
            // whole, once, with no error.
            AudioDevice.LastOpened.deliverCapture(ReaderTransmission.pcm(
                ReaderTransmission.packet(ReaderTransmission.PACKET_ID_STANDARD, 0, swipe.Take(20).ToArray()),
                ReaderTransmission.packet(ReaderTransmission.PACKET_ID_LAST, 1, swipe.Skip(20).ToArray())), 1);

            Assert.Equal(swipe, m_cardData.Single());
            Assert.Empty(m_errors);
        }

        [Fact]
        public void aTransmissionThatStopsHalfWayTimesOut()
        {
            // A 100 ms intra-packet timeout makes the error come soon after the 20 bytes;
            // waitUntil is needed because the error comes only once that timeout has run out,
            // after deliverCapture returns.
            m_reader.setConfigurationParams("INTRA_PACKET_TIMEOUT_MS=100");
            m_reader.openDevice();
            byte[] packet = ReaderTransmission.packet(ReaderTransmission.PACKET_ID_LAST, 0, Encoding.ASCII.GetBytes(SWIPE));

            AudioDevice.LastOpened.deliverCapture(ReaderTransmission.pcm(packet.Take(20).ToArray()), 1);

            StandIns.waitUntil(() => m_errors.Contains(MTCardDataError.INTRA_PACKET_TIMEOUT));
            Assert.Empty(m_cardData);
        }

        [Fact]
        public void configurationParamsRoundTrip()
        {
            string configParams = "INPUT_SAMPLE_RATE_IN_HZ=48000,WAVE_FORM_FREQUENCY_IN_HZ=2000,INCREASING_OUTPUT_IN_MS=300,BOOST_USING_EQUALIZER=1,SWAP_LEFT_RIGHT=1,BOTH_LEFT_RIGHT=0,INPUT_WAVE_FORM=0,COMMAND_OUTPUT_LOGIC=1";

            // Appended after the valid string are 7 for COMMAND_OUTPUT_LOGIC, a non-number, an
            // empty value, an empty entry and an unknown key. The result must equal the valid
            // string alone, so none of them may change the earlier values, and the keys come back
            // in the order shown.
            m_reader.setConfigurationParams(configParams + ",COMMAND_OUTPUT_LOGIC=7,SWAP_LEFT_RIGHT=x,BOTH_LEFT_RIGHT=,,UNKNOWN=1");

            Assert.Equal(configParams, m_reader.getConfigurationParams());
        }

        /// <summary>
        /// Worked rows: 44100 / 7350 = 6 samples per bit with a half-bit limit of 3, and 48000 /
        /// 9600 = 5 with 2.5. In every row the lower 3-bit limit equals the half-bit limit, and the
        /// sync limits are whole numbers.
        /// </summary>
        [Theory]
        [InlineData(7350, 44100, 6f, 3f, 25, 35, 3f, 21f)]
        [InlineData(7350, 48000, 6.531f, 3.265f, 25, 35, 3.265f, 21f)]
        [InlineData(7350, 32000, 4.352f, 2.176f, 18, 26, 2.176f, 15f)]
        [InlineData(7350, 22050, 3f, 1.5f, 12, 18, 1.5f, 10f)]
        [InlineData(9600, 48000, 5f, 2.5f, 21, 30, 2.5f, 17.5f)]
        public void derivesTheLimitsFromTheInputSampleRate(float baud, int sampleRate, float samplesPerBit, float halfBit, int lowerSync, int upperSync, float lower3Bit, float upper3Bit)
        {
            AudioReaderConfiguration configuration = AudioReaderConfiguration.getDefaultConfiguration();
            configuration.setReaderBaud(baud);

            configuration.setInputSampleRateInHz(sampleRate);

            Assert.Equal(samplesPerBit, configuration.getSamplesPerBit());
            Assert.Equal(halfBit, configuration.getHalfBitLimit());
            Assert.Equal(lowerSync, configuration.getLowerSyncSampleLimit());
            Assert.Equal(upperSync, configuration.getUpperSyncSampleLimit());
            Assert.Equal(lower3Bit, configuration.getLower3BitLimit());
            Assert.Equal(upper3Bit, configuration.getUpper3BitLimit());
        }
    }
}
