using System.IO;
using System.Text;

// Builds the payload of an SFTP packet from big-endian fields
internal class PacketWriter {
    private readonly MemoryStream data = new MemoryStream();

    internal void WriteUInt32(uint value) {
        data.WriteByte((byte) (value >> 24));
        data.WriteByte((byte) (value >> 16));
        data.WriteByte((byte) (value >> 8));
        data.WriteByte((byte) value);
    }
    internal void WriteInt32(int value) {
        WriteUInt32((uint) value);
    }
    internal void WriteInt64(long value) {
        WriteUInt32((uint) (value >> 32));
        WriteUInt32((uint) value);
    }
    /// <summary>
    /// A uint32 length followed by the bytes, the SSH string form.
    /// </summary>
    internal void WriteBytes(byte[] buffer, int offset, int length) {
        WriteUInt32((uint) length);
        data.Write(buffer, offset, length);
    }
    internal void WriteString(string value, Encoding encoding) {
        byte[] bytes = encoding.GetBytes(value);
        WriteBytes(bytes, 0, bytes.Length);
    }
    internal void WriteRaw(byte[] bytes) {
        data.Write(bytes, 0, bytes.Length);
    }
    internal byte[] ToArray() {
        return data.ToArray();
    }
}
