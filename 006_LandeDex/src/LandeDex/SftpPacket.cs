using Trilead.SSH.sftp;

namespace LandeDex
{
    internal class SftpPacket
    {
        #region fields
        internal uint requestId;
        internal Trilead.SSH.sftp.PacketEnum type;
        internal byte[] data;
        #endregion fields

        #region ctor

        public SftpPacket(byte[] b)
            : this(b, 0, b.Length)
        {
        }

        /// <summary>
        /// Reads the type byte, then a uint (the request id, or the version in a VERSION packet),
        /// then len - 5 bytes of data. len counts from offset and must be at least 5.
        /// </summary>
        public SftpPacket(byte[] buffer, int offset, int len)
        {
            dlxdj reader = new dlxdj(buffer, offset);
            this.type = (PacketEnum)reader.lnxci();
            this.requestId = reader.lnxcm();
            this.data = reader.lnxcj(len - 5);
        }
        #endregion ctor
    } 
}
