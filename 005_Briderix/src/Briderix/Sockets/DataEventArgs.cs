/*
 * Event arguments pairing a Data segment with the message and user state inherited from
 * UserStateEventArgs.
 */
namespace Briderix.Sockets
{
    public class DataEventArgs : UserStateEventArgs
    {
        private Data _data;

        #region Constructors

        internal DataEventArgs(Data data, string message, object userState) : base(message, userState)
        {
            this.Data = data;
        }

        #endregion

        #region Properties

        public Data Data
        {
            get { return this._data; }
            private set { this._data = value; }
        }

        #endregion

        /// <summary>
        /// Returns the decoded text of the data rather than a description of the event; a null Data
        /// makes this throw.
        /// </summary>
        public override string ToString()
        {
            return this.Data.ToString();
        }
    }
}
