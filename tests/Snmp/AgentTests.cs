/*
 * Checks that a started Agent supplies the system uptime itself. It sets the agent's SysUpTime and
 * reads it back with a Get, then confirms that a GetNext from the first added variable lands on
 * the uptime instance. The agent answers every request by sending CreateResponse back to the
 * request's origin.
 */
using System.Net;
using QuateTec;
using QuateTec.SimpleType;
using Xunit;

namespace Briderix.Tests.Snmp
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, so tests in the Snmp collection
    /// never use loopback sockets in parallel.
    /// </summary>
    [Collection("Snmp")]
    public class AgentTests
    {
        [Fact]
        public void SysUpTimeIsFilledFromTheAgent()
        {
            using (Agent agent = new Agent())
            using (Manager manager = new Manager())
            {
                agent.Variables.Add(new Variable("1.3.6.1.2.1.1.1.0", new OctetString("test agent")));
                agent.Variables.Add(new Variable("1.3.6.1.2.1.1.4.0", new OctetString("admin")));
                // Port 0 lets the system pick a free port, and each request reads it back from
                // agent.Socket.LocalEndPoint.
                agent.Start((a, request, state) => a.Send(a.CreateResponse(request), request.Origin), new System.Net.IPEndPoint(IPAddress.Loopback, 0), false, null);
                agent.SysUpTime = 5000;
                SnmpSocket socket = new SnmpSocket(manager);
                GetMessage get = new GetMessage();
                get.Variables.Add(manager.Mib.CreateVariable(NodeName.sysUpTime));
                long upTime = ((TimeTicks)socket.GetResponse(get, (System.Net.IPEndPoint)agent.Socket.LocalEndPoint).Variables[0].Value).Value;
                // The range leaves room for ticks that pass between setting 5000 and the agent
                // answering.
                Assert.InRange(upTime, 5000, 5500);

                GetNextMessage next = new GetNextMessage();
                next.Variables.Add(new Variable("1.3.6.1.2.1.1.1.0"));
                Variable after = socket.GetResponse(next, (System.Net.IPEndPoint)agent.Socket.LocalEndPoint).Variables[0];
                // Only 1.1.0 and 1.4.0 were added, so 1.3.0 has to come from the agent itself. It
                // sorts between them, which makes it the next object after 1.1.0.
                Assert.Equal("1.3.6.1.2.1.1.3.0", after.Id);
                Assert.IsType<TimeTicks>(after.Value);
                socket.Close();
            }
        }
    }
}
