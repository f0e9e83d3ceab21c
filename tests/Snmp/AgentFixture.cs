using System;
using System.Net;
using QuateTec;
using QuateTec.SimpleType;

namespace Briderix.Tests.Snmp
{
    /// <summary>
    /// The SNMP tests run alone: under Mono, sockets with pending receives closed by tests running beside them
    /// can leave a new agent's receive unanswered.
    /// </summary>
    [Xunit.CollectionDefinition("Snmp", DisableParallelization = true)]
    public class SnmpCollection
    {
    }

    /// <summary>
    /// An Agent on a free loopback port answering from its Variables: sysDescr, sysUpTime, sysContact
    /// (read-write), a table 1.3.6.1.4.1.99.1 whose rows have a two-part index, and its sibling 1.3.6.1.4.1.99.10.
    /// </summary>
    public sealed class TestAgent : IDisposable
    {
        public readonly Agent Agent = new Agent();
        public readonly System.Net.IPEndPoint EndPoint;

        public TestAgent()
        {
            Agent.Variables.Add(new Variable("1.3.6.1.2.1.1.1.0", new OctetString("test agent")));
            Agent.Variables.Add(new Variable("1.3.6.1.2.1.1.3.0", new TimeTicks(0)));
            Agent.Variables.Add(new Variable("1.3.6.1.2.1.1.4.0", new OctetString("admin")));
            foreach (string index in new[] { "1.1", "1.2", "2.1" })
            {
                Agent.Variables.Add(new Variable("1.3.6.1.4.1.99.1.1.1." + index, new Integer(int.Parse(index.Replace(".", string.Empty)))));
                Agent.Variables.Add(new Variable("1.3.6.1.4.1.99.1.1.2." + index, new OctetString("row " + index)));
            }
            Agent.Variables.Add(new Variable("1.3.6.1.4.1.99.10.0", new Integer(10)));
            Agent.Start((agent, request, state) => agent.Send(agent.CreateResponse(request), request.Origin),
                new System.Net.IPEndPoint(IPAddress.Loopback, 0), false, null);
            EndPoint = (System.Net.IPEndPoint)Agent.Socket.LocalEndPoint;
        }

        public void Dispose()
        {
            Agent.Close();
        }
    }
}
