/*
 * A byte FIFO built from fixed 8 KiB arrays. Writes go into the tail array at _writeOffset and
 * reads come from the head array at _readOffset. Bytes arrive from a Stream through ReadFromAsync
 * or through Append, and leave through Read, which PacketParser uses to take length prefixes and
 * bodies. Fully read arrays go into a cache of at most eight, which AddWritableBlock draws from
 * before allocating. With only one array active, head, tail and _lastBlock are the same array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace VContainerFramework.Framework
{
    internal sealed class NetworkReceiveBuffer
    {
        internal const int DefaultChunkSize = 8 * 1024;
        private const int MaxCachedBlocks = 8;

        private readonly Queue<byte[]> _activeBlocks = new Queue<byte[]>();
        private readonly Queue<byte[]> _cachedBlocks = new Queue<byte[]>();
        private int _readOffset;
        private int _writeOffset;
        private byte[] _lastBlock;

        public NetworkReceiveBuffer() => AddWritableBlock();

        public int ChunkSize => NetworkReceiveBuffer.DefaultChunkSize;

        public int AvailableBytes
        {
            get
            {
                // Every active array except the tail is full, so the count is the full arrays
                // times the chunk size, plus the tail fill, minus what has been read from the
                // head. Example: three arrays, _writeOffset 100 and _readOffset 8000 give
                // 2*8192+100-8000 = 8484.
                return this._activeBlocks.Count == 0
                    ? 0
                    : ((this._activeBlocks.Count - 1) * NetworkReceiveBuffer.DefaultChunkSize) + this._writeOffset - this._readOffset;
            }
        }

        public void Clear()
        {
            this._readOffset = 0;
            this._writeOffset = 0;
            while (this._activeBlocks.Count > 0)
            {
                this.RecycleBlock(this._activeBlocks.Dequeue());
            }

            // Leaves one empty array active, so the buffer is writable straight after Clear.
            this.AddWritableBlock();
        }

        public async Task<int> ReadFromAsync(Stream stream)
        {
            if (stream is null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // One ReadAsync fills at most the rest of the tail array, so a call never spans
            // arrays; a full tail first gets a fresh array. A return of 0 leaves the offsets
            // unchanged.
            this.EnsureWritableBlock();
            int readSize = await stream.ReadAsync(
                this._lastBlock,
                this._writeOffset,
                NetworkReceiveBuffer.DefaultChunkSize - this._writeOffset);

            this._writeOffset += readSize;
            return readSize;
        }

        public void Append(byte[] source)
        {
            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            this.Append(source, 0, source.Length);
        }

        /// <summary>
        /// Appends an arbitrary number of bytes, spilling across as many fixed chunks as needed.
        /// </summary>
        public void Append(byte[] source, int offset, int count)
        {
            ValidateRange(source, offset, count);
            int copied = 0;
            while (copied < count)
            {
                this.EnsureWritableBlock();
                // Copies as much as fits in the tail array, then loops. Example: 20000 bytes into
                // an empty buffer fill 8192, then 8192, then 3616 of a third array.
                int writable = Math.Min(count - copied, NetworkReceiveBuffer.DefaultChunkSize - this._writeOffset);
                Buffer.BlockCopy(source, offset + copied, this._lastBlock, this._writeOffset, writable);
                copied += writable;
                this._writeOffset += writable;
            }
        }

        public int Read(byte[] destination, int offset, int count)
        {
            ValidateRange(destination, offset, count);
            // Never copies more than is stored, so a short buffer returns fewer bytes than asked
            // and callers must check the result.
            int retrieved = Math.Min(count, this.AvailableBytes);
            int written = 0;
            while (written < retrieved)
            {
                byte[] chunk = this._activeBlocks.Peek();
                // Copies from the head array no further than its end; the next pass continues in
                // the following array.
                int copyCount = Math.Min(retrieved - written, NetworkReceiveBuffer.DefaultChunkSize - this._readOffset);

                Buffer.BlockCopy(chunk, this._readOffset, destination, offset + written, copyCount);
                written += copyCount;
                this._readOffset += copyCount;

                // Recycle a chunk only after its full block is consumed. Partially consumed
                // chunks remain in the deque and continue to occupy ChunkSize bytes.
                if (this._readOffset == NetworkReceiveBuffer.DefaultChunkSize)
                {
                    // If the head was also the tail, the queue is now empty, and the next write
                    // starts a fresh array through EnsureWritableBlock.
                    this._readOffset = 0;
                    this.RecycleBlock(this._activeBlocks.Dequeue());
                }
            }

            return retrieved;
        }

        private void EnsureWritableBlock()
        {
            // A new array is needed when none is active or the tail is full, and the write offset
            // restarts with it.
            if (this._activeBlocks.Count == 0 || this._writeOffset == NetworkReceiveBuffer.DefaultChunkSize)
            {
                this.AddWritableBlock();
                this._writeOffset = 0;
            }
        }

        private void AddWritableBlock()
        {
            this._lastBlock = this._cachedBlocks.Count > 0
                ? this._cachedBlocks.Dequeue()
                : new byte[NetworkReceiveBuffer.DefaultChunkSize];
            this._activeBlocks.Enqueue(this._lastBlock);
        }

        private void RecycleBlock(byte[] block)
        {
            // Once eight arrays are cached, further blocks are not kept.
            if (this._cachedBlocks.Count < NetworkReceiveBuffer.MaxCachedBlocks)
            {
                this._cachedBlocks.Enqueue(block);
            }
        }

        private static void ValidateRange(byte[] buffer, int offset, int count)
        {
            if (buffer is null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // Written as offset > Length - count so the check never computes offset + count, which
            // could overflow.
            if (offset < 0 || count < 0 || offset > buffer.Length - count)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
        }
    }
}
