/*
 * Exposes one remote SFTP file as a forward-only Stream. The constructor opens a handle through a
 * SftpStreamTransfer that shares the given client's session and listener. Read keeps a pipeline of
 * read requests whose depth comes from the expected length, and Write sends the caller's bytes as
 * write requests at the current position. The FileMode fixed at construction sets the direction:
 * Open reads, the other modes write, and a call in the wrong direction throws
 * InvalidOperationException. Close drains outstanding replies and closes the handle; Length, Seek
 * and SetLength throw NotSupportedException.
 */
using System;
using System.IO;

namespace LandeDex
{
    internal class AsyncSftpStream : Stream
    {
        #region fields        
        /// <summary>
        /// Set to null by Close, which makes a second Close a no-op.
        /// </summary>
        private SftpClientFileTransfer client;
        private dlxan handle;
        private SftpStreamTransfer transfer;
        /// <summary>
        /// Close also closes the transfer, and with it the shared session, only when this is set.
        /// </summary>
        private bool ownsTransfer;

        private FileMode mode;
        /// <summary>
        /// Counts bytes read or written so far; it starts at 0 and is advanced by Read, Write and
        /// the Position setter.
        /// </summary>
        private long position;
        private string fileName;
        /// <summary>
        /// -1 means unknown, and 0 means empty. A positive value bounds the read-ahead depth in
        /// both the constructor and Read.
        /// </summary>
        internal long expectedLength;

        private volatile bool cancelled;
        private Optimizations optimizations;
        /// <summary>
        /// The number of read requests Read asks the transfer to keep outstanding.
        /// </summary>
        private long readAhead;
        #endregion

        #region ctor
        internal AsyncSftpStream(Sftp sftp, string filename, FileMode mode, FileAccess access, Optimizations optimizations,
          long length = -1)
        {
        }

        /// <summary>
        /// Builds a transfer on the client's session and listener, opens the handle that matches
        /// mode, then sizes readAhead.
        /// </summary>
        internal AsyncSftpStream(SftpClientFileTransfer client, string filename, FileMode mode, FileAccess access, Optimizations optimizations,
          long length = -1)
        {
            this.client = client;
            this.mode = mode;
            this.fileName = filename;
            this.optimizations = optimizations;
            this.expectedLength = length;
            this.transfer = new SftpStreamTransfer(client.sftp, client);
            this.transfer.pendingWrites = new System.Collections.Generic.List<uint>(20);
            // Reads start at file offset 0, and each queued read request moves this on.
            this.transfer.readOffset = 0;
            // Create, CreateNew and Truncate open with the same write flags, appending when
            // optimizations.UseAppend is set. OpenOrCreate reaches default and opens no handle.
            switch (mode)
            {
                case FileMode.Create:
                    {
                        this.handle = this.transfer.OpenForWrite(filename, this.optimizations.UseAppend);
                        break;
                    }
                case FileMode.Open:
                    {
                        this.handle = this.transfer.OpenForRead(filename);
                        break;
                    }
                case FileMode.Append:
                    {
                        this.handle = this.transfer.OpenForAppend(filename);
                        break;
                    }

                case FileMode.CreateNew:
                    {
                        this.handle = this.transfer.OpenForWrite(filename, this.optimizations.UseAppend);
                        break;
                    }
                case FileMode.Truncate:
                    {
                        this.handle = this.transfer.OpenForWrite(filename, this.optimizations.UseAppend);
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
            // With expectedLength 100000 and position 0, this gives 100000 / 0x7fd6 (32726) = 3,
            // plus 1, which is 4 requests, lowered to ReadAheadBuffers if that is smaller.
            long num = this.expectedLength;
            if (num != -1L)
            {
                if (num != 0L)
                {
                    this.readAhead = (this.expectedLength - this.position)/0x7fd6 + 1L;
                    if (this.readAhead > this.optimizations.ReadAheadBuffers)
                    {
                        this.readAhead = this.optimizations.ReadAheadBuffers;
                    }
                }
                else
                {
                    this.readAhead = 1L;
                }
            }
            else
            {
                // With an unknown length, the configured depth is used unchanged.
                this.readAhead = this.optimizations.ReadAheadBuffers;
            }
            if (this.transfer.pendingReads == null)
            {
                this.transfer.pendingReads = new System.Collections.Generic.Queue<uint>((int) this.readAhead);
            }
        }
        #endregion ctor

        #region properties

        public bool Cancelled
        {
            get
            {
                return this.cancelled;
            }
            set
            {
                this.cancelled = value;
            }
        }

        public override bool CanRead
        {
            get
            {
                // Only Open reads, and CanWrite is its exact complement.
                return (this.mode == FileMode.Open);
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return !(this.mode == FileMode.Open);
            }
        }

        public string FileName
        {
            get
            {
                return this.fileName;
            }
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override long Position
        {
            get
            {
                return this.position;
            }
            set
            {
                this.position = value;
                // Also moves the transfer's readOffset, which QueueReads uses as the file offset
                // of its next read request.
                this.transfer.readOffset = value;
            }
        }

        public SftpFileAttributes Attributes
        {
            get
            {
                // Goes through the client with this stream's handle, so it needs an open handle.
                return this.client.GetAttributes(this.handle);
            }
            set
            {
                this.client.SetAttributes(this.handle, value);
            }
        }
        #endregion properties       

        #region methods

        public override void Close()
        {
            // The null check lets Close run its closing steps just once.
            if (this.client != null)
            {
                // CloseFile first collects every pending read and write reply before sending the
                // close request.
                this.transfer.CloseFile(this.handle);
                if (this.ownsTransfer)
                {
                    this.transfer.Close();
                }
                this.client = null;
                this.transfer = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Exceptions from Close are swallowed so that Dispose does not throw.
                    this.Close();
                }
                catch
                {
                }
                GC.SuppressFinalize(this);
            }
        }

        public override void Flush()
        {
        }

        public Data ReadData(ref byte[] buffer, int offset, int count)
        {
            // The returned Data wraps the same buffer and offset, with the count that Read
            // actually returned.
            int read = this.Read((buffer), offset, count);
            return new Data(buffer, offset, read);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            long buflen = 0;
            switch (this.mode)
            {
                case FileMode.CreateNew:
                    {
                        throw new InvalidOperationException("FileMode.CreateNew does not support Read()");
                    }
                case FileMode.Create:
                    {
                        throw new InvalidOperationException("FileMode.Create does not support Read()");
                    }
                case FileMode.OpenOrCreate:
                    {
                        throw new InvalidOperationException("FileMode.OpenOrCreate does not support Read()");
                    }
                case FileMode.Truncate:
                    {
                        throw new InvalidOperationException("FileMode.Truncate does not support Read()");
                    }
                case FileMode.Append:
                    {
                        throw new InvalidOperationException("FileMode.Append does not support Read()");
                    }
                case FileMode.Open:
                    {
                        // With no positive expected length, 50 requests are kept outstanding
                        // instead of readAhead.
                        if (this.expectedLength > 0)
                        {
                            buflen = this.transfer.Read(this.handle, buffer, offset, count, (int)this.readAhead);
                        }
                        else
                        {
                            buflen = this.transfer.Read(this.handle, buffer, offset, count, 50);
                        }
                        // A result of 0 means the transfer reached end of file or had no request
                        // left to take.
                        this.position += buflen;
                        if (this.expectedLength > 0)
                        {
                            // This shrinks the depth as the file is consumed. For example, 100000
                            // expected and 40000 read leaves 60000 / 32726 = 1, which replaces
                            // readAhead only when it is below ReadAheadBuffers.
                            long num = (this.expectedLength - this.position)/0x7fd6;
                            if (num < this.optimizations.ReadAheadBuffers)
                            {
                                this.readAhead = num;
                            }
                        }
                        
                        break;
                    }
            }
            return (int)buflen;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public void WriteData(ref byte[] buffer, int offset, int count)
        {
            this.Write(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            switch (this.mode)
            {
                case FileMode.CreateNew:
                case FileMode.Create:
                case FileMode.OpenOrCreate:
                case FileMode.Truncate:
                case FileMode.Append:
                    {
                        int num = 0;
                        // The transfer splits the data into write requests at the current position
                        // and counts them in num, which is not used here.
                        this.transfer.Write(this.handle, this.position, buffer, offset, count, ref num);
                        break;
                    }

                case FileMode.Open:
                    {
                        throw new InvalidOperationException("FileMode.Open does not support Write()");
                    }
            }
            // This is reached only after transfer.Write has sent every chunk and collected their
            // acknowledgements. Open mode throws before position changes.
            this.position += count;
        }
        #endregion methods
    } 
}
