// A stand-in for the Unity engine: writes little-endian into the buffer it is given; NetworkReader reads it back.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        const int MaxStringLength = 1024 * 32;

        byte[] buffer;
        int position;

        public NetworkWriter(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public short Position { get { return (short)position; } }

        public void Write(byte value)
        {
            buffer[position++] = value;
        }

        public void Write(sbyte value)
        {
            Write((byte)value);
        }

        public void Write(bool value)
        {
            Write((byte)(value ? 1 : 0));
        }

        public void Write(ushort value)
        {
            Write((byte)value);
            Write((byte)(value >> 8));
        }

        public void Write(int value)
        {
            Write((byte)value);
            Write((byte)(value >> 8));
            Write((byte)(value >> 16));
            Write((byte)(value >> 24));
        }

        public void Write(float value)
        {
            Write(BitConverter.SingleToInt32Bits(value));
        }

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Quaternion value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        public void Write(string value)
        {
            if (value == null)
            {
                Write((ushort)0);
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length >= MaxStringLength)
                throw new IndexOutOfRangeException("Serialize(string) too long: " + bytes.Length);
            Write((ushort)bytes.Length);
            Write(bytes, bytes.Length);
        }

        // The raw bytes, no count
        public void Write(byte[] buffer, int count)
        {
            if (position + count > this.buffer.Length)
                throw new IndexOutOfRangeException("NetworkWriter:Write out of range: (" + count + ") " + position);
            Buffer.BlockCopy(buffer, 0, this.buffer, position, count);
            position += count;
        }

        // A UInt16 count, then the first count bytes
        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            if (buffer == null || count == 0)
            {
                Write((ushort)0);
                return;
            }
            // The count is cast straight to UInt16, so a 65536-byte block goes out under a count
            // of 0 followed by all its bytes; Unity instead logs an error and writes nothing when
            // the count is above 65535.
            Write((ushort)count);
            Write(buffer, count);
        }

        // A UInt16 count, then the whole array
        public void WriteBytesFull(byte[] buffer)
        {
            WriteBytesAndSize(buffer, buffer == null ? 0 : buffer.Length);
        }
    }
}
