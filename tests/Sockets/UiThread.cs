/*
 * Hosts a Form and TextBox on a dedicated STA thread running Application.Run, so tests can use
 * controls that need a message loop. The constructor blocks until the form is shown. After that,
 * Run invokes work on that thread and returns its result, WaitFor polls a condition there, and
 * Dispose closes the form to end the loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Briderix.Tests.Sockets
{
    /// <summary>A form with a text box, shown on its own thread with a message loop (under Xvfb).</summary>
    public sealed class UiThread : IDisposable
    {
        public Form Form;
        public TextBox TextBox;
        private readonly Thread thread;

        public UiThread()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            thread = new Thread(() =>
            {
                Form = new Form();
                TextBox = new TextBox();
                Form.Controls.Add(TextBox);
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert(shown.WaitOne(20000), "the form was not shown");
        }

        public bool OnUiThread { get { return Thread.CurrentThread == thread; } }

        public T Run<T>(Func<T> action)
        {
            return (T)Form.Invoke(action);
        }

        /// <summary>Waits, while the message loop runs, until the condition holds.</summary>
        public bool WaitFor(Func<bool> condition)
        {
            // Checks at most 200 times, 50 ms apart, about 10 seconds, then returns one final
            // check.
            for (int i = 0; i < 200 && !Run(condition); i++)
                Thread.Sleep(50);
            return Run(condition);
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new TimeoutException(message);
        }

        public void Dispose()
        {
            // Close is posted to the UI thread, which ends Application.Run and lets the thread
            // finish.
            Form.BeginInvoke(new Action(Form.Close));
            thread.Join(5000);
        }
    }
}
