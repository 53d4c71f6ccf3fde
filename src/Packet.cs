/*
 * A read-only view of one packet: a byte array plus how many leading bytes belong to it. The
 * layout is a flag byte at 0, a little-endian 16-bit opcode at 1, a 4-byte serial number at 3 and
 * the payload from 7. That makes 7 bytes the smallest valid packet.
 */
using System;

namespace VContainerFramework.Framework
{
    public readonly struct Packet
    {
        public const int MinSize = 7;
        public const int FlagIndex = 0;
        public const int OpcodeIndex = 1;
        public const int SerialNumberIndex = 3;
        public const int PayloadIndex = 7;

        public byte[] Bytes { get; }

        public ushort Length { get; }

        internal Packet(byte[] bytes, ushort length)
        {
            if (bytes is null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            // The array may be longer than the packet, as with PacketParser's shared buffer, but
            // never shorter.
            if (length > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            this.Bytes = bytes;
            this.Length = length;
        }

        // The packet length is the length of the supplied array.
        public Packet(byte[] bytes)
            : this(bytes, checked((ushort)(bytes ?? throw new ArgumentNullException(nameof(bytes))).Length))
        {
        }

        public byte Flag()
        {
            return this.Bytes[FlagIndex];
        }

        public ushort Opcode()
        {
            // The two opcode bytes are read low byte first.
            return PacketBinary.ReadUInt16(this.Bytes, OpcodeIndex);
        }
    }
}
