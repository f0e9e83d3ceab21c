using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Pinger = Briderix.Sockets.Ping;
using PingStatus = Briderix.Sockets.Ping.Status;

namespace QuateTec
{
    /// <summary>
    /// Enables you to discover/update SNMP and Ping Devices, and retrieve devices from ARP tables.
    /// </summary>
    public class Devices : Briderix.Sockets.ComponentBase
    {
        /// <summary>
        /// Written by Abort from another thread while an operation loop polls it, so it is
        /// volatile; each loop clears it on exit so the next call starts unaborted.
        /// </summary>
        private volatile bool isAborted;
        /// <summary>
        /// Set on entry and cleared in a finally block by every operation, so Abort only has an
        /// effect while one is running.
        /// </summary>
        private bool isOperating;

        /// <summary>
        /// Occurs when a device is discovered/updated/deleted, or the progress in an operation having multiple devices has been changed.
        /// </summary>
        public event EventHandler<DeviceProgressEventArgs> Progress;

        /// <summary>
        /// Initializes a new instance of the Devices.
        /// </summary>
        public Devices()
        {
        }

        /// <summary>
        /// Aborts/Stops executing operations.
        /// </summary>
        public void Abort()
        {
            // An Abort between operations is ignored, so a stale flag never cancels the next call
            // at its first step.
            if (isOperating)
            {
                isAborted = true;
            }
        }

        /// <summary>
        /// Discovers devices via their SNMP agents.
        /// The method blocks the current thread.
        /// </summary>
        /// <returns>Returns the discovered devices as a list.</returns>
        /// <param name="version">The SNMP version.</param>
        /// <param name="community">The SNMP community name.</param>
        /// <param name="ipAddressRange">The range of IP addresses.<para/>
        /// Example: 192.168.1.1-200
        /// </param>
        /// <param name="timeout">The amount of time in milliseconds that the engine will wait for a reponse.</param>
        /// <param name="transport">The transport protocol, such as UDP or DTLS.</param>
        /// <param name="clientCertificateChain">The collection of client certificates for DTLS authentication.</param>
        public List<Device> DiscoverSnmp(SnmpVersion version, string community, string ipAddressRange, int timeout, Transport transport, X509Certificate2Collection clientCertificateChain)
        {
            if (ipAddressRange == null)
            {
                throw new ArgumentNullException("ipAddressRange");
            }

            // The parsed range drives both the addresses walked and the local socket family chosen
            // below.
            AddressRange ar = AddressRange.Parse(ipAddressRange);

            // The local wildcard address follows the family of the low address, so an IPv4 range
            // binds IPAddress.Any and an IPv6 range binds IPAddress.IPv6Any, both on an ephemeral
            // port.
            return DiscoverSnmp(version, community, timeout, ar, new IPEndPoint(ar.Low.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0), transport, clientCertificateChain);
        }

        /// <summary>
        /// Discovers devices via their SNMP agents.
        /// The method blocks the current thread.
        /// </summary>
        /// <returns>Returns the discovered devices as a list.</returns>
        /// <param name="version">The SNMP version.</param>
        /// <param name="community">The SNMP community name.</param>
        /// <param name="lowIP">The low IP address of the range.</param>
        /// <param name="highIP">The high IP address of the range.</param>
        /// <param name="timeout">The amount of time in milliseconds that the engine will wait for a reponse.</param>
        /// <param name="transport">The transport protocol, such as UDP or DTLS.</param>
        /// <param name="clientCertificateChain">The collection of client certificates for DTLS authentication.</param>
        public List<Device> DiscoverSnmp(SnmpVersion version, string community, IPAddress lowIP, IPAddress highIP, int timeout, Transport transport, X509Certificate2Collection clientCertificateChain)
        {
            if (lowIP == null)
            {
                throw new ArgumentNullException("lowIP");
            }
            if (highIP == null)
            {
                throw new ArgumentNullException("highIP");
            }
            // The range and the local socket must share one family; a mixed pair is rejected
            // before any socket is opened.
            if (lowIP.AddressFamily != highIP.AddressFamily)
            {
                throw new ArgumentException("Range addresses must be within the same IPv4/IPv6 address family.", "highIP");
            }

            AddressRange ar = new AddressRange(lowIP, highIP);

            return DiscoverSnmp(version, community, timeout, ar, new IPEndPoint(ar.Low.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0), transport, clientCertificateChain);
        }

        /// <summary>
        /// Discovers devices using ICMP - Ping.
        /// The method blocks the current thread.
        /// </summary>
        /// <returns>Returns the discovered devices as a list.</returns>
        /// <param name="ipAddressRange">The range of IP addresses.<para/>
        /// Example: 192.168.1.1-200
        /// </param>
        /// <param name="timeout">The amount of time in milliseconds that the engine will wait for a reponse.</param>
        public List<Device> DiscoverPing(string ipAddressRange, int timeout)
        {
            if (ipAddressRange == null)
            {
                throw new ArgumentNullException("ipAddressRange");
            }

            AddressRange ar = AddressRange.Parse(ipAddressRange);

            // Binds the ICMP socket to the wildcard of the range's family, as the SNMP overload
            // does.
            return DiscoverPing(ar, timeout, ar.Low.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any);
        }

        /// <summary>
        /// Discovers devices using ICMP - Ping.
        /// The method blocks the current thread.
        /// </summary>
        /// <returns>The discovered devices as a list.</returns>
        /// <param name="lowIP">The low IP address of the range.</param>
        /// <param name="highIP">The high IP address of the range.</param>
        /// <param name="timeout">The amount of time in milliseconds that the engine will wait for a reponse.</param>
        public List<Device> DiscoverPing(IPAddress lowIP, IPAddress highIP, int timeout)
        {
            if (lowIP == null)
            {
                throw new ArgumentNullException("lowIP");
            }
            if (highIP == null)
            {
                throw new ArgumentNullException("highIP");
            }
            if (lowIP.AddressFamily != highIP.AddressFamily)
            {
                throw new ArgumentException("Range addresses must be within the same IPv4/IPv6 address family.", "highIP");
            }

            AddressRange ar = new AddressRange(lowIP, highIP);

            return DiscoverPing(ar, timeout, ar.Low.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any);
        }

        /// <summary>
        /// Retrieves devices from their ARP abstract tables.
        /// The method blocks the current thread.
        /// </summary>
        /// <returns>Returns the retrieved devices as a list.</returns>
        /// <param name="version">The SNMP version.</param>
        /// <param name="community">The SNMP community name.</param>
        /// <param name="security">The SNMPv3 security parameters.</param>
        /// <param name="timeout">The amount of time in milliseconds that the engine will wait for a reponse.</param>
        /// <param name="target">The target device to tell the engine to retrieve devices from its ARP tables.</param>
        public List<Device> GetDevicesFromARPTables(SnmpVersion version, string community, Security security, int timeout, IPEndPoint target)
        {
            // Defaults to an IPv6 wildcard socket in dual mode, so both IPv4 and IPv6 targets can
            // be reached.
            return GetDevicesFromARPTables(version, community, security, timeout, target, new IPEndPoint(IPAddress.IPv6Any, 0), true);
        }

        /// <summary>
        /// Retrieves devices from their ARP abstract tables.
        /// The method blocks the current thread.
        /// </summary>
        /// <returns>Returns the retrieved devices as a list.</returns>
        /// <param name="version">The SNMP version.</param>
        /// <param name="community">The SNMP community name.</param>
        /// <param name="security">The SNMPv3 security parameters.</param>
        /// <param name="timeout">The amount of time in milliseconds that the engine will wait for a reponse.</param>
        /// <param name="target">The target device to tell the engine to retrieve devices from its ARP tables.</param>
        /// <param name="localEP">The local EndPoint to bind.</param>
        /// <param name="dualMode">Whether to support both IPv4 and IPv6 addresses/EndPoints or not.</param>
        public List<Device> GetDevicesFromARPTables(SnmpVersion version, string community, Security security, int timeout, IPEndPoint target, IPEndPoint localEP, bool dualMode)
        {
            try
            {
                // Set before the argument checks so the finally block always resets it, even when
                // a check throws.
                isOperating = true;

                if (target == null)
                {
                    throw new ArgumentNullException("target");
                }
                if (localEP == null)
                {
                    throw new ArgumentNullException("localEP");
                }
                // Outside dual mode a socket of one family cannot reach a target of the other.
                if (!dualMode && (target.AddressFamily != localEP.AddressFamily))
                {
                    throw new ArgumentException("Address family of target does not match address family of socket.", "target");
                }

                // Keyed by address so an entry listed in more than one table yields a single
                // device.
                Dictionary<IPAddress, Device> dic = new Dictionary<IPAddress, Device>();

                VariableList atNetAddressVL = null;
                VariableList ipNetToMediaNetAddressVL = null;
                VariableList ipNetToPhysicalNetAddressVL = null;

                StringBuilder sb = new StringBuilder();
                // Collects one line per failed table; it is thrown only when all three tables
                // fail.
                sb.AppendLine("No table could be retrieved due to:");

                using (Manager man = new Manager())
                {
                    using (SnmpSocket socket = new SnmpSocket(man, localEP, dualMode))
                    {
                        socket.ReceiveTimeout = timeout;

                        // Version one walks without the trailing argument of 10 passed in the
                        // other branch.
                        if (version == SnmpVersion.One)
                        {
                            try
                            {
                                atNetAddressVL = socket.Walk(man.Mib.GetByNodeName(NodeName.atNetAddress).Oid, version, community, security, target, 3);
                            }
                            catch (Exception ex)
                            {
                                // Failures are told apart by searching the exception message for
                                // the status name; any other failure of the first walk is rethrown
                                // and aborts the whole call.
                                if (ex.Message.Contains(ErrorStatus.NoAccess.ToString()))
                                {
                                    sb.AppendLine("atTable could not be retrieved due to ErrorStatus.NoAccess.");
                                }
                                else if (ex.Message.Contains(ErrorStatus.NoSuchName.ToString()))
                                {
                                    sb.AppendLine("atTable could not be retrieved due to ErrorStatus.NoSuchName.");
                                }
                                else
                                {
                                    throw;
                                }
                            }

                            // Checked between walks, because each walk can block for the full
                            // timeout and retries.
                            if (isAborted)
                            {
                                isAborted = false;
                                return new List<Device>();
                            }

                            try
                            {
                                // Unlike the first walk, a failure here with any other message is
                                // dropped without a note, and the table simply stays null.
                                ipNetToMediaNetAddressVL = socket.Walk(man.Mib.GetByNodeName(NodeName.ipNetToMediaNetAddress).Oid, version, community, security, target, 3);
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.Contains(ErrorStatus.NoAccess.ToString()))
                                {
                                    sb.AppendLine("ipNetToMediaTable could not be retrieved due to ErrorStatus.NoAccess.");
                                }
                                else if (ex.Message.Contains(ErrorStatus.NoSuchName.ToString()))
                                {
                                    sb.AppendLine("ipNetToMediaTable could not be retrieved due to ErrorStatus.NoSuchName.");
                                }
                            }

                            if (isAborted)
                            {
                                isAborted = false;
                                return new List<Device>();
                            }

                            try
                            {
                                ipNetToPhysicalNetAddressVL = socket.Walk("1.3.6.1.2.1.4.35.1.3", version, community, security, target, 3);
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.Contains(ErrorStatus.NoAccess.ToString()))
                                {
                                    sb.AppendLine("ipNetToPhysicalTable could not be retrieved due to ErrorStatus.NoAccess.");
                                }
                                else if (ex.Message.Contains(ErrorStatus.NoSuchName.ToString()))
                                {
                                    sb.AppendLine("ipNetToPhysicalTable could not be retrieved due to ErrorStatus.NoSuchName.");
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // The extra argument of 10 is passed only for versions other than
                                // one.
                                atNetAddressVL = socket.Walk(man.Mib.GetByNodeName(NodeName.atNetAddress).Oid, version, community, security, target, 3, 10);
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.Contains(ErrorStatus.NoAccess.ToString()))
                                {
                                    sb.AppendLine("atTable could not be retrieved due to ErrorStatus.NoAccess.");
                                }
                                else if (ex.Message.Contains(ErrorStatus.NoSuchName.ToString()))
                                {
                                    sb.AppendLine("atTable could not be retrieved due to ErrorStatus.NoSuchName.");
                                }
                                else
                                {
                                    throw;
                                }
                            }

                            if (isAborted)
                            {
                                isAborted = false;
                                return new List<Device>();
                            }

                            try
                            {
                                ipNetToMediaNetAddressVL = socket.Walk(man.Mib.GetByNodeName(NodeName.ipNetToMediaNetAddress).Oid, version, community, security, target, 3, 10);
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.Contains(ErrorStatus.NoAccess.ToString()))
                                {
                                    sb.AppendLine("ipNetToMediaTable could not be retrieved due to ErrorStatus.NoAccess.");
                                }
                                else if (ex.Message.Contains(ErrorStatus.NoSuchName.ToString()))
                                {
                                    sb.AppendLine("ipNetToMediaTable could not be retrieved due to ErrorStatus.NoSuchName.");
                                }
                            }

                            if (isAborted)
                            {
                                isAborted = false;
                                return new List<Device>();
                            }

                            try
                            {
                                ipNetToPhysicalNetAddressVL = socket.Walk("1.3.6.1.2.1.4.35.1.3", version, community, security, target, 3, 10);
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.Contains(ErrorStatus.NoAccess.ToString()))
                                {
                                    sb.AppendLine("ipNetToPhysicalTable could not be retrieved due to ErrorStatus.NoAccess.");
                                }
                                else if (ex.Message.Contains(ErrorStatus.NoSuchName.ToString()))
                                {
                                    sb.AppendLine("ipNetToPhysicalTable could not be retrieved due to ErrorStatus.NoSuchName.");
                                }
                            }
                        }
                    }
                }

                // An empty but successful walk leaves a non-null list, so this throws only when
                // every walk failed.
                if ((atNetAddressVL == null) && (ipNetToMediaNetAddressVL == null) && (ipNetToPhysicalNetAddressVL == null))
                {
                    throw new Exception(sb.ToString().TrimEnd());
                }

                List<Variable> totalVL = new List<Variable>();
                if (atNetAddressVL != null)
                {
                    // Tables are merged in order, so an address from atTable is kept before later
                    // duplicates are skipped.
                    totalVL.AddRange(atNetAddressVL.Values);
                }
                if (ipNetToMediaNetAddressVL != null)
                {
                    totalVL.AddRange(ipNetToMediaNetAddressVL.Values);
                }
                if (ipNetToPhysicalNetAddressVL != null)
                {
                    totalVL.AddRange(ipNetToPhysicalNetAddressVL.Values);
                }

                foreach (Variable v in totalVL)
                {
                    // An abort during merging still returns the devices gathered so far, unlike
                    // the empty list returned during the walks.
                    if (isAborted)
                    {
                        isAborted = false;
                        return new List<Device>(dic.Values);
                    }

                    try
                    {
                        // Values that do not format as an IP address throw and are skipped by the
                        // empty catch below.
                        IPAddress ip = IPAddress.Parse(v.FormatValue());
                        if (dic.ContainsKey(ip))
                        {
                            continue;
                        }

                        // Every device is given port 161 and unknown SNMP and Ping status,
                        // whichever table listed it.
                        dic.Add(ip, new Device(new IPEndPoint(ip, 161), DeviceStatus.Unknown, DeviceStatus.Unknown));
                    }
                    catch (Exception)
                    {
                    }
                }

                return new List<Device>(dic.Values);
            }
            finally
            {
                isOperating = false;
            }
        }

        /// <summary>
        /// Updates SNMP status of the devices.
        /// The method blocks the current thread.
        /// </summary>
        /// <returns>Returns the updated devices as a list.</returns>
        /// <param name="devices">The devices to update.</param>
        /// <param name="timeout">The amount of time in milliseconds that the engine will wait for a reponse.</param>
        public List<Device> UpdateSnmpStatus(List<Device> devices, int timeout)
        {
            // Defaults to a dual-mode IPv6 wildcard socket and no client certificates, so DTLS
            // devices are marked InvalidInterface.
            return UpdateSnmpStatus(devices, new IPEndPoint(IPAddress.IPv6Any, 0), true, timeout, null);
        }

        /// <summary>
        /// Updates SNMP status of the devices.
        /// The method blocks the current thread.
        /// </summary>
        /// <returns>Returns the updated devices as a list.</returns>
        /// <param name="devices">The devices to update.</param>
        /// <param name="localEP">The local EndPoint to bind.</param>
        /// <param name="dualMode">Whether to support both IPv4 and IPv6 addresses/EndPoints or not.</param>
        /// <param name="timeout">The amount of time in milliseconds that the engine will wait for a reponse.</param>
        /// <param name="clientCertificateChain">The collection of client certificates for DTLS authentication.</param>
        public List<Device> UpdateSnmpStatus(List<Device> devices, IPEndPoint localEP, bool dualMode, int timeout, X509Certificate2Collection clientCertificateChain)
        {
            try
            {
                isOperating = true;

                // Two managers and sockets are kept open for the whole list, so each device is
                // queried over its own transport without reopening sockets.
                using (Manager manUdp = new Manager())
                {
                    using (Manager manDtls = new Manager())
                    {
                        manDtls.Transport = Transport.DTLS;

                        // Accepts a server certificate only when the handshake reports no policy
                        // errors.
                        manDtls.ValidationCallback = RemoteCertificateValidationCallback;
                        manDtls.ClientCertificateChain = clientCertificateChain;

                        using (SnmpSocket socketUdp = new SnmpSocket(manUdp, localEP, dualMode))
                        {
                            // Without certificates no DTLS socket can be opened; DTLS devices are then
                            // marked InvalidInterface below, and the socket is never used.
                            using (SnmpSocket socketDtls = clientCertificateChain == null ? null : new SnmpSocket(manDtls, localEP, dualMode))
                            {
                                socketUdp.ReceiveTimeout = timeout;
                                if (socketDtls != null)
                                    socketDtls.ReceiveTimeout = timeout;

                                // One request is reused for every device; version and community
                                // are overwritten per device before sending.
                                GetMessage request = new GetMessage();
                                request.Variables.Add(manUdp.Mib.CreateVariable(NodeName.sysUpTime));

                                int index = -1;
                                foreach (Device device in devices)
                                {
                                    request.Version = device.Version;
                                    request.Community = device.Community;

                                    if (request.Version == SnmpVersion.Three)
                                    {
                                        request.Security.User.Name = "testUsername";
                                    }

                                    index++;

                                    if (isAborted)
                                    {
                                        // The aborted device is reported with no device object and
                                        // is left with its previous status; the same list is
                                        // returned.
                                        RaiseProgress(this, new DeviceProgressEventArgs(index, devices.Count, isAborted, device.EndPoint, null, DeviceOperation.Update));
                                        isAborted = false;
                                        return devices;
                                    }

                                    // A device is marked InvalidInterface, without being
                                    // contacted, when the socket cannot reach its family or when
                                    // it needs DTLS and no certificates were given.
                                    if ((!dualMode && (localEP.AddressFamily != device.EndPoint.Address.AddressFamily)) || ((device.Transport == Transport.DTLS) && (clientCertificateChain == null)))
                                    {
                                        device.SnmpStatus = DeviceStatus.InvalidInterface;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            if (device.Transport == Transport.UDP)
                                            {
                                                socketUdp.GetResponse(request, dualMode && (device.EndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ? new IPEndPoint(ConvertIPv4ToIPv6(device.EndPoint.Address), device.EndPoint.Port) : device.EndPoint);
                                            }
                                            else
                                            {
                                                socketDtls.GetResponse(request, dualMode && (device.EndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ? new IPEndPoint(ConvertIPv4ToIPv6(device.EndPoint.Address), device.EndPoint.Port) : device.EndPoint);
                                            }

                                            // Any response marks the device up; the content of the
                                            // reply is not checked.
                                            device.SnmpStatus = DeviceStatus.Up;
                                        }
                                        catch (Exception)
                                        {
                                            // A timeout or any other failure counts as down.
                                            device.SnmpStatus = DeviceStatus.Down;
                                        }
                                    }

                                    RaiseProgress(this, new DeviceProgressEventArgs(index, devices.Count, isAborted, device.EndPoint, device, DeviceOperation.Update));
                                }
                            }
                        }
                    }
                }

                return devices;
            }
            finally
            {
                isOperating = false;
            }
        }

        /// <summary>
        /// Updates Ping status of the devices.
        /// The method blocks the current thread.
        /// </summary>
        /// <returns>Returns the updated devices as a list.</returns>
        /// <param name="devices">The devices to update.</param>
        /// <param name="timeout">The amount of time in milliseconds that the engine will wait for a reponse.</param>
        public List<Device> UpdatePingStatus(List<Device> devices, int timeout)
        {
            // By default both families get a socket; passing null for either marks devices of that
            // family InvalidInterface.
            return UpdatePingStatus(devices, timeout, IPAddress.Any, IPAddress.IPv6Any);
        }

        /// <summary>
        /// Updates Ping status of the devices.
        /// The method blocks the current thread.
        /// </summary>
        /// <returns>Returns the updated devices as a list.</returns>
        /// <param name="devices">The devices to update.</param>
        /// <param name="timeout">The amount of time in milliseconds that the engine will wait for a reponse.</param>
        /// <param name="localIPv4">The local IPv4 address to bind.</param>
        /// <param name="localIPv6">The local IPv6 address to bind.</param>
        public List<Device> UpdatePingStatus(List<Device> devices, int timeout, IPAddress localIPv4, IPAddress localIPv6)
        {
            try
            {
                isOperating = true;

                IcmpSocket peIPv4 = null;
                IcmpSocket peIPv6 = null;
                if (localIPv4 != null)
                {
                    if (localIPv4.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        throw new ArgumentException("Invalid AddressFamily.", "localIPv4");
                    }
                    peIPv4 = new IcmpSocket(localIPv4, Pinger.Type.System);
                }

                if (localIPv6 != null)
                {
                    if (localIPv6.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        throw new ArgumentException("Invalid AddressFamily.", "localIPv6");
                    }
                    peIPv6 = new IcmpSocket(localIPv6, Pinger.Type.System);
                }

                int index = -1;
                foreach (Device device in devices)
                {
                    index++;

                    if (isAborted)
                    {
                        RaiseProgress(this, new DeviceProgressEventArgs(index, devices.Count, isAborted, device.EndPoint, null, DeviceOperation.Update));
                        isAborted = false;
                        return devices;
                    }

                    if (((device.EndPoint.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) && (peIPv4 == null)) || ((device.EndPoint.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) && (peIPv6 == null)))
                    {
                        device.PingStatus = DeviceStatus.InvalidInterface;
                    }
                    else
                    {
                        // Preset to down so that a failure or exception inside the echo leaves the
                        // device down.
                        device.PingStatus = DeviceStatus.Down;
                        try
                        {
                            // Only the first echo result decides the status; the value 100 is
                            // passed on unchanged to GetEchoes.
                            if ((device.EndPoint.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? peIPv4 : peIPv6).GetEchoes(device.EndPoint.Address, null, 100, timeout, false)[0].Status == PingStatus.Success)
                            {
                                device.PingStatus = DeviceStatus.Up;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    RaiseProgress(this, new DeviceProgressEventArgs(index, devices.Count, isAborted, device.EndPoint, device, DeviceOperation.Update));
                }

                return devices;
            }
            finally
            {
                isOperating = false;
            }
        }

        private List<Device> DiscoverPing(AddressRange range, int timeout, IPAddress localIP)
        {
            try
            {
                isOperating = true;

                List<Device> devices = new List<Device>();

                EchoResult[] pes;
                // One ICMP socket bound to the range's family serves the whole range.
                IcmpSocket pe = new IcmpSocket(localIP, Pinger.Type.System);
                int index = -1;
                foreach (IPAddress remoteIP in range)
                {
                    index++;
                    IPEndPoint ep = new IPEndPoint(remoteIP, 161);

                    if (isAborted)
                    {
                        // range.Count() enumerates the range again for each event, so its cost
                        // grows with the range size.
                        RaiseProgress(this, new DeviceProgressEventArgs(index, range.Count(), isAborted, ep, null, DeviceOperation.DiscoverPing));
                        isAborted = false;
                        return devices;
                    }

                    try
                    {
                        pes = pe.GetEchoes(remoteIP, null, 100, timeout, false);
                        if (pes[0].Status == PingStatus.Success)
                        {
                            // The device takes the address from the echo reply, which may differ
                            // from the probed address, but is given the SNMP port 161.
                            Device device = new Device(new IPEndPoint(pes[0].Address, 161), DeviceStatus.Unknown, DeviceStatus.Up);
                            devices.Add(device);
                            RaiseProgress(this, new DeviceProgressEventArgs(index, range.Count(), isAborted, ep, device, DeviceOperation.DiscoverPing));
                        }
                        else
                        {
                            RaiseProgress(this, new DeviceProgressEventArgs(index, range.Count(), isAborted, ep, null, DeviceOperation.DiscoverPing));
                        }
                    }
                    catch (Exception)
                    {
                        RaiseProgress(this, new DeviceProgressEventArgs(index, range.Count(), isAborted, ep, null, DeviceOperation.DiscoverPing));
                    }
                }

                return devices;
            }
            finally
            {
                isOperating = false;
            }
        }

        private List<Device> DiscoverSnmp(SnmpVersion version, string community, int timeout, AddressRange range, IPEndPoint localEP, Transport transport, X509Certificate2Collection clientCertificateChain)
        {
            try
            {
                isOperating = true;

                List<Device> devices = new List<Device>();

                using (Manager man = new Manager())
                {
                    man.Transport = transport;
                    if (transport == Transport.DTLS)
                    {
                        man.ValidationCallback = RemoteCertificateValidationCallback;
                        man.ClientCertificateChain = clientCertificateChain;
                    }

                    using (SnmpSocket socket = new SnmpSocket(man, localEP))
                    {
                        socket.ReceiveTimeout = timeout;

                        GetMessage request = new GetMessage();
                        request.Version = version;
                        request.Community = community;
                        if (request.Version == SnmpVersion.Three)
                        {
                            request.Security.User.Name = "testUsername";
                        }
                        request.Variables.Add(man.Mib.CreateVariable(NodeName.sysUpTime));

                        int index = -1;
                        foreach (IPAddress remoteIP in range)
                        {
                            index++;
                            // DTLS agents are probed on port 10161 and UDP agents on 161.
                            IPEndPoint ep = new IPEndPoint(remoteIP, transport == Transport.DTLS ? 10161 : 161);

                            if (isAborted)
                            {
                                RaiseProgress(this, new DeviceProgressEventArgs(index, range.Count(), isAborted, ep, null, DeviceOperation.DiscoverSnmp));
                                isAborted = false;
                                return devices;
                            }

                            try
                            {
                                // Any response means a working agent; a timeout or error falls
                                // through to the catch and the address is reported without a
                                // device.
                                socket.GetResponseWithRetries(request, ep, 0, true);
                                Device device = new Device(ep, DeviceStatus.Up, DeviceStatus.Unknown, version, community, transport);
                                devices.Add(device);
                                RaiseProgress(this, new DeviceProgressEventArgs(index, range.Count(), isAborted, ep, device, DeviceOperation.DiscoverSnmp));
                            }
                            catch (Exception)
                            {
                                RaiseProgress(this, new DeviceProgressEventArgs(index, range.Count(), isAborted, ep, null, DeviceOperation.DiscoverSnmp));
                            }
                        }
                    }
                }

                return devices;
            }
            finally
            {
                isOperating = false;
            }
        }

        internal void RaiseProgress(object sender, DeviceProgressEventArgs e)
        {
            EventHandler<DeviceProgressEventArgs> progress = Progress;
            // Progress is copied to a local first so a handler detached on another thread cannot
            // null it between the check and the call.
            RaiseEvent(progress, e, false);
        }

        [Obsolete("The Start method is obsolete for .NET 4.5+, Task.Run should be used instead.")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void Start(WaitCallback worker, object state)
        {
            // Runs the worker on a pool thread, passing the state as the only argument that
            // InvokeWorkerCallback later unpacks.
            ThreadPool.QueueUserWorkItem(ExecuteInvocation, new PendingInvocation(worker, new object[] { state }));
        }

        internal override void OnInvocation(PendingInvocation args)
        {
            (args.Target as WaitCallback)(args.Arguments[0]);
        }

        private bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        private static IPAddress ConvertIPv4ToIPv6(IPAddress iPAddress)
        {
            if (iPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                return iPAddress;
            }

            return IPAddress.Parse("::ffff:" + iPAddress.ToString());
        }
    }
}
