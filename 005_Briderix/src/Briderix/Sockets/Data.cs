/*
 * Wraps a window of a byte buffer together with the encoding used to turn it into text, an
 * optional delimiter, and whether the bytes came in or went out.
 */
namespace Briderix.Sockets
{
    using System;
    using System.Text;

    public class Data : Segment
    {
        /// <summary>
        /// All three fields are set once by the constructor; private setters keep them read-only to
        /// callers.
        /// </summary>
        private DataDirection _direction;
        private Encoding _encoding;
        private byte[] _delimiter;

		#region Properties

        public DataDirection Direction
        {
            get { return this._direction; }
            private set { this._direction = value; }
        }

        public Encoding Encoding
        {
            get { return this._encoding; }
            private set { this._encoding = value; }
        }

        public byte[] Delimiter
        {
            get { return this._delimiter; }
            private set { this._delimiter = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The shorter overloads chain down to the full constructor: default encoding, no delimiter
        /// and direction In unless given.
        /// </summary>
        internal Data(byte[] buffer, int offset, int count)
            : this(buffer, offset, count, Encoding.Default)
        {
        }

        internal Data(byte[] buffer, int offset, int count, Encoding encoding)
            : this(buffer, offset, count, encoding, null, DataDirection.In)
        {
        }

        internal Data(byte[] buffer, int offset, int count, Encoding encoding, byte[] delimiter, DataDirection direction)
            : base(buffer, offset, count)
        {
            this.Encoding = encoding;
            this.Delimiter = delimiter;
            this.Direction = direction;
        }

        #endregion

        /// <summary>
        /// Decodes only Count bytes starting at Offset, not the whole Buffer; a null Encoding makes
        /// this throw.
        /// </summary>
        public override string ToString()
        {
            return this.Encoding.GetString(this.Buffer, this.Offset, this.Count);
        }
    }
}
