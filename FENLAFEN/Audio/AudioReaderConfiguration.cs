/*
 * Holds the settings of an audio bit reader and writer: the reader baud, input and output sample
 * rates and formats, timing limits derived from them, comparator thresholds, sample and logic
 * levels, timeouts and output options. Instances come only from getDefaultConfiguration, which
 * fills every field through the setters. Setting the input or output sample rate recomputes the
 * derived per-bit timing from the current reader baud, so the baud must be set before the rates
 * for the derived values to match it. setConfigurationParams parses a comma-separated NAME=VALUE
 * string into setConfiguration calls, and getConfigurationParams writes a subset back in that
 * format.
 */
using System;

namespace FENLAFEN.Audio
{
    class AudioReaderConfiguration
    {
        public const string AUDIO_READER_CONFIGURATION_VERSION = "1.0.0.1";

        /// <summary>
        /// 5/30 is about 0.1667. With 5 bits at 5 samples each, that gives 25 *
        /// 0.1667, about 4.17 samples of margin.
        /// </summary>
        private const float HALF_BYTE_MARGIN_PERCENTAGE = 5.0f / 30.0f; // let the percentage of a half byte as margin

        /// <summary>
        /// Underlying values are SINE = 0 and SQUARE = 1; the INPUT_WAVE_FORM codes in
        /// setConfiguration and getConfigurationParams rely on this numbering.
        /// </summary>
        public enum WAVE_FORM_SIGNAL_TYPE
        {
            SINE, SQUARE
        };

        /// <summary>
        /// Values are 0, 1 and 2 in declaration order; the COMMAND_OUTPUT_LOGIC entry of
        /// setConfiguration and getConfigurationParams map those same numbers, and toString prints
        /// the number rather than the name.
        /// </summary>
        public enum COMMAND_OUTPUT_LOGIC
        {
            NON_INVERTED, INVERTED, NON_INVERTED_AND_INVERTED
        };

        /// <summary>
        /// No configuration-string entry sets this mode; it changes only through
        /// setTransmissionAlertMode, and getDefaultConfiguration picks FIRST_REAL_BYTE.
        /// </summary>
        public enum TRANSMISSION_ALERT_MODE
        {
            NEVER, FIRST_REAL_BYTE, FIRST_REAL_PACKET
        };

        // timing information
        private float readerBaud;

        /// <summary>
        /// Changing this through setInputSampleRateInHz recomputes every derived input timing field
        /// below, using whatever readerBaud holds at that moment.
        /// </summary>
        private int inputSampleRateInHz;
        private int inputChannelConfig;
        private int inputAudioFormat;

        private int outputSampleRateInHz;
        private int outputChannelConfig;
        private int outputAudioFormat;

        /// <summary>
        /// Output-side counterpart of samplesPerBit, recomputed by setOutputSampleRateInHz; it
        /// appears neither in toString nor in the configuration string.
        /// </summary>
        private float outputSamplesPerBit;

        // automatically computed timing information
        private float samplesPerBit;
        /// <summary>
        /// samplesPerBit, halfBitLimit, both 3-bit limits and both sync limits are rewritten
        /// together whenever the input sample rate is set; values given directly through their
        /// setters or the configuration string last only until then.
        /// </summary>
        private float halfBitLimit;
        private float upper3BitLimit;
        private float lower3BitLimit;
        /// <summary>
        /// Sync limits are whole sample counts bounding the run of samples expected for the five
        /// leading high bits of the preamble; setInputDerivedFields shows how they are derived.
        /// </summary>
        private int upperSyncSampleLimit;
        private int lowerSyncSampleLimit;
        /// <summary>
        /// Not derived from the rates; it keeps 1024 from getDefaultConfiguration unless
        /// MAX_BIT_POSITION or its setter changes it.
        /// </summary>
        private int maxBitPosition;

        // sampling information
        private short highComparatorThreshold;
        /// <summary>
        /// Comparator thresholds are signed 16-bit sample values, +1000 and -1000 by default; the
        /// configuration string parses them with Convert.ToInt16, so text outside -32768 to 32767
        /// is ignored.
        /// </summary>
        private short lowComparatorThreshold;
        /// <summary>
        /// Defaults are the extremes of a signed 16-bit sample, 32767 and -32768.
        /// </summary>
        private short highSample;
        private short lowSample;
        private short logicHigh;
        private short logicLow;
        private bool logicInverted;

        // control information
        private int intraPacketTimeoutInMs;
        /// <summary>
        /// Timeouts are in milliseconds, 3000 intra-packet, 5000 inter-packet and 10000
        /// inter-transaction by default; they are only stored, and nothing in this class checks
        /// their order or sign.
        /// </summary>
        private int interPacketTimeoutInMs;
        private int interTransactionTimeoutInMs;
        /// <summary>
        /// Stored as int, but the INCREASING_OUTPUT_IN_MS entry parses through Convert.ToInt16, so
        /// only values up to 32767 can arrive from a configuration string.
        /// </summary>
        private int increasingOutputInMs;

        /// <summary>
        /// These three flags travel in the configuration string as 1 or 0; on input any number
        /// above zero counts as true.
        /// </summary>
        private bool boostUsingEqualizer;
        private bool swapLeftRight;
        private bool bothLeftRight;

        private COMMAND_OUTPUT_LOGIC commandOutputLogic; // what logic to use for the command output, 1st is not inverted, 2nd is inverted, 3rd is both

        private WAVE_FORM_SIGNAL_TYPE waveFormSignalType;
        private int waveFormFrequency;

        private TRANSMISSION_ALERT_MODE transmissionAlertMode;

        /// <summary>
        /// Private, so callers obtain instances only through getDefaultConfiguration.
        /// </summary>
        private AudioReaderConfiguration()
        {

        }

        /// <summary>
        /// Builds a configuration by calling the setters in a fixed order. The reader baud is set
        /// first because setOutputSampleRateInHz and setInputSampleRateInHz read it to derive the
        /// per-bit timing; moving it after them would derive that timing from a zero baud.
        /// </summary>
        public static AudioReaderConfiguration getDefaultConfiguration()
        {
            AudioReaderConfiguration arc = new AudioReaderConfiguration();
            arc.setReaderBaud(7350.0f);

            // Rewritten with the same value 6 by setOutputSampleRateInHz(44100) on the next line,
            // through the first row of the table in setOutputDerivedFields.
            arc.setOutputSamplesPerBit(6);
            arc.setOutputSampleRateInHz(44100);
            arc.setOutputChannelConfig(2);
            arc.setOutputAudioFormat(16);

            // These six values are overwritten by setInputSampleRateInHz below, which writes
            // the same values from the 7350/44100 table. Changing them here alone has no lasting
            // effect.
            arc.setSamplesPerBit(6);
            arc.setHalfBitLimit(3);
            arc.setUpper3BitLimit(21);                    // This must be max 3.5 * SAMPLES_PER_BIT
            arc.setLower3BitLimit(3);                    // This must be min 0.5 * SAMPLES_PER_BIT and max 1.5 * SAMPLES_PER_BIT
            arc.setUpperSyncSampleLimit(35);            // Max the SAMPLES_PER_BIT * 5 plus half byte margin
            arc.setLowerSyncSampleLimit(25);            // Min the SAMPLES_PER_BIT * 5 minus half byte margin
            // maxBitPosition is not among the values the input rate setter rewrites, so this 1024
            // stays.
            arc.setMaxBitPosition(1024);

            // Runs setInputDerivedFields with baud 7350 and rate 44100, which takes the first
            // table row: 6 samples per bit, half bit 3, sync limits 25 to 35, 3-bit limits 3 to
            // 21.
            arc.setInputSampleRateInHz(44100);
            arc.setInputChannelConfig(2);
            arc.setInputAudioFormat(16);

            arc.setHighComparatorThreshold(1000);
            arc.setLowComparatorThreshold(-1000);
            arc.setHighSample(32767);
            arc.setLowSample(-32768);

            arc.setLogicHigh(1);
            arc.setLogicLow(0);
            arc.setLogicInverted(false);

            arc.setTransmissionAlertMode(TRANSMISSION_ALERT_MODE.FIRST_REAL_BYTE);

            arc.setIntraPacketTimeoutInMs(3000);
            arc.setInterPacketTimeoutInMs(5000);
            arc.setInterTransactionTimeoutInMs(10000);

            // type of the wave form used in generating the sound
            arc.setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE.SQUARE);
            arc.setWaveFormFrequency(3000);

            arc.setIncreasingOutputInMs(500);

            // With these two, getConfigurationParams writes BOTH_LEFT_RIGHT=1 and
            // SWAP_LEFT_RIGHT=0.
            arc.setBothLeftRight(true);
            arc.setSwapLeftRight(false);

            arc.setBoostUsingEqualizer(false);

            // type of the command bits logic, e.g. non-inverted, inverted, both
            arc.setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED);

            return arc;
        }

        /// <summary>
        /// Sets outputSamplesPerBit from readerBaud and outputSampleRateInHz. For a baud of 7350,
        /// four common output rates take fixed values from a table; any other pair takes the plain
        /// ratio. The baud test is an exact float comparison, so only a baud of exactly 7350
        /// reaches the table. Called by setOutputSampleRateInHz, and it changes no input-side
        /// field.
        /// </summary>
        public static void setOutputDerivedFields(AudioReaderConfiguration config)
        {
            // 44100 / 7350 is exactly 6, so this entry equals the ratio.
            if ((config.getReaderBaud() == 7350) && (config.getOutputSampleRateInHz() == 44100))
            {
                config.setOutputSamplesPerBit(6);
            }
            else if ((config.getReaderBaud() == 7350) && (config.getOutputSampleRateInHz() == 48000))
            {
                // 48000 / 7350 is about 6.5306, stored rounded to 6.531.
                config.setOutputSamplesPerBit(6.531f);
            }
            else if ((config.getReaderBaud() == 7350) && (config.getOutputSampleRateInHz() == 32000))
            {
                // 32000 / 7350 is about 4.3537. The table stores 4.352, so this
                // entry is not the rounded ratio.
                config.setOutputSamplesPerBit(4.352f);
            }
            else if ((config.getReaderBaud() == 7350) && (config.getOutputSampleRateInHz() == 22050))
            {
                // 22050 / 7350 is exactly 3.
                config.setOutputSamplesPerBit(3);
            }
            else
            {
                // compute samples per bit, where input sample rate is the speed of the analog-to-digital conversion
                // and reader baud is the speed of the communication
                float value = config.getOutputSampleRateInHz() / config.getReaderBaud();
                // The int rate divided by the float baud is float division, so the fraction is
                // kept: 44100 Hz at 9600 baud gives 4.59375. A zero baud yields positive infinity,
                // or NaN when the rate is also zero.
                config.setOutputSamplesPerBit(value);
            }
        }

        /// <summary>
        /// Sets the six input timing values (samples per bit, half-bit limit, lower and upper sync
        /// limits, lower and upper 3-bit limits) from readerBaud and inputSampleRateInHz. For
        /// exactly 7350 baud, four rates use fixed table rows; other pairs use the formula in the
        /// last branch. Every branch writes all six, so any value set earlier through a direct
        /// setter or the configuration string is lost. Called by setInputSampleRateInHz.
        /// </summary>
        public static void setInputDerivedFields(AudioReaderConfiguration config)
        {
            // In every table row the half-bit and lower 3-bit limits are half of samples per bit.
            // This 44100 row also equals what the formula in the last branch gives: 6 samples, 30
            // in five bits, margin 5, sync 30 - 5 = 25 to 30 + 5 = 35, and 3-bit limits 3 and 21.
            if ((config.getReaderBaud() == 7350) && (config.getInputSampleRateInHz() == 44100))
            {
                config.setSamplesPerBit(6);
                config.setHalfBitLimit(3);

                config.setLowerSyncSampleLimit(25);
                config.setUpperSyncSampleLimit(35);

                config.setLower3BitLimit(3);
                config.setUpper3BitLimit(21);
            }
            else if ((config.getReaderBaud() == 7350) && (config.getInputSampleRateInHz() == 48000))
            {
                // 6.531 and 3.265 are the ratio 48000/7350, about 6.5306, and its half, each cut
                // to three places.
                config.setSamplesPerBit(6.531f);
                config.setHalfBitLimit(3.265f);

                // The formula would give sync limits 27 and 39 and an upper 3-bit limit near 22.86
                // for this rate; this row keeps 25, 35 and 21 from the 44100 row.
                config.setLowerSyncSampleLimit(25);
                config.setUpperSyncSampleLimit(35);

                config.setLower3BitLimit(3.265f);
                config.setUpper3BitLimit(21f);
            }
            else if ((config.getReaderBaud() == 7350) && (config.getInputSampleRateInHz() == 32000))
            {
                config.setSamplesPerBit(4.352f);
                config.setHalfBitLimit(2.176f);

                // The formula gives these same sync limits: 5 × 4.3537 is about 21.77 with a
                // margin of about 3.63, so 21 - 3 = 18 and 22 + 4 = 26; the upper 3-bit limit 15
                // sits below the formula's 15.24.
                config.setLowerSyncSampleLimit(18);
                config.setUpperSyncSampleLimit(26);

                config.setLower3BitLimit(2.176f);
                config.setUpper3BitLimit(15f);
            }
            else if ((config.getReaderBaud() == 7350) && (config.getInputSampleRateInHz() == 22050))
            {
                config.setSamplesPerBit(3);
                config.setHalfBitLimit(1.5f);

                // The formula would give a lower sync limit of 13 (15 - floor(2.5)) where this row
                // uses 12; the upper sync limit 18 matches it, and the upper 3-bit limit 10 sits
                // below the formula's 10.5.
                config.setLowerSyncSampleLimit(12);
                config.setUpperSyncSampleLimit(18);

                config.setLower3BitLimit(1.5f);
                config.setUpper3BitLimit(10f);
            }
            else
            {
                // compute samples per bit, where input sample rate is the speed of the analog-to-digital conversion
                // and reader baud is the speed of the communication
                float value = config.getInputSampleRateInHz() / config.getReaderBaud();
                // For example, 48000 Hz at 9600 baud gives 5 samples per bit.
                config.setSamplesPerBit(value);

                // compute half bit limit using samples per bit
                config.setHalfBitLimit(config.getSamplesPerBit() / 2f);

                // compute the lower/upper sync limits

                // 5.0f represents the first 5 high consecutive bits of the syncronization 11011011 preamble
                float samplesIn5Bits = 5.0f * value;
                // The margin scales with the bit length: it is always a sixth of samplesIn5Bits,
                // whatever the rates.
                float halfByteMargin = samplesIn5Bits * HALF_BYTE_MARGIN_PERCENTAGE;

                // The lower limit rounds both terms down and the upper limit rounds both up. At
                // 48000 Hz and 9600 baud, 25 samples and a margin of 4.1667 give 25 - 4 = 21 and
                // 25 + 5 = 30.
                config.setLowerSyncSampleLimit((int)(Math.Floor(samplesIn5Bits) - (Math.Floor(halfByteMargin))));
                config.setUpperSyncSampleLimit((int)(Math.Ceiling(samplesIn5Bits) + (Math.Ceiling(halfByteMargin))));

                // compute sampling limits
                config.setLower3BitLimit(value / 2);
                // value is the freshly computed ratio, the same number stored as samplesPerBit;
                // for 5 samples per bit the 3-bit limits are 2.5 and 17.5.
                config.setUpper3BitLimit((float)(value * 3.5));
            }
        }

        public float getReaderBaud()
        {
            return readerBaud;
        }

        /// <summary>
        /// Stores the baud only. Derived input and output timing keeps the previous baud until
        /// setInputSampleRateInHz or setOutputSampleRateInHz runs again; changing it to 9600 on the
        /// default configuration leaves samplesPerBit at 6.
        /// </summary>
        public void setReaderBaud(float readerBaud)
        {
            this.readerBaud = readerBaud;
        }

        public int getWaveFormFrequency()
        {
            return waveFormFrequency;
        }

        public void setWaveFormFrequency(int waveFormFrequency)
        {
            this.waveFormFrequency = waveFormFrequency;
        }

        public WAVE_FORM_SIGNAL_TYPE getWaveFormSignalType()
        {
            return waveFormSignalType;
        }

        public void setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE waveFormSignalType)
        {
            this.waveFormSignalType = waveFormSignalType;
        }

        public int getInputSampleRateInHz()
        {
            return inputSampleRateInHz;
        }

        /// <summary>
        /// Stores the rate, then rewrites all six input timing fields through setInputDerivedFields
        /// using the current baud.
        /// </summary>
        public void setInputSampleRateInHz(int inputSampleRateInHz)
        {
            this.inputSampleRateInHz = inputSampleRateInHz;

            setInputDerivedFields(this);
        }

        public int getInputChannelConfig()
        {
            return inputChannelConfig;
        }

        public void setInputChannelConfig(int inputChannelConfig)
        {
            this.inputChannelConfig = inputChannelConfig;
        }

        public int getInputAudioFormat()
        {
            return inputAudioFormat;
        }

        public void setInputAudioFormat(int inputAudioFormat)
        {
            this.inputAudioFormat = inputAudioFormat;
        }

        public int getOutputSampleRateInHz()
        {
            return outputSampleRateInHz;
        }

        /// <summary>
        /// Stores the rate, then recomputes outputSamplesPerBit through setOutputDerivedFields with
        /// the current baud.
        /// </summary>
        public void setOutputSampleRateInHz(int outputSampleRateInHz)
        {
            this.outputSampleRateInHz = outputSampleRateInHz;

            setOutputDerivedFields(this);
        }

        public int getOutputChannelConfig()
        {
            return outputChannelConfig;
        }

        public void setOutputChannelConfig(int outputChannelConfig)
        {
            this.outputChannelConfig = outputChannelConfig;
        }

        public int getOutputAudioFormat()
        {
            return outputAudioFormat;
        }

        public void setOutputAudioFormat(int outputAudioFormat)
        {
            this.outputAudioFormat = outputAudioFormat;
        }

        public float getOutputSamplesPerBit()
        {
            return outputSamplesPerBit;
        }

        /// <summary>
        /// Any value set here is replaced the next time setOutputSampleRateInHz runs.
        /// </summary>
        public void setOutputSamplesPerBit(float outputSamplesPerBit)
        {
            this.outputSamplesPerBit = outputSamplesPerBit;
        }

        public float getSamplesPerBit()
        {
            return samplesPerBit;
        }

        /// <summary>
        /// setInputSampleRateInHz overwrites this and the other five derived input values, so a
        /// value set here lasts only if it is set after the rate.
        /// </summary>
        public void setSamplesPerBit(float samplesPerBit)
        {
            this.samplesPerBit = samplesPerBit;
        }

        public float getHalfBitLimit()
        {
            return halfBitLimit;
        }

        public void setHalfBitLimit(float halfBitLimit)
        {
            this.halfBitLimit = halfBitLimit;
        }

        public float getUpper3BitLimit()
        {
            return upper3BitLimit;
        }

        public void setUpper3BitLimit(float upper3BitLimit)
        {
            this.upper3BitLimit = upper3BitLimit;
        }

        public float getLower3BitLimit()
        {
            return lower3BitLimit;
        }

        public void setLower3BitLimit(float lower3BitLimit)
        {
            this.lower3BitLimit = lower3BitLimit;
        }

        public int getUpperSyncSampleLimit()
        {
            return upperSyncSampleLimit;
        }

        public void setUpperSyncSampleLimit(int upperSyncSampleLimit)
        {
            this.upperSyncSampleLimit = upperSyncSampleLimit;
        }

        public int getLowerSyncSampleLimit()
        {
            return lowerSyncSampleLimit;
        }

        public void setLowerSyncSampleLimit(int lowerSyncSampleLimit)
        {
            this.lowerSyncSampleLimit = lowerSyncSampleLimit;
        }

        public int getMaxBitPosition()
        {
            return maxBitPosition;
        }

        public void setMaxBitPosition(int maxBitPosition)
        {
            this.maxBitPosition = maxBitPosition;
        }

        public short getHighComparatorThreshold()
        {
            return highComparatorThreshold;
        }

        public void setHighComparatorThreshold(short highComparatorThreshold)
        {
            this.highComparatorThreshold = highComparatorThreshold;
        }

        public short getLowComparatorThreshold()
        {
            return lowComparatorThreshold;
        }

        public void setLowComparatorThreshold(short lowComparatorThreshold)
        {
            this.lowComparatorThreshold = lowComparatorThreshold;
        }

        public short getHighSample()
        {
            return this.highSample;
        }

        public void setHighSample(short highSample)
        {
            this.highSample = highSample;
        }

        public short getLowSample()
        {
            return this.lowSample;
        }

        public void setLowSample(short lowSample)
        {
            this.lowSample = lowSample;
        }

        public bool isLogicInverted()
        {
            return this.logicInverted;
        }

        public short getLogicHigh()
        {
            return this.logicHigh;
        }

        public void setLogicHigh(short logicHigh)
        {
            this.logicHigh = logicHigh;
        }

        public short getLogicLow()
        {
            return this.logicLow;
        }

        public void setLogicLow(short logicLow)
        {
            this.logicLow = logicLow;
        }

        public void setLogicInverted(bool logicInverted)
        {
            this.logicInverted = logicInverted;
        }

        public TRANSMISSION_ALERT_MODE getTransmissionAlertMode()
        {
            return transmissionAlertMode;
        }

        public void setTransmissionAlertMode(TRANSMISSION_ALERT_MODE transmissionAlertMode)
        {
            this.transmissionAlertMode = transmissionAlertMode;
        }

        public int getIntraPacketTimeoutInMs()
        {
            return intraPacketTimeoutInMs;
        }

        public void setIntraPacketTimeoutInMs(int intraPacketTimeoutInMs)
        {
            this.intraPacketTimeoutInMs = intraPacketTimeoutInMs;
        }

        public int getInterPacketTimeoutInMs()
        {
            return interPacketTimeoutInMs;
        }

        public void setInterPacketTimeoutInMs(int interPacketTimeoutInMs)
        {
            this.interPacketTimeoutInMs = interPacketTimeoutInMs;
        }

        public int getInterTransactionTimeoutInMs()
        {
            return interTransactionTimeoutInMs;
        }

        public void setInterTransactionTimeoutInMs(int interTransactionTimeoutInMs)
        {
            this.interTransactionTimeoutInMs = interTransactionTimeoutInMs;
        }

        public COMMAND_OUTPUT_LOGIC getCommandOutputLogic()
        {
            return commandOutputLogic;
        }

        public void setCommandOutputLogic(COMMAND_OUTPUT_LOGIC commandOutputLogic)
        {
            this.commandOutputLogic = commandOutputLogic;
        }

        public int getIncreasingOutputInMs()
        {
            return increasingOutputInMs;
        }

        public void setIncreasingOutputInMs(int increasingOutputInMs)
        {
            this.increasingOutputInMs = increasingOutputInMs;
        }

        public bool getBoostUsingEqualizer()
        {
            return boostUsingEqualizer;
        }

        public void setBoostUsingEqualizer(bool boostUsingEqualizer)
        {
            this.boostUsingEqualizer = boostUsingEqualizer;
        }

        public bool getSwapLeftRight()
        {
            return swapLeftRight;
        }

        public void setSwapLeftRight(bool swapLeftRight)
        {
            this.swapLeftRight = swapLeftRight;
        }

        public bool getBothLeftRight()
        {
            return bothLeftRight;
        }

        public void setBothLeftRight(bool bothLeftRight)
        {
            this.bothLeftRight = bothLeftRight;
        }

        /// <summary>
        /// Builds a multi-line dump with one name, a tab and the value per line, each line ending
        /// in a newline. The wave form type and frequency, the transmission alert mode and
        /// outputSamplesPerBit are not included. String.Format runs without a format provider, so
        /// floats use the current culture and the decimal separator may differ between machines.
        /// </summary>
        public String toString()
        {
            String temp = "";
            temp += String.Format("readerBaud\t= {0}\n", readerBaud);
            temp += String.Format("inputSampleRateInHz\t= {0}\n", inputSampleRateInHz);
            temp += String.Format("inputChannelConfig\t= {0}\n", inputChannelConfig);
            temp += String.Format("inputAudioFormat\t= {0}\n", inputAudioFormat);
            temp += String.Format("outputSampleRateInHz\t= {0}\n", outputSampleRateInHz);
            temp += String.Format("outputChannelConfig\t= {0}\n", outputChannelConfig);
            temp += String.Format("outputAudioFormat\t= {0}\n", outputAudioFormat);
            temp += String.Format("samplePerBit\t= {0}\n", samplesPerBit);
            temp += String.Format("halfBitLimit\t= {0}\n", halfBitLimit);
            temp += String.Format("upper3BitLimit\t= {0}\n", upper3BitLimit);
            temp += String.Format("lower3BitLimit\t= {0}\n", lower3BitLimit);
            temp += String.Format("upperSyncSampleLimit\t= {0}\n", upperSyncSampleLimit);
            temp += String.Format("lowerSyncSampleLimit\t= {0}\n", lowerSyncSampleLimit);
            temp += String.Format("maxBitPosition\t= {0}\n", maxBitPosition);
            temp += String.Format("highComparatorThreshold\t= {0}\n", highComparatorThreshold);
            temp += String.Format("lowComparatorThreshold\t= {0}\n", lowComparatorThreshold);
            temp += String.Format("highSample\t= {0}\n", highSample);
            temp += String.Format("lowSample\t= {0}\n", lowSample);
            temp += String.Format("logicHigh\t= {0}\n", logicHigh);
            temp += String.Format("logicLow\t= {0}\n", logicLow);
            temp += String.Format("logicInverted\t= {0}\n", logicInverted);
            temp += String.Format("intraPacketTimeoutInMs\t= {0}\n", intraPacketTimeoutInMs);
            temp += String.Format("interPacketTimeoutInMs\t= {0}\n", interPacketTimeoutInMs);
            temp += String.Format("interTransactionTimeoutInMs\t= {0}\n", interTransactionTimeoutInMs);
            temp += String.Format("commandOutputLogic\t= {0}\n", (int)commandOutputLogic);
            temp += String.Format("increasingOutputInMs\t= {0}\n", increasingOutputInMs);
            temp += String.Format("boostUsingEqualizer\t= {0}\n", boostUsingEqualizer);
            temp += String.Format("swapLeftRight\t= {0}\n", swapLeftRight);
            temp += String.Format("bothLeftRight\t= {0}\n", bothLeftRight);
            return temp;
        }

        /// <summary>
        /// Applies one named setting. The name matches case-insensitively against a fixed list; an
        /// unknown name changes nothing. Each entry parses the value with Convert and calls one
        /// setter, and any parse failure, such as text that is not a number or an overflow of the
        /// target type, is caught and ignored, leaving the field unchanged. A null value converts
        /// to zero or false instead of failing.
        /// </summary>
        public void setConfiguration(string name, string value)
        {
            try
            {
                if (String.Compare(name, "INPUT_SAMPLE_RATE_IN_HZ", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);
                        // Also rewrites the six input timing values, so any limit entry applied
                        // before this one is overwritten.
                        setInputSampleRateInHz(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "INPUT_WAVE_FORM", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);

                        // Only 0 and 1 are mapped; other numbers leave the wave form unchanged.
                        switch (tmp)
                        {
                            case 0: setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE.SINE); break;
                            case 1: setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE.SQUARE); break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "WAVE_FORM_FREQUENCY_IN_HZ", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);

                        setWaveFormFrequency(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "HALF_BIT_LIMIT", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        float tmp = (float)Convert.ToDouble(value);
                        // This and the other limit entries set values that a later
                        // INPUT_SAMPLE_RATE_IN_HZ or setInputSampleRateInHz call replaces.
                        setHalfBitLimit(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "INPUT_AUDIO_FORMAT", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);
                        // Stored as given; no value in this class is derived from the format
                        // number.
                        setInputAudioFormat(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "OUTPUT_AUDIO_FORMAT", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);
                        setOutputAudioFormat(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "INPUT_CHANNEL_CONFIG", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);

                        setInputChannelConfig(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "INTER_PACKET_TIMEOUT_MS", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);

                        setInterPacketTimeoutInMs(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "INTER_TRANSACTION_TIMEOUT_MS", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);

                        setInterTransactionTimeoutInMs(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "INTRA_PACKET_TIMEOUT_MS", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);

                        setIntraPacketTimeoutInMs(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "LOWER_3BIT_LIMIT", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        float tmp = (float)Convert.ToDouble(value);

                        setLower3BitLimit(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "LOWER_SYNC_SAMPLE_LIMIT", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        // Integer parse, so a fractional value such as 25.5 throws and is ignored.
                        int tmp = Convert.ToInt32(value);

                        setLowerSyncSampleLimit(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "MAX_BIT_POSITION", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);

                        setMaxBitPosition(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "READER_BAUD", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        // The baud is parsed as an integer, so a fractional baud cannot be given
                        // this way. Only the baud is stored, so rate entries placed before this
                        // one keep timing derived from the old baud.
                        int tmp = Convert.ToInt32(value);

                        setReaderBaud(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "SAMPLES_PER_BIT", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        float tmp = (float)Convert.ToDouble(value);
                        setSamplesPerBit(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "UPPER_3BIT_LIMIT", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        float tmp = (float)Convert.ToDouble(value);
                        setUpper3BitLimit(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "UPPER_SYNC_SAMPLE_LIMIT", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);

                        setUpperSyncSampleLimit(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "OUTPUT_SAMPLE_RATE_IN_HZ", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);

                        // Recomputes outputSamplesPerBit from the baud current at this point.
                        setOutputSampleRateInHz(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "LOGIC_INVERTED", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        // Convert.ToBoolean accepts only true or false in any letter case, so 1 or
                        // 0 fail here and are ignored, unlike the flag entries further down.
                        bool tmp = Convert.ToBoolean(value);
                        this.setLogicInverted(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "HIGH_COMPARATOR_THRESHOLD", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        Int16 tmp = Convert.ToInt16(value);
                        this.setHighComparatorThreshold(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "LOW_COMPARATOR_THRESHOLD", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        short tmp = Convert.ToInt16(value);
                        this.setLowComparatorThreshold(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "HIGH_SAMPLE", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        short tmp = Convert.ToInt16(value);
                        this.setHighSample(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "LOW_SAMPLE", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        short tmp = Convert.ToInt16(value);
                        this.setLowSample(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "LOGIC_HIGH", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        short tmp = Convert.ToInt16(value);
                        // LOGIC_HIGH and LOGIC_LOW take any 16-bit number; nothing here ties them
                        // to 1 and 0 or to logicInverted.
                        this.setLogicHigh(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "LOGIC_LOW", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        short tmp = Convert.ToInt16(value);
                        this.setLogicLow(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "COMMAND_OUTPUT_LOGIC", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        int tmp = Convert.ToInt32(value);

                        // Codes 0, 1 and 2 map to the three logics in order; other numbers change
                        // nothing.
                        switch (tmp)
                        {
                            case 0: setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.NON_INVERTED); break;
                            case 1: setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.INVERTED); break;
                            case 2: setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED); break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "INCREASING_OUTPUT_IN_MS", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        // Parsed as Int16 although the field is int, so values above 32767
                        // overflow, throw and are ignored.
                        short tmp = Convert.ToInt16(value);
                        this.setIncreasingOutputInMs(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "BOOST_USING_EQUALIZER", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        // Any number above zero turns the flag on and zero or a negative number
                        // turns it off; words such as TRUE fail to parse and leave it unchanged.
                        short tmp = Convert.ToInt16(value);
                        this.setBoostUsingEqualizer((tmp > 0));
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "SWAP_LEFT_RIGHT", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        short tmp = Convert.ToInt16(value);
                        this.setSwapLeftRight((tmp > 0));
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (String.Compare(name, "BOTH_LEFT_RIGHT", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    try
                    {
                        short tmp = Convert.ToInt16(value);
                        this.setBothLeftRight((tmp > 0));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Applies a comma-separated list of NAME=VALUE pairs from left to right, so a later pair
        /// overrides an earlier one and an INPUT_SAMPLE_RATE_IN_HZ pair rewrites limit pairs placed
        /// before it. A null string throws NullReferenceException at Split.
        /// </summary>
        public void setConfigurationParams(String configParams)
        {
            char[] delimitCommasChars = { ',' };
            // Empty pieces from doubled or trailing commas are dropped.
            String[] configArgs = configParams.Split(delimitCommasChars, StringSplitOptions.RemoveEmptyEntries);

            // Split never returns null, so this test only skips an empty list, which an empty or
            // all-comma string produces.
            if ((configArgs != null) && (configArgs.Length > 0))
            {
                char[] delimitEqualsChars = { '=' };

                for (int i = 0; i < configArgs.Length; i++)
                {
                    // A piece with no '=', an empty side or more than one '=' does not yield
                    // exactly two parts and is skipped.
                    String[] temp = configArgs[i].Split(delimitEqualsChars, StringSplitOptions.RemoveEmptyEntries);

                    if (temp.Length == 2)
                    {
                        String name = temp[0].ToUpper().Trim();
                        // Both sides are upper-cased and trimmed; the upper-cased value still
                        // parses, since the names compare without case and Convert.ToBoolean
                        // ignores case.
                        String value = temp[1].ToUpper().Trim();
                        setConfiguration(name, value);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a subset of the settings in the format setConfigurationParams reads: input sample
        /// rate, wave form frequency, increasing output time, the three channel flags as 1 or 0,
        /// wave form type and command output logic. Baud, limits, thresholds, logic levels and
        /// timeouts are left out, so a round trip carries only these.
        /// </summary>
        public String getConfigurationParams()
        {
            String configParams = "";

            // The input rate comes first, so when the string is read back its derived timing is
            // rebuilt before any later entry.
            configParams += "INPUT_SAMPLE_RATE_IN_HZ=" + getInputSampleRateInHz();
            configParams += ",WAVE_FORM_FREQUENCY_IN_HZ=" + getWaveFormFrequency();
            configParams += ",INCREASING_OUTPUT_IN_MS=" + getIncreasingOutputInMs();

            configParams += ",BOOST_USING_EQUALIZER=" + ((getBoostUsingEqualizer()) ? "1" : "0");

            configParams += ",SWAP_LEFT_RIGHT=" + ((getSwapLeftRight()) ? "1" : "0");
            configParams += ",BOTH_LEFT_RIGHT=" + ((getBothLeftRight()) ? "1" : "0");

            // SINE is written as 0 and anything else as 1, the codes INPUT_WAVE_FORM accepts.
            configParams += ",INPUT_WAVE_FORM=" + (((int)getWaveFormSignalType()) == 0 ? "0" : "1");

            if (getCommandOutputLogic() == COMMAND_OUTPUT_LOGIC.NON_INVERTED)
                configParams += ",COMMAND_OUTPUT_LOGIC=0";
            else if (getCommandOutputLogic() == COMMAND_OUTPUT_LOGIC.INVERTED)
                configParams += ",COMMAND_OUTPUT_LOGIC=1";
            else configParams += ",COMMAND_OUTPUT_LOGIC=2";

            // With the defaults the result is
            // INPUT_SAMPLE_RATE_IN_HZ=44100,WAVE_FORM_FREQUENCY_IN_HZ=3000,INCREASING_OUTPUT_IN_MS=500,BOOST_USING_EQUALIZER=0,SWAP_LEFT_RIGHT=0,BOTH_LEFT_RIGHT=1,INPUT_WAVE_FORM=1,COMMAND_OUTPUT_LOGIC=2.
            return configParams;
        }
    }
}
