using System;
using System.Text;

namespace VContainerFramework.Core
{
    /// <summary>
    /// Little-endian reader over a byte array. A byte array or string is an Int32 length followed by
    /// that many bytes (UTF-8 for strings); VByteReader reads the same layout.
    /// </summary>
    public class BinaryBuffer
    {
        public BinaryBuffer(byte[] buffer)
        {
            Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        }

        public byte[] Buffer { get; }

        public int Position { get; set; }

        public void Read(out byte[] value)
        {
            int length = ReadInt32();
            value = Take(length).ToArray();
        }

        public int ReadInt32() => BitConverter.ToInt32(LittleEndian(Take(4)));

        public long ReadInt64() => BitConverter.ToInt64(LittleEndian(Take(8)));

        public bool ReadBoolean() => Take(1)[0] != 0;

        public string ReadString()
        {
            int length = ReadInt32();
            return Encoding.UTF8.GetString(Take(length));
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || Position + count > Buffer.Length)
            {
                throw new IndexOutOfRangeException($"BinaryBuffer: reading {count} bytes at {Position} passes the end ({Buffer.Length}).");
            }

            var span = new ReadOnlySpan<byte>(Buffer, Position, count);
            Position += count;
            return span;
        }

        internal static byte[] LittleEndian(ReadOnlySpan<byte> bytes)
        {
            byte[] copy = bytes.ToArray();
            if (!BitConverter.IsLittleEndian) Array.Reverse(copy);
            return copy;
        }
    }
}
