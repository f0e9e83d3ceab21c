/*
 * These tests check SNMP device discovery against an agent running in the test process. StartAgent
 * loads the agent's variable list, always adds sysUpTime with zero ticks, and answers each request
 * with the agent's own response. The first test scans three loopback addresses, checks the
 * progress events, and then updates the status of known devices. The second reads ARP table rows
 * over versions one and two. The third aborts a scan from its first progress event. Agents are
 * closed in finally so their sockets are released.
 */
using System.Collections.Generic;
using System.Net;
using QuateTec;
using QuateTec.SimpleType;
using Xunit;

namespace Briderix.Tests.Mib
{
    public class DevicesTests
    {
        /// <summary>
        /// Starts the library's Agent on a loopback address, answering from its Variables with the
        /// given community.
        /// </summary>
        private static Agent StartAgent(System.Net.IPEndPoint localEP, params Variable[] variables)
        {
            Agent agent = new Agent();
            foreach (Variable variable in variables)
                agent.Variables.Add(variable);
            agent.Variables.Add(new Variable("1.3.6.1.2.1.1.3.0", new TimeTicks(0)));
            // The callback sends the response built from Variables back to request.Origin.
            agent.Start((a, request, state) => a.Send(a.CreateResponse(request), request.Origin), localEP, false, null);
            return agent;
        }

        [Fact]
        public void DiscoverAndUpdateSnmp()
        {
            // Discovery probes port 161 of each address; the agent stands on the middle one.
            Agent agent = StartAgent(new System.Net.IPEndPoint(IPAddress.Parse("127.0.9.2"), 161));
            try
            {
                using (Devices devices = new Devices())
                {
                    List<DeviceProgressEventArgs> progress = new List<DeviceProgressEventArgs>();
                    devices.Progress += (sender, e) => progress.Add(e);
                    List<Device> found = devices.DiscoverSnmp(SnmpVersion.Two, "public", "127.0.9.1-3", 300, Transport.UDP, null);

                    Device device = Assert.Single(found);
                    Assert.Equal(new System.Net.IPEndPoint(IPAddress.Parse("127.0.9.2"), 161), device.EndPoint);
                    Assert.Equal(DeviceStatus.Up, device.SnmpStatus);
                    Assert.Equal(new[] { 0, 1, 2 }, progress.ConvertAll(e => e.Index).ToArray());
                    Assert.Equal(3, progress[2].Count);
                    // The event for .1 has no CurrentDevice because nothing answers there. The
                    // event for .2 carries the same Device object that discovery returned.
                    Assert.Null(progress[0].CurrentDevice);
                    Assert.Same(device, progress[1].CurrentDevice);

                    List<Device> known = new List<Device> { new Device(device.EndPoint), new Device(new System.Net.IPEndPoint(IPAddress.Parse("127.0.9.3"), 161)) };
                    // UpdateSnmpStatus writes into the given Device objects in place. The agent's
                    // address comes back Up and .3, where no agent listens, comes back Down.
                    devices.UpdateSnmpStatus(known, 300);
                    Assert.Equal(new[] { DeviceStatus.Up, DeviceStatus.Down }, known.ConvertAll(d => d.SnmpStatus).ToArray());
                }
            }
            finally
            {
                agent.Close();
            }
        }

        [Theory]
        [InlineData(SnmpVersion.One)]
        [InlineData(SnmpVersion.Two)]
        public void DevicesFromArpTables(SnmpVersion version)
        {
            // atNetAddress (at.1.1.3) and ipNetToMediaNetAddress (ip.22.1.3) rows, one address in both.
            Agent agent = StartAgent(new System.Net.IPEndPoint(IPAddress.Loopback, 0),
                new Variable("1.3.6.1.2.1.3.1.1.3.1.1.10.0.0.1", new IpAddress("10.0.0.1")),
                new Variable("1.3.6.1.2.1.3.1.1.3.1.1.10.0.0.2", new IpAddress("10.0.0.2")),
                new Variable("1.3.6.1.2.1.4.22.1.3.1.10.0.0.2", new IpAddress("10.0.0.2")),
                new Variable("1.3.6.1.2.1.4.22.1.3.1.10.0.0.3", new IpAddress("10.0.0.3")));
            try
            {
                using (Devices devices = new Devices())
                {
                    // The agent was bound to port 0, so its real port is read from its socket.
                    System.Net.IPEndPoint target = (System.Net.IPEndPoint)agent.Socket.LocalEndPoint;
                    List<Device> found = devices.GetDevicesFromARPTables(version, "public", null, 1000, target, new System.Net.IPEndPoint(IPAddress.Loopback, 0), false);
                    Assert.Equal(new[] { "10.0.0.1:161", "10.0.0.2:161", "10.0.0.3:161" }, found.ConvertAll(d => d.EndPoint.ToString()).ToArray());
                }
            }
            finally
            {
                agent.Close();
            }
        }

        [Fact]
        public void AbortStopsDiscovery()
        {
            using (Devices devices = new Devices())
            {
                List<DeviceProgressEventArgs> progress = new List<DeviceProgressEventArgs>();
                devices.Progress += (sender, e) =>
                {
                    progress.Add(e);
                    // Aborting from inside the handler stops the 100-address scan after one more
                    // event. That second event is marked Aborted and still reports the full Count
                    // of 100. Nothing answers in this range, so the result is empty.
                    devices.Abort();
                };
                List<Device> found = devices.DiscoverSnmp(SnmpVersion.Two, "public", "127.0.9.1-100", 100, Transport.UDP, null);
                Assert.Empty(found);
                Assert.Equal(2, progress.Count);
                Assert.True(progress[1].Aborted);
                Assert.Equal(100, progress[1].Count);
            }
        }
    }
}
