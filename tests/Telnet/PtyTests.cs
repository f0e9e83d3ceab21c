/*
 * Runs a Telnet client with a TextBox as its Pty on its own STA thread, pumping messages with
 * Application.DoEvents, against a one-connection Loopback server. The server asks for option 24,
 * sends a line, then reads until a k arrives. The test checks that only the line reaches the box
 * and that the client agreed to the option.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Briderix.Sockets;
using Xunit;
using static Briderix.Tests.Telnet.Loopback;

namespace Briderix.Tests.Telnet
{
    public class PtyTests
    {
        /// <summary>A Telnet session in a TextBox (Xvfb): what arrives is shown, a typed key is sent.</summary>
        [Fact]
        public void TelnetInTextBox()
        {
            int port;
            var server = Serve(out port, 1, c =>
            {
                NetworkStream s = c.GetStream();
                // IAC DO 24: the server asks the client to enable option 24, terminal type.
                Send(s, 255, 253, 24);
                Send(s, Ascii("hello\r\n"));
                return ReadUntil(s, new byte[] { (byte)'k' });
            });
            string text = null;
            Exception failure = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                    using (Form form = new Form())
                    using (TextBox box = new TextBox())
                    using (Briderix.Telnet.Telnet telnet = new Briderix.Telnet.Telnet())
                    {
                        form.Controls.Add(box);
                        form.Show();
                        telnet.Pty = box;
                        telnet.Connect(new TcpSession(new Briderix.Sockets.IPEndPoint("127.0.0.1", port)));
                        Stopwatch watch = Stopwatch.StartNew();
                        // This thread runs no Application.Run, so DoEvents pumps messages for up
                        // to 5 seconds while the text arrives.
                        while (!box.Text.Contains("hello") && watch.ElapsedMilliseconds < 5000)
                            Application.DoEvents();
                        text = box.Text;
                        typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(box, new object[] { new KeyPressEventArgs('k') });
                        server.Wait(5000);
                        telnet.Close();
                    }
                }
                catch (Exception e)
                {
                    // An exception on this thread would not fail the test by itself, so it is kept
                    // and asserted after Join.
                    failure = e;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(20000));
            Assert.Null(failure);
            Assert.Equal("hello\r\n", text);
            // IAC WILL 24 among the server's bytes shows the client accepted the option.
            Assert.True(Contains(server.Result[0], new byte[] { 255, 251, 24 }));
        }
    }
}
