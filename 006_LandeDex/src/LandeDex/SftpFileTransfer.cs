/*
 * Holds one SFTP version 3 channel and the wire framing shared by the request classes. The first
 * constructor opens a session with the sftp subsystem, attaches the PacketListener and performs
 * the INIT and VERSION handshake. The second constructor reuses an existing session and skips that
 * handshake. SendMessage frames and writes requests, and ReceiveMessage takes the reply for an id
 * from the listener. Helpers encode and decode attribute blocks, turn failed status replies into
 * exceptions and close handles. Request ids come from an interlocked counter held by each
 * instance.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using Trilead.SSH.sftp;

namespace LandeDex
{
    internal class SftpFileTransfer
    {
        // Fields
        internal readonly Session session;
        protected readonly dlxal inputStream;
        protected readonly Stream outputStream;

        private readonly Hashtable extensions = new Hashtable();
        /// <summary>
        /// Starts at 0x3e8 (1000), so the first id NextRequestId returns is 1001. Real requests
        /// therefore never reuse 0, the INIT id, or 3, the version.
        /// </summary>
        protected int requestId = 0x3e8;
        private int serverVersion;
        protected Encoding encoding = Encoding.UTF8;
        internal Sftp sftp;
        /// <summary>
        /// Replies are looked up by id in this listener. SftpStreamTransfer replaces it with its
        /// client's listener, so both share one.
        /// </summary>
        internal volatile PacketListener listener = new PacketListener();

        // Properties
        public int ServerVersion
        {
            get
            {
                return this.serverVersion;
            }
        }

        public Encoding Charset
        {
            get
            {
                return this.encoding;
            }
            set
            {
                // Null is rejected, so encoding is never null when paths are written.
                if (value == null)
                {
                    throw new ArgumentNullException();
                }
                this.encoding = value;
            }
        }

        // Constructors
        internal SftpFileTransfer(Sftp owner)
        {
            this.sftp = owner;
            Connection conn = owner.Connection;
            if (conn == null)
            {
                throw new ArgumentNullException("conn");
            }
            this.session = conn.OpenSession(0x200000);
            this.session.StartSubSystem("sftp");
            this.inputStream = this.session.mb;
            this.outputStream = this.session.mc;
            // Both channel streams must exist before the handshake; otherwise IOException is
            // thrown.
            if ((this.inputStream == null) || (this.outputStream == null))
            {
                throw new IOException("There is a problem with the streams of the underlying channel.");
            }
            this.Initialize();
        }

        internal SftpFileTransfer(Sftp owner, Session existingSession)
        {
            this.sftp = owner;
            this.session = existingSession;
            this.inputStream = this.session.mb;
            this.outputStream = this.session.mc;
        }

        // Methods
        private void Initialize()
        {
            // The listener gets the owner's timeout and is attached to the session before INIT is
            // sent, so it is in place when the VERSION reply comes back.
            listener.timeout = sftp.Timeout;
            session.kq.gefck = listener;
            dlxdk writer = new dlxdk();
            writer.prqiy(3);
            // INIT carries the client version 3 and no request id, which SendMessage omits for
            // this type.
            SendMessage(PacketEnum.SSH_FXP_INIT, 0, writer.prqiv(), 3.ToString());
            // The VERSION reply holds the server version where other replies hold an id. That is
            // why it is taken under id 3, and why serverVersion is read from requestId below.
            SftpPacket packet = ReceiveMessage(3, PacketEnum.SSH_FXP_VERSION);
            if (packet.type != PacketEnum.SSH_FXP_VERSION)
            {
                throw new IOException("The server did not send a SSH_FXP_VERSION packet (got " + packet.type.ToString() + ")");
            }
            serverVersion = (int)packet.requestId;
            if (serverVersion != 3)
            {
                throw new IOException("Server version " + serverVersion.ToString() + " is currently not supported");
            }
            string str = "";
            // When extension data is present, one name and data pair is read and stored in
            // extensions under that name.
            if (packet.data.Length > 0)
            {
                dlxdj reader = new dlxdj(packet.data);
                string key = reader.lnxcr();
                byte[] buffer = reader.lnxcp();
                extensions[key] = buffer;
                str = str + key + "|";
            }
        }

        internal uint NextRequestId()
        {
            // Interlocked keeps ids unique when several threads draw from the same instance.
            return (uint)Interlocked.Increment(ref requestId);
        }

        protected void SendMessage(PacketEnum type, uint id, byte[] b, int off, int count, string message)
        {
            // The length counts the type byte, the 4-byte id unless this is INIT, and the payload.
            // For 10 payload bytes, length is 15 and msgLength is 19; for INIT they are 11 and 15.
            int length = count + 1;
            if (type != PacketEnum.SSH_FXP_INIT)
            {
                length += 4;
            }
            int msgLength = length + 4;
            
            byte[] buffer = new byte[msgLength];
            // The length prefix is written big-endian, most significant byte first, as is the id
            // below.
            buffer[0] = (byte)(length >> 0x18);
            buffer[1] = (byte)(length >> 0x10);
            buffer[2] = (byte)(length >> 8);
            buffer[3] = (byte)length;
            buffer[4] = (byte)type;
            if (type != PacketEnum.SSH_FXP_INIT)
            {
                buffer[5] = (byte)(id >> 0x18);
                buffer[6] = (byte)(id >> 0x10);
                buffer[7] = (byte)(id >> 8);
                buffer[8] = (byte)id;
            }
            // The payload always sits at the end of the frame, at offset 9 after a header with an
            // id, or at offset 5 for INIT.
            Array.Copy(b, off, buffer, msgLength - count, count);
            outputStream.Write(buffer, 0, msgLength);
            // Flushing sends the request at once, since callers block on the reply right after.
            outputStream.Flush();
        }

        protected void SendMessage(PacketEnum type, uint id, byte[] data, string message)
        {
            SendMessage(type, id, data, 0, data.Length, message);
        }

        protected void ExpectStatusOk(uint id)
        {
            dlxdj reader = new dlxdj(ReceiveMessage(id, PacketEnum.SSH_FXP_STATUS).data);
            uint num = reader.lnxcm();
            // Status 0 is success. Any other code throws SftpException, with the server's message
            // when lnxct() is positive.
            if (num != 0)
            {
                string str = (reader.lnxct() > 0) ? reader.lnxcr() : string.Empty;
                throw new SftpException(str, num);
            }
        }

        protected SftpFileAttributes ReadAttributes(dlxdj reader)
        {
            SftpFileAttributes attributes = new SftpFileAttributes();
            uint num = reader.lnxcm();
            // Each flag bit gates one optional field group, read in this order: bit 1 fills lq,
            // bit 2 fills lr and ls, bit 4 fills lt, and bit 8 fills lu and lv.
            if ((num & 1) != 0)
            {
                attributes.lq = reader.lnxcn();
            }
            if ((num & 2) != 0)
            {
                attributes.lr = reader.lnxcm();
                attributes.ls = reader.lnxcm();
            }
            if ((num & 4) != 0)
            {
                attributes.lt = reader.lnxcm();
            }
            if ((num & 8) != 0)
            {
                // The two time values are seconds counted from the Unix epoch in UTC.
                DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                attributes.lu = time.AddSeconds(reader.lnxcm());
                attributes.lv = time.AddSeconds(reader.lnxcm());
            }
            if ((num & 0x80000000) != 0)
            {
                // Extended pairs are read only to move past them, and their contents are dropped.
                for (uint i = reader.lnxcm(); i > 0; i--)
                {
                    byte[] buffer = reader.lnxcp();
                    byte[] buffer2 = reader.lnxcp();
                }
            }
            return attributes;
        }

        protected virtual SftpPacket ReceiveMessage(uint id, PacketEnum type)
        {
            SftpPacket pkt = listener.Take(id);
            // A null from the listener is passed straight through to the caller.
            if (pkt == null)
            {
                return null;
            }
            // A STATUS always passes through, so every caller must check the type before reading
            // type-specific fields.
            if ((pkt.type == type) || (pkt.type == PacketEnum.SSH_FXP_STATUS))
            {
                return pkt;
            }
            throw new IOException("The SFTP server sent an unexpected packet type (" + pkt.type.ToString() + ")");
        }

        protected static byte[] EncodeAttributes(SftpFileAttributes attributes)
        {
            uint num = 0;
            dlxdk writer = new dlxdk();
            if (attributes == null)
            {
                writer.prqiy(0);
            }
            else
            {
                // -1 in lq means unset, so bit 1 is not raised.
                if (attributes.lq != -1L)
                {
                    num |= 1;
                }
                // lr and ls are sent only as a pair, and only when both are non-zero.
                if ((attributes.lr != 0) && (attributes.ls != 0))
                {
                    num |= 2;
                }
                if (attributes.lt != 0)
                {
                    num |= 4;
                }
                if ((attributes.lu.Ticks != 0L) && (attributes.lv.Ticks != 0L))
                {
                    num |= 8;
                }
                writer.prqiz(num);
                if (attributes.lq != -1L)
                {
                    writer.prqja(attributes.lq);
                }
                if ((attributes.lr != 0) && (attributes.ls != 0))
                {
                    writer.prqiz(attributes.lr);
                    writer.prqiz(attributes.ls);
                }
                // Permissions are written whenever they are non-zero, while flag bit 4 above
                // follows lt.
                if (attributes.Permissions != 0)
                {
                    writer.prqiz(attributes.Permissions);
                }
                if ((attributes.lu.Ticks != 0L) && (attributes.lv.Ticks != 0L))
                {
                    DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // Times are converted back to whole seconds since the Unix epoch and truncated
                    // to uint.
                    writer.prqiz((uint)attributes.lu.Subtract(time).TotalSeconds);
                    writer.prqiz((uint)attributes.lv.Subtract(time).TotalSeconds);
                }
            }
            return writer.prqiv();
        }

        protected void CheckHandle(dlxan handle)
        {
            // The handle's ycxrr must be this very instance, and a set ccbjt marks it closed.
            if (handle.ycxrr != this)
            {
                throw new IOException("The file handle was created with another SFTPv3FileTransfer instance.");
            }
            if (handle.ccbjt)
            {
                throw new IOException("The file handle is closed.");
            }
        }

        protected void CloseHandle(byte[] handle)
        {
            this.CloseHandle(handle, null);
        }

        protected void CloseHandle(byte[] handle, SftpClientFileTransfer client)
        {
            uint id = 0;
            // A given client supplies the id, so it comes from the same counter as that client's
            // other requests on the shared listener.
            if (client == null)
            {
                id = this.NextRequestId();
            }
            else
            {
                id = client.NextRequestId();
            }
            dlxdk writer = new dlxdk();
            writer.prqji(handle, 0, handle.Length);
            SendMessage(PacketEnum.SSH_FXP_CLOSE, id, writer.prqiv(), "");
            ExpectStatusOk(id);
        }

        public virtual void Close()
        {
            // Closes the whole session, including any instance built on it through the second
            // constructor.
            session.Close();
        }
    } 
}
