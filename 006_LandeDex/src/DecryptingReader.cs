using System;
using System.IO;

/// <summary>
/// Allows reading of bytes from a stream which are
/// decrypted by the underlying cipher block by block.
/// </summary>
internal class DecryptingReader
{
        internal ICipherTransform Cipher;
        internal Stream Source;
        internal byte[] CipherBlock;
        internal byte[] DecryptedBlock;
        /// <summary>
        /// When BlockOffset equals BlockLength, the decrypted block is used up and the next read
        /// decrypts a new block.
        /// </summary>
        internal int BlockLength;

        /// <summary>
        /// Holds the raw packet bytes read by ReadPacket until they are decrypted.
        /// </summary>
        internal byte[] PacketBuffer = new byte[0];

        /// <summary>
        /// 32 KiB of raw read-ahead. This is also the cap on the first PacketBuffer allocation.
        /// </summary>
        internal const int BufferSize = 32768;
        internal byte[] ReadBuffer;
        /// <summary>
        /// ReadOffset up to ReadCount is the unread part of ReadBuffer.
        /// </summary>
        internal int ReadOffset;
        internal int ReadCount;
        internal int BlockOffset;
        internal int PacketLength;

        /// <summary>
        /// Creates a new instance of <code>DecryptingReader</code> that
        /// wraps a stream for easy decryption.
        /// </summary>
        /// <param name="cipher">valid instance of block cipher</param>
        /// <param name="in_in">stream to buffer</param>
        public DecryptingReader(ICipherTransform cipher, Stream in_in)
        {
                ReadBuffer = new byte[BufferSize];
                Source = in_in;
                SetCipher(cipher);
        }

        /// <summary>
        /// Fills the read buffer from the underlying stream.
        /// </summary>
        /// <returns></returns>
        private int FillReadBuffer()
        {
                ReadOffset = 0;
                ReadCount = Source.Read(ReadBuffer, 0, BufferSize);
                return ReadCount;
        }

        /// <summary>
        /// When reading from the underlying buffer if needed - necessary bytes
        /// to fulfill the request will be read from the underlying stream.
        /// </summary>
        /// <param name="b">buffer to be filled</param>
        /// <param name="off">where to start copying into the buffer</param>
        /// <param name="length">how many bytes to be copied</param>
        /// <returns> total bytes filled</returns>
        private int ReadRaw(byte[] b, int off, int length)
        {
                if (ReadCount >= 0)
                {
                        if (ReadOffset >= ReadCount)
                        {
                                // A zero-byte read means the stream has ended, and -1 is returned
                                // then.
                                if ((FillReadBuffer()) <= 0)
                                {
                                        return -1;
                                }
                        }
                        int avail = ReadCount - ReadOffset;
                        // Returns fewer bytes than asked when fewer are buffered, so callers must
                        // loop.
                        int min = (length > avail) ? avail : length;

                        Array.Copy(ReadBuffer, ReadOffset, b, off, min);
                        ReadOffset += min;

                        return min;
                }
                return -1;
        }

        /// <summary>
        /// Sets the cipher used for decryption.
        /// </summary>
        /// <param name="cipher">The cipher.</param>
        public void SetCipher(ICipherTransform cipher)
        {
                Cipher = cipher;
                BlockLength = cipher.IvLength;
                DecryptedBlock = new byte[BlockLength];
                CipherBlock = new byte[BlockLength];
                // Marks no decrypted bytes as pending, so the next read decrypts a fresh block
                // with this cipher. Leftover bytes from the previous cipher are dropped.
                BlockOffset = BlockLength;
        }

        /// <summary>
        /// Decrypts the next block.
        /// </summary>
        private void DecryptNextBlock()
        {
                int total = 0;
                // Loops because ReadRaw may return part of a block; if the stream ends mid-block,
                // this throws instead of returning short.
                while (total < BlockLength)
                {
                        int transferred = ReadRaw(CipherBlock, total, BlockLength - total);
                        if (transferred < 0)
                        {
                                throw new IOException("Cannot read full block, EOF reached.");
                        }
                        total += transferred;
                }
                try
                {
                        Cipher.TransformBlock(CipherBlock, 0, DecryptedBlock, 0);
                }
                catch (Exception e)
                {
                        // Cipher failures reach callers as IOException, like stream failures.
                        throw new IOException("Error while decrypting block.", e);
                }
                BlockOffset = 0;
        }

        /// <summary>
        /// Fills the whole buffer with decrypted bytes.
        /// </summary>
        /// <param name="b">buffer to be filled</param>
        /// <returns>byte count.</returns>
        public int Read(byte[] b)
        {
                return Read(b, 0, b.Length);
        }

        /// <summary>
        /// Fulfills read request of length "length" from the underlying buffer.
        /// </summary>
        /// <param name="b">buffer to be filled</param>
        /// <param name="off">where to start copying into the buffer</param>
        /// <param name="length">how many bytes to be copied</param>
        /// <returns>byte count.</returns>
        public int Read(byte[] b, int off, int length)
        {
                // Returns exactly length bytes or throws; a length of 0 returns 0 without touching
                // the stream.
                int added = 0;
                while (length > 0)
                {
                        if (BlockOffset >= BlockLength)
                        {
                                DecryptNextBlock();
                        }

                        int avail = BlockLength - BlockOffset;
                        int min = Math.Min(avail, length);

                        Array.Copy(DecryptedBlock, BlockOffset, b, off, min);
                        BlockOffset += min;
                        off += min;
                        length -= min;
                        added += min;

                }
                return added;
        }

        /// <summary>
        /// Reads one decrypted byte.
        /// </summary>
        /// <returns>decrypted value.</returns>
        public int ReadByte()
        {
                if (BlockOffset >= BlockLength)
                {
                        DecryptNextBlock();
                }

                // The result is 0 to 255; end of stream throws rather than returning -1.
                return DecryptedBlock[BlockOffset++] & 0xff;
        }

        /// <summary>
        /// Reads exactly the requested number of undecrypted bytes
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public int ReadFully(byte[] buffer, int offset, int length)
        {
                // Raw bytes bypass the decrypted block, so they are allowed only when no decrypted
                // bytes are pending; otherwise the data would come out of order.
                if (BlockOffset != BlockLength)
                {
                        throw new IOException("Cannot read plain since crypto buffer is not aligned.");
                }
                int added = 0;
                while (added < length)
                {
                        int transferred = ReadRaw(buffer, offset + added, length - added);

                        if (transferred < 0)
                        {
                                throw new IOException("Cannot fill buffer, EOF reached.");
                        }
                        added += transferred;
                }
                return added;
        }

        /// <summary>
        /// Reads a packet from the stream.
        /// </summary>
        /// <param name="length">length of the trailing data</param>
        /// <returns>the trailing data following the packet</returns>
        public byte[] ReadPacket(int length)
        {
                byte[] src = new byte[4];
                ReadFully(src, 0, 4);

                // This is a big-endian 32-bit length, so 00 00 01 00 gives 256. A set top bit
                // makes it negative, which the next check rejects.
                PacketLength = (((src[0] & 0xff) << 24) | ((src[1] & 0xff) << 16) | ((src[2] & 0xff) << 8) | (src[3] & 0xff));

                // The upper bound keeps PacketLength + 4 from overflowing int.
                if (PacketLength < 0 || PacketLength > int.MaxValue - 4)
                {
                        throw new IOException("Invalid packet length " + PacketLength + ".");
                }

                int target = PacketLength + 4;
                if (PacketBuffer.Length < target)
                {
                        // The first allocation is capped at BufferSize, so a large declared length
                        // costs memory only as bytes arrive.
                        PacketBuffer = new byte[Math.Min(target, BufferSize)];
                }
                Array.Copy(src, PacketBuffer, 4);

                // Grow the buffer only as the packet data actually arrives.
                int filled = 4;
                while (filled < target)
                {
                        if (PacketBuffer.Length == filled)
                        {
                                // Doubles up to target, e.g. a 100000-byte target grows 32768,
                                // 65536, then 100000. The long casts keep filled * 2 from
                                // overflowing.
                                byte[] grown = new byte[(int)Math.Min((long)target, (long)filled * 2)];
                                Array.Copy(PacketBuffer, grown, filled);
                                PacketBuffer = grown;
                        }
                        int chunk = Math.Min(PacketBuffer.Length, target) - filled;
                        // ReadFully returns chunk or throws, so filled advances by exactly chunk.
                        filled += ReadFully(PacketBuffer, filled, chunk);
                }
                // From here on PacketLength includes the 4-byte length field, which
                // DecryptPacketTail relies on.
                PacketLength += 4;

                // The trailing bytes are also read raw and are not decrypted.
                byte[] payload = new byte[length];

                ReadFully(payload, 0, payload.Length);

                return (payload);
        }

        /// <summary>
        /// Decrypts the packet read by ReadPacket, excluding its length field.
        /// </summary>
        /// <returns>The decrypted packet content.</returns>
        public byte[] DecryptPacketTail()
        {
                byte[] src = new byte[BlockLength];
                byte[] dest = new byte[BlockLength];
                // The content after the length field must be a whole number of blocks. For
                // example, PacketLength 36 with 16-byte blocks gives 32 bytes in two blocks.
                byte[] buff = new byte[PacketLength - 4];

                try
                {
                        int total = 0;
                        while (total + 4 < PacketLength)
                        {
                                Array.Copy(PacketBuffer, total + 4, src, 0, BlockLength);
                                Cipher.TransformBlock(src, 0, dest, 0);
                                Array.Copy(dest, 0, buff, total, dest.Length);
                                total += dest.Length;
                        }

                }
                catch (Exception e)
                {
                        throw new IOException("Error while decrypting block.", e);
                }

                return buff;
        }
}
