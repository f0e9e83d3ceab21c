/*
 * Frames and sends SFTP version 3 packets over an SSH session's standard input and matches replies
 * through a ResponseTable looked up by request id. One constructor opens the session, starts the
 * sftp subsystem and runs the INIT/VERSION exchange. The other attaches to an existing session
 * without that exchange, so several objects can share one channel. Subclasses send a payload with
 * SendPacket under an id from NextRequestId, then take the reply with WaitForResponse or
 * CheckStatus, where a non-OK status becomes an SftpException. Attribute blocks are encoded and
 * decoded here in one field order.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using LandeDex;
using Trilead.SSH.sftp;

// Common part of the SFTP version 3 protocol: packet framing, request ids, status and attribute handling
internal class SftpProtocolBase {
    /// <summary>
    /// Attribute flag bits of SFTP version 3, followed by the status codes for OK and end of file.
    /// </summary>
    internal const uint AttrSize = 0x00000001;
    internal const uint AttrUidGid = 0x00000002;
    internal const uint AttrPermissions = 0x00000004;
    internal const uint AttrAcModTime = 0x00000008;
    internal const uint AttrExtended = 0x80000000;
    internal const uint StatusOk = 0;
    internal const uint StatusEof = 1;

    internal readonly Session Session;
    internal Sftp sftp;
    protected readonly ChannelStream InputStream;
    protected readonly Stream OutputStream;
    private int protocolVersion;
    /// <summary>
    /// Incremented before use, so the first request id is 1001.
    /// </summary>
    protected int requestId = 1000;
    protected Encoding textEncoding = Encoding.UTF8;
    private readonly Hashtable ExtensionData = new Hashtable();
    /// <summary>
    /// Installed as the channel's response handler in Init, so replies arrive here. SftpFileIO
    /// swaps in its client's table.
    /// </summary>
    internal volatile ResponseTable responses = new ResponseTable();
    public int ProtocolVersion {
        get { return protocolVersion; }
    }
    public Encoding Encoding {
        get { return textEncoding; }
        set {
            if (value == null) {
                throw new ArgumentNullException();
            }
            textEncoding = value;
        }
    }
    internal SftpProtocolBase(Sftp sftpClient) {
        sftp = sftpClient;
        Connection con = sftpClient.Connection;
        if (con == null) {
            throw new ArgumentNullException("conn");
        }
        Session = con.OpenSession(2097152);
        // The sftp subsystem has to be running before the session streams carry SFTP packets. The
        // session's stdout is read and its stdin written.
        Session.StartSubSystem("sftp");

        InputStream = Session.StdoutStream;
        OutputStream = Session.StdinStream;
        if (InputStream == null || OutputStream == null) {
            throw new IOException("There is a problem with the streams of the underlying channel.");
        }
        Init();
    }
    /// <summary>
    /// Attaches to a session that is already running SFTP. No streams are checked and no version
    /// exchange is done.
    /// </summary>
    internal SftpProtocolBase(Sftp sftpClient, Session s) {
        sftp = sftpClient;
        Session = s;

        InputStream = Session.StdoutStream;
        OutputStream = Session.StdinStream;
    }
    private void Init() {
        // The table and handler are set before INIT is sent, so the version reply is routed into
        // responses.
        responses.Timeout = sftp.Timeout;
        InputStream.ReadTimeout = sftp.Timeout;
        Session.Channel.ResponseHandler = responses;
        PacketWriter writer = new PacketWriter();
        // Version 3 is the only version asked for and the only one accepted.
        writer.WriteInt32(3);
        SendPacket(PacketEnum.SSH_FXP_INIT, 0, writer.ToArray(), 3.ToString());

        // The version reply is looked up under 3 because it carries its version number in the
        // field other replies use for the request id, and protocolVersion is read from that same
        // field.
        ResponsePacket response = WaitForResponse(3, PacketEnum.SSH_FXP_VERSION);
        if (response.Type != PacketEnum.SSH_FXP_VERSION) {
            throw new IOException("The server did not send a SSH_FXP_VERSION packet (got " + response.Type.ToString() + ")");
        }
        protocolVersion = ((int) response.requestId);
        if (protocolVersion != 3) {
            throw new IOException("Server version " + protocolVersion.ToString() + " is currently not supported");
        }
        // Only the first extension pair is recorded
        if (response.Payload.Length != 0) {
            PacketReader reader = new PacketReader(response.Payload);
            string name = reader.ReadString();
            byte[] data = reader.ReadBytes();
            ExtensionData[name] = data;
        }
    }
    /// <summary>
    /// Interlocked makes concurrent callers get distinct ids.
    /// </summary>
    internal uint NextRequestId() {
        return (uint) Interlocked.Increment(ref requestId);
    }
    /// <summary>
    /// Layout: 4-byte big-endian length, type byte, 4-byte id except for INIT, then the payload.
    /// Example: a 10-byte payload gives dataLen 15 and a 19-byte buffer, and the payload starts at
    /// offset 9. An INIT with 4 bytes gives dataLen 5 and a 9-byte buffer, with the payload at
    /// offset 5.
    /// </summary>
    protected void WritePacket(PacketEnum forType, uint id, byte[] data, int offset, int length, string output) {
        int dataLen = length + 1;
        if (forType != PacketEnum.SSH_FXP_INIT) {
            dataLen += 4;  // Add ID length
        }
        int buffer = dataLen + 4;
        byte[] b = new byte[buffer];
        b[0] = (byte) (dataLen >> 24);
        b[1] = (byte) (dataLen >> 16);
        b[2] = (byte) (dataLen >> 8);
        b[3] = (byte) dataLen;
        b[4] = (byte) forType;
        if (forType != PacketEnum.SSH_FXP_INIT) {
            b[5] = (byte) (id >> 24);
            b[6] = (byte) (id >> 16);
            b[7] = (byte) (id >> 8);
            b[8] = (byte) id;
        }

        Array.Copy(data, offset, b, buffer - length, length);
        OutputStream.Write(b, 0, buffer);
        OutputStream.Flush();
    }
    protected void SendPacket(PacketEnum forType, uint id, byte[] data, string output) {
        WritePacket(forType, id, data, 0, data.Length, output);
    }
    /// <summary>
    /// Returns on OK and otherwise throws SftpException with the code, plus the server's message
    /// when one follows it.
    /// </summary>
    protected void CheckStatus(uint id) {
        PacketReader reader = new PacketReader(WaitForResponse(id, PacketEnum.SSH_FXP_STATUS).Payload);
        uint status = reader.ReadUInt32();
        if (status == StatusOk) {
            return;
        }
        throw new SftpException((reader.Remaining() > 0) ? reader.ReadString() : string.Empty, status);
    }
    /// <summary>
    /// Fields are read in flag order: size, owner ids, permissions, times, extensions. Each is
    /// present only when its bit is set.
    /// </summary>
    protected SftpFileAttributes ReadAttributes(PacketReader reader) {
        SftpFileAttributes attributes = new SftpFileAttributes();
        uint attributesCode = reader.ReadUInt32();

        if ((attributesCode & AttrSize) != 0) {
            attributes.Size = reader.ReadInt64();
        }
        if ((attributesCode & AttrUidGid) != 0) {
            attributes.UserId = reader.ReadUInt32();
            attributes.GroupId = reader.ReadUInt32();
        }
        if ((attributesCode & AttrPermissions) != 0) {
            attributes.Permissions = reader.ReadUInt32();
        }
        if ((attributesCode & AttrAcModTime) != 0) {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Times are whole seconds since the Unix epoch, read as UTC.
            attributes.AccessTime = epoch.AddSeconds((double) reader.ReadUInt32());
            attributes.ModifyTime = epoch.AddSeconds((double) reader.ReadUInt32());
        }
        if ((attributesCode & AttrExtended) != 0) {
            // Extension name and value pairs are read only to skip past them.
            for (uint i = reader.ReadUInt32(); i > 0; i--) {
                reader.ReadBytes();
                reader.ReadBytes();
            }
        }
        return attributes;
    }
    /// <summary>
    /// Besides the expected type, a status reply is also passed back so callers can test the type.
    /// Any other type throws. A null from the table is returned as is.
    /// </summary>
    protected virtual ResponsePacket WaitForResponse(uint id, PacketEnum expected) {
        ResponsePacket response = responses.Remove(id);

        if (response == null) {
            return null;
        }
        if (response.Type == expected || response.Type == PacketEnum.SSH_FXP_STATUS) {
            return response;
        }
        throw new IOException("The SFTP server sent an unexpected packet type (" + response.Type.ToString() + ")");
    }
    /// <summary>
    /// Writes the flag word and then the set fields in the order ReadAttributes expects. Size -1
    /// means unset, owner ids go only when both are nonzero, and times go only when both are set.
    /// Example: Size 100 with Permissions 420 gives flags 5, then 100 as 8 bytes, then 420.
    /// </summary>
    protected static byte[] EncodeAttributes(SftpFileAttributes attribs) {
        PacketWriter writer = new PacketWriter();

        uint values = 0;

        if (attribs == null) {
            writer.WriteInt32(0);
            return writer.ToArray();
        }
        if (attribs.Size != -1L) {
            values |= AttrSize;
        }
        if (attribs.UserId != 0 && attribs.GroupId != 0) {
            values |= AttrUidGid;
        }
        if (attribs.Permissions != 0) {
            values |= AttrPermissions;
        }
        if (attribs.AccessTime.Ticks != 0 && attribs.ModifyTime.Ticks != 0) {
            values |= AttrAcModTime;
        }

        writer.WriteUInt32(values);
        if (attribs.Size != -1L) {
            writer.WriteInt64(attribs.Size);
        }
        if (attribs.UserId != 0 && attribs.GroupId != 0) {
            writer.WriteUInt32(attribs.UserId);
            writer.WriteUInt32(attribs.GroupId);
        }
        if (attribs.Permissions != 0) {
            writer.WriteUInt32(attribs.Permissions);
        }
        if (attribs.AccessTime.Ticks != 0 && attribs.ModifyTime.Ticks != 0) {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Times are sent as whole seconds since the Unix epoch, cut to 32 bits.
            writer.WriteUInt32((uint)attribs.AccessTime.Subtract(epoch).TotalSeconds);
            writer.WriteUInt32((uint)attribs.ModifyTime.Subtract(epoch).TotalSeconds);
        }
        return writer.ToArray();
    }
    protected void ValidateHandle(FileHandle handle) {
        // Reference comparison: a handle is only valid on the session that opened it.
        if ((object) handle.Owner.Session != (object) Session) {
            throw new IOException("The file handle was created with another SFTPv3FileTransfer instance.");
        }
        // A closed handle is rejected even on its own session.
        if (handle.Closed) {
            throw new IOException("The file handle is closed.");
        }
    }
    protected void CloseHandle(byte[] handle) {
        CloseHandleWithOwner(handle, null);
    }
    /// <summary>
    /// When owner is given, the id comes from its counter, which matches the ids its reply table
    /// expects.
    /// </summary>
    protected void CloseHandleWithOwner(byte[] handle, SftpClient owner) {
        uint id = 0;
        if (owner == null) {
            id = NextRequestId();
        } else {
            id = owner.NextRequestId();
        }
        PacketWriter writer = new PacketWriter();
        writer.WriteBytes(handle, 0, handle.Length);
        SendPacket(PacketEnum.SSH_FXP_CLOSE, id, writer.ToArray(), "");
        CheckStatus(id);
    }
    /// <summary>
    /// Closes the whole session, which ends every object sharing it.
    /// </summary>
    public virtual void Close() {
        Session.Close();
    }
}
