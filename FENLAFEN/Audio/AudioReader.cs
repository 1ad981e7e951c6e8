/*
 * Decodes a framed serial byte stream carried as level changes in captured audio, and turns
 * outgoing hex commands into audio samples for playback. openDevice picks sample rates, loops a
 * carrier tone, builds three DispatcherTimers and starts recording. Each captured buffer then
 * flows through processRecordedData, comparator and processSample, which turn edge spacing into
 * framed bytes. processBytes assembles those bytes into packets, and processPackets checks the
 * checksum and raises DeviceEventDataChange once a last packet arrives. Timer expiry and decode
 * errors raise DeviceEventDataError and call resetEverything; because decoder state lives in
 * fields, each buffer resumes where the previous one stopped. sendCommandToDevice works the other
 * way: buildMessage frames the bytes, and a compose method converts them to 16-bit samples for
 * setupPlayback.
 */
using System;
using Windows.UI.Xaml;

namespace FENLAFEN.Audio
{
    /// <summary>
    /// Receive decoding depends on openDevice having run first: initSettings allocates rxData
    /// there, and the timers and the AudioDevice whose capture callback feeds processRecordedData
    /// are created there too.
    /// </summary>
    internal class AudioReader
    {
        /// <summary>
        /// Capacity of rxData. The payload of every packet in one transaction accumulates in
        /// rxData, and MSG_LSB raises PACKET_ERROR before rxDataIndex can pass this size.
        /// </summary>
        static int RX_DATA_MAX_SIZE = 2048;

        /// <summary>
        /// Raised with Connected at the end of a successful openDevice and with Disconnected in
        /// closeDevice.
        /// </summary>
        public event EventHandler<MTServiceState> DeviceEventStateChange;
        /// <summary>
        /// Raised on the first valid packet id of a transaction, and only when the alert mode is
        /// FIRST_REAL_BYTE; firstPacketReceivedAcknowledged keeps it to once per transaction.
        /// </summary>
        public event EventHandler DeviceEventDataStart;
        /// <summary>
        /// Carries exactly rxDataIndex bytes, the joined payload of a transaction, after its last
        /// packet passes the checksum.
        /// </summary>
        public event EventHandler<byte[]> DeviceEventDataChange;
        public event EventHandler<MTCardDataError> DeviceEventDataError;
        /// <summary>
        /// Reports the first 16-bit value of the first captured buffer and of every tenth buffer
        /// after it, as counted by m_updateCount.
        /// </summary>
        public event EventHandler<short> DeviceEventDataSample;

        private bool m_isOpened;
        private AudioDevice m_audioDevice;
        private AudioReaderConfiguration m_configuration;
        /// <summary>
        /// All three timers are created in openDevice and set to null in closeDevice; the start and
        /// cancel helpers use null-conditional calls, so with no timer they only flip the matching
        /// flag.
        /// </summary>
        private DispatcherTimer m_intraPacketTimer;
        private DispatcherTimer m_interPacketTimer;
        private DispatcherTimer m_interTransactionTimer;
        private bool m_swapLeftRight;
        private bool m_bothLeftRight;
        /// <summary>
        /// Byte length of m_playbackBuffer, which holds interleaved stereo frames of two 16-bit
        /// little-endian values, four bytes per frame.
        /// </summary>
        private int m_playbackBufferSize;
        private byte[] m_playbackBuffer;
        private int m_updateCount;
        /// <summary>
        /// Sample index inside the carrier buffer; generateStereoSound uses it as time for the sine
        /// and as the toggle clock for the square wave.
        /// </summary>
        private int m_totalTime = 0;
        /// <summary>
        /// Hex string consumed by the compose methods, which set it to empty afterwards.
        /// </summary>
        private string m_command;
        /// <summary>
        /// Outgoing samples, one short per sample, before they are packed into bytes for
        /// setupPlayback.
        /// </summary>
        private short[] m_commandBuffer;
        private int m_commandBufferSize;
        private int m_commandIndex;

        private const short audioHighThreshold = 2000;
        private const short audioLowThreshold = -2000;
        private short currentAudioSample = 0;
        /// <summary>
        /// Logic level of the current sample; processSample acts only when it differs from
        /// lastLevel, so transitions, not levels, carry the data.
        /// </summary>
        private short currentLevel;
        private short lastLevel;
        /// <summary>
        /// Samples since the last accepted edge. Each state sets it to 1 at an edge, so at the next
        /// edge sampleCount - 1 is the spacing in samples; it wraps to 0 at 1000.
        /// </summary>
        private int sampleCount;
        /// <summary>
        /// Single-bit mask that marks where the next decoded bit goes in dataByte; it starts at
        /// 0x0001 and shifts left once per bit.
        /// </summary>
        private int bitPos;
        private short dataByte;
        private byte[] rxData;
        private int rxDataIndex;
        /// <summary>
        /// Set once both checksum nibbles of a packet are read. When a later packet id arrives in
        /// the same transaction, false here means the previous packet never finished.
        /// </summary>
        private bool mReceivedWholePacket;

        /// <summary>
        /// Edge framing states. SYNC1 waits for an edge into logic low, SYNC2 and SYNC3 each need
        /// one edge spacing inside the sync limits, and DATA turns spacing into bits.
        /// </summary>
        private enum L0_STATES
        {
            SYNC1 = 0, SYNC2, SYNC3, DATA, BYTE_READY, ERROR_TOO_MANY_SAMPLES
        };
        private L0_STATES l0_State = L0_STATES.SYNC1;

        /// <summary>
        /// Byte order of a packet: raw id, packet number, length low and high nibbles, then for
        /// each data byte a low and high nibble, and finally the checksum low and high nibbles.
        /// </summary>
        private enum PACKET_STATES
        {
            PACKET_ID = 0, PACKET_NUM, PACKET_LENGTH_A, PACKET_LENGTH_B,
            MSG_LSB, MSG_MSB, CHECKSUM_LSB, CHECKSUM_MSB
        };
        private PACKET_STATES packetState = PACKET_STATES.PACKET_ID;

        /// <summary>
        /// Mirror whether the matching timer is running; processSample and processBytes read these
        /// to avoid restarting or cancelling a timer twice.
        /// </summary>
        private bool interPacketTimeoutStarted;
        private bool intraPacketTimeoutStarted;
        private bool interTransactionTimeoutStarted;

        /// <summary>
        /// lastPacketReceived marks a transaction ending with this packet. firstPacketReceived is
        /// true until the first valid id of a transaction. firstPacketReceivedAcknowledged blocks a
        /// repeat start event.
        /// </summary>
        private bool lastPacketReceived;
        private bool firstPacketReceived;
        private bool firstPacketReceivedAcknowledged;

        private int packetBytesSoFar;
        private byte currentPacketId;
        private byte currentPacketNum;
        private byte expectedPacketNum;
        /// <summary>
        /// Count of data bytes plus one for the checksum, which is why MSG_MSB moves to the
        /// checksum when packetBytesSoFar reaches packetLength - 1.
        /// </summary>
        private int packetLength;
        /// <summary>
        /// Starts at 0 and has the raw id, the packet number, the length byte and every data byte
        /// subtracted from it, wrapping mod 256. For a valid packet it then equals the
        /// two's-complement checksum that calcResponseChksum produces on the sending side.
        /// </summary>
        private byte calcChecksum;
        private byte rcvdChecksum;

        /// <summary>
        /// Indexed by a nibble, 0 to 15. buildMessage and its helpers use it to emit the packet
        /// number, length, data and checksum nibbles; received bytes go through
        /// decodeManchesterByte.
        /// </summary>
        private static byte[] MANCHESTER_BYTE = new byte[] {
               0x55,0x56,0x59,0x5A,
               0x65,0x66,0x69,0x6A,
               0x95,0x96,0x99,0x9A,
               0xA5,0xA6,0xA9,0xAA
        };

        /// <summary>
        /// Each character's index equals its digit value, so IndexOf yields the nibble directly and
        /// -1 for a non-hex character.
        /// </summary>
        private const string hexDigits = "0123456789ABCDEF";
        /// <summary>
        /// processBytes compares these with the raw byte, not the decoded nibble. STANDARD arms the
        /// inter-packet timer after its checksum, LAST ends the transaction, and buildMessage
        /// always sends LAST.
        /// </summary>
        private const byte PACKET_ID_STANDARD = 0x69;
        private const byte PACKET_ID_LAST = 0x99;
        private const byte PACKET_ID_ACK_NACK = 0xA9;
        private const int MAX_TK1_LENGTH = 77;
        private const int MAX_TK2_LENGTH = 38;

        /// <summary>
        /// Loads the default configuration only; the device, timers and rxData appear in
        /// openDevice.
        /// </summary>
        public AudioReader()
        {
            m_isOpened = false;
            clearBuffers();
            setConfiguration(AudioReaderConfiguration.getDefaultConfiguration());
        }

        ~AudioReader()
        {
        }

        /// <summary>
        /// Builds the looped carrier for openDevice: one tenth of a second of sine or square wave,
        /// written into one channel or both of each stereo frame depending on the swap and
        /// both-channel settings. The carrier frequency must be at most half the sample rate;
        /// otherwise halfwavelengthInSamples is 0 and the square wave's modulo throws
        /// DivideByZeroException.
        /// </summary>
        private void generateStereoSound(int playbackSampleRate, AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE waveType)
        {
            int carrierFrequency = m_configuration.getWaveFormFrequency();
            int wavelengthInSamples = playbackSampleRate / carrierFrequency;
            int halfwavelengthInSamples = wavelengthInSamples / 2;
            short signalHigh = -32768;
            short signalLow = 32767;
            short sample = signalHigh;
            bool hilo = true;
            m_totalTime = 0;

            // Makes carrierFrequency / 10 whole cycles of wavelength frames, about a tenth of a
            // second. For example, 44100 Hz with a 2205 Hz carrier gives a wavelength of 20, so 20
            // * 4 * 220 = 17600 bytes, or 4400 frames.
            m_playbackBufferSize = (wavelengthInSamples * 2 * 2) * (carrierFrequency / 10);
            m_playbackBuffer = new byte[m_playbackBufferSize];
            // Steps one four-byte frame at a time; the size - 3 bound keeps i + 3 inside the
            // buffer.
            for (int i = 0; i < m_playbackBufferSize - 3; i += 4)
            {
                if (waveType == AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE.SINE)
                {
                    // Amplitude is 32767, so the sine swings through the full 16-bit range without
                    // overflowing the short cast.
                    double timeInSeconds = (double)m_totalTime / playbackSampleRate;
                    sample = (short)(System.Math.Sin(2 * System.Math.PI * carrierFrequency * timeInSeconds) * signalLow);
                }
                else
                {
                    // hilo starts true and flips at time 0, so the square wave opens at 32767 and
                    // flips again every halfwavelengthInSamples frames; between flips the previous
                    // sample is reused.
                    if (m_totalTime % halfwavelengthInSamples == 0)
                    {
                        hilo = !hilo;
                        sample = hilo == true ? signalHigh : signalLow;
                    }
                }

                // With swap set, the tone goes in bytes 0 and 1, the first channel of the frame;
                // otherwise it goes in bytes 2 and 3. The other channel gets the same value when
                // both-channel output is on, and silence (zero) when it is off.
                if (m_swapLeftRight == true)
                {
                    m_playbackBuffer[i] = (byte)sample;
                    m_playbackBuffer[i + 1] = (byte)(sample >> 8);
                    if (m_bothLeftRight == true)
                    {
                        m_playbackBuffer[i + 2] = (byte)(sample);
                        m_playbackBuffer[i + 3] = (byte)(sample >> 8);
                    }
                    else
                    {
                        m_playbackBuffer[i + 2] = 0x00;
                        m_playbackBuffer[i + 3] = 0x00;
                    }
                }
                else
                {
                    m_playbackBuffer[i + 2] = (byte)(sample);
                    m_playbackBuffer[i + 3] = (byte)(sample >> 8);
                    if (m_bothLeftRight == true)
                    {
                        m_playbackBuffer[i] = (byte)sample;
                        m_playbackBuffer[i + 1] = (byte)(sample >> 8);
                    }
                    else
                    {
                        m_playbackBuffer[i] = 0x00;
                        m_playbackBuffer[i + 1] = 0x00;
                    }
                }
                m_totalTime++;
            }
        }

        /// <summary>
        /// DispatcherTimer ticks repeatedly, so it is stopped before the error is raised.
        /// resetEverything then cancels all three timers and returns the decoder to SYNC1.
        /// </summary>
        private void OnIntraPacketTimerDue(object sender, object e)
        {
            intraPacketTimeoutStarted = false;
            m_intraPacketTimer.Stop();
            DeviceEventDataError?.Invoke(this, MTCardDataError.INTRA_PACKET_TIMEOUT);
            resetEverything();
        }

        /// <summary>
        /// Fires when no new packet id follows a STANDARD packet in time; it reports
        /// INTER_PACKET_TIMEOUT and resets in the same way.
        /// </summary>
        private void OnInterPacketTimerDue(object sender, object e)
        {
            interPacketTimeoutStarted = false;
            m_interPacketTimer.Stop();
            DeviceEventDataError?.Invoke(this, MTCardDataError.INTER_PACKET_TIMEOUT);
            resetEverything();
        }

        /// <summary>
        /// Fires when no sync sequence restarts the transaction timer in time, including after
        /// openDevice when no signal arrives at all.
        /// </summary>
        private void OnInterTransactionTimerDue(object sender, object e)
        {
            interTransactionTimeoutStarted = false;
            m_interTransactionTimer.Stop();
            DeviceEventDataError?.Invoke(this, MTCardDataError.TRANSACTION_ERROR);
            resetEverything();
        }

        /// <summary>
        /// Turns the raw bytes into 16-bit samples and decodes one channel. For example, 4096 bytes
        /// with 2 channels give 2048 shorts, and indices 0, 2, …, 2046 give 1024 samples decoded.
        /// Any exception is caught with no event, so that buffer's samples are dropped.
        /// </summary>
        private void processRecordedData(byte[] dataBuffer, int bufferSize, int numChannels)
        {
            if (bufferSize <= 0)
            {
                return;
            }

            // Convert the captured byte values into int16 values, which is the format we need for our audio sample processing.
            // As long as the AudioDevice is constructed properly, the data will be 16bps, therefore all we're doing
            // is translating the bytes to int16s, bit by bit.

            int pcm_count = bufferSize / 2;

            try
            {
                short[] pcmData = new short[pcm_count];

                if (pcmData != null && pcmData.Length >= pcm_count)
                {
                    // BlockCopy copies the little-endian bytes straight into the shorts; an odd
                    // trailing byte is left out, because pcm_count is bufferSize / 2.
                    Buffer.BlockCopy(dataBuffer, 0, pcmData, 0, pcm_count * 2);

                    for (int i = 0; i < pcm_count; i += numChannels)
                    {
                        currentAudioSample = pcmData[i];
                        currentLevel = comparator(currentAudioSample);
                        processSample();
                    }

                    // The post-increment makes the first buffer (count 0) and then every tenth
                    // buffer report a sample.
                    if (m_updateCount++ % 10 == 0)
                    {
                        short audioSample = pcmData[0];
                        DeviceEventDataSample?.Invoke(this, audioSample);
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Maps a sample to a logic level with a dead band. Above the high threshold it gives
        /// logicHigh, below the low threshold logicLow, and in between it keeps lastLevel, so noise
        /// near zero makes no edges. With logicHigh 1 and logicLow 0, inversion turns these into 1
        /// - 1 = 0 and 1 - 0 = 1.
        /// </summary>
        private short comparator(short audioSample)
        {
            short level;
            short logicHigh = m_configuration.getLogicHigh();
            short logicLow = m_configuration.getLogicLow();
            bool logicInverted = m_configuration.isLogicInverted();

            if (audioSample > m_configuration.getHighComparatorThreshold())
            {
                level = logicHigh;
                if(logicInverted)
                    level = (short)(logicHigh - level);
            }
            else if (audioSample < m_configuration.getLowComparatorThreshold())
            {
                level = logicLow;
                if (logicInverted)
                    level = (short)(logicHigh - level);
            }
            else
                level = lastLevel;

            return (level);
        }

        /// <summary>
        /// Used only by openDevice. It resets the decoder and zeroes rxData, allocating
        /// RX_DATA_MAX_SIZE bytes when rxData does not exist yet.
        /// </summary>
        private void initSettings()
        {
            resetEverything();

            // Clear receive data
            if (rxData != null)
            {
                for (int i = 0; i < rxData.Length; i++)
                {
                    rxData[i] = 0;
                }
            }
            else
                rxData = new byte[RX_DATA_MAX_SIZE];

            rxDataIndex = 0;
        }

        /// <summary>
        /// Returns both state machines to their start, ends the current transaction so the next
        /// valid id counts as first, restarts packet numbering at 0 and stops all timers. Every
        /// error path and every completed transaction calls it.
        /// </summary>
        public void resetEverything()
        {
            initPacket();

            lastLevel = 1;
            reset_L0();

            sampleCount = 0;

            firstPacketReceived = true;
            firstPacketReceivedAcknowledged = false;
            lastPacketReceived = false;

            expectedPacketNum = 0;

            currentPacketId = 0;
            currentPacketNum = 0;

            rxDataIndex = 0;

            cancelTransmissionTimeouts();
            mReceivedWholePacket = false;
        }

        /// <summary>
        /// Clears the packet-level counters and the checksum accumulator; the SYNC3 and resync
        /// paths call it so each new packet's checksum starts at 0.
        /// </summary>
        private void initPacket()
        {
            packetState = PACKET_STATES.PACKET_ID;
            packetBytesSoFar = 0;
            packetLength = 0;
            calcChecksum = 0;
            rcvdChecksum = 0;
        }

        /// <summary>
        /// Also clears lastPacketReceived, which is why CHECKSUM_MSB calls processPackets before
        /// this.
        /// </summary>
        private void reset_L0()
        {
            l0_State = L0_STATES.SYNC1;
            lastPacketReceived = false;
        }

        /// <summary>
        /// Runs once per sample and reacts only to level changes. Each edge is judged by its
        /// spacing from the previous edge: sync-range spacing advances or restarts framing, spacing
        /// in the data range yields bits, and anything else falls back to SYNC1.
        /// </summary>
        private void processSample()
        {
            sampleCount++;
            if (sampleCount == 1000)
                sampleCount = 0;

            if (currentLevel != lastLevel)
            {
                switch (l0_State)
                {
                    // While waiting for sync, any edge arms the transaction timer if it is not
                    // already running.
                    case L0_STATES.SYNC1:
                        if (!interTransactionTimeoutStarted)
                        {
                            startTransactionTimeout();
                        }

                        if (currentLevel == m_configuration.getLogicLow()) // detect beginning of L0_SYNC1 high part
                        {
                            l0_State = L0_STATES.SYNC2;
                            sampleCount = 1;
                        }
                        break;

                    case L0_STATES.SYNC2:
                        // Limits are exclusive on both sides; a spacing equal to either limit
                        // fails and resets to SYNC1.
                        if (sampleCount - 1 > m_configuration.getLowerSyncSampleLimit() &&
                            sampleCount - 1 < m_configuration.getUpperSyncSampleLimit())
                        {
                            l0_State = L0_STATES.SYNC3;
                            sampleCount = 1;

                            // A good first sync interval restarts the transaction timer, so the
                            // transaction window runs from this sync.
                            if (interTransactionTimeoutStarted)
                            {
                                cancelTransactionTimeout();
                                startTransactionTimeout();
                            }
                        }
                        else
                        {
                            reset_L0();
                        }
                        break;

                    case L0_STATES.SYNC3:
                        if (sampleCount - 1 > m_configuration.getLowerSyncSampleLimit() &&
                            sampleCount - 1 < m_configuration.getUpperSyncSampleLimit())
                        {
                            // After two sync intervals, bit collection starts from bit 0 of an
                            // empty framed value, with a fresh packet state.
                            l0_State = L0_STATES.DATA;
                            sampleCount = 1;
                            bitPos = 0x0001;
                            dataByte = 0;
                            initPacket();
                        }
                        else
                        {
                            reset_L0();
                        }
                        break;

                    case L0_STATES.DATA:
                        // One edge spacing may span several bit periods of the same level, up to
                        // the upper limit.
                        if (sampleCount - 1 > m_configuration.getLower3BitLimit() &&
                            sampleCount - 1 < m_configuration.getUpper3BitLimit())
                        {
                            int loop_count = 0;

                            // Each pass records one bit, set when the level just entered is logic
                            // low, and takes 6, then 12, then 18 samples away. For example,
                            // sampleCount 13 with a half-bit limit of 3: 13 - 6 = 7 stays above 3,
                            // then 7 - 12 = -5 stops, so two equal bits are recorded.
                            do
                            {
                                /* Get a bit */
                                if (currentLevel == m_configuration.getLogicLow())
                                    dataByte |= (short)bitPos;
                                bitPos <<= 1;
                                loop_count++;
                                sampleCount -= 6 * loop_count;
                            } while (sampleCount > m_configuration.getHalfBitLimit());

                            // Passing the configured maximum bit position means the bits no longer
                            // fit a frame, so framing restarts at SYNC1; reaching it exactly
                            // completes a framed value.
                            if (bitPos > m_configuration.getMaxBitPosition())
                            {
                                reset_L0();
                            }
                            else if (bitPos == m_configuration.getMaxBitPosition())
                            {
                                /* We have received a byte, decode the byte (two bytes) from Manchester
                                * and store the result as well as prepare for next round */
                                if ((dataByte & 0x201) == 0x200)
                                {
                                    // Reaching here means bit 0 was 0 and bit 9 was 1, matching
                                    // the start and stop bits that the compose methods add; bits 1
                                    // to 8 form the raw byte handed on.
                                    sampleCount = 1;
                                    bitPos = 0x0001;
                                    processBytes((byte)((dataByte >> 1) & 0xFF));
                                    dataByte = 0;
                                }
                                else
                                {
                                    reset_L0();
                                }
                            }
                            else
                            {
                                // Frame not yet complete, so spacing is measured again from this
                                // edge.
                                sampleCount = 1;
                            }
                        }
                        else if (sampleCount - 1 > m_configuration.getLowerSyncSampleLimit() &&
                            sampleCount - 1 < m_configuration.getUpperSyncSampleLimit())
                        {
                            // A sync-range spacing during DATA starts a new packet at once,
                            // without going back through SYNC1 to SYNC3.
                            l0_State = L0_STATES.DATA;
                            sampleCount = 1;
                            bitPos = 0x0001;
                            dataByte = 0;
                            initPacket();
                        }
                        else
                        {
                            reset_L0();
                        }
                        break;
                }
                lastLevel = currentLevel;
            }
        }

        /// <summary>
        /// Reads four bit pairs from the lowest pair up. A pair with its upper bit set adds a 1 to
        /// the nibble; 00 or 11 returns 0xFF. For example, 0x57 has 11 as its lowest pair and
        /// returns 0xFF. Valid results are 0 to 15, so 0xFF cannot be mistaken for a nibble.
        /// </summary>
        private static byte decodeManchesterByte(byte b)
        {
            byte n = 0;
            for (short i = 0x0001; i <= 0x0008; i <<= 1)
            {
                byte mask = (byte)(b & 0x03);
                if (mask == 0 || mask == 3)
                    return 0xFF;
                if ((mask & 0x0002) == 0x0002)
                    n |= (byte)i;
                b >>= 2;
            }
            return n;
        }

        /// <summary>
        /// Every byte must decode before the packet state machine sees it; a byte that does not
        /// decode silently restarts framing and keeps the packet state. Most states use the decoded
        /// nibble, but the id state uses the raw byte.
        /// </summary>
        private void processBytes(byte rawByte)
        {
            byte c = decodeManchesterByte(rawByte);
            if (c == 0xFF)
            {
                reset_L0();
                return;
            }

            switch (packetState)
            {
                case PACKET_STATES.PACKET_ID:
                    currentPacketId = rawByte;
                    if (currentPacketId == PACKET_ID_STANDARD ||
                        currentPacketId == PACKET_ID_LAST ||
                        currentPacketId == PACKET_ID_ACK_NACK)
                    {
                        packetState = PACKET_STATES.PACKET_NUM;
                        calcChecksum -= currentPacketId;
                        if (currentPacketId == PACKET_ID_LAST)
                            lastPacketReceived = true;
                        // The first valid id of a transaction restarts the payload buffer and,
                        // depending on the alert mode, raises the start event or just marks it
                        // done.
                        if (firstPacketReceived)
                        {
                            firstPacketReceived = false;
                            rxDataIndex = 0;

                            if (!firstPacketReceivedAcknowledged)
                            {
                                if (m_configuration.getTransmissionAlertMode() == AudioReaderConfiguration.TRANSMISSION_ALERT_MODE.FIRST_REAL_BYTE)
                                {
                                    DeviceEventDataStart?.Invoke(this, null);
                                    firstPacketReceivedAcknowledged = true;
                                }
                                else if (m_configuration.getTransmissionAlertMode() == AudioReaderConfiguration.TRANSMISSION_ALERT_MODE.NEVER)
                                {
                                    firstPacketReceivedAcknowledged = true;
                                }
                            }
                        }
                        else
                        {
                            // Every later id must follow a fully received packet. Otherwise
                            // PACKET_ERROR ends the transaction; when it does follow one, the
                            // wait-for-next-packet timer is stopped.
                            if (!mReceivedWholePacket)
                            {
                                DeviceEventDataError?.Invoke(this, MTCardDataError.PACKET_ERROR);
                                resetEverything();
                            }
                            else
                            {
                                if (interPacketTimeoutStarted)
                                {
                                    cancelInterPacketTimeout();
                                }
                                mReceivedWholePacket = false;
                            }
                        }
                    }
                    else
                        reset_L0();
                    break;

                case PACKET_STATES.PACKET_NUM:
                    // Numbers must run 0, 1, …, 15, 0 within a transaction; a gap or repeat raises
                    // MISSING_PACKET_ERROR and resets.
                    currentPacketNum = c;
                    if (currentPacketNum != expectedPacketNum)
                    {
                        DeviceEventDataError?.Invoke(this, MTCardDataError.MISSING_PACKET_ERROR);
                        resetEverything();
                    }
                    else
                    {
                        if (currentPacketId == PACKET_ID_STANDARD ||
                            currentPacketId == PACKET_ID_LAST)
                        {
                            // Only data-bearing ids arm the intra-packet timer; ACK_NACK packets
                            // are not timed.
                            startIntraPacketTimeout();
                        }

                        packetState = PACKET_STATES.PACKET_LENGTH_A;
                        calcChecksum -= currentPacketNum;
                    }
                    break;

                case PACKET_STATES.PACKET_LENGTH_A:
                    packetLength = c;
                    packetState = PACKET_STATES.PACKET_LENGTH_B;
                    break;

                case PACKET_STATES.PACKET_LENGTH_B:
                    // Length arrives as two nibbles, low first; for example 3 then 1 gives 3 + 16
                    // = 19, meaning 18 data bytes plus the checksum.
                    packetLength += c * 16;
                    calcChecksum -= (byte)packetLength;
                    // A length of 0 restarts framing without touching mReceivedWholePacket.
                    if (packetLength < 1) // no checksum in acknowledgement, just fall back into sync mode
                    {
                        reset_L0();
                        return;
                    }
                    else if (packetLength == 1) // no message, just a checksum - Next state must be checksum!
                        packetState = PACKET_STATES.CHECKSUM_LSB;
                    else
                    {
                        packetState = PACKET_STATES.MSG_LSB;
                    }
                    break;

                case PACKET_STATES.MSG_LSB:
                    // Bounds check before writing; overflow of the 2048-byte buffer is reported as
                    // PACKET_ERROR.
                    if (rxDataIndex < 0 || rxDataIndex >= rxData.Length)
                    {
                        DeviceEventDataError?.Invoke(this, MTCardDataError.PACKET_ERROR);
                        resetEverything();
                        return;
                    }
                    rxData[rxDataIndex] = c;
                    packetState = PACKET_STATES.MSG_MSB;
                    break;

                case PACKET_STATES.MSG_MSB:
                    // Completes the byte, low nibble plus high nibble times 16; only the finished
                    // byte goes into the checksum.
                    rxData[rxDataIndex] += (byte)(c * 16);
                    calcChecksum -= rxData[rxDataIndex];
                    packetBytesSoFar++;
                    rxDataIndex++;
                    // For example, length 3 reads two data bytes and then moves to the checksum.
                    if (packetBytesSoFar == packetLength - 1)
                        packetState = PACKET_STATES.CHECKSUM_LSB;
                    else
                        packetState = PACKET_STATES.MSG_LSB;
                    break;

                case PACKET_STATES.CHECKSUM_LSB:
                    rcvdChecksum = c;
                    packetState = PACKET_STATES.CHECKSUM_MSB;
                    break;

                case PACKET_STATES.CHECKSUM_MSB:
                    // Checksum nibbles come low then high, the order calcResponseChksum writes
                    // them on the sending side.
                    rcvdChecksum += (byte)(c * 16);
                    mReceivedWholePacket = true;
                    if (intraPacketTimeoutStarted)
                    {
                        cancelIntraPacketTimeout();
                    }
                    // processPackets must run before reset_L0, since reset_L0 clears
                    // lastPacketReceived. After a checksum error, resetEverything has already
                    // zeroed currentPacketId, so the check below arms no timer.
                    processPackets();
                    reset_L0();

                    if (currentPacketId == PACKET_ID_STANDARD)
                    {
                        startInterPacketTimeout();
                    }

                    break;

                default:
                    reset_L0();
                    break;
            }
        }

        /// <summary>
        /// Validates a completed packet and advances the expected number. Only after a last packet
        /// does it hand the joined payload to listeners. FIRST_REAL_PACKET mode sets the
        /// acknowledged flag here without raising the start event.
        /// </summary>
        private void processPackets()
        {
            if (!firstPacketReceivedAcknowledged)
            {
                if (m_configuration.getTransmissionAlertMode() == AudioReaderConfiguration.TRANSMISSION_ALERT_MODE.FIRST_REAL_PACKET)
                {
                    firstPacketReceivedAcknowledged = true;
                }
            }

            if (calcChecksum != rcvdChecksum)
            {
                DeviceEventDataError?.Invoke(this, MTCardDataError.CHECKSUM_ERROR);
                resetEverything();
                return;
            }

            incrementExpectedPacketNumber();

            if (lastPacketReceived)
            {
                // Convert from an array with an extra (maximum length) capacity, to an array with an exact length of bytes received.
                byte[] bytes = new byte[rxDataIndex];
                // rxData stays reused across transactions, so listeners get their own exact-length
                // copy.
                Array.Copy(rxData, bytes, rxDataIndex);

                DeviceEventDataChange?.Invoke(this, bytes);
                resetEverything();
            }
        }

        /// <summary>
        /// Packet numbers are one decoded nibble, so the expected number wraps from 15 to 0.
        /// </summary>
        private void incrementExpectedPacketNumber()
        {
            expectedPacketNum++;
            if (expectedPacketNum == 0x10)
                expectedPacketNum = 0;
        }

        /// <summary>
        /// Reads two characters per byte, high digit first, case-insensitive; for example "0a1F"
        /// gives { 0x0A, 0x1F }. An empty string gives an empty array. A non-hex character throws
        /// ArgumentException, and an odd length makes str[i + 1] throw IndexOutOfRangeException.
        /// </summary>
        public static byte[] hexStringToByteArray(String str)
        {
            int len = str.Length >> 1;
            byte[] bytes = new byte[len];
            for (int i = 0; i < str.Length; i += 2)
            {
                int d1 = hexDigits.IndexOf(Char.ToUpperInvariant(str[i]));
                int d2 = hexDigits.IndexOf(Char.ToUpperInvariant(str[i + 1]));

                if (d1 == -1 || d2 == -1)
                {
                    throw new ArgumentException("The string contains an invalid digit.", "str");
                }
                bytes[i >> 1] = (byte)((d1 << 4) | d2);
            }
            return bytes;
        }

        /// <summary>
        /// Frames the command and sends it at a fixed six samples per bit, with full-scale levels
        /// swapped when invertCommand is true. m_command is cleared even when it yields no bytes.
        /// </summary>
        private void composeMessage(bool invertCommand)
        {
            if (m_command.Length > 0)
            {
                byte[] commandBytes = hexStringToByteArray(m_command);

                if (commandBytes.Length != 0)
                {
                    // Frame looks like this:
                    //  Sync1    Sync2    Sync3  PID NUM LENGTH  DATA  CHKSUM_LSB CHKSUM_MSB End1    End2
                    // [0x000155][0x00F0][0x69][0x01][0x01][0x01][0x3F][0x00][0x03][0xF0][0xF0]
                    // or
                    //  Sync1    Sync2    Sync3  PID NUM LENGTH  DATA CHKSUM_LSB CHKSUM_MSB End1    End2
                    // [0x000155][0x00F0][0x99][0x01][0x01][0x01][0x477C][0x03][0x03][0xF0][0xF0]
                    int arrLen = 12 + (commandBytes.Length * 2) + 2;
                    // buildMessage fills 14 bytes of framing plus two per command byte; for
                    // example one command byte gives 16 bytes, 16 * 10 * 6 = 960 samples and 1920
                    // playback bytes.
                    byte[] msg = new byte[arrLen];
                    buildMessage(msg, 0, commandBytes, commandBytes.Length);

                    short value;
                    int msgIndex = 0;
                    short logicLevel1;
                    short logicLevel0;

                    if (invertCommand == false)
                    {
                        logicLevel1 = 32767;
                        logicLevel0 = -32768;
                    }
                    else
                    {
                        logicLevel1 = -32768;
                        logicLevel0 = 32767;
                    }

                    int bitLength = 10;
                    int sampleLength = 6;
                    int totalValueMaxRepeat = arrLen * bitLength * sampleLength;

                    m_commandBuffer = new short[totalValueMaxRepeat];
                    for (int i = 0; i < arrLen; i++)
                    {
                        // Each byte becomes ten bits sent lowest first: a 0 start bit, eight data
                        // bits, then the 1 stop bit from 0x200, the layout the DATA state checks
                        // on receive.
                        short byteValue = msg[i];
                        byteValue <<= 1;
                        byteValue |= 0x200;
                        int bit = 0x0001;

                        for (int j = 0; j < bitLength; j++)
                        {
                            if ((byteValue & bit) == bit)
                                value = logicLevel1;
                            else
                                value = logicLevel0;
                            for (int k = 0; k < sampleLength; k++)
                            {
                                m_commandBuffer[msgIndex++] = value;
                            }
                            bit <<= 1;
                        }
                    }
                    m_commandBufferSize = totalValueMaxRepeat;
                    m_commandIndex = 0;

                    // Packs each short as two little-endian bytes, one value per sample with no
                    // channel interleaving, and passes !m_swapLeftRight along to setupPlayback.
                    int size = m_commandBufferSize;
                    if (size > 0)
                    {
                        int bufferSize = size * 2;
                        byte[] tempPlaybackBuffer = new byte[bufferSize];

                        short val;
                        int i = 0;
                        for (; i < size; i++)
                        {
                            val = m_commandBuffer[i];
                            tempPlaybackBuffer[(i * 2)] = (byte)(val);
                            tempPlaybackBuffer[(i * 2) + 1] = (byte)(val >> 8);
                        }

                        m_audioDevice.setupPlayback(tempPlaybackBuffer, !m_swapLeftRight);
                    }
                }
                m_command = "";  // Reset the command so that the command isn't sent repeatedly. This is used for the standard command output logic and the inverted logic.
            }
        }

        /// <summary>
        /// Sends the frame twice in one buffer: normal levels in the first half and swapped levels
        /// in the second, spaced by the configured samples per bit, which may be fractional.
        /// </summary>
        private void composeNonInvertedAndInvertedMessage()
        {
            if (m_command.Length > 0)
            {
                byte[] commandBytes = hexStringToByteArray(m_command);

                if (commandBytes.Length != 0)
                {
                    int arrLen = 12 + (commandBytes.Length * 2) + 2;
                    byte[] msg = new byte[arrLen];
                    buildMessage(msg, 0, commandBytes, commandBytes.Length);

                    short value = 0;
                    int index = 0;

                    short logicLevel1;
                    short logicLevel0;

                    float bitLength = 10.0f;
                    float samplesPerBit = m_configuration.getOutputSamplesPerBit();
                    int totalValueMaxRepeat = (int)(arrLen * bitLength * samplesPerBit);
                    // The buffer holds both copies; the inverted copy starts at offset
                    // totalValueMaxRepeat.
                    m_commandBufferSize = totalValueMaxRepeat * 2;
                    m_commandBuffer = new short[m_commandBufferSize];

                    logicLevel1 = 32767;
                    logicLevel0 = -32768;

                    for (int i = 0; i < arrLen; i++)
                    {
                        short byteValue = msg[i];
                        byteValue <<= 1;
                        byteValue |= 0x200;
                        int bit = 0x0001;
                        // Bit j of byte i starts at (i * 10 + j) * samplesPerBit, so fractional
                        // rates keep their timing over the whole frame.
                        float sampleTime = i * bitLength * samplesPerBit;

                        for (float j = 0.0f; j < bitLength + 0.5f; j++)
                        {
                            if ((byteValue & bit) == bit)
                                value = logicLevel1;
                            else
                                value = logicLevel0;

                            // With 4.5 samples per bit, bit 1 of byte 0 starts at 4.5 and writes
                            // indices 4 to 8 plus 9. Bit 2 then starts at 9 and overwrites index
                            // 9, so later bits win where spans overlap.
                            float bitTime = sampleTime + (samplesPerBit * j);
                            for (float k = 0.0f; k < samplesPerBit + 0.5f; k++)
                            {
                                index = (int)(bitTime + k);
                                if (index < m_commandBufferSize)
                                    m_commandBuffer[index] = value;
                            }
                            index = (int)(bitTime + samplesPerBit);
                            if (index < m_commandBufferSize)
                                m_commandBuffer[index] = value;

                            bit <<= 1;
                        }
                    }

                    // The inverted pass runs second, so anything the first pass wrote at
                    // totalValueMaxRepeat or beyond is overwritten.
                    logicLevel1 = -32768;
                    logicLevel0 = 32767;

                    for (int i = 0; i < arrLen; i++)
                    {
                        short byteValue = msg[i];
                        byteValue <<= 1;
                        byteValue |= 0x200;
                        int bit = 0x0001;
                        float sampleTime = i * bitLength * samplesPerBit;

                        for (float j = 0.0f; j < bitLength + 0.5f; j++)
                        {
                            if ((byteValue & bit) == bit)
                                value = logicLevel1;
                            else
                                value = logicLevel0;

                            float bitTime = sampleTime + (samplesPerBit * j);
                            for (float k = 0.0f; k < samplesPerBit + 0.5; k++)
                            {
                                // The offset puts this copy in the second half; the index check
                                // drops writes past the end.
                                index = (int)(bitTime + k) + totalValueMaxRepeat;
                                if (index < m_commandBufferSize)
                                    m_commandBuffer[index] = value;
                            }
                            bit <<= 1;
                        }
                    }
                    m_commandIndex = 0;
                    int size = m_commandBufferSize;
                    if (size > 0)
                    {
                        int bufferSize = size * 2;
                        byte[] tempPlaybackBuffer = new byte[bufferSize];

                        short val;
                        int i = 0;
                        for (; i < size; i++)
                        {
                            val = m_commandBuffer[i];
                            tempPlaybackBuffer[(i * 2)] = (byte)(val);
                            tempPlaybackBuffer[(i * 2) + 1] = (byte)(val >> 8);
                        }

                        m_audioDevice.setupPlayback(tempPlaybackBuffer, !m_swapLeftRight);
                    }
                }
                m_command = "";  // Reset the command so that the command isn't sent repeatedly. This is used for the standard command output logic and the inverted logic.
            }
        }

        /// <summary>
        /// Lays out one outgoing packet: four 0x55 and two 0xF0 bytes, the raw LAST id, then
        /// table-encoded number, length, data and checksum, and two closing 0xF0 bytes. The array
        /// must be 14 + 2 * dataLength long; both compose methods size it so.
        /// </summary>
        private void buildMessage(byte[] message, int pNum, byte[] data, int dataLength)
        {
            int syncSymbols = 4;
            int endSymbol = 2;
            int endSymbolStart = syncSymbols + endSymbol;
            int pidCharLength = 1;
            int numCharLength = 1;
            int dataLengthCharLength = 2;
            int checksumCharLength = 2;

            for (int i = 0; i < syncSymbols; ++i)
                message[i] = 0x55;

            for (int i = syncSymbols; i < endSymbolStart; ++i)
                message[i] = 0xF0;

            message[6] = PACKET_ID_LAST;
            message[7] = MANCHESTER_BYTE[pNum & 0x0f];

            // The sent length counts the checksum too, matching the receive rule; the byte cast
            // wraps once dataLength reaches 255.
            buildMessageDataLength(message,
                        endSymbolStart + pidCharLength + numCharLength,
                        endSymbolStart + pidCharLength + numCharLength + 1,
                        (byte)(dataLength + 1));

            buildMessageData(message,
                endSymbolStart + pidCharLength + numCharLength + dataLengthCharLength,
                data, dataLength);

            // The checksum covers the raw id byte, the plain packet number, the length and the
            // unencoded data.
            calcResponseChksum(message,
                endSymbolStart + pidCharLength + numCharLength + dataLengthCharLength + (dataLength * 2),
                (byte)pNum, message[6],
                (byte)(dataLength + 1),
                data, dataLength);

            message[endSymbolStart + pidCharLength + numCharLength + dataLengthCharLength +
                    checksumCharLength + (dataLength * 2)] = 0xF0;

            message[endSymbolStart + pidCharLength + numCharLength + dataLengthCharLength +
                    checksumCharLength + (dataLength * 2) + 1] = 0xF0;
        }

        /// <summary>
        /// Writes the low nibble at indexLo and the high nibble at indexHi, matching the receiver's
        /// PACKET_LENGTH_A then PACKET_LENGTH_B order; for example a length of 5 sends nibble 5
        /// then nibble 0.
        /// </summary>
        private static void buildMessageDataLength(byte[] message, int indexLo, int indexHi, byte len)
        {
            byte lsn = (byte)(len & 0x0f);
            byte msn = (byte)((len >> 4) & 0x0f);
            message[indexLo] = MANCHESTER_BYTE[lsn];
            message[indexHi] = MANCHESTER_BYTE[msn];
        }

        /// <summary>
        /// Two table bytes per data byte, low nibble first, in the order MSG_LSB and MSG_MSB read
        /// them.
        /// </summary>
        private static void buildMessageData(byte[] message, int indexData, byte[] data, int dataLength)
        {
            for (int i = 0; i < dataLength; i++)
            {
                message[indexData + (i * 2)] = MANCHESTER_BYTE[data[i] & 0x0f];
                message[indexData + (i * 2) + 1] = MANCHESTER_BYTE[(data[i] >> 4) & 0x0f];
            }
        }

        /// <summary>
        /// Sums the fields mod 256 and negates the sum. For example, id 0x99, number 0, length 2
        /// and data 0x11 sum to 0xAC, which negates to 0x54: nibble 4 goes at indexData and nibble
        /// 5 at indexData + 1. The receiver, subtracting the same four bytes from 0, also reaches
        /// 0x54.
        /// </summary>
        private static void calcResponseChksum(byte[] message, int indexData, byte num, byte pid, byte len, byte[] data, int dataLength)
        {
            byte checksum = (byte)(pid + num + len);

            for (int i = 0; i < dataLength; i++)
                checksum += data[i];

            byte twosComplementChecksum = (byte)(0 - checksum);

            byte lsn;
            lsn = (byte)((twosComplementChecksum >> 4) & 0x0f);
            message[indexData + 1] = MANCHESTER_BYTE[lsn];

            byte msn;
            msn = (byte)(twosComplementChecksum & 0x0f);
            message[indexData] = MANCHESTER_BYTE[msn];
        }

        /// <summary>
        /// A null argument falls back to the default configuration, so m_configuration is never
        /// left null.
        /// </summary>
        private void setConfiguration(AudioReaderConfiguration config)
        {
            if (config != null)
                m_configuration = config;
            else
                m_configuration = AudioReaderConfiguration.getDefaultConfiguration();
        }

        /// <summary>
        /// Each start or cancel helper sets its flag and then acts on its timer.
        /// </summary>
        private void startIntraPacketTimeout()
        {
            intraPacketTimeoutStarted = true;
            m_intraPacketTimer?.Start();
        }

        private void startInterPacketTimeout()
        {
            interPacketTimeoutStarted = true;
            m_interPacketTimer?.Start();
        }

        private void startTransactionTimeout()
        {
            interTransactionTimeoutStarted = true;
            m_interTransactionTimer?.Start();
        }

        private void cancelIntraPacketTimeout()
        {
            intraPacketTimeoutStarted = false;
            m_intraPacketTimer?.Stop();
        }

        private void cancelInterPacketTimeout()
        {
            interPacketTimeoutStarted = false;
            m_interPacketTimer?.Stop();
        }

        private void cancelTransactionTimeout()
        {
            interTransactionTimeoutStarted = false;
            m_interTransactionTimer?.Stop();
        }

        /// <summary>
        /// Stops all three timers together; resetEverything and closeDevice depend on this.
        /// </summary>
        private void cancelTransmissionTimeouts()
        {
            cancelIntraPacketTimeout();
            cancelInterPacketTimeout();
            cancelTransactionTimeout();
        }

        /// <summary>
        /// Capture callback given to AudioDevice; it skips empty buffers and passes the channel
        /// count so only one channel is decoded.
        /// </summary>
        private void OnAudioBufferCaptured(AudioBufferCapturedEventArgs e)
        {
            int size = e.BytesRecorded;
            
            if (size <= 0)
            {
                return;
            }

            processRecordedData(e.Buffer, size, e.NumberOfChannels);
        }

        /// <summary>
        /// Returns true at once when already open. Otherwise it returns false, before any device
        /// exists, if neither direction supports 44100, 48000 or 32000 Hz. The chosen rates are
        /// stored in the configuration, and playback is checked first, so its rate may be stored
        /// even when recording then fails.
        /// </summary>
        public bool openDevice()
        {
            if (m_isOpened)
                return true;

            // Pick an output sample rate that is natively available for playback.

            int[] playbackSampleRates = { 44100, 48000, 32000 };
            int playbackSampleRate = 0;
            for (int i = 0; i < playbackSampleRates.Length; ++i)
            {
                if (AudioDevice.isPlaybackFormatSupported(playbackSampleRates[i]))
                {
                    playbackSampleRate = playbackSampleRates[i];
                    m_configuration.setOutputSampleRateInHz(playbackSampleRate);
                    break;
                }
            }
            if (playbackSampleRate == 0)
                return false;

            // Pick an input sample rate that is natively supported by the audio device.

            int[] recordingSampleRates = { 44100, 48000, 32000 };
            int recordingSampleRate = 0;
            for (int i = 0; i < recordingSampleRates.Length; ++i)
            {
                if (AudioDevice.isRecordingFormatSupported(recordingSampleRates[i]))
                {
                    recordingSampleRate = recordingSampleRates[i];
                    m_configuration.setInputSampleRateInHz(recordingSampleRate);
                    break;
                }
            }
            if (recordingSampleRate == 0)
                return false;

            // The device exists only from here on; OnAudioBufferCaptured is bound to it so
            // captured audio reaches the decoder.
            m_audioDevice = new AudioDevice(OnAudioBufferCaptured);

            clearBuffers();
            initSettings();

            // Read before generateStereoSound, which uses both flags to place the tone in the
            // frame.
            m_swapLeftRight = m_configuration.getSwapLeftRight();
            m_bothLeftRight = m_configuration.getBothLeftRight();

            generateStereoSound(m_configuration.getOutputSampleRateInHz(), m_configuration.getWaveFormSignalType());
            m_audioDevice.setupLoopedPlayback(m_playbackBuffer);
            m_audioDevice.startPlayback();

            intraPacketTimeoutStarted = false;
            interPacketTimeoutStarted = false;
            interTransactionTimeoutStarted = false;

            // Each timer's interval comes from the configuration, and each Tick is wired to its
            // error handler.
            m_intraPacketTimer = new DispatcherTimer();
            m_intraPacketTimer.Interval = TimeSpan.FromMilliseconds(m_configuration.getIntraPacketTimeoutInMs());
            m_intraPacketTimer.Tick += OnIntraPacketTimerDue;

            m_interPacketTimer = new DispatcherTimer();
            m_interPacketTimer.Interval = TimeSpan.FromMilliseconds(m_configuration.getInterPacketTimeoutInMs());
            m_interPacketTimer.Tick += OnInterPacketTimerDue;

            m_interTransactionTimer = new DispatcherTimer();
            m_interTransactionTimer.Interval = TimeSpan.FromMilliseconds(m_configuration.getInterTransactionTimeoutInMs());
            m_interTransactionTimer.Tick += OnInterTransactionTimerDue;

            m_updateCount = 0;

            // Recording starts only after the decoder state, rxData and timers exist.
            m_audioDevice.startRecording(m_configuration.getInputSampleRateInHz());

            m_isOpened = true;

            DeviceEventStateChange?.Invoke(this, MTServiceState.Connected);

            // Arms the transaction timeout right after opening, so with no incoming sync it
            // reports TRANSACTION_ERROR when it expires.
            startTransactionTimeout();

            return true;
        }

        /// <summary>
        /// Does nothing when not open. It stops the timers and drops them so the helpers skip them,
        /// and halts recording and playback; a later openDevice builds a new AudioDevice and
        /// timers.
        /// </summary>
        public void closeDevice()
        {
            if (!m_isOpened)
                return;

            cancelTransmissionTimeouts();
            m_intraPacketTimer = null;
            m_interPacketTimer = null;
            m_interTransactionTimer = null;
            m_audioDevice.stopRecording();
            m_audioDevice.stopPlayback();

            m_isOpened = false;

            DeviceEventStateChange?.Invoke(this, MTServiceState.Disconnected);
        }

        public void clearBuffers()
        {
        }

        /// <summary>
        /// Stores the hex command and hands it to the composer chosen by the output logic setting;
        /// any other value falls back to non-inverted output.
        /// </summary>
        public void sendCommandToDevice(string command)
        {
            m_command = command;
            if (m_configuration.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.NON_INVERTED)
            {
                composeMessage(false);
            }
            else if (m_configuration.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.INVERTED)
            {
                composeMessage(true);
            }
            else if (m_configuration.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED)
            {
                composeNonInvertedAndInvertedMessage();
            }
            else
            {
                // This is the standard logic that all supported devices will understand!
                composeMessage(false);
            }
        }

        /// <summary>
        /// Forwarded to the configuration; rates and channel flags already applied in openDevice
        /// are re-read only on the next open.
        /// </summary>
        public void setConfigurationParams(string configParams)
        {
            if (m_configuration != null)
            {
                m_configuration.setConfigurationParams(configParams);
            }
        }

        /// <summary>
        /// Returns an empty string when no configuration exists.
        /// </summary>
        public string getConfigurationParams()
        {
            string configParams = "";

            if (m_configuration != null)
            {
                configParams = m_configuration.getConfigurationParams();
            }

            return (configParams);
        }
    }
}
