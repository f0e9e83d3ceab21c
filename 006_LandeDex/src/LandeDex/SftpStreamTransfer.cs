/*
 * Moves file contents over SFTP handles with pipelined requests. Read keeps up to readAheadCount
 * READ requests of 0x7fd2 bytes queued from readOffset and takes their replies in the order they
 * were sent. It serves the caller from one buffered DATA reply at a time, so a reply larger than
 * the caller's count is handed out across calls. Write splits data into WRITE requests, sends them
 * all and then collects their STATUS acknowledgements in order. When built over a client, it
 * shares that client's session, listener and id counter. CloseFile drains every outstanding reply
 * before closing the handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Trilead.SSH.sftp;

namespace LandeDex
{
    internal class SftpStreamTransfer : SftpFileTransfer
    {
        #region fields

        internal const int MaxPacketSize = 0x7fd6;

        /// <summary>
        /// Ids of READ requests in the order they were sent, which is also the order their replies
        /// are consumed.
        /// </summary>
        internal Queue<uint> pendingReads = new Queue<uint>();
        internal long readOffset;
        internal List<uint> pendingWrites = new List<uint>();
        internal dlxan lastHandle;

        private SftpClientFileTransfer client;
        /// <summary>
        /// Once end of file is seen it stays set, and every later Read returns 0 at once.
        /// </summary>
        private bool endOfFile;
        /// <summary>
        /// True while readBuffer still holds bytes of the last DATA reply that the caller has not
        /// taken.
        /// </summary>
        private bool hasBufferedData;
        private byte[] readBuffer = new byte[0x7fd6];
        private int bufferLength;
        private int bufferPosition;
        #endregion fields

        #region ctor

        internal SftpStreamTransfer(Sftp owner)
            : base(owner)
        {
        }

        internal SftpStreamTransfer(Sftp owner, SftpClientFileTransfer client)
            : base(owner, client.session)
        {
            this.client = client;
            // Sharing the client's listener means replies to both instances arrive in one id-keyed
            // table.
            this.listener = client.listener;
        }
        #endregion ctor

        #region methods

        /// <summary>
        /// Open flags follow SFTP version 3: 0x1a is write, create and truncate, and 0x0e is write,
        /// append and create.
        /// </summary>
        public dlxan OpenForWrite(string path, bool append)
        {
            if (append)
            {
                return this.OpenFile(path, 0x0e, null);
            }
            return this.OpenFile(path, 0x1a, null);
        }

        public dlxan OpenForRead(string path)
        {
            // Flag 1 asks for read access only.
            return this.OpenFile(path, 1, null);
        }

        public dlxan OpenForAppend(string path)
        {
            return this.OpenFile(path, 3, null);
        }

        public void CloseFile(dlxan item)
        {
            // Outstanding read replies are taken and dropped so none is left in the shared
            // listener.
            while (this.pendingReads.Count > 0)
            {
                uint id = this.pendingReads.Dequeue();
                this.ReceiveMessage(id, PacketEnum.SSH_FXP_DATA);
            }
            while (this.pendingWrites.Count > 0)
            {
                this.CollectWriteAcks(item);
            }
            try
            {
                if (!item.ccbjt)
                {
                    this.CloseHandle(item.ycxrs, this.client);
                }
            }
            finally
            {
                // cwmcc runs on the handle even when the close request fails.
                item.cwmcc();
            }
        }

        private dlxan OpenFile(string filename, int flags, SftpFileAttributes attrs)
        {
            // Ids come from the client's counter, when there is one, because both instances share
            // one listener keyed by id.
            uint id = this.client == null ? this.NextRequestId() : this.client.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqjk(filename, this.encoding);
            writer.prqiy(flags);
            writer.prqjg(SftpFileTransfer.EncodeAttributes(attrs));
            this.SendMessage(PacketEnum.SSH_FXP_OPEN, id, writer.prqiv(), filename + "|" + flags.ToString() + "|" + ((attrs != null) ? attrs.GetSymbolicPermissions : ""));
            SftpPacket packet = this.ReceiveMessage(id, PacketEnum.SSH_FXP_HANDLE);
            dlxdj reader = new dlxdj(packet.data);
            if (packet.type == PacketEnum.SSH_FXP_HANDLE)
            {
                // lastHandle keeps the most recent handle opened through this instance.
                this.lastHandle = new dlxan(this, reader.lnxcp());
                return this.lastHandle;
            }
            else
            {
                uint code = reader.lnxcm();
                throw new SftpException(reader.lnxct() > 0 ? reader.lnxcr() : string.Empty, code);
            }
        }

        internal int Read(dlxan handle, byte[] buffer, int dstoff, int len, int readAheadCount)
        {
            if (this.endOfFile) return 0; // EOF was previously read

            this.CheckHandle(handle);
            if (len <= 0)
            {
                throw new ArgumentException("len");
            }
            if ((dstoff > buffer.Length) || (dstoff < 0))
            {
                throw new ArgumentException("dstoff");
            }
            if (((dstoff + len) < 0) || ((dstoff + len) > buffer.Length))
            {
                throw new ArgumentException("dstoff");
            }
            // The queue is topped up before any reply is awaited, so the first call sends
            // readAheadCount requests.
            this.QueueReads(handle, readAheadCount);
            int num = 0;
            // Stops when the caller's count is filled or no request is outstanding. After end of
            // file the queue is not refilled, so it drains.
            while (len > 0 && this.pendingReads.Count > 0)
            {
                if (this.hasBufferedData)
                {
                    num += this.CopyBuffered(ref buffer, ref dstoff, ref len);
                }
                else
                {
                    uint id = this.pendingReads.Dequeue();
                    SftpPacket packet = this.ReceiveMessage(id, PacketEnum.SSH_FXP_DATA);
                    dlxdj reader = new dlxdj(packet.data);
                    if (packet.type == PacketEnum.SSH_FXP_STATUS)
                    {
                        uint num3 = reader.lnxcm();
                        string message = reader.lnxct() > 0 ? reader.lnxcr() : string.Empty;
                        // Status 1 is end of file; any other status throws SftpException.
                        if (num3 != 1)
                        {
                            throw new SftpException(message, num3);
                        }
                        else
                        {
                            this.endOfFile = true;
                        }
                    }
                    else
                    {
                        if (packet.type != PacketEnum.SSH_FXP_DATA)
                        {
                            continue;
                        }
                        this.bufferLength = (int) reader.lnxcm();
                        // A reply may carry at most the 0x7fd2 bytes each request asks for.
                        if ((this.bufferLength < 0) || (this.bufferLength > 0x7fd2))
                        {
                            throw new IOException("The server sent an invalid length field in a SSH_FXP_DATA packet.");
                        }
                        // A new reply is taken only once the previous one is drained, and by then
                        // CopyBuffered has reset bufferPosition to 0.
                        this.readBuffer = reader.lnxcj(this.bufferLength);
                        num += this.CopyBuffered(ref buffer, ref dstoff, ref len);
                        if (!this.endOfFile)
                        {
                            // Each consumed reply is replaced by a new request, keeping
                            // readAheadCount requests in flight.
                            this.QueueReads(handle, readAheadCount);
                        }
                    }
                }
            }
            return num;
        }

        internal void QueueReads(dlxan handle, int readAheadCount)
        {
            // Each request asks for 0x7fd2 (32722) bytes, and readOffset advances by that amount
            // whatever the reply length. Three queued requests from offset 0 cover offsets 0,
            // 32722 and 65444.
            while (this.pendingReads.Count < readAheadCount)
            {
                uint num = this.client == null ? this.NextRequestId() : this.client.NextRequestId();
                this.SendReadRequest(num, handle, this.readOffset, 0x7fd2);
                this.pendingReads.Enqueue(num);
                this.readOffset += 0x7fd2L;
            }
        }

        private int CopyBuffered(ref byte[] buffer, ref int dstoff, ref int len)
        {
            // For example, with 32722 buffered and len 10000, this copies 10000 and leaves data
            // buffered. A next call with len 30000 copies the other 22722 and resets
            // bufferPosition to 0.
            int length = Math.Min(len, this.bufferLength - this.bufferPosition);
            Array.Copy(this.readBuffer, this.bufferPosition, buffer, dstoff, length);
            this.bufferPosition += length;
            this.hasBufferedData = this.bufferPosition < this.bufferLength;
            if (!this.hasBufferedData)
            {
                this.bufferPosition = 0;
            }
            dstoff += length;
            len -= length;
            return length;
        }

        private void SendReadRequest(uint id, dlxan handle, long offset, int len)
        {
            dlxdk writer = new dlxdk();
            writer.prqji(handle.ycxrs, 0, handle.ycxrs.Length);
            writer.prqja(offset);
            writer.prqiy(len);
            this.SendMessage(PacketEnum.SSH_FXP_READ, id, writer.prqiv(), len.ToString());
        }

        public void Write(dlxan handle, long suggestedoffset, byte[] buffer, int i, int j, ref int num_req)
        {
            this.CheckHandle(handle);
            if (j > 0)
            {
                uint packetId = 0;
                while (j > 0)
                {
                    // Chunks are at most 0x7fd6 bytes, less the handle plus 16 bytes of overhead
                    // when they would not fit. With a 4-byte handle and 100000 bytes, the first
                    // chunk is 32726 - 20 = 32706.
                    int num3 = Math.Min(j, 0x7fd6);
                    int num4 = handle.ycxrs.Length + 0x10;
                    if ((num3 + num4) > 0x7fd6)
                    {
                        num3 -= num4;
                    }
                    packetId = this.client == null ? this.NextRequestId() : this.client.NextRequestId();
                    dlxdk writer = new dlxdk();
                    writer.prqji(handle.ycxrs, 0, handle.ycxrs.Length);
                    writer.prqja(suggestedoffset);
                    writer.prqji(buffer, i, num3);
                    this.SendMessage(PacketEnum.SSH_FXP_WRITE, packetId, writer.prqiv(), j.ToString());
                    suggestedoffset += num3;
                    i += num3;
                    j -= num3;
                    // Each id is recorded so its STATUS can be matched later, and num_req counts
                    // the requests sent.
                    this.pendingWrites.Add(packetId);
                    num_req++;
                }
                // Acknowledgements are collected only after every chunk has been sent, so the
                // whole write is pipelined.
                this.CollectWriteAcks(handle);
            }
        }

        internal void CollectWriteAcks(dlxan handle)
        {
            // Acknowledgements are taken in send order from the listener of the transfer that owns
            // the handle. A null reply stops the scan and leaves the remaining ids pending.
            for (int j = 0; j < this.pendingWrites.Count; j++)
            {
                SftpPacket packet = handle.ycxrr.listener.Take(this.pendingWrites[j]);
                if (packet == null)
                {
                    break;
                }
                dlxdj reader = new dlxdj(packet.data);
                if (packet.type != PacketEnum.SSH_FXP_STATUS)
                {
                    throw new IOException("The SFTP server sent an unexpected packet type (" + packet.type.ToString() + ")");
                }
                uint code = reader.lnxcm();
                if (code != 0)
                {
                    // On a failure status, ids up to and including the failed one are dropped
                    // before IOException is thrown.
                    this.pendingWrites.RemoveRange(0, j + 1);
                    string message = reader.lnxct() > 0 ? reader.lnxcr() : string.Empty;
                    if (message != string.Empty)
                    {
                        throw new IOException("Error message received from server: " + message);
                    }
                    else
                    {
                        throw new IOException("Error code received from server: " + code.ToString());
                    }
                }
                // 0 marks an acknowledged slot, since ids start above 0x3e8. Slots are not removed
                // here, so the index j stays valid.
                this.pendingWrites[j] = 0;
            }
            // Removing from the end backward keeps the indices of the slots still to be checked
            // unchanged.
            for (int i = this.pendingWrites.Count - 1; i >= 0; i--)
            {
                if (this.pendingWrites[i] == 0)
                {
                    this.pendingWrites.RemoveAt(i);
                }
            }
        }
        #endregion methods
    } 
}
