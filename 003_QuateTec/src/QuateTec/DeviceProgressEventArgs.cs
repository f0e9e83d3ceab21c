using System;
using System.Net;

namespace QuateTec
{
    /// <summary>
    /// Contains information for Progress event.
    /// </summary>
    public class DeviceProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Index is zero-based within Count; a null device means the current address gave no
        /// result, or the operation was aborted.
        /// </summary>
        internal DeviceProgressEventArgs(int index, int count, bool aborted, IPEndPoint currentIPEndPoint, Device currentDevice, DeviceOperation operation)
        {
            Index = index;
            Count = count;
            Aborted = aborted;
            CurrentIPEndPoint = currentIPEndPoint;
            CurrentDevice = currentDevice;
            Operation = operation;
        }

        /// <summary>
        /// The zero-based index of the device in the collection of the supplied devices/ips.
        /// </summary>
        public int Index
        {
            get;
            private set;
        }

        /// <summary>
        /// The total count of the existing devices/ips.
        /// </summary>
        public int Count
        {
            get;
            private set;
        }

        /// <summary>
        /// Whether the operation has been aborted.
        /// </summary>
        public bool Aborted
        {
            get;
            private set;
        }

        /// <summary>
        /// The IPEndPoint of the current device being processed.
        /// </summary>
        public IPEndPoint CurrentIPEndPoint
        {
            get;
            private set;
        }

        /// <summary>
        /// The current device being processed.
        /// Null if no device has been discovered yet.
        /// </summary>
        public Device CurrentDevice
        {
            get;
            private set;
        }

        /// <summary>
        /// The operation.
        /// </summary>
        public DeviceOperation Operation
        {
            get;
            private set;
        }
    }
}
