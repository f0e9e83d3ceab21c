/*
 * Checks interoperability with the net-snmp command-line tools. snmpget reads an Agent from this
 * code at several authentication and privacy combinations, and a Manager reads a private snmpd
 * instance started from a generated configuration. Run is the shared launcher that captures both
 * output streams of a child process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using QuateTec;
using Xunit;

namespace Briderix.Tests.Snmp3
{
    [Collection("Snmp")]
    public class NetSnmpTests
    {
        /// <summary>
        /// Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        /// up and stall the child. The process then gets up to timeout milliseconds to exit before
        /// it is killed, and the result is stdout followed by stderr.
        /// </summary>
        static string Run(string file, string arguments, int timeout)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(timeout))
                    process.Kill();
                return output + error.Result;
            }
        }

        /// <summary>
        /// The last two arguments are snmpget's names for the same protocols the Agent user is
        /// given.
        /// </summary>
        [Theory]
        [InlineData(AuthenticationProtocol.Sha, PrivacyProtocol.Aes128, "SHA", "AES")]
        [InlineData(AuthenticationProtocol.Md5, PrivacyProtocol.Des, "MD5", "DES")]
        [InlineData(AuthenticationProtocol.Sha512, PrivacyProtocol.Aes256, "SHA-512", "AES-256")]
        [InlineData(AuthenticationProtocol.Sha, PrivacyProtocol.Aes256, "SHA", "AES-256")]
        public void SnmpgetReadsTheAgent(AuthenticationProtocol auth, PrivacyProtocol priv, string authName, string privName)
        {
            Agent agent = UsmTests.StartAgent(UsmTests.NewUser("authpass1", auth, priv));
            try
            {
                int port = ((System.Net.IPEndPoint)agent.Socket.LocalEndPoint).Port;
                // -On prints numeric OIDs, and -r 1 with -t 2 gives one retry with a two-second
                // timeout. The privacy pass phrase matches the fixed one NewUser always assigns.
                string output = Run("snmpget", "-v3 -l authPriv -u user -a " + authName + " -A authpass1 -x " + privName + " -X privpass1 -On -r 1 -t 2 127.0.0.1:" + port + " " + UsmTests.SysName, 15000);
                Assert.Contains("agent-name", output);
            }
            finally { agent.Close(); }
        }

        [Fact]
        public void ManagerReadsSnmpd()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            int port;
            // Binding a probe to port 0 finds a free UDP port, which is released again so snmpd
            // can bind it.
            using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Bind(new System.Net.IPEndPoint(IPAddress.Loopback, 0));
                port = ((System.Net.IPEndPoint)probe.LocalEndPoint).Port;
            }
            // The configuration listens only on that port and keeps snmpd's persistent state in
            // the temp folder. It creates the SHA/AES user, grants it read access only at the
            // privacy level, and sets the sysName the test expects.
            File.WriteAllText(Path.Combine(folder, "snmpd.conf"), "agentAddress udp:127.0.0.1:" + port + "\npersistentDir " + folder +
                "\ncreateUser user SHA authpass1 AES privpass1\nrouser user priv\nsysName snmpd-name\n");
            // -f keeps snmpd in the foreground so Kill stops it, and -Lo logs to stdout. -C skips
            // the default configuration files so only the generated one applies, and -p writes the
            // pid file into the folder.
            ProcessStartInfo info = new ProcessStartInfo("snmpd", "-f -Lo -C -c " + Path.Combine(folder, "snmpd.conf") + " -p " + Path.Combine(folder, "snmpd.pid"));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process snmpd = Process.Start(info))
            {
                try
                {
                    var target = new System.Net.IPEndPoint(IPAddress.Loopback, port);
                    ResponseMessage response = null;
                    // snmpd may not be listening yet, so a timed-out attempt is retried up to five
                    // times, each with a new Manager.
                    for (int attempt = 0; response == null && attempt < 5; attempt++)
                    {
                        try { response = UsmTests.Get(new Manager(), target, UsmTests.NewUser("authpass1", AuthenticationProtocol.Sha, PrivacyProtocol.Aes128)); }
                        catch (SocketException) { }
                    }
                    Assert.NotNull(response);
                    // A Report would mean snmpd refused the request rather than answering it.
                    Assert.IsNotType<ReportMessage>(response);
                    Assert.Equal("snmpd-name", response.Variables[0].Value.ToString());
                }
                finally
                {
                    snmpd.Kill();
                    snmpd.WaitForExit(5000);
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
