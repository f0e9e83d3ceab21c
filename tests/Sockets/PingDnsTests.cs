/*
 * Tests the raw Ping and the Dns resolver against local targets. Each object's Start takes a
 * callback that makes blocking calls on the slave it is given, and the results reach the test
 * thread through captured variables and a ManualResetEvent. The Ping test hands its echoes back
 * through Marshal and the Echo handler. The DNS test first starts dnsmasq on a free loopback port,
 * serving two names from a temporary hosts file plus two MX records, and points the resolver at it
 * alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Sockets
{
    public class PingDnsTests
    {
        [Fact]
        public void RawPingAnswersFromLoopbackAndTimesOutUnanswered()
        {
            Echo[] echoes = null;
            byte[] payload = System.Text.Encoding.ASCII.GetBytes("PING-PAYLOAD-0123456789abcdefXYZ");
            ManualResetEvent done = new ManualResetEvent(false);
            using (Ping ping = new Ping())
            {
                // The handler is what sets done, so the wait below passes only once the marshalled
                // echoes reach it.
                ping.Echo += (s, e) => { echoes = e.Echoes; done.Set(); };
                ping.Start((slave, state) =>
                {
                    Echo[] first = slave.GetEchoes(IPAddress.Loopback, payload, 64, 2000, false);
                    // A 1200-byte payload checks that a larger echo comes back with its full
                    // length.
                    Echo[] second = slave.GetEchoes(IPAddress.Loopback, new byte[1200], 64, 2000, false);
                    // Linux ignores echoes sent to a broadcast address, so this one is never answered.
                    Echo[] unanswered = slave.GetEchoes(IPAddress.Parse("127.255.255.255"), new byte[8], 64, 500, true);
                    // Only the first echo of each call is kept, in the order the asserts at the
                    // end expect.
                    ping.Marshal(new[] { first[0], second[0], unanswered[0] });
                }, IPAddress.Any, Ping.Type.Raw, null);
                // Ten seconds covers two loopback replies plus the 500 ms timeout of the
                // unanswered echo.
                Assert.True(done.WaitOne(10000));
            }
            Assert.Equal(Ping.Status.Success, echoes[0].Status);
            Assert.Equal(Ping.Status.Success, echoes[1].Status);
            Assert.Equal(1200, echoes[1].Data.Length);
            Assert.Equal(IPAddress.Loopback, echoes[0].Address);
            Assert.Equal(payload, echoes[0].Data);
            Assert.True(echoes[0].RoundTripTime > TimeSpan.Zero);
            Assert.Equal(Ping.Status.RequestTimedOut, echoes[2].Status);
        }

        [Fact]
        public void DnsResolvesNamesAddressesAndEmailAddresses()
        {
            // A randomly named temporary folder holds the hosts file and dnsmasq's pid file, and
            // the finally block deletes it.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "hosts"), "127.0.0.5 host.example.test\n127.0.0.6 mail.example.test\n");
            // Binding to port 0 and closing again finds a free UDP port for dnsmasq to listen on.
            UdpClient probe = new UdpClient(new System.Net.IPEndPoint(IPAddress.Loopback, 0));
            int port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
            probe.Close();
            // With no upstream and no system hosts, only the temporary file and the MX entries
            // answer, and --local=/test/ makes unknown names under test fail as nonexistent.
            Process dnsmasq = Process.Start(new ProcessStartInfo("/usr/sbin/dnsmasq",
                "--keep-in-foreground --conf-file=/dev/null --no-resolv --no-hosts --bind-interfaces --listen-address=127.0.0.1 " +
                "--port=" + port + " --local=/test/ --addn-hosts=" + folder + "/hosts --mx-host=example.test,mail.example.test,10 " +
                "--mx-host=example.test,backup.example.test,20 --user=root --pid-file=" + folder + "/pid")
            { UseShellExecute = false });
            try
            {
                // The pause gives dnsmasq time to start listening before the first query.
                Thread.Sleep(500);
                string[] results = new string[4];
                ManualResetEvent done = new ManualResetEvent(false);
                using (Briderix.Sockets.Dns dns = new Briderix.Sockets.Dns())
                {
                    // Clearing the servers makes the local dnsmasq the only one asked.
                    dns.Servers.Clear();
                    dns.Servers.Add(new Briderix.Sockets.IPEndPoint("127.0.0.1", port));
                    dns.Start((slave, state) =>
                    {
                        // The cast picks the object-array overload of string.Join, so each address
                        // is joined through its ToString.
                        results[0] = string.Join(",", (object[])slave.GetHostAddresses("host.example.test"));
                        results[1] = slave.GetHostName(IPAddress.Parse("127.0.0.6"));
                        // The argument is a full mailbox with a display name, and the expected
                        // order follows the MX preferences 10 then 20.
                        results[2] = string.Join(",", slave.GetMailExchangers("Someone <someone@example.test>"));
                        try { slave.GetHostAddresses("missing.example.test"); }
                        catch (ProtocolException e) { results[3] = e.Message; }
                        done.Set();
                    }, null);
                    Assert.True(done.WaitOne(15000));
                }
                Assert.Equal("127.0.0.5", results[0]);
                Assert.Equal("mail.example.test", results[1]);
                Assert.Equal("mail.example.test,backup.example.test", results[2]);
                Assert.Equal("The name missing.example.test could not be resolved: name does not exist.", results[3]);
            }
            finally
            {
                // Kill runs even when an assert fails, so dnsmasq never outlives the test.
                dnsmasq.Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
