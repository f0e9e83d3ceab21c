/*
 * Received data that also records the endpoint it came from; the base constructor used leaves no
 * delimiter and sets direction In.
 */
namespace Briderix.Sockets
{
    using System.Net;
    using System.Text;

    public class Datagram : Data
    {
        #region Constructors
        
        internal Datagram(byte[] buffer, int offset, int count, Encoding encoding, System.Net.IPEndPoint origin): 
            base(buffer, offset, count, encoding)
        {
            this.Origin = origin;
        }

        #endregion

        #region Fields
        /// <summary>
        /// Readonly, assigned once in the constructor.
        /// </summary>
        public readonly System.Net.IPEndPoint Origin;
        #endregion
    }
}
