namespace Briderix.Telnet
{

    /// <summary>The beginning and length of a sequence of bytes in an array.</summary>
    public class Segment
    {
        /// <summary>
        ///    Any holder of an array of bytes.</summary>
        /// <remarks>This library uses it to process buffers of bytes.</remarks>
        public byte[] Buffer { get { return this.buffer; } }
        byte[] buffer;

        /// <summary>The offset into the array.</summary>
        public int Offset { get { return this.offset; } }
        int offset;

        /// <summary>The count of the segment.</summary>
        public int Count { get { return this.count; } }
        int count;

        /// <summary>Construct a new segment given a buffer, offset and count.</summary>
        public Segment(byte[] buffer, int offset, int count)
        {
            // Keeps the array reference itself with no bounds check, so later changes to the array
            // show through Buffer.
            this.buffer = buffer;
            this.offset = offset;
            this.count = count;
        }
    }
}
