/*
 * Exposes one remote file as a forward-only Stream whose FileMode fixes both how the file is
 * opened and which direction works. Open reads; the other five modes write. It builds its own
 * SftpFileIO on the client's session and gives it the write and read queues. It picks the
 * read-ahead depth from the known file size and opts.ReadBuffers. Reads and writes advance
 * position, which also serves as the offset of the next write. Close closes the remote handle and,
 * for a stream built from an Sftp, its own session as well.
 */
using System;
using System.IO;
using Briderix.Sockets;
using LandeDex;

// Stream over a remote file, reading ahead or writing through an SftpFileIO
internal class SftpFileStream : Stream, IDisposable {
    private SftpClient client;
    private FileHandle handle;
    private SftpFileIO fileIO;
    private bool closeFileIO;
    private FileMode mode;
    private long position;
    private string fileName;
    /// <summary>
    /// -1 means the size is unknown. The value only steers read-ahead depth.
    /// </summary>
    internal long totalLength;
    private volatile bool isCanceled;
    private Optimizations opts;
    /// <summary>
    /// How many READ requests are kept outstanding while reading.
    /// </summary>
    private long readAhead;

    internal SftpFileStream(Sftp sftp, string fileName, FileMode mode, FileAccess access, Optimizations opts, long filesize)
        : this(new SftpClient(sftp), fileName, mode, access, opts, filesize) {
        // The stream has its own session then, and closes it with the stream.
        closeFileIO = true;
    }
    internal SftpFileStream(SftpClient client, string fileName, FileMode mode, FileAccess access, Optimizations opts, long filesize) {
        this.client = client;
        this.mode = mode;
        this.fileName = fileName;
        this.opts = opts;
        this.totalLength = filesize;

        this.fileIO = new SftpFileIO(client.sftp, client);
        // SftpFileIO leaves its queues to its user, so they are set here before any transfer.
        fileIO.pendingWrites = new System.Collections.Generic.List<uint>(20);
        fileIO.nextReadOffset = 0;
        switch (mode) {
            case FileMode.Append:
                handle = fileIO.OpenFileAppend(fileName);
                break;
            case FileMode.Create:
                handle = fileIO.CreateFile(fileName, opts.UseAppend);
                break;
            case FileMode.Open:
                handle = fileIO.OpenFileRO(fileName);
                break;
            // Truncate is handled exactly like Create, which also creates a missing file.
            case FileMode.Truncate:
                handle = fileIO.CreateFile(fileName, opts.UseAppend);
                break;
            case FileMode.CreateNew:
                handle = fileIO.CreateExclusiveFile(fileName);
                break;
            case FileMode.OpenOrCreate:
                handle = fileIO.OpenOrCreateFile(fileName);
                break;
        }
        // Example: a 1000000-byte file gives 30 requests, cut to 16 if opts.ReadBuffers is 16. A
        // ReadBuffers of 0 or less leaves the cap off. An unknown size takes ReadBuffers as is.
        if (totalLength != -1) {
            if (totalLength == 0) {
                readAhead = 1;
            } else {
                readAhead = Math.Max((totalLength - position) / SftpFileIO.MaxPayloadSize, 1);
                if (readAhead > opts.ReadBuffers && opts.ReadBuffers > 0) {
                    readAhead = opts.ReadBuffers;
                }
            }
        } else {
            readAhead = opts.ReadBuffers;
        }
        // The queue's starting capacity is the depth chosen above.
        if (fileIO.pendingReads == null) {
            fileIO.pendingReads = new System.Collections.Generic.Queue<uint>((int) readAhead);
        }
    }
    public bool Cancelled {
        get {
            return isCanceled;
        }
        set {
            isCanceled = value;
        }
    }
    public override bool CanRead {
        get {
            return mode == FileMode.Open;
        }
    }
    public override bool CanSeek {
        get {
            return false;
        }
    }
    public override bool CanWrite {
        get {
            return mode != FileMode.Open;
        }
    }
    public override void Close() {
        // client doubles as the closed flag, so a second Close does nothing.
        if (client != null) {
            fileIO.CloseFile(handle);
            if (closeFileIO) {
                fileIO.Close();
            }
            client = null;
            fileIO = null;
        }
    }
    /// <summary>
    /// Errors from Close are swallowed here, so disposing never throws from the remote side.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            try {
                Close();
            } catch {};
            GC.SuppressFinalize(this);
        }
    }
    public string FileName {
        get {
            return fileName;
        }
    }
    /// <summary>
    /// Nothing to do: each Write sends its packets at once.
    /// </summary>
    public override void Flush() {
    }
    public override long Length {
        get {
            throw new NotSupportedException();
        }
    }
    public override long Position {
        get {
            return position;
        }
        set {
            // Moves where the next READ requests start and where writes go. Requests already
            // queued and bytes already cached are still served first.
            position = value;
            fileIO.nextReadOffset = value;
        }
    }
    public override int Read(byte[] buffer, int offset, int count) {
        long r = 0;
        switch (mode) {
            case FileMode.Append:
                throw new InvalidOperationException("FileMode.Append does not support Read()");
            case FileMode.Create:
                throw new InvalidOperationException("FileMode.Create does not support Read()");
            case FileMode.CreateNew:
                throw new InvalidOperationException("FileMode.CreateNew does not support Read()");
            case FileMode.OpenOrCreate:
                throw new InvalidOperationException("FileMode.OpenOrCreate does not support Read()");
            case FileMode.Truncate:
                throw new InvalidOperationException("FileMode.Truncate does not support Read()");
            case FileMode.Open:
                // A size of 0 or unknown uses a fixed depth of 50 instead of readAhead.
                if (totalLength > 0) {
                    r = fileIO.ReadData(handle, buffer, offset, count, (int)readAhead);
                } else {
                    r = fileIO.ReadData(handle, buffer, offset, count, 50);
                }
                position += r;
                if (totalLength > 0) {
                    // As the end nears, depth shrinks to the whole payloads left, at least 1 so
                    // that the last bytes are still asked for. Example: 40000 bytes left gives 1.
                    long maxReadBuffers = Math.Max((totalLength - position) / SftpFileIO.MaxPayloadSize, 1);
                    // Assigned only below opts.ReadBuffers, so a cap set at open time holds until
                    // the remaining size falls under it.
                    if (maxReadBuffers < opts.ReadBuffers) {
                        readAhead = maxReadBuffers;
                    }
                }
                break;
        }
        return (int)r;
    }
    public Data Read(ref byte[] buffer, int offset, int count) {
        int read = Read(buffer, offset, count);
        return new Data(buffer, offset, read);
    }
    public override long Seek(long offset, SeekOrigin origin) {
        throw new NotSupportedException();
    }
    public override void SetLength(long value) {
        throw new NotSupportedException();
    }
    /// <summary>
    /// Both calls go through the client. The handle passes ValidateHandle because fileIO shares the
    /// client's session.
    /// </summary>
    public SftpFileAttributes Attributes {
        get {
            return client.Fstat(handle);
        }
        set {
            client.Fsetstat(handle, value);
        }
    }
    public override void Write(byte[] buffer, int offset, int count) {
        switch (mode) {
            case FileMode.CreateNew:
            case FileMode.Create:
            case FileMode.OpenOrCreate:
            case FileMode.Truncate:
            case FileMode.Append:
                int tmp = 0;
                // The remote offset is position, which starts at 0 in every mode. The packet
                // counter tmp is discarded.
                fileIO.WriteBuffered(handle, position, buffer, offset, count, ref tmp);
                break;
            case FileMode.Open:
                throw new InvalidOperationException("FileMode.Open does not support Write()");
        }
        position += count;
    }
    public void Write(ref byte[] buffer, int offset, int count) {
        Write(buffer, offset, count);
    }
}
