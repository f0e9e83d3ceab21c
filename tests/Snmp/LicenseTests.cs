/*
 * Runs the command-line Snmp.exe under mono against a TestAgent with a fresh data folder. It
 * checks that the first request activates a trial license, still prints the queried value, and
 * leaves a license file in that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Briderix.Tests.Snmp
{
    [Collection("Snmp")]
    public class LicenseTests
    {
        [Fact]
        public void FirstMessageStartsTrial()
        {
            // The folder has a random name under the temp path, and XDG_DATA_HOME below points the
            // child at it, so no license is there before the run.
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (TestAgent agent = new TestAgent())
            {
                ProcessStartInfo info = new ProcessStartInfo("mono",
                    "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Snmp.exe") + "\" 127.0.0.1:" + agent.EndPoint.Port + " 1.3.6.1.2.1.1.1.0");
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.EnvironmentVariables.Remove("DISPLAY");
                // With this variable set, Mono writes Trace output to the console, so trace text
                // reaches the redirected stdout where the assertions can see it.
                info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
                info.EnvironmentVariables["XDG_DATA_HOME"] = home;
                using (Process process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    Assert.Contains("free 30-day trial license has been activated", output);
                    Assert.Contains("1.3.6.1.2.1.1.1.0 = test agent", output);
                }
            }
            // The license file must appear under the redirected data folder. The folder is then
            // removed with everything in it.
            Assert.True(File.Exists(Path.Combine(home, "Briderix Communications", "PowerTCP Sockets for .NET 8.0.lic")));
            Directory.Delete(home, true);
        }
    }
}
