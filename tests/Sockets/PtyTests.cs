/*
 * Checks the Tcp features that need a Windows Forms message loop, using a UiThread form and a
 * Loopback peer. One test sets a TextBox as the Pty and checks both directions: received text
 * appears in the box, and key presses go to the peer. The other runs work through Start and
 * Marshal and checks that each event is raised on the UI thread and in the expected order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Sockets
{
    public class PtyTests
    {
        [Fact]
        public void TextBoxShowsReceivedDataAndSendsTypedKeys()
        {
            string typed = null;
            using (Loopback server = new Loopback(s => { Loopback.Send(s, "login: "); typed = Loopback.Receive(s, 3); }))
            using (UiThread ui = new UiThread())
            using (Tcp tcp = new Tcp())
            {
                ui.Run(() => { tcp.Pty = ui.TextBox; tcp.CRLF = true; tcp.Connect(new TcpSession(server.EndPoint)); return 0; });
                Assert.True(ui.WaitFor(() => ui.TextBox.Text.EndsWith("login: ")));
                // OnKeyPress is protected, so reflection calls it to stand in for typed keys
                // without real keyboard input.
                MethodInfo onKeyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
                ui.Run(() =>
                {
                    onKeyPress.Invoke(ui.TextBox, new object[] { new KeyPressEventArgs('x') });
                    onKeyPress.Invoke(ui.TextBox, new object[] { new KeyPressEventArgs('\r') });
                    return 0;
                });
                server.Done.Wait(5000);
                // With CRLF set, the Enter key goes out as carriage return and line feed, so three
                // bytes arrive for two keys.
                Assert.Equal("x\r\n", typed);
            }
        }

        [Fact]
        public void StartAndMarshalRaiseEventsOnTheSynchronizingObject()
        {
            List<string> events = new List<string>();
            using (Loopback server = new Loopback(s => { Loopback.Send(s, "line\n"); Loopback.Receive(s, 1); }))
            using (UiThread ui = new UiThread())
            using (Tcp tcp = new Tcp())
            {
                tcp.SynchronizingObject = ui.Form;
                // Each entry notes when it was recorded off the UI thread, so an event raised on
                // the wrong thread breaks the equality below.
                Action<string> record = name => { lock (events) events.Add(name + (ui.OnUiThread ? "" : " off the UI thread")); };
                tcp.StateChanged += (s, e) => record("StateChanged " + tcp.State);
                tcp.Log += (s, e) => record("Log " + e.Data.ToString().Trim());
                tcp.Data += (s, e) => record("Data " + e.Data.ToString().Trim() + " " + e.Message + " " + e.UserState);
                tcp.UserState += (s, e) => record("UserState " + e.Message + " " + e.UserState);
                tcp.Error += (s, e) => record("Error " + e.GetException().Message);
                tcp.Start(state =>
                {
                    tcp.Connect(new TcpSession(server.EndPoint));
                    tcp.Marshal(tcp.ReadToDelimiter("\n"), "message", state);
                    tcp.Marshal("user", state);
                    // The exception thrown by the worker is reported through the Error event, as
                    // the last expected entry shows.
                    throw new InvalidOperationException("worker failed");
                }, "state");
                Assert.True(ui.WaitFor(() => { lock (events) return events.Count >= 5; }));
                lock (events)
                    Assert.Equal(new[] { "StateChanged Connected", "Log line", "Data line message state", "UserState user state", "Error worker failed" }, events);
            }
        }
    }
}
