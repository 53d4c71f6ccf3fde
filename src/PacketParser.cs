/*
 * Turns the byte stream in a NetworkReceiveBuffer into packets framed by a 2-byte little-endian
 * length prefix. Parse is a two-state machine: it waits for the prefix, then for that many body
 * bytes, and can be called again as more data arrives. Once it returns true, GetPacket must be
 * called before another packet is read. Bodies are copied into one reusable 65535-byte array, so
 * each returned Packet shares that array and is overwritten by the next body Parse completes.
 */
using System;

namespace VContainerFramework.Framework
{
    internal sealed class PacketParser
    {
        private readonly NetworkReceiveBuffer _buffer;
        private ushort _packetSize;
        private ParserState _state;
        private bool _hasPacket;
        private readonly byte[] _packetBytes = new byte[ushort.MaxValue];

        public PacketParser(NetworkReceiveBuffer buffer) => this._buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));

        public bool Parse()
        {
            // A packet not yet taken blocks further parsing, so its bytes are not overwritten.
            if (this._hasPacket)
            {
                return true;
            }

            if (this._state == ParserState.PacketSize)
            {
                if (this._buffer.AvailableBytes < 2)
                {
                    return false;
                }

                this._buffer.Read(this._packetBytes, 0, 2);
                this._packetSize = PacketBinary.ReadUInt16(this._packetBytes, 0);
                // A length below 7 cannot hold the header. The exception propagates to
                // TChannel.StartRecv, which reports it as a ReadWrite event.
                if (this._packetSize < Packet.MinSize)
                {
                    throw new InvalidOperationException(nameof(Packet.MinSize));
                }

                // The size is kept across calls, so a body split over several reads resumes here
                // without reading the prefix again.
                this._state = ParserState.PacketBody;
            }

            if (this._buffer.AvailableBytes < this._packetSize)
            {
                return false;
            }

            this._buffer.Read(this._packetBytes, 0, this._packetSize);
            this._hasPacket = true;
            this._state = ParserState.PacketSize;
            return true;
        }

        public Packet GetPacket()
        {
            if (!this._hasPacket)
            {
                throw new InvalidOperationException("当前没有可读取的完整协议包。");
            }

            // Clearing the flag lets the next Parse start on the following prefix.
            this._hasPacket = false;
            return new Packet(this._packetBytes, this._packetSize);
        }
    }
}
