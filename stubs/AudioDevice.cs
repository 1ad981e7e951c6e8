// Stand-in for the headset-jack sound device: the host side plays the looped carrier and command
// PCM and records at a sample rate; the device side, for a test, reaches the device opened last,
// delivers captured 16-bit PCM to the capture callback while recording, and reads back what was
// set up for playback.
using System;
using System.Collections.Generic;

namespace FENLAFEN.Audio
{
    internal class AudioDevice
    {
        private static List<int> s_supportedSampleRates = new List<int> { 44100, 48000 };
        private static AudioDevice s_lastOpened;

        private Action<AudioBufferCapturedEventArgs> m_captureCallback;

        public AudioDevice(Action<AudioBufferCapturedEventArgs> captureCallback)
        {
            m_captureCallback = captureCallback;
            s_lastOpened = this;
        }

        public static AudioDevice LastOpened
        {
            get { return s_lastOpened; }
        }

        public byte[] LoopedPlayback { get; private set; }

        public byte[] CommandPlayback { get; private set; }

        public bool IsPlaying { get; private set; }

        public int RecordingSampleRate { get; private set; }

        public static bool isPlaybackFormatSupported(int sampleRate)
        {
            return s_supportedSampleRates.Contains(sampleRate);
        }

        public static bool isRecordingFormatSupported(int sampleRate)
        {
            return s_supportedSampleRates.Contains(sampleRate);
        }

        public void setupLoopedPlayback(byte[] buffer)
        {
            LoopedPlayback = buffer;
        }

        public void startPlayback()
        {
            IsPlaying = true;
        }

        public void setupPlayback(byte[] buffer, bool leftChannel)
        {
            CommandPlayback = buffer;
        }

        public void stopPlayback()
        {
            IsPlaying = false;
        }

        public void startRecording(int sampleRate)
        {
            RecordingSampleRate = sampleRate;
        }

        public void stopRecording()
        {
            RecordingSampleRate = 0;
        }

        public void deliverCapture(byte[] pcm, int channels)
        {
            if (RecordingSampleRate > 0)
            {
                m_captureCallback(new AudioBufferCapturedEventArgs(pcm, pcm.Length, channels));
            }
        }
    }
}
