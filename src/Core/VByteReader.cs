using System;

namespace VContainerFramework.Core
{
    /// <summary>
    /// Little-endian reader used by the config tables; a byte array is an Int32 length followed by
    /// the bytes, as BinaryBuffer reads it.
    /// </summary>
    public class VByteReader
    {
        private readonly byte[] _data;

        public VByteReader(byte[] data)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public int Position { get; set; }

        public byte[] ReadByteArray()
        {
            int length = BitConverter.ToInt32(Take(4));
            return Take(length);
        }

        public ushort ReadUInt16() => BitConverter.ToUInt16(Take(2));

        public long ReadInt64() => BitConverter.ToInt64(Take(8));

        private byte[] Take(int count)
        {
            if (count < 0 || Position + count > _data.Length)
            {
                throw new IndexOutOfRangeException($"VByteReader: reading {count} bytes at {Position} passes the end ({_data.Length}).");
            }

            byte[] bytes = BinaryBuffer.LittleEndian(new ReadOnlySpan<byte>(_data, Position, count));
            Position += count;
            return bytes;
        }
    }
}
