/*
 * Little-endian helpers for the packet header fields. Each one checks that the whole field fits in
 * the buffer before touching it.
 */
using System;

namespace VContainerFramework.Framework
{
    internal static class PacketBinary
    {
        public static ushort ReadUInt16(byte[] buffer, int offset)
        {
            ValidateRange(buffer, offset, 2);
            // Example: bytes 0x34 then 0x12 give 0x1234.
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        public static void WriteUInt16(ushort value, byte[] buffer, int offset = 0)
        {
            ValidateRange(buffer, offset, 2);
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        public static void WriteInt32(int value, byte[] buffer, int offset = 0)
        {
            ValidateRange(buffer, offset, 4);
            buffer[offset] = (byte)value;
            // Each byte takes the next eight bits, lowest first; the byte cast keeps only the low
            // eight bits of each shift.
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        private static void ValidateRange(byte[] buffer, int offset, int count)
        {
            if (buffer is null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // Length - count is the last valid start. A buffer shorter than count always fails,
            // since Length - count is then negative.
            if (offset < 0 || offset > buffer.Length - count)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
        }
    }
}
