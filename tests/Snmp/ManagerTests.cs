using System.Net;
using System.Net.Sockets;
using QuateTec;
using QuateTec.SimpleType;
using Xunit;

namespace Briderix.Tests.Snmp
{
    public class ManagerTests
    {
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

                ResponseMessage set = Ask(socket, new SetMessage(), agent.EndPoint, version, new Variable("1.3.6.1.2.1.1.4.0", new OctetString("root")));
                Assert.Equal(ErrorStatus.Success, set.ErrorStatus);
                Assert.Equal("root", agent.Agent.Variables["1.3.6.1.2.1.1.4.0"].Value.ToString());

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
    }
}
