// A stand-in for the Unity engine: reads what NetworkWriter writes, little-endian, from the given buffer.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkReader
    {
        const int MaxStringLength = 1024 * 32;

        byte[] buffer;
        int position;

        public NetworkReader(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public uint Position { get { return (uint)position; } }

        public byte ReadByte()
        {
            if (position >= buffer.Length)
                throw new IndexOutOfRangeException("NetworkReader:ReadByte out of range:" + position);
            return buffer[position++];
        }

        public sbyte ReadSByte()
        {
            return (sbyte)ReadByte();
        }

        public bool ReadBoolean()
        {
            return ReadByte() == 1;
        }

        public ushort ReadUInt16()
        {
            return (ushort)(ReadByte() | ReadByte() << 8);
        }

        public int ReadInt32()
        {
            return ReadByte() | ReadByte() << 8 | ReadByte() << 16 | ReadByte() << 24;
        }

        public float ReadSingle()
        {
            return BitConverter.Int32BitsToSingle(ReadInt32());
        }

        public Vector3 ReadVector3()
        {
            return new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        }

        public Quaternion ReadQuaternion()
        {
            return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        }

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || position + count > buffer.Length)
                throw new IndexOutOfRangeException("NetworkReader:ReadBytes out of range: (" + count + ") " + position);
            var bytes = new byte[count];
            Buffer.BlockCopy(buffer, position, bytes, 0, count);
            position += count;
            return bytes;
        }

        // A UInt16 count, then the bytes
        public byte[] ReadBytesAndSize()
        {
            // A zero count gives an empty array in this stub, unlike Unity, which gives null for
            // it.
            return ReadBytes(ReadUInt16());
        }

        // A UInt16 count of UTF-8 bytes, then the bytes
        public string ReadString()
        {
            int count = ReadUInt16();
            if (count >= MaxStringLength)
                throw new IndexOutOfRangeException("ReadString() too long: " + count);
            return Encoding.UTF8.GetString(ReadBytes(count));
        }
    }
}
