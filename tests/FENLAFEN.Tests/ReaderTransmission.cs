using System;
using System.Collections.Generic;
using System.Linq;

namespace FENLAFEN.Tests
{
    // Writes what a headset-jack reader sends, as AudioReader's processSample and processBytes read
    // it: per packet a sync (a low and a high run of 5 bits), then each packet byte as a 10-bit
    // frame (start 0, 8 bits least significant first, stop 1) at 6 samples a bit.
    internal static class ReaderTransmission
    {
        public const byte PACKET_ID_STANDARD = 0x69;
        public const byte PACKET_ID_LAST = 0x99;

        private const int SAMPLES_PER_BIT = 6;
        private const short HIGH = 20000;
        private const short LOW = -20000;

        private static readonly byte[] MANCHESTER = { 0x55, 0x56, 0x59, 0x5A, 0x65, 0x66, 0x69, 0x6A, 0x95, 0x96, 0x99, 0x9A, 0xA5, 0xA6, 0xA9, 0xAA };

        // The packet's bytes: the raw packet ID, then number, length (data + 1), data and checksum
        // Manchester-coded a nibble a byte, low nibble first.
        public static byte[] packet(byte packetId, int number, byte[] data, int checksumError = 0)
        {
            byte length = (byte)(data.Length + 1);
            byte checksum = (byte)(checksumError - (packetId + number + length + data.Sum(value => value)));
            List<byte> bytes = new List<byte> { packetId, MANCHESTER[number & 0x0F] };
            foreach (byte value in new[] { length }.Concat(data).Concat(new[] { checksum }))
            {
                bytes.Add(MANCHESTER[value & 0x0F]);
                bytes.Add(MANCHESTER[value >> 4]);
            }
            return bytes.ToArray();
        }

        public static byte[] pcm(params byte[][] packets)
        {
            List<short> samples = new List<short>();
            foreach (byte[] packetBytes in packets)
            {
                addRun(samples, HIGH, 60);
                addRun(samples, LOW, 5 * SAMPLES_PER_BIT);
                addRun(samples, HIGH, 5 * SAMPLES_PER_BIT);
                foreach (byte value in packetBytes)
                {
                    int frame = (value << 1) | 0x200;
                    for (int bit = 0; bit < 10; bit++)
                    {
                        addRun(samples, (frame & (1 << bit)) != 0 ? HIGH : LOW, SAMPLES_PER_BIT);
                    }
                }
                addRun(samples, LOW, 60);
            }
            byte[] bytes = new byte[samples.Count * 2];
            Buffer.BlockCopy(samples.ToArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private static void addRun(List<short> samples, short level, int count)
        {
            samples.AddRange(Enumerable.Repeat(level, count));
        }

        // Reads back the frame bytes of 16-bit mono command PCM at 6 samples a bit, taking the
        // middle sample of each bit; a positive sample is a 1.
        public static byte[] frames(byte[] pcm, int frameCount)
        {
            short[] samples = new short[pcm.Length / 2];
            Buffer.BlockCopy(pcm, 0, samples, 0, pcm.Length);
            byte[] frames = new byte[frameCount];
            for (int i = 0; i < frameCount; i++)
            {
                int frame = 0;
                for (int bit = 0; bit < 10; bit++)
                {
                    if (samples[(i * 10 + bit) * SAMPLES_PER_BIT + SAMPLES_PER_BIT / 2] > 0)
                    {
                        frame |= 1 << bit;
                    }
                }
                if ((frame & 0x201) != 0x200)
                {
                    throw new FormatException("frame " + i + " has no start or stop bit");
                }
                frames[i] = (byte)(frame >> 1);
            }
            return frames;
        }

        public static byte[] manchester(byte value)
        {
            return new[] { MANCHESTER[value & 0x0F], MANCHESTER[value >> 4] };
        }
    }
}
