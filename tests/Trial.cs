using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("Briderix.Tests.TrialFramework", "Briderix.Tests")]
// WinForms under Mono takes one UI thread at a time, and timing tests want a quiet machine.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Briderix.Tests
{
    /// <summary>
    /// Before any test runs, starts the licence trial where no display is set, so the trial notice
    /// cannot open a modal box in the test process (which runs under Xvfb).
    /// </summary>
    public class TrialFramework : XunitTestFramework
    {
        public TrialFramework(IMessageSink messageSink) : base(messageSink)
        {
            Trial.Start(null);
        }
    }

    public static class Trial
    {
        /// <summary>
        /// Runs the Sockets example once, without DISPLAY, against a loopback echo of one line;
        /// dataHome, when given, is the folder that holds the licence files. Returns the output.
        /// </summary>
        public static string Start(string dataHome)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task echo = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                {
                    string line = reader.ReadLine();
                    byte[] reply = System.Text.Encoding.ASCII.GetBytes(line + "\r\n");
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            });
            ProcessStartInfo info = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sockets.exe") + "\" 127.0.0.1 " +
                ((IPEndPoint)listener.LocalEndpoint).Port + " trial");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables.Remove("DISPLAY");
            info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            if (dataHome != null)
                info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                listener.Stop();
                return output;
            }
        }
    }
}
