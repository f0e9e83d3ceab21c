/*
 * Exercises Manager requests through an SnmpSocket against a TestAgent. It covers Get, GetNext,
 * Set and GetBulk for versions one and two, walking and reading a table whose rows have a two-part
 * index, the error answers each version gives, and a timeout against a socket that never replies.
 * Ask is the shared helper that fills a request and sends it, and the expected values come from
 * the variables TestAgent serves.
 */
using System.Net;
using System.Net.Sockets;
using QuateTec;
using QuateTec.SimpleType;
using Xunit;

namespace Briderix.Tests.Snmp
{
    [Collection("Snmp")]
    public class ManagerTests
    {
        /// <summary>
        /// Sets the version and appends the variables in argument order, so error indexes in the
        /// answer refer to that order. TimeoutAfterRetries shows that the final 1 passed to
        /// GetResponse leads to exactly two datagrams reaching a silent peer.
        /// </summary>
        static ResponseMessage Ask(SnmpSocket socket, RequestMessage request, System.Net.IPEndPoint agent, SnmpVersion version, params Variable[] variables)
        {
            request.Version = version;
            foreach (Variable variable in variables)
                request.Variables.Add(variable);
            return socket.GetResponse(request, agent, 1);
        }

        [Theory]
        [InlineData(SnmpVersion.One)]
        [InlineData(SnmpVersion.Two)]
        public void GetGetNextGetBulkSet(SnmpVersion version)
        {
            using (TestAgent agent = new TestAgent())
            using (Manager manager = new Manager())
            {
                SnmpSocket socket = new SnmpSocket(manager);
                ResponseMessage get = Ask(socket, new GetMessage(), agent.EndPoint, version, new Variable("1.3.6.1.2.1.1.1.0"));
                Assert.Equal(ErrorStatus.Success, get.ErrorStatus);
                Assert.Equal("test agent", get.Variables[0].Value.ToString());

                ResponseMessage next = Ask(socket, new GetNextMessage(), agent.EndPoint, version, new Variable("1.3.6.1.2.1.1.1.0"));
                Assert.Equal("1.3.6.1.2.1.1.3.0", next.Variables[0].Id);
                Assert.IsType<TimeTicks>(next.Variables[0].Value);

                // Reading the agent's own variable store proves the Set changed the value on the
                // agent, not just in the reply.
                ResponseMessage set = Ask(socket, new SetMessage(), agent.EndPoint, version, new Variable("1.3.6.1.2.1.1.4.0", new OctetString("root")));
                Assert.Equal(ErrorStatus.Success, set.ErrorStatus);
                Assert.Equal("root", agent.Agent.Variables["1.3.6.1.2.1.1.4.0"].Value.ToString());

                // GetBulk is sent only for version two, the version that defines it.
                if (version != SnmpVersion.One)
                {
                    GetBulkMessage bulk = new GetBulkMessage();
                    bulk.NonRepeaters = 0;
                    bulk.Repetitions = 3;
                    ResponseMessage rows = Ask(socket, bulk, agent.EndPoint, version, new Variable("1.3.6.1.4.1.99.1.1.1"));
                    Assert.Equal(new[] { "1.3.6.1.4.1.99.1.1.1.1.1", "1.3.6.1.4.1.99.1.1.1.1.2", "1.3.6.1.4.1.99.1.1.1.2.1" },
                        new[] { rows.Variables[0].Id, rows.Variables[1].Id, rows.Variables[2].Id });
                }
                socket.Close();
            }
        }
    
        [Fact]
        public void WalkAndTableWithTwoPartIndex()
        {
            using (TestAgent agent = new TestAgent())
            using (Manager manager = new Manager())
            {
                SnmpSocket socket = new SnmpSocket(manager);
                string[] expected = { "1.3.6.1.4.1.99.1.1.1.1.1", "1.3.6.1.4.1.99.1.1.1.1.2", "1.3.6.1.4.1.99.1.1.1.2.1",
                    "1.3.6.1.4.1.99.1.1.2.1.1", "1.3.6.1.4.1.99.1.1.2.1.2", "1.3.6.1.4.1.99.1.1.2.2.1" };
                // Both versions must return the same six instances in the same order. The
                // version-two call passes an extra 4.
                Assert.Equal(expected, socket.Walk("1.3.6.1.4.1.99.1", SnmpVersion.One, "public", null, agent.EndPoint, 1).Keys);
                Assert.Equal(expected, socket.Walk("1.3.6.1.4.1.99.1", SnmpVersion.Two, "public", null, agent.EndPoint, 1, 4).Keys);

                Variable[,] table = socket.GetTable("1.3.6.1.4.1.99.1", SnmpVersion.Two, "public", null, agent.EndPoint, 1, 2);
                Assert.Equal(3, table.GetLength(0));
                Assert.Equal(2, table.GetLength(1));
                Assert.Equal("12", table[1, 0].Value.ToString());
                Assert.Equal("row 2.1", table[2, 1].Value.ToString());
                socket.Close();
            }
        }

        [Fact]
        public void ErrorAnswers()
        {
            using (TestAgent agent = new TestAgent())
            using (Manager manager = new Manager())
            {
                SnmpSocket socket = new SnmpSocket(manager);
                // In version one, a missing instance fails the whole request. ErrorIndex 1 points
                // at the second variable, so this property counts from zero.
                ResponseMessage v1 = Ask(socket, new GetMessage(), agent.EndPoint, SnmpVersion.One, new Variable("1.3.6.1.2.1.1.1.0"), new Variable("1.3.6.1.2.1.1.9.0"));
                Assert.Equal(ErrorStatus.NoSuchName, v1.ErrorStatus);
                Assert.Equal(1, v1.ErrorIndex);

                // Version two reports per variable instead, and the overall status stays Success.
                // 1.5.0 lies in a known subtree but has no instance, while 98.1.0 lies in no known
                // subtree.
                ResponseMessage v2 = Ask(socket, new GetMessage(), agent.EndPoint, SnmpVersion.Two, new Variable("1.3.6.1.2.1.1.5.0"), new Variable("1.3.6.1.4.1.98.1.0"));
                Assert.Equal(ErrorStatus.Success, v2.ErrorStatus);
                Assert.IsType<NoSuchInstance>(v2.Variables[0].Value);
                Assert.IsType<NoSuchObject>(v2.Variables[1].Value);

                // Setting the read-only uptime fails with NotWritable, and ErrorIndex 0 names the
                // only variable.
                ResponseMessage readOnly = Ask(socket, new SetMessage(), agent.EndPoint, SnmpVersion.Two, new Variable("1.3.6.1.2.1.1.3.0", new TimeTicks(5)));
                Assert.Equal(ErrorStatus.NotWritable, readOnly.ErrorStatus);
                Assert.Equal(0, readOnly.ErrorIndex);
                socket.Close();
            }
        }

        [Fact]
        public void TimeoutAfterRetries()
        {
            // A bound UdpClient that never answers makes every request time out, while still
            // queuing what it receives for CountDatagrams.
            using (UdpClient silent = new UdpClient(new System.Net.IPEndPoint(IPAddress.Loopback, 0)))
            using (Manager manager = new Manager())
            {
                SnmpSocket socket = new SnmpSocket(manager);
                SocketException timeout = Assert.Throws<SocketException>(() =>
                    Ask(socket, new GetMessage(), (System.Net.IPEndPoint)silent.Client.LocalEndPoint, SnmpVersion.Two, new Variable("1.3.6.1.2.1.1.1.0")));
                Assert.Equal(SocketError.TimedOut, timeout.SocketErrorCode);
                // Two queued datagrams means the first send plus one retry.
                Assert.Equal(2, CountDatagrams(silent));
                socket.Close();
            }
        }

        /// <summary>
        /// Counts only datagrams already queued. Checking Available first keeps Receive from
        /// blocking once the queue is empty.
        /// </summary>
        static int CountDatagrams(UdpClient client)
        {
            int count = 0;
            System.Net.IPEndPoint from = null;
            while (client.Available > 0)
            {
                client.Receive(ref from);
                count++;
            }
            return count;
        }
    }
}
