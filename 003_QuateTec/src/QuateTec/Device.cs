using System;
using System.Net;

namespace QuateTec
{
    /// <summary>
    /// Represents a device.
    /// </summary>
    [Serializable]
    public class Device
    {
        /// <summary>
        /// Initializes a new instance of the Device with unknown SNMP and Ping status.
        /// </summary>
        /// <param name="endpoint">The end point of the device.</param>
        public Device(IPEndPoint endpoint)
        {
            // Community defaults to "public" and Version and Transport to their default enum
            // values unless set later.
            EndPoint = endpoint;
            SnmpStatus = DeviceStatus.Unknown;
            PingStatus = DeviceStatus.Unknown;
        }

        internal Device(IPEndPoint endpoint, DeviceStatus snmpStatus, DeviceStatus pingStatus)
        {
            EndPoint = endpoint;
            SnmpStatus = snmpStatus;
            PingStatus = pingStatus;
        }

        /// <summary>
        /// Used by SNMP discovery so a found device keeps the version, community and transport that
        /// reached it, for later status updates.
        /// </summary>
        internal Device(IPEndPoint endpoint, DeviceStatus snmpStatus, DeviceStatus pingStatus, SnmpVersion version, string community, Transport transport)
        {
            EndPoint = endpoint;
            SnmpStatus = snmpStatus;
            PingStatus = pingStatus;
            Version = version;
            Community = community;
            Transport = transport;
        }

        /// <summary>
        /// The end point of the device.
        /// </summary>
        public IPEndPoint EndPoint
        {
            get;
            internal set;
        }

        /// <summary>
        /// The SNMP status of the device.
        /// </summary>
        public DeviceStatus SnmpStatus
        {
            get;
            set;
        }

        /// <summary>
        /// The Ping Status of the device.
        /// </summary>
        public DeviceStatus PingStatus
        {
            get;
            set;
        }

        /// <summary>
        /// The SNMP version to communicate with device.
        /// </summary>
        public SnmpVersion Version;

        /// <summary>
        /// The SNMP community name to communicate with device.
        /// </summary>
        public string Community = "public";

        /// <summary>
        /// The transport protocol to communicate with device.
        /// </summary>
        public Transport Transport;

        /// <summary>
        /// You can attach an object to a device, so it will be returned when devices are discovered.
        /// </summary>
        public object Tag;
    }
}
