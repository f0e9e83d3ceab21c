/*
 * Issues one-off SFTP version 3 requests on paths and handles: rename, remove, directory create,
 * list and probe, stat and setstat, path canonicalization, and links. Each call takes a fresh id
 * from NextRequestId, builds the fields in a dlxdk and sends them with SendMessage. It then blocks
 * on the reply with that id. Commands that only report success go through ExpectStatusOk. Queries
 * accept either their expected reply type or a STATUS, and turn a STATUS into an SftpException
 * that carries the server's code and message. Each call finishes its own request and reply before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Trilead.SSH.sftp;

namespace LandeDex
{
    internal class SftpClientFileTransfer : SftpFileTransfer
    {
        #region ctor
        public SftpClientFileTransfer(Sftp owner)
            : base(owner)
        {
        }
        #endregion ctor

        #region methods

        /// <summary>
        /// Sends oldpath and then newpath. The joined string only feeds SendMessage's message
        /// argument, and a non-zero status throws SftpException.
        /// </summary>
        public void Rename(string oldpath, string newpath)
        {
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqjk(oldpath, this.encoding);
            writer.prqjk(newpath, this.encoding);
            this.SendMessage(PacketEnum.SSH_FXP_RENAME, id, writer.prqiv(), oldpath + "|" + newpath);
            this.ExpectStatusOk(id);
        }

        public void RemoveDirectory(string path)
        {
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqjk(path, this.encoding);
            this.SendMessage(PacketEnum.SSH_FXP_RMDIR, id, writer.prqiv(), path);
            this.ExpectStatusOk(id);
        }

        public void CreateDirectory(string path, int permissions)
        {
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqjk(path, this.encoding);
            // 4 is the same flag bit that ReadAttributes and EncodeAttributes use for lt and
            // Permissions, so the request carries an attribute block holding just the permissions.
            writer.prqiz(4);
            writer.prqiy(permissions);
            this.SendMessage(PacketEnum.SSH_FXP_MKDIR, id, writer.prqiv(), path + "|" + permissions.ToString());
            this.ExpectStatusOk(id);
        }

        public void ProbeDirectory(string path)
        {
            // Opening and then closing the directory checks that it can be opened. A failure
            // arrives as the SftpException thrown by OpenDirectory.
            byte[] handle = this.OpenDirectory(path);
            this.CloseHandle(handle);
        }

        public string CanonicalizePath(string path)
        {
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqjk(path, this.encoding);
            this.SendMessage(PacketEnum.SSH_FXP_REALPATH, id, writer.prqiv(), path);
            // ReceiveMessage hands back either a NAME reply or a STATUS, and any other type throws
            // IOException there.
            SftpPacket packet = this.ReceiveMessage(id, PacketEnum.SSH_FXP_NAME);
            dlxdj reader = new dlxdj(packet.data);
            if (packet.type == PacketEnum.SSH_FXP_NAME)
            {
                // A NAME reply here must hold exactly one entry, and its first name string is the
                // result.
                if (reader.lnxcm() != 1)
                {
                    throw new IOException("The server sent an invalid SSH_FXP_NAME packet.");
                }
                return reader.lnxcq(this.encoding);
            }
            else
            {
                // A STATUS reply carries its code first. The message string is read only when
                // lnxct() is positive; otherwise it is empty.
                uint code = reader.lnxcm();
                throw new SftpException(reader.lnxct() > 0 ? reader.lnxcr() : string.Empty, code);
            }
        }

        private byte[] OpenDirectory(string path)
        {
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqjk(path, this.encoding);
            this.SendMessage(PacketEnum.SSH_FXP_OPENDIR, id, writer.prqiv(), path);
            SftpPacket packet = this.ReceiveMessage(id, PacketEnum.SSH_FXP_HANDLE);
            dlxdj reader = new dlxdj(packet.data);
            if (packet.type == PacketEnum.SSH_FXP_HANDLE)
            {
                // Returns the raw handle bytes rather than a dlxan, so CheckHandle does not apply,
                // and callers release it with CloseHandle.
                return reader.lnxcp();
            }
            else
            {
                uint code = reader.lnxcm();
                throw new SftpException(reader.lnxct() > 0 ? reader.lnxcr() : string.Empty, code);
            }
        }

        public void SetAttributes(string path, SftpFileAttributes attributes)
        {
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqjk(path, this.encoding);
            // Null attributes encode as a zero flag word, which means no attribute fields are
            // sent.
            writer.prqjg(SftpFileTransfer.EncodeAttributes(attributes));
            this.SendMessage(PacketEnum.SSH_FXP_SETSTAT, id, writer.prqiv(), path + "|" + ((attributes != null) ? attributes.GetSymbolicPermissions : ""));
            this.ExpectStatusOk(id);
        }

        public void SetAttributes(dlxan handle, SftpFileAttributes attributes)
        {
            // The handle must come from this same instance and not be marked closed, or
            // IOException is thrown before anything is sent.
            this.CheckHandle(handle);
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqji(handle.ycxrs, 0, handle.ycxrs.Length);
            writer.prqjg(SftpFileTransfer.EncodeAttributes(attributes));
            this.SendMessage(PacketEnum.SSH_FXP_FSETSTAT, id, writer.prqiv(), (attributes != null) ? attributes.GetSymbolicPermissions : "");
            this.ExpectStatusOk(id);
        }

        public SftpFileAttributes GetAttributes(dlxan handle)
        {
            this.CheckHandle(handle);
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqji(handle.ycxrs, 0, handle.ycxrs.Length);
            this.SendMessage(PacketEnum.SSH_FXP_FSTAT, id, writer.prqiv(), "");
            SftpPacket packet = this.ReceiveMessage(id, PacketEnum.SSH_FXP_ATTRS);
            dlxdj reader = new dlxdj(packet.data);
            if (packet.type == PacketEnum.SSH_FXP_ATTRS)
            {
                return this.ReadAttributes(reader);
            }
            else
            {
                uint code = reader.lnxcm();
                throw new SftpException(reader.lnxct() > 0 ? reader.lnxcr() : string.Empty, code);
            }
        }

        public SftpFileAttributes GetLinkAttributes(string path)
        {
            // LSTAT and STAT differ only in the packet type. LSTAT reports on a symbolic link
            // itself, while STAT follows it.
            return this.StatPath(path, PacketEnum.SSH_FXP_LSTAT);
        }

        public SftpFileAttributes GetAttributes(string path)
        {
            return this.StatPath(path, PacketEnum.SSH_FXP_STAT);
        }

        public void RemoveFile(string filename)
        {
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqjk(filename, this.encoding);
            this.SendMessage(PacketEnum.SSH_FXP_REMOVE, id, writer.prqiv(), filename);
            this.ExpectStatusOk(id);
        }

        private SftpFileAttributes StatPath(string path, PacketEnum packetType)
        {
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqjk(path, this.encoding);
            this.SendMessage(packetType, id, writer.prqiv(), path);
            SftpPacket packet = this.ReceiveMessage(id, PacketEnum.SSH_FXP_ATTRS);
            dlxdj reader = new dlxdj(packet.data);
            if (packet.type == PacketEnum.SSH_FXP_ATTRS)
            {
                return this.ReadAttributes(reader);
            }
            else
            {
                uint code = reader.lnxcm();
                throw new SftpException(reader.lnxct() > 0 ? reader.lnxcr() : string.Empty, code);
            }
        }

        public void CreateSymbolicLink(string source, string destination)
        {
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            // The destination is written before the source.
            writer.prqjk(destination, this.encoding);
            writer.prqjk(source, this.encoding);
            this.SendMessage(PacketEnum.SSH_FXP_SYMLINK, id, writer.prqiv(), source + "|" + destination);
            this.ExpectStatusOk(id);
        }

        public string ReadLink(string filename)
        {
            uint id = this.NextRequestId();
            dlxdk writer = new dlxdk();
            writer.prqjk(filename, this.encoding);
            this.SendMessage(PacketEnum.SSH_FXP_READLINK, id, writer.prqiv(), filename);
            SftpPacket packet = this.ReceiveMessage(id, PacketEnum.SSH_FXP_NAME);
            dlxdj reader = new dlxdj(packet.data);
            if (packet.type == PacketEnum.SSH_FXP_NAME)
            {
                if (reader.lnxcm() != 1)
                {
                    throw new IOException("The server sent an invalid SSH_FXP_NAME packet.");
                }
                return reader.lnxcq(this.encoding);
            }
            else
            {
                uint code = reader.lnxcm();
                throw new SftpException(reader.lnxct() > 0 ? reader.lnxcr() : string.Empty, code);
            }
        }

        /// <summary>
        /// Reads every entry before closing the handle. If ReadDirectory throws, CloseHandle is not
        /// reached.
        /// </summary>
        public List<ListEntry> ListDirectory(string path)
        {
            byte[] handle = this.OpenDirectory(path);
            List<ListEntry> entries = this.ReadDirectory(handle, path);
            this.CloseHandle(handle);
            return entries;
        }

        private List<ListEntry> ReadDirectory(byte[] b, string filename)
        {
            List<ListEntry> list = new List<ListEntry>();
            // Sends one READDIR per pass and appends the entries from each NAME reply, until the
            // server answers with a STATUS.
            while (true)
            {
                uint id = this.NextRequestId();
                dlxdk writer = new dlxdk();
                writer.prqji(b, 0, b.Length);
                this.SendMessage(PacketEnum.SSH_FXP_READDIR, id, writer.prqiv(), filename);
                SftpPacket packet = this.ReceiveMessage(id, PacketEnum.SSH_FXP_NAME);
                dlxdj reader = new dlxdj(packet.data);
                if (packet.type != PacketEnum.SSH_FXP_NAME)
                {
                    uint code = reader.lnxcm();
                    string message = reader.lnxct() > 0 ? reader.lnxcr() : string.Empty;
                    // Status 1 is end of file in SFTP version 3. It ends the listing and returns
                    // what has been gathered, while any other code throws.
                    if (code != 1)
                    {
                        throw new SftpException(message, code);
                    }
                    return list;
                }
                uint num = reader.lnxcm();
                string message2 = "";
                while (num > 0)
                {
                    // Builds the entry path by trimming trailing slashes from the directory and
                    // appending the name. For example, "/home/" and "a.txt" give "/home/a.txt",
                    // and "/" gives "/a.txt".
                    ListEntry item = new ListEntry(filename.TrimEnd(new char[] { '/' }) + "/" + reader.lnxcq(this.encoding), reader.lnxcq(this.encoding),
                        this.ReadAttributes(reader));
                    list.Add(item);
                    message2 = message2 + "\r\n" + item.LongEntry;
                    num--;
                }
            }
        }
        #endregion methods
    } 
}
