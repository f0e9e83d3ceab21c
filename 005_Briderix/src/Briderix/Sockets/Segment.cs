namespace Briderix.Sockets
{
    /// <summary>
    /// This class represents a byte array segment.
    /// It consists of the data bytes, and of the
    /// offset and count properties that define the area
    /// of the data bytes that are used.
    /// </summary>
    public class Segment
    {
        /// <summary>
        /// The segment holds the array itself, not a copy, and checks no bounds, so callers must
        /// keep offset plus count within the buffer.
        /// </summary>
        private byte[] buffer;
        private int offset;
        private int count;

        /// <summary>
        /// Gets the buffer consisting of the data bytes.
        /// </summary>
        public byte[] Buffer
        {
            get
            {
                return buffer;
            }
        }

        /// <summary>
        /// Gets the offset from the beginning of the buffer.
        /// </summary>
        public int Offset
        {
            get
            {
                return offset;
            }
        }

        /// <summary>
        /// Gets the count of the bytes in the buffer used starting from the offset.
        /// </summary>
        public int Count
        {
            get
            {
                return count;
            }
        }

        ///<summary>
        /// Initializes a new instance of the <see cref="Segment"/> class
        /// and assigns the supplied initial values to its properties.
        ///</summary>
        public Segment(byte[] buffer, int offset, int count)
        {
            // The buffer is stored as given; later changes to the array show through Buffer.
            this.buffer = buffer;
            this.offset = offset;
            this.count = count;
        }
    }
}
