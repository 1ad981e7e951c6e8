/*
 * Event data pairing a rendered byte buffer with its byte count, both fixed by the constructor.
 */
using System;


namespace FENLAFEN.Audio
{
    public class AudioBufferRenderedEventArgs : EventArgs
    {
        private byte[] _buffer;
        private int _bytes;

        public AudioBufferRenderedEventArgs(byte[] buffer, int bytes)
        {
            _buffer = buffer;
            _bytes = bytes;
        }

        public byte[] Buffer
        {
            get
            {
                return _buffer;
            }
        }

        /// <summary>
        /// Returns the count given to the constructor, unchecked against Buffer.Length.
        /// </summary>
        public int BytesRecorded
        {
            get
            {
                return _bytes;
            }
        }
    }
}
