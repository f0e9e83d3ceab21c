/*
 * Checks the Udp class over loopback. One test sends datagrams with the blocking, callback and
 * Task-based calls; the other joins and leaves a multicast group. Sockets open on port 0, and
 * Local reads back the chosen port so the peers can address each other.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Sockets
{
    public class UdpTests
    {
        private static readonly System.Net.IPEndPoint Any = new System.Net.IPEndPoint(IPAddress.Loopback, 0);

        private static System.Net.IPEndPoint Local(Udp udp)
        {
            // The port comes from the bound socket, and the address is fixed to loopback so the
            // result compares equal to a datagram's Origin.
            return new System.Net.IPEndPoint(IPAddress.Loopback, ((System.Net.IPEndPoint)udp.Socket.LocalEndPoint).Port);
        }

        [Fact]
        public async Task SendAndReceiveSyncCallbackAndTask()
        {
            using (Udp a = new Udp())
            using (Udp b = new Udp())
            {
                a.Open(Any);
                b.Open(Any);
                a.Send("one", Local(b));
                Datagram datagram = b.Receive(new byte[100]);
                Assert.Equal("one", datagram.ToString());
                Assert.Equal(Local(a), datagram.Origin);

                AutoResetEvent done = new AutoResetEvent(false);
                Datagram received = null;
                b.ReceiveAsync(new byte[100], 0, 100, SocketFlags.None, (u, d, x, s) => { received = d; done.Set(); }, null);
                a.SendAsync(Encoding.ASCII.GetBytes("two"), 0, 3, SocketFlags.None, Local(b), (u, d, x, s) => { }, null);
                Assert.True(done.WaitOne(5000));
                Assert.Equal("two", received.ToString());

                Task<Datagram> receive = b.ReceiveTaskAsync(new byte[100], 0, 100, SocketFlags.None);
                await a.SendTaskAsync(Encoding.ASCII.GetBytes("three"), 0, 5, SocketFlags.None, Local(b));
                Assert.Equal("three", (await receive).ToString());
            }
        }

        [Fact]
        public void JoinAndLeaveMulticastGroupOnLoopback()
        {
            // The group is routed to the loopback interface, so nothing leaves the machine.
            foreach (string command in new[] { "ip link set lo multicast on", "ip route replace 239.255.0.0/16 dev lo src 127.0.0.1" })
            {
                // Each command runs through sh and must exit 0. Changing links and routes needs
                // privileges, so without them the test fails here.
                Process ip = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false });
                ip.WaitForExit();
                Assert.Equal(0, ip.ExitCode);
            }
            IPAddress group = IPAddress.Parse("239.255.7.7");
            using (Udp receiver = new Udp())
            using (Udp sender = new Udp())
            {
                receiver.Open(new System.Net.IPEndPoint(IPAddress.Any, 0));
                // The 2-second timeout makes a Receive with nothing to read throw a
                // SocketException instead of blocking, which the final assertion relies on.
                receiver.SocketOption.ReceiveTimeout = 2000;
                receiver.JoinMulticastGroup(group);
                sender.SocketOption.MulticastInterface = IPAddress.Loopback;
                sender.Open(Any);
                System.Net.IPEndPoint target = new System.Net.IPEndPoint(group, ((System.Net.IPEndPoint)receiver.Socket.LocalEndPoint).Port);
                sender.Send("to the group", target);
                Assert.Equal("to the group", receiver.Receive(new byte[100]).ToString());
                receiver.LeaveMulticastGroup(group);
                sender.Send("after leaving", target);
                // After leaving, the group's datagram is no longer delivered, so Receive times
                // out.
                Assert.Throws<SocketException>(() => receiver.Receive(new byte[100]));
            }
        }
    }
}
