/*
 * Covers the asynchronous ways of running requests: a callback form and a Task form of
 * GetResponse, and a timeout that surfaces as a faulted Task. It also covers the Manager worker,
 * whose Marshal calls raise the Walk, Table and Message events and whose thrown exceptions raise
 * Error. Each test waits on an event or countdown with a five-second limit instead of sleeping.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QuateTec;
using Xunit;

namespace Briderix.Tests.Snmp
{
    [Collection("Snmp")]
    public class WorkerTests
    {
        /// <summary>
        /// Builds a new single-variable Get on each call, so the callback and Task forms never send
        /// the same message object.
        /// </summary>
        static GetMessage SysDescr()
        {
            GetMessage get = new GetMessage();
            get.Variables.Add(new Variable("1.3.6.1.2.1.1.1.0"));
            return get;
        }

        [Fact]
        public void AsyncAndTaskForms()
        {
            using (TestAgent agent = new TestAgent())
            using (Manager manager = new Manager())
            {
                SnmpSocket socket = new SnmpSocket(manager);
                ResponseMessage response = null;
                object answeredState = null;
                ManualResetEvent done = new ManualResetEvent(false);
                // The callback receives the request, the response, any exception and the state
                // passed last. The event is set only after both values are stored, so the test
                // thread can read them once WaitOne returns.
                socket.GetResponseAsync(SysDescr(), agent.EndPoint, 1000, 1, (request, r, exception, state) =>
                {
                    response = r;
                    answeredState = state;
                    done.Set();
                }, "state");
                Assert.True(done.WaitOne(5000));
                Assert.Equal("test agent", response.Variables[0].Value.ToString());
                Assert.Equal("state", answeredState);

                // Result blocks until the Task completes, and it must carry the same answer as the
                // callback form.
                Assert.Equal("test agent", socket.GetResponseTaskAsync(SysDescr(), agent.EndPoint, 1000, 1).Result.Variables[0].Value.ToString());
                socket.Close();
            }
        }

        [Fact]
        public void TaskFormFailsWithTheTimeout()
        {
            using (UdpClient silent = new UdpClient(new System.Net.IPEndPoint(IPAddress.Loopback, 0)))
            using (Manager manager = new Manager())
            {
                SnmpSocket socket = new SnmpSocket(manager);
                // Wait on a faulted Task throws an AggregateException. If the Task were still
                // running after five seconds, Wait would just return false and the assertion would
                // fail.
                AggregateException failure = Assert.Throws<AggregateException>(() =>
                    socket.GetResponseTaskAsync(SysDescr(), (System.Net.IPEndPoint)silent.Client.LocalEndPoint, 300, 1).Wait(5000));
                // The inner exception carries the same TimedOut socket error that the blocking
                // form throws.
                Assert.Equal(SocketError.TimedOut, Assert.IsType<SocketException>(failure.InnerException).SocketErrorCode);
                socket.Close();
            }
        }

        [Fact]
        public void StartWorkerMarshalsWalkTableAndMessage()
        {
            using (TestAgent agent = new TestAgent())
            using (Manager manager = new Manager())
            {
                WalkEventArgs walk = null;
                TableEventArgs table = null;
                MessageEventArgs message = null;
                // Each handler signals once, so Wait succeeds only after all three events have
                // fired.
                CountdownEvent raised = new CountdownEvent(3);
                manager.Walk += (sender, e) => { walk = e; raised.Signal(); };
                manager.Table += (sender, e) => { table = e; raised.Signal(); };
                manager.Message += (sender, e) => { message = e; raised.Signal(); };
                // The delegate runs on the worker with its own socket. Each Marshal overload
                // carries a payload, a text and the state through to one event.
                manager.Start((socket, state) =>
                {
                    string root = "1.3.6.1.4.1.99.1";
                    manager.Marshal(root, socket.Walk(root, SnmpVersion.Two, "public", null, agent.EndPoint, 1), "walked", state);
                    manager.Marshal(root, socket.GetTable(root, SnmpVersion.Two, "public", null, agent.EndPoint, 1), "table", state);
                    manager.Marshal(new MessageBase[] { socket.GetResponse(SysDescr(), agent.EndPoint) }, "got", state);
                }, "state");
                Assert.True(raised.Wait(5000));
                // Six variables match the six instances the walk in ManagerTests expects. In the
                // table, [1,1] is row index 1.2 in the second column.
                Assert.Equal(6, walk.Variables.Count);
                Assert.Equal("walked", walk.Message);
                Assert.Equal("state", walk.UserState);
                Assert.Equal("row 1.2", table.Table[1, 1].Value.ToString());
                Assert.Equal("test agent", message.Messages[0].Variables[0].Value.ToString());
            }
        }
    
        [Fact]
        public void WorkerExceptionIsMarshaledToError()
        {
            using (Manager manager = new Manager())
            {
                Exception error = null;
                ManualResetEvent raised = new ManualResetEvent(false);
                manager.Error += (sender, e) => { error = e.GetException(); raised.Set(); };
                // The exception escapes the worker delegate and is delivered through Error, with
                // its message preserved.
                manager.Start((socket, state) => { throw new InvalidOperationException("worker failed"); }, null);
                Assert.True(raised.WaitOne(5000));
                Assert.Equal("worker failed", error.Message);
            }
        }
    }
}
