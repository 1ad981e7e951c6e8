/*
 * Event data holding a captured byte buffer, its byte count and channel count, set once by the
 * constructor and exposed through read-only properties.
 */
using System;


namespace FENLAFEN.Audio
{
    public class AudioBufferCapturedEventArgs : EventArgs
    {
        private byte[] _buffer;
        private int _bytes;
        private int _nChannels;

        /// <summary>
        /// Stores the caller's array reference rather than a copy, so later writes to that array
        /// show through Buffer.
        /// </summary>
        public AudioBufferCapturedEventArgs(byte[] buffer, int bytes, int nChannels)
        {
            _buffer = buffer;
            _bytes = bytes;
            _nChannels = nChannels;
        }

        public byte[] Buffer
        {
            get
            {
                return _buffer;
            }
        }

        public int BytesRecorded
        {
            get
            {
                return _bytes;
            }
        }

        public int NumberOfChannels
        {
            get
            {
                return _nChannels;
            }
        }
    }
}
