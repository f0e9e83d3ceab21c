/*
 * Decodes an SFTP payload in order, with one cursor that starts at the given offset and moves past
 * each field that is read, so calls must follow the packet's field order. Length-prefixed reads
 * check the bounds and throw IOException on a short packet.
 */
using System;
using System.Text;

// Reads the big-endian fields of an SFTP packet payload in order
internal class PacketReader {
    private readonly byte[] data;
    private int position;

    internal PacketReader(byte[] data): this(data, 0) {
    }
    internal PacketReader(byte[] data, int offset) {
        this.data = data;
        position = offset;
    }
    internal byte ReadByte() {
        return data[position++];
    }
    internal uint ReadUInt32() {
        // Big-endian: the bytes 00 00 01 02 give 258.
        uint value = (uint) ((data[position] << 24) | (data[position + 1] << 16) | (data[position + 2] << 8) | data[position + 3]);
        position += 4;
        return value;
    }
    internal long ReadInt64() {
        long high = ReadUInt32();
        // The low uint widens to long without sign extension, so a high word of 1 and a low word
        // of 5 give 4294967301.
        return (high << 32) | ReadUInt32();
    }
    /// <summary>
    /// A uint32 length followed by that many bytes.
    /// </summary>
    internal byte[] ReadBytes() {
        // A length of 2^31 or more casts to a negative int, which ReadRaw rejects.
        return ReadRaw((int) ReadUInt32());
    }
    internal byte[] ReadRaw(int count) {
        if (count < 0 || count > Remaining()) {
            throw new System.IO.IOException("The SFTP packet is shorter than its fields.");
        }
        byte[] value = new byte[count];
        Array.Copy(data, position, value, 0, count);
        position += count;
        return value;
    }
    internal string ReadString() {
        return ReadString(Encoding.UTF8);
    }
    internal string ReadString(Encoding encoding) {
        return encoding.GetString(ReadBytes());
    }
    internal int Remaining() {
        return data.Length - position;
    }
}
