using System;

namespace LandeDex
{
    /// <summary>
    /// The attributes of a remote file as SFTP version 3 carries them. A Size of -1 is not set.
    /// </summary>
    public class SftpFileAttributes
    {
        private long size = -1L;
        private uint userId;
        private uint groupId;
        private uint permissions;
        private DateTime accessTime;
        private DateTime modifyTime;

        public long Size { get { return size; } set { size = value; } }
        public uint UserId { get { return userId; } set { userId = value; } }
        public uint GroupId { get { return groupId; } set { groupId = value; } }
        public uint Permissions { get { return permissions; } set { permissions = value; } }
        public DateTime AccessTime { get { return accessTime; } set { accessTime = value; } }
        public DateTime ModifyTime { get { return modifyTime; } set { modifyTime = value; } }

        /// <summary>
        /// The permissions as 'ls -l' shows them, for example "drwxr-xr-x".
        /// </summary>
        public string GetSymbolicPermissions
        {
            get
            {
                const string letters = "rwxrwxrwx";
                char[] text = new char[10];
                uint type = permissions & 0xF000;
                text[0] = (type == 0x4000) ? 'd' : (type == 0xA000) ? 'l' : '-';
                for (int i = 0; i < 9; i++)
                {
                    text[i + 1] = ((permissions & (1u << (8 - i))) != 0) ? letters[i] : '-';
                }
                return new string(text);
            }
        }
    }
}
