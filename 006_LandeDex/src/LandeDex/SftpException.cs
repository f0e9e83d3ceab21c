using System;

namespace LandeDex
{
    /// <summary>
    /// A request the SFTP server answered with a failing status; Status is the server's code.
    /// </summary>
    public class SftpException : Exception
    {
        private readonly uint status;

        internal SftpException(string message, uint status)
            : base(message)
        {
            this.status = status;
        }

        public uint Status
        {
            get
            {
                return this.status;
            }
        }
    }
}
