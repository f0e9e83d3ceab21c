/*
 * Sends single SFTP requests for path operations (rename, remove, directory create and delete,
 * stat, setstat, symbolic links, path resolution) and lists directories. The request methods draw
 * a fresh id, build the payload with PacketWriter, send it, and then block on the reply to that
 * id. Requests answered only by a status go through CheckStatus. Requests that return data go
 * through WaitForResponse and a type test, and a status reply there becomes an SftpException.
 * Listing and directory checks open a directory handle, use it and close it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LandeDex;
using Trilead.SSH.sftp;

internal class SftpClient : SftpProtocolBase {
    public SftpClient(Sftp sftp): base(sftp) {
    }

    /// <summary>
    /// Old path first, new path second. CheckStatus throws SftpException for any status other than
    /// OK, so a normal return means the server accepted the rename.
    /// </summary>
    public void Mv(string oldPath, string newPath) {
        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteString(oldPath, textEncoding);
        writer.WriteString(newPath, textEncoding);
        SendPacket(PacketEnum.SSH_FXP_RENAME, id, writer.ToArray(), oldPath + "|" + newPath);
        CheckStatus(id);
    }

    public void Rmdir(string dirName) {
        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteString(dirName, textEncoding);

        SendPacket(PacketEnum.SSH_FXP_RMDIR, id, writer.ToArray(), dirName);
        CheckStatus(id);
    }

    /// <summary>
    /// The attribute block carries only the permissions flag followed by the permission bits.
    /// Example: 493 (octal 755) is sent as the flag word 4 and then 493.
    /// </summary>
    public void Mkdir(string dirName, int posixPermissions) {
        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteString(dirName, textEncoding);
        writer.WriteUInt32(AttrPermissions);
        writer.WriteInt32(posixPermissions);

        SendPacket(PacketEnum.SSH_FXP_MKDIR, id, writer.ToArray(), dirName + "|" + posixPermissions.ToString());
        CheckStatus(id);
    }

    /// <summary>
    /// Succeeds only if the directory can be opened. A failed open throws from HandleDirectory, and
    /// a successful one is closed at once, so no handle is left open.
    /// </summary>
    public void CheckDirectory(string dirName) {
        byte[] handle = HandleDirectory(dirName);
        CloseHandle(handle);
    }

    public string CanonicalPath(string path) {
        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteString(path, textEncoding);

        SendPacket(PacketEnum.SSH_FXP_REALPATH, id, writer.ToArray(), path);
        // The reply must be a name list with exactly one entry. Its first string, the resolved
        // path, is returned, and the rest of the entry is never read.
        ResponsePacket resp = WaitForResponse(id, PacketEnum.SSH_FXP_NAME);

        PacketReader reader = new PacketReader(resp.Payload);
        if (resp.Type == PacketEnum.SSH_FXP_NAME) {
            if (reader.ReadUInt32() != 1) {
                throw new IOException("The server sent an invalid SSH_FXP_NAME packet.");
            }
            return reader.ReadString(textEncoding);
        }
        // Any status reply ends in an SftpException, even OK, because no path came back.
        uint status = reader.ReadUInt32();
        throw new SftpException((reader.Remaining() > 0) ? reader.ReadString() : string.Empty, status);
    }

    /// <summary>
    /// Returns the opaque handle bytes from an OPENDIR reply. The caller must hand them to
    /// CloseHandle when done.
    /// </summary>
    private byte[] HandleDirectory(string dirName) {
        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteString(dirName, textEncoding);

        SendPacket(PacketEnum.SSH_FXP_OPENDIR, id, writer.ToArray(), dirName);
        ResponsePacket resp = WaitForResponse(id, PacketEnum.SSH_FXP_HANDLE);

        PacketReader reader = new PacketReader(resp.Payload);
        if (resp.Type == PacketEnum.SSH_FXP_HANDLE) {
            return reader.ReadBytes();
        }
        uint status = reader.ReadUInt32();
        throw new SftpException((reader.Remaining() > 0) ? reader.ReadString() : string.Empty, status);
    }

    public void Setstat(string path, SftpFileAttributes attr) {
        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteString(path, textEncoding);
        // A null attr encodes as a zero flag word alone.
        writer.WriteRaw(SftpProtocolBase.EncodeAttributes(attr));

        SendPacket(PacketEnum.SSH_FXP_SETSTAT, id, writer.ToArray(), path + "|" + ((attr != null) ? attr.GetSymbolicPermissions : ""));
        CheckStatus(id);
    }
    public void Fsetstat(FileHandle handle, SftpFileAttributes attr) {
        // Runs before any packet is built, so a closed handle or one from another session throws
        // without traffic.
        ValidateHandle(handle);
        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteBytes(handle.Handle, 0, handle.Handle.Length);
        writer.WriteRaw(SftpProtocolBase.EncodeAttributes(attr));
        SendPacket(PacketEnum.SSH_FXP_FSETSTAT, id, writer.ToArray(), (attr != null) ? attr.GetSymbolicPermissions : "");
        CheckStatus(id);
    }

    public SftpFileAttributes Fstat(FileHandle handle) {
        ValidateHandle(handle);

        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteBytes(handle.Handle, 0, handle.Handle.Length);
        SendPacket(PacketEnum.SSH_FXP_FSTAT, id, writer.ToArray(), "");
        ResponsePacket resp = WaitForResponse(id, PacketEnum.SSH_FXP_ATTRS);

        PacketReader reader = new PacketReader(resp.Payload);
        if (resp.Type == PacketEnum.SSH_FXP_ATTRS) {
            return ReadAttributes(reader);
        }
        uint status = reader.ReadUInt32();
        throw new SftpException((reader.Remaining() > 0) ? reader.ReadString() : string.Empty, status);
    }

    /// <summary>
    /// Lstat and Stat differ only in the packet type passed to FileAttributes. LSTAT asks about a
    /// symbolic link itself rather than what it points to.
    /// </summary>
    public SftpFileAttributes Lstat(string path) {
        return FileAttributes(path, PacketEnum.SSH_FXP_LSTAT);
    }

    public SftpFileAttributes Stat(string path) {
        return FileAttributes(path, PacketEnum.SSH_FXP_STAT);
    }

    public void Rm(string fileName) {
        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteString(fileName, textEncoding);

        SendPacket(PacketEnum.SSH_FXP_REMOVE, id, writer.ToArray(), fileName);
        CheckStatus(id);
    }

    /// <summary>
    /// Shared by Stat and Lstat: forType goes on the wire, and an ATTRS reply is decoded with
    /// ReadAttributes. A status reply of any code throws.
    /// </summary>
    private SftpFileAttributes FileAttributes(string path, PacketEnum forType) {
        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        writer.WriteString(path, textEncoding);

        SendPacket(forType, id, writer.ToArray(), path);
        ResponsePacket resp = WaitForResponse(id, PacketEnum.SSH_FXP_ATTRS);

        PacketReader reader = new PacketReader(resp.Payload);
        if (resp.Type == PacketEnum.SSH_FXP_ATTRS) {
            return ReadAttributes(reader);
        }
        uint status = reader.ReadUInt32();
        throw new SftpException((reader.Remaining() > 0) ? reader.ReadString() : string.Empty, status);
    }

    public void CreateSymlink(string src, string target) {
        uint id = NextRequestId();
        PacketWriter writer = new PacketWriter();
        // The string named target goes on the wire before src, so the server receives the two
        // paths in that order.
        writer.WriteString(target, textEncoding);
        writer.WriteString(src, textEncoding);

        SendPacket(PacketEnum.SSH_FXP_SYMLINK, id, writer.ToArray(), src + "|" + target);
        CheckStatus(id);
    }

    /// <summary>
    /// Same reply handling as CanonicalPath: exactly one name entry is required, and its first
    /// string is the link's content.
    /// </summary>
    public string ReadLink(string path) {
        uint id = NextRequestId();

        PacketWriter writer = new PacketWriter();
        writer.WriteString(path, textEncoding);

        SendPacket(PacketEnum.SSH_FXP_READLINK, id, writer.ToArray(), path);
        ResponsePacket resp = WaitForResponse(id, PacketEnum.SSH_FXP_NAME);
        PacketReader reader = new PacketReader(resp.Payload);
        if (resp.Type == PacketEnum.SSH_FXP_NAME) {
            if (reader.ReadUInt32() != 1) {
                throw new IOException("The server sent an invalid SSH_FXP_NAME packet.");
            }
            return reader.ReadString(textEncoding);
        }
        uint status = reader.ReadUInt32();
        throw new SftpException((reader.Remaining() > 0) ? reader.ReadString() : string.Empty, status);
    }

    /// <summary>
    /// Collects every entry before the handle is closed. Entry names come back as full paths built
    /// from dirName.
    /// </summary>
    public List<ListEntry> Ls(string dirName) {
        byte[] handle = HandleDirectory(dirName);
        List<ListEntry> result = ListProcessResponse(handle, dirName);
        CloseHandle(handle);
        return result;
    }
    // Reads directory entries until the server answers with a status packet
    private List<ListEntry> ListProcessResponse(byte[] handle, string dirName) {
        List<ListEntry> result = new List<ListEntry>();
        PacketReader reader;

        for (; ;) {
            uint id = NextRequestId();
            PacketWriter writer = new PacketWriter();
            writer.WriteBytes(handle, 0, handle.Length);

            SendPacket(PacketEnum.SSH_FXP_READDIR, id, writer.ToArray(), dirName);
            ResponsePacket resp = WaitForResponse(id, PacketEnum.SSH_FXP_NAME);
            reader = new PacketReader(resp.Payload);

            if (resp.Type != PacketEnum.SSH_FXP_NAME) {
                break;
            }
            // A single name reply may hold any number of entries, zero included.
            uint count = reader.ReadUInt32();
            for (; count > 0; count--) {
                // Arguments are evaluated left to right, which matches the wire order: file name,
                // long listing line, attributes. Example: dirName "/home/" and name "a.txt" give
                // "/home/a.txt", while "/" trims to empty and gives "/a.txt".
                ListEntry entry = new ListEntry(dirName.TrimEnd('/') + "/" + reader.ReadString(textEncoding), reader.ReadString(textEncoding),
                    ReadAttributes(reader));
                result.Add(entry);
            }
        }
        // End of directory is the normal way out and returns all gathered entries. Any other
        // status throws, and the entries read so far are dropped.
        uint status = reader.ReadUInt32();
        string msg = (reader.Remaining() > 0) ? reader.ReadString() : string.Empty;
        if (status == StatusEof) {
            return result;
        }
        throw new SftpException(msg, status);
    }
}
