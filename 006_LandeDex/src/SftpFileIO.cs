/*
 * Works on open files through the session and reply table it shares with an SftpClient, and takes
 * its request ids from that client's counter. Reading keeps a queue of outstanding READ requests
 * at rising offsets and hands out each DATA reply through a cache that can span calls. Writing
 * splits data into packets, sends them all, and then collects whatever status replies are already
 * there. CloseFile drains both queues before closing the handle and resetting the read position.
 * The pendingReads and pendingWrites collections are not created here, so the user must set them
 * before any read or write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LandeDex;
using Trilead.SSH.sftp;

// Opens remote files and transfers their data with queued read requests and pipelined writes
internal class SftpFileIO : SftpProtocolBase {
    /// <summary>
    /// Bit values of the SFTP version 3 open flags. The open helpers below OR them together.
    /// </summary>
    private const int OpenRead = 0x01;
    private const int OpenWrite = 0x02;
    private const int OpenAppend = 0x04;
    private const int OpenCreate = 0x08;
    private const int OpenTruncate = 0x10;
    private const int OpenExclusive = 0x20;

    internal Queue<uint> pendingReads;  // ids of read requests not yet answered
    internal long nextReadOffset;  // offset for the next read request
    internal List<uint> pendingWrites;  // ids of write requests not yet answered
    /// <summary>
    /// Replaced by the handle of each successful open.
    /// </summary>
    internal FileHandle lastHandle;
    internal const int MaxPayloadSize = 32750;
    /// <summary>
    /// 32746 bytes: the amount each READ asks for, and the largest length a DATA reply may state.
    /// </summary>
    private const int MaxReadSize = MaxPayloadSize - 4;
    /// <summary>
    /// While cached is true, cachedData from cachedOffset up to cachedCount holds bytes not yet
    /// handed out.
    /// </summary>
    private bool cached;
    private int cachedCount;
    private int cachedOffset;
    private SftpClient client;
    /// <summary>
    /// Set when a read reply reports end of file. ReadData then returns 0 until CloseFile clears
    /// it.
    /// </summary>
    private bool endOfFile;
    private byte[] cachedData = new byte[MaxPayloadSize];

    internal SftpFileIO(Sftp sftp): this(sftp, new SftpClient(sftp)) {
    }

    /// <summary>
    /// Takes the client's reply table, so replies to requests from either object land in one place.
    /// Drawing ids from the same client keeps them from repeating in that table.
    /// </summary>
    internal SftpFileIO(Sftp sftp, SftpClient client): base(sftp, client.Session) {
        this.client = client;
        responses = client.responses;
    }

    /// <summary>
    /// Always creates or truncates the file. useAppend adds only the append flag.
    /// </summary>
    public FileHandle CreateFile(string fileName, bool useAppend) {
        if (useAppend) {
            return CreateNewFile(fileName, OpenWrite | OpenAppend | OpenCreate | OpenTruncate, null);
        }
        return CreateNewFile(fileName, OpenWrite | OpenCreate | OpenTruncate, null);
    }

    public FileHandle OpenFileRO(string fileName) {
        return CreateNewFile(fileName, OpenRead, null);
    }

    public FileHandle OpenFileRW(string fileName) {
        return CreateNewFile(fileName, OpenRead | OpenWrite, null);
    }

    public FileHandle OpenFileAppend(string fileName) {
        return CreateNewFile(fileName, OpenWrite | OpenAppend | OpenCreate, null);
    }

    public FileHandle OpenOrCreateFile(string fileName) {
        return CreateNewFile(fileName, OpenWrite | OpenCreate, null);
    }

    public FileHandle CreateExclusiveFile(string fileName) {
        return CreateNewFile(fileName, OpenWrite | OpenCreate | OpenExclusive, null);
    }

    public void CloseFile(FileHandle handle) {
        // Waiting on each outstanding read consumes its reply, so none is left behind in the
        // shared table.
        while(pendingReads.Count > 0) {
            uint expected = pendingReads.Dequeue();
            WaitForResponse(expected, PacketEnum.SSH_FXP_DATA);
        }
        // FlushWrites stops at the first write not yet answered, so it is called again until every
        // id is settled.
        while(pendingWrites.Count > 0) {
            FlushWrites(handle);
        }
        try {
            if (!handle.Closed) {
                CloseHandleWithOwner(handle.Handle, client);
            }
        } finally {
            handle.Close();
            endOfFile = false;
            nextReadOffset = 0;
        }
    }
    /// <summary>
    /// b is the path and e the OR of open flags. forType, null in every caller here, is encoded as
    /// the attributes for a new file.
    /// </summary>
    private FileHandle CreateNewFile(string b, int e, SftpFileAttributes forType) {
        uint id = client.NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteString(b, textEncoding);
        writer.WriteInt32(e);
        writer.WriteRaw(SftpProtocolBase.EncodeAttributes(forType));
        SendPacket(PacketEnum.SSH_FXP_OPEN, id, writer.ToArray(), b + "|" + e.ToString() + "|" + ((forType != null) ? forType.GetSymbolicPermissions : ""));

        ResponsePacket resp = WaitForResponse(id, PacketEnum.SSH_FXP_HANDLE);
        PacketReader reader = new PacketReader(resp.Payload);

        if (resp.Type == PacketEnum.SSH_FXP_HANDLE) {
            lastHandle = new FileHandle(this, reader.ReadBytes());
            return lastHandle;
        }

        uint status = reader.ReadUInt32();
        throw new SftpException((reader.Remaining() > 0) ? reader.ReadString() : string.Empty, status);
    }

    /// <summary>
    /// Copies up to scramLen bytes into scram starting at pageoff and returns the count. The count
    /// is 0 once end of file has been seen. max_ahead is the number of READ requests kept
    /// outstanding.
    /// </summary>
    internal int ReadData(FileHandle handle, byte[] scram, int pageoff, int scramLen, int max_ahead) {
        if (endOfFile == true) {
            return 0;
        }
        ValidateHandle(handle);
        if (scramLen <= 0) {
            throw new ArgumentException("len");
        }
        // The sum checks catch both an int overflow to a negative value and running past the end
        // of scram.
        if (pageoff > scram.Length || pageoff < 0 || pageoff + scramLen < 0 || pageoff + scramLen > scram.Length) {
            throw new ArgumentException("dstoff");
        }
        // Topping up the queue first lets later replies travel while earlier ones are being
        // copied.
        QueueReads(handle, max_ahead);
        int copied = 0;
        // Leftover bytes from the previous reply are served before another reply is taken, also
        // when no request is outstanding any more.
        while (scramLen > 0 && (cached || pendingReads.Count > 0)) {
            if (cached == true) {
                copied += CopyFromCache(ref scram, ref pageoff, ref scramLen);
                continue;
            }
            // Replies are taken oldest first, so bytes come out in file order.
            uint expected = pendingReads.Dequeue();
            ResponsePacket resp = WaitForResponse(expected, PacketEnum.SSH_FXP_DATA);
            PacketReader reader = new PacketReader(resp.Payload);
            if (resp.Type == PacketEnum.SSH_FXP_STATUS) {
                uint status = reader.ReadUInt32();
                string msg = (reader.Remaining() > 0) ? reader.ReadString() : string.Empty;
                if (status != StatusEof) {
                    throw new SftpException(msg, status);
                }
                // No new requests follow, but requests already queued are still dequeued on later
                // passes.
                endOfFile = true;
            }
            else if (resp.Type == PacketEnum.SSH_FXP_DATA) {
                // Example: a reply stating 32746 bytes fills the cache. A caller asking for 10000
                // gets those, cachedOffset moves to 10000, and the next call serves the other
                // 22746 before waiting on another reply.
                cachedCount = (int) reader.ReadUInt32();
                if (cachedCount < 0 || cachedCount > MaxReadSize) {
                    throw new IOException("The server sent an invalid length field in a SSH_FXP_DATA packet.");
                }
                cachedData = reader.ReadRaw(cachedCount);
                copied += CopyFromCache(ref scram, ref pageoff, ref scramLen);
                if (endOfFile == false) {
                    QueueReads(handle, max_ahead);
                }
            }
        }
        return copied;
    }
    /// <summary>
    /// Example: with max_ahead 3, an empty queue and offset 0, requests go out for 0, 32746 and
    /// 65492, and nextReadOffset ends at 98238.
    /// </summary>
    internal void QueueReads(FileHandle handle, int max_ahead) {
        while (pendingReads.Count < max_ahead) {
            uint id = client.NextRequestId();
            AskData(id, handle, nextReadOffset, MaxReadSize);
            pendingReads.Enqueue(id);
            nextReadOffset += (long)MaxReadSize;
        }
    }
    private int CopyFromCache(ref byte[] scram, ref int pageoff, ref int scramLen) {
        int copyLen = Math.Min(scramLen, cachedCount - cachedOffset);
        Array.Copy(cachedData, cachedOffset, scram, pageoff, copyLen);
        cachedOffset += copyLen;
        // Once the cache is used up, cachedOffset returns to 0 so the next reply is read from the
        // start.
        cached = (cachedOffset < cachedCount);
        if (cached == false) {
            cachedOffset = 0;
        }
        pageoff += copyLen;
        scramLen -= copyLen;
        return copyLen;
    }
    private void AskData(uint id, FileHandle handle, long offset, int len) {
        PacketWriter writer = new PacketWriter();
        writer.WriteBytes(handle.Handle, 0, handle.Handle.Length);
        writer.WriteInt64(offset);
        writer.WriteInt32(len);
        SendPacket(PacketEnum.SSH_FXP_READ, id, writer.ToArray(), len.ToString());
    }

    /// <summary>
    /// Sends all of src[srcoff..srcoff+len) as WRITE packets at increasing offsets, then collects
    /// answered replies. len of zero or less sends nothing.
    /// </summary>
    public void WriteBuffered(FileHandle handle, long fileOffset, byte[] src, int srcoff, int len, ref int writtenBuffers) {
        ValidateHandle(handle);
        if (len <= 0) {
            return;
        }
        int chunkLen = 0;
        uint id = 0u;
        while (len > 0) {
            chunkLen = Math.Min(len, MaxPayloadSize);
            // Example: with a 4-byte handle the header estimate is 20. A 100000-byte write then
            // goes as chunks of 32730, 32730, 32730 and 1810, and the last chunk fits whole.
            int firstPacketHeader = handle.Handle.Length + 16;  // handle length needs to be added to length otherwise packet would exceed maximum size
            if (chunkLen + firstPacketHeader > MaxPayloadSize) {
                chunkLen -= firstPacketHeader;
            }
            id = client.NextRequestId();
            PacketWriter writer = new PacketWriter();
            writer.WriteBytes(handle.Handle, 0, handle.Handle.Length);
            writer.WriteInt64(fileOffset);
            writer.WriteBytes(src, srcoff, chunkLen);
            SendPacket(PacketEnum.SSH_FXP_WRITE, id, writer.ToArray(), len.ToString());
            fileOffset += (long)chunkLen;
            srcoff += chunkLen;
            len -= chunkLen;
            pendingWrites.Add(id);
            // Counts packets sent, added on top of the caller's value.
            writtenBuffers++;
        }
        FlushWrites(handle);
    }
    internal void FlushWrites(FileHandle handle) {
        for (int i = 0; i < pendingWrites.Count; i++) {
                // Replies are looked up in send order, and the first unanswered id ends the pass.
                // Ids after it stay pending even if already answered.
                ResponsePacket resp = handle.Owner.responses.Remove(pendingWrites[i]);
                if(resp == null) {
                    break;
                }
                PacketReader reader = new PacketReader(resp.Payload);
                if (resp.Type != PacketEnum.SSH_FXP_STATUS) {
                    throw new IOException("The SFTP server sent an unexpected packet type (" + resp.Type.ToString() + ")");
                }
                uint status = reader.ReadUInt32();
                if (status != StatusOk) {
                    string msg = (reader.Remaining() > 0) ? reader.ReadString() : string.Empty;
                    if (msg != string.Empty) {
                        throw new IOException("Error message received from server: " + msg);
                    }
                    throw new IOException("Error code received from server: " + status.ToString());
                }
                // Zero marks an answered id. It is removed only after the loop, so indexes stay
                // valid while it runs.
                pendingWrites[i] = 0u;
        }
        // Walking backwards keeps the lower indexes valid as entries are removed.
        for (int i = pendingWrites.Count - 1; i >= 0; i--) {
            if (pendingWrites[i] == 0u) {
                pendingWrites.RemoveAt(i);
            }
        }
    }
}
