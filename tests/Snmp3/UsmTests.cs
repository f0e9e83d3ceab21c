/*
 * Tests SNMPv3 user-based security between an Agent and a Manager. It covers gets at each security
 * level, engine discovery and time-window recovery, the reports returned for refused requests,
 * FIPS mode refusing older algorithms, and traps from a version-three sender. StartAgent, NewUser
 * and Get are shared helpers that the DTLS and net-snmp tests also call. Each agent binds a free
 * loopback port and is closed in a finally block, since no using block disposes it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using QuateTec;
using Xunit;

namespace Briderix.Tests.Snmp3
{
    [Collection("Snmp")]
    public class UsmTests
    {
        /// <summary>
        /// The one variable every test agent serves, holding agent-name.
        /// </summary>
        internal const string SysName = "1.3.6.1.2.1.1.5.0";

        /// <summary>
        /// Each user is registered with the agent's authoritative engine under its name, and Answer
        /// replies to every request.
        /// </summary>
        internal static Agent StartAgent(params User[] users)
        {
            Agent agent = new Agent();
            agent.Variables.Add(new Variable(SysName, new QuateTec.SimpleType.OctetString("agent-name")));
            foreach (User user in users)
                agent.Security.AuthoritativeEngine.Users.Add(user.Name, user);
            agent.Start(Answer, new System.Net.IPEndPoint(IPAddress.Loopback, 0), false, null);
            return agent;
        }

        static void Answer(Agent agent, RequestMessage request, object state)
        {
            agent.Send(agent.CreateResponse(request), request.Origin);
        }

        /// <summary>
        /// The password argument only sets the authentication pass phrase; the privacy pass phrase
        /// is always the fixed one. Each is blanked when its protocol is None, so NewUser(x, Sha,
        /// None) authenticates with x and has no privacy.
        /// </summary>
        internal static User NewUser(string password, AuthenticationProtocol auth, PrivacyProtocol priv)
        {
            return new User(new byte[0], "user", auth == AuthenticationProtocol.None ? "" : password, auth, priv == PrivacyProtocol.None ? "" : "privpass1", priv);
        }

        /// <summary>
        /// The socket is bound to a free loopback port and disposed after the one request. The
        /// Manager, and with it its engine cache, can be reused across calls. When the agent
        /// refuses, the response is a ReportMessage.
        /// </summary>
        internal static ResponseMessage Get(Manager manager, System.Net.IPEndPoint target, User user)
        {
            using (SnmpSocket socket = new SnmpSocket(manager, new System.Net.IPEndPoint(IPAddress.Loopback, 0)))
            {
                GetMessage request = new GetMessage();
                request.Version = SnmpVersion.Three;
                request.Security.User = user;
                request.Variables.Add(new Variable(SysName));
                return socket.GetResponse(request, target, 2);
            }
        }

        /// <summary>
        /// The same user is built on both sides, covering no security, authentication only, and
        /// authentication with privacy.
        /// </summary>
        [Theory]
        [InlineData(AuthenticationProtocol.None, PrivacyProtocol.None)]
        [InlineData(AuthenticationProtocol.Md5, PrivacyProtocol.None)]
        [InlineData(AuthenticationProtocol.Sha, PrivacyProtocol.None)]
        [InlineData(AuthenticationProtocol.Sha256, PrivacyProtocol.None)]
        [InlineData(AuthenticationProtocol.Md5, PrivacyProtocol.Des)]
        [InlineData(AuthenticationProtocol.Sha, PrivacyProtocol.TripleDes)]
        [InlineData(AuthenticationProtocol.Sha, PrivacyProtocol.Aes128)]
        [InlineData(AuthenticationProtocol.Sha256, PrivacyProtocol.Aes256)]
        public void GetAtEachSecurityLevel(AuthenticationProtocol auth, PrivacyProtocol priv)
        {
            Agent agent = StartAgent(NewUser("authpass1", auth, priv));
            try
            {
                ResponseMessage response = Get(new Manager(), (System.Net.IPEndPoint)agent.Socket.LocalEndPoint, NewUser("authpass1", auth, priv));
                Assert.IsNotType<ReportMessage>(response);
                Assert.Equal("agent-name", response.Variables[0].Value.ToString());
            }
            finally { agent.Close(); }
        }

        [Fact]
        public void EngineDiscoveryAndTimeWindow()
        {
            Agent agent = StartAgent(NewUser("authpass1", AuthenticationProtocol.Sha, PrivacyProtocol.Aes128));
            try
            {
                Manager manager = new Manager();
                var reports = new List<ReportType>();
                // Log may be raised off the test thread, so the list is locked. Only report
                // messages are recorded.
                manager.Log += (sender, e) => { if (e.Message is ReportMessage) lock (reports) reports.Add(((ReportMessage)e.Message).Type); };
                var target = (System.Net.IPEndPoint)agent.Socket.LocalEndPoint;
                Get(manager, target, NewUser("authpass1", AuthenticationProtocol.Sha, PrivacyProtocol.Aes128));
                // The first Get discovers the agent's engine and caches it under the target's
                // endpoint key.
                Assert.Equal(agent.Security.AuthoritativeEngine.Id, manager.Security.EngineCache[QuateTec.Security.EndpointKey(target)].Id);

                // Raising Boots makes the manager's cached engine time stale, so the next request
                // draws a NotInTimeWindow report. The manager then updates its cache and resends,
                // and the call still returns the value.
                agent.Security.AuthoritativeEngine.Boots = 2;
                ResponseMessage response = Get(manager, target, NewUser("authpass1", AuthenticationProtocol.Sha, PrivacyProtocol.Aes128));
                Assert.Equal("agent-name", response.Variables[0].Value.ToString());
                // A single UnknownEngineId report shows the second call reused the cached engine
                // instead of discovering it again.
                Assert.Equal(new List<ReportType> { ReportType.UnknownEngineId, ReportType.NotInTimeWindow }, reports);
                Assert.Equal(2, manager.Security.EngineCache[QuateTec.Security.EndpointKey(target)].Boots);
            }
            finally { agent.Close(); }
        }

        /// <summary>
        /// The agent user has SHA and no privacy. A wrong password therefore fails authentication,
        /// an unknown name is reported as unknown, and asking for privacy is an unsupported level.
        /// </summary>
        [Theory]
        [InlineData("user", "wrongpass", PrivacyProtocol.None, AuthoritativeEngine.AuthenticationFailedId, ReportType.AuthenticationFailed)]
        [InlineData("stranger", "authpass1", PrivacyProtocol.None, AuthoritativeEngine.UnknownUserNameId, ReportType.UnknownUsername)]
        [InlineData("user", "authpass1", PrivacyProtocol.Aes128, AuthoritativeEngine.UnsupportedSecLevelId, ReportType.UnsupportedSecurityLevel)]
        public void RefusedRequestIsAnsweredWithReport(string name, string password, PrivacyProtocol priv, string counter, ReportType type)
        {
            Agent agent = StartAgent(NewUser("authpass1", AuthenticationProtocol.Sha, PrivacyProtocol.None));
            try
            {
                User user = NewUser(password, AuthenticationProtocol.Sha, priv);
                user.Name = name;
                ResponseMessage response = Get(new Manager(), (System.Net.IPEndPoint)agent.Socket.LocalEndPoint, user);
                Assert.Equal(type, Assert.IsType<ReportMessage>(response).Type);
                // The report's first variable is the counter named by the matching
                // AuthoritativeEngine constant.
                Assert.Equal(counter, response.Variables[0].Id);
            }
            finally { agent.Close(); }
        }

        /// <summary>
        /// The agent accepts every one of these users. Only the manager in FIPS mode refuses MD5
        /// and DES, throwing an InvalidOperationException whose message mentions FIPS, while
        /// SHA-256 with AES-128 goes through.
        /// </summary>
        [Theory]
        [InlineData(AuthenticationProtocol.Md5, PrivacyProtocol.Aes128, false)]
        [InlineData(AuthenticationProtocol.Sha, PrivacyProtocol.Des, false)]
        [InlineData(AuthenticationProtocol.Sha256, PrivacyProtocol.Aes128, true)]
        public void FipsModeRefusesMd5AndDes(AuthenticationProtocol auth, PrivacyProtocol priv, bool allowed)
        {
            Agent agent = StartAgent(NewUser("authpass1", auth, priv));
            try
            {
                Manager manager = new Manager();
                manager.FipsMode = true;
                var target = (System.Net.IPEndPoint)agent.Socket.LocalEndPoint;
                if (allowed)
                    Assert.Equal("agent-name", Get(manager, target, NewUser("authpass1", auth, priv)).Variables[0].Value.ToString());
                else
                    Assert.Contains("FIPS", Assert.Throws<InvalidOperationException>(() => Get(manager, target, NewUser("authpass1", auth, priv))).Message);
            }
            finally { agent.Close(); }
        }

        [Fact]
        public void TrapReceivedThroughTrapUsers()
        {
            Manager manager = new Manager();
            // Incoming version-three traps are checked against TrapUsers, so the sender must use
            // the same name, protocols and pass phrases.
            manager.Security.TrapUsers.Add(new User(new byte[0], "trapuser", "authpass1", AuthenticationProtocol.Sha, "privpass1", PrivacyProtocol.Aes128));
            MessageBase received = null;
            var done = new ManualResetEvent(false);
            manager.Start((m, message, state) => { received = message; done.Set(); }, new System.Net.IPEndPoint(IPAddress.Loopback, 0), false, null);
            // This Agent is never started; Send alone delivers the trap.
            Agent agent = new Agent();
            try
            {
                Trap2Message trap = new Trap2Message("1.3.6.1.6.3.1.1.5.1", "coldStart", 100);
                trap.Version = SnmpVersion.Three;
                trap.Security.User = new User(new byte[0], "trapuser", "authpass1", AuthenticationProtocol.Sha, "privpass1", PrivacyProtocol.Aes128);
                trap.Variables.Add(new Variable(SysName, new QuateTec.SimpleType.OctetString("agent-name")));
                agent.Send(trap, (System.Net.IPEndPoint)manager.Socket.LocalEndPoint);
                Assert.True(done.WaitOne(5000));
                // IsAssignableFrom also accepts a subclass of Trap2Message.
                Trap2Message got = Assert.IsAssignableFrom<Trap2Message>(received);
                // AuthPriv shows the trap arrived with both authentication and privacy applied
                // under the trap user.
                Assert.Equal(SecurityLevel.AuthPriv, got.Security.Level);
                Assert.Equal("1.3.6.1.6.3.1.1.5.1", got.Oid);
                Assert.Equal("agent-name", got.Variables[got.Variables.Count - 1].Value.ToString());
            }
            finally { agent.Close(); manager.Close(); }
        }
    }
}
