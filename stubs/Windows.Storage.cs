// Stand-in for the Windows Runtime's Windows.Storage members that the library calls: the file
// access mode and the byte buffer with its reader and writer.
using System;
using System.Collections.Generic;

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read, ReadWrite
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer
    {
        private byte[] m_bytes;

        public ByteBuffer(byte[] bytes)
        {
            m_bytes = (byte[])bytes.Clone();
        }

        public uint Length
        {
            get { return (uint)m_bytes.Length; }
        }

        public byte[] toArray()
        {
            return (byte[])m_bytes.Clone();
        }
    }

    public class DataReader
    {
        private byte[] m_bytes;
        private int m_position;

        private DataReader(byte[] bytes)
        {
            m_bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            // Accepts only this stub's ByteBuffer and throws InvalidCastException for any other
            // IBuffer, whereas Windows reads from any buffer.
            return new DataReader(((ByteBuffer)buffer).toArray());
        }

        public void ReadBytes(byte[] value)
        {
            if (m_position + value.Length > m_bytes.Length)
            {
                throw new InvalidOperationException("The buffer holds fewer bytes than asked for.");
            }
            Array.Copy(m_bytes, m_position, value, 0, value.Length);
            m_position += value.Length;
        }
    }

    public class DataWriter
    {
        private List<byte> m_bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            m_bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new ByteBuffer(m_bytes.ToArray());
            m_bytes.Clear();
            return buffer;
        }
    }
}
