/*
 * Splits one raw SFTP reply into its type byte, its four-byte request id and the remaining bytes
 * as payload. The one-argument constructor parses an entire array.
 */
using Trilead.SSH.sftp;

namespace LandeDex
{
    internal class ResponsePacket
    {
        #region fields
        internal uint requestId;
        internal Trilead.SSH.sftp.PacketEnum Type;
        internal byte[] Payload;
        #endregion fields

        #region ctor

        public ResponsePacket(byte[] b)
            : this(b, 0, b.Length)
        {
        }

        public ResponsePacket(byte[] buffer, int offset, int len)
        {
            PacketReader reader = new PacketReader(buffer, offset);
            this.Type = (PacketEnum)reader.ReadByte();
            this.requestId = reader.ReadUInt32();
            // The 5 covers the type byte and the id, so a 20-byte packet leaves a 15-byte payload.
            this.Payload = reader.ReadRaw(len - 5);
        }
        #endregion ctor
    } 
}
