/*
 * Starts a Manager as a notification listener and uses an Agent that is never started to send it a
 * version-one trap, a version-two trap and an inform. The listener callback acknowledges informs
 * and passes every message to a BlockingCollection. The test thread drains that collection with
 * timeouts and checks each message field by field.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using QuateTec;
using QuateTec.SimpleType;
using Xunit;

namespace Briderix.Tests.Snmp
{
    [Collection("Snmp")]
    public class NotificationTests
    {
        [Fact]
        public void TrapsAreReceivedAndInformIsAcknowledged()
        {
            BlockingCollection<MessageBase> received = new BlockingCollection<MessageBase>();
            using (Manager manager = new Manager())
            using (Agent sender = new Agent())
            {
                // The response goes out before the message is queued, so the inform's
                // acknowledgement does not depend on the test thread taking it.
                manager.Start((m, message, state) =>
                {
                    if (message is InformMessage)
                        m.Send(m.CreateResponse((InformMessage)message), message.Origin);
                    received.Add(message);
                }, new System.Net.IPEndPoint(IPAddress.Loopback, 0), false, null);
                System.Net.IPEndPoint managerEP = (System.Net.IPEndPoint)manager.Socket.LocalEndPoint;

                // SpecificTrap, Enterprise and SysUpTime are checked against the second, third and
                // fourth constructor arguments.
                Trap1Message trap1 = new Trap1Message(6, 7, "1.3.6.1.4.1.99", 1234);
                trap1.Variables.Add(new Variable("1.3.6.1.4.1.99.2.0", new OctetString("v1")));
                sender.Send(trap1, managerEP);
                Trap2Message trap2 = new Trap2Message("1.3.6.1.4.1.99.0.1", "test", 4321);
                trap2.Variables.Add(new Variable("1.3.6.1.4.1.99.2.0", new OctetString("v2")));
                sender.Send(trap2, managerEP);

                MessageBase first, second;
                Assert.True(received.TryTake(out first, 5000));
                Assert.True(received.TryTake(out second, 5000));
                // Datagrams may arrive in either order, so each trap is picked out by type rather
                // than by position.
                Trap1Message got1 = Assert.IsType<Trap1Message>(first is Trap1Message ? first : second);
                Assert.Equal(7, got1.SpecificTrap);
                Assert.Equal("1.3.6.1.4.1.99", got1.Enterprise);
                Assert.Equal(1234, got1.SysUpTime);
                Assert.Equal("v1", got1.Variables[0].Value.ToString());
                Trap2Message got2 = Assert.IsType<Trap2Message>(first is Trap1Message ? second : first);
                Assert.Equal("1.3.6.1.4.1.99.0.1", got2.Oid);
                Assert.Equal(4321, got2.SysUpTime);
                // The value is read from the last variable, so any variables the message places
                // ahead of the added one don't shift the check.
                Assert.Equal("v2", got2.Variables[got2.Variables.Count - 1].Value.ToString());

                SnmpSocket socket = new SnmpSocket(sender);
                InformMessage inform = new InformMessage(99, "1.3.6.1.4.1.99.0.2");
                inform.Variables.Add(new Variable("1.3.6.1.4.1.99.2.0", new OctetString("inform")));
                // GetResponse sends the inform from the agent's socket and waits for the manager's
                // reply. The matching Id ties the acknowledgement to this inform.
                ResponseMessage ack = socket.GetResponse(inform, managerEP, 1);
                Assert.Equal(ErrorStatus.Success, ack.ErrorStatus);
                Assert.Equal(inform.Id, ack.Id);
                MessageBase informed;
                Assert.True(received.TryTake(out informed, 5000));
                Assert.IsType<InformMessage>(informed);
                socket.Close();
            }
        }
    }
}
