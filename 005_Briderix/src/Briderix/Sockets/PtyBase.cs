/*
 * Binds a TCP connection to a text box that acts as a terminal. When the state becomes Connected,
 * keystrokes in the box are hooked and sent over the socket, and a thread-pool loop starts
 * reading. Incoming Data events are appended to the box. When the state becomes Closed, the key
 * handler is removed. Pty must be set before the state changes for any of this to happen.
 */
namespace Briderix.Sockets
{
	using System;
	using System.ComponentModel;
	using System.Threading;
	using System.Windows.Forms;
	public class PtyBase : TcpBase
	{
		private TextBoxBase pty;

		private bool crlf;

		private bool localEcho;

		private KeyPressEventHandler keyPressHandler;

		[Description("Set to true if the Pty property is used and a CR should be converted to a CRLF for sending."), DefaultValue(false)]
		public bool CRLF
		{
			get
			{
				return this.crlf;
			}
			set
			{
				this.crlf = value;
			}
		}

		[Description("Set to true if the Pty property is used and keystrokes should be displayed in the textbox."), DefaultValue(false)]
		public bool LocalEcho
		{
			get
			{
				return this.localEcho;
			}
			set
			{
				this.localEcho = value;
			}
		}

		[Description("Provides automatic terminal support to and from the control provided."), DefaultValue(null)]
		public TextBoxBase Pty
		{
			get
			{
				return this.pty;
			}
			set
			{
				if (value != null)
				{
					if (base.SynchronizingObject == null)
					{
						// The text box becomes the synchronizing object only when none is set yet,
						// so an existing one is kept.
						base.SynchronizingObject = value;
					}
					value.Multiline = true;
				}
				this.pty = value;
			}
		}

		internal PtyBase()
		{
			base.StateChanged += new EventHandler(this.OnStateChanged);
			base.Data += new EventHandler<DataEventArgs>(this.OnData);
		}

		private void OnPtyKeyPress(object sender, KeyPressEventArgs e)
		{
			// With local echo off, the key is marked handled, so the text box does not display it.
			bool handled = !this.localEcho;
			e.Handled = handled;
			byte[] bytes = base.Encoding.GetBytes(e.KeyChar.ToString());
			// Enter yields '\r'. With CRLF on, it is sent as the bytes 13, 10 instead of the
			// single encoded character.
			if (this.CRLF && e.KeyChar == '\r')
			{
				bytes = new byte[]
				{
					13,
					10
				};
			}
			try
			{
				this.Write(bytes);
			}
			catch (Exception ex)
			{
				this.pty.AppendText(Environment.NewLine + ex.ToString());
			}
		}

		private void OnData(object sender, DataEventArgs e)
		{
			if (this.pty != null)
			{
				// Moving the caret to the end first makes the appended data follow the existing
				// text.
				this.pty.SelectionStart = this.pty.MaxLength;
				if (e.Data != null)
				{
					this.pty.AppendText(e.Data.ToString());
				}
			}
		}

		private void OnStateChanged(object sender, EventArgs e)
		{
			if (this.pty != null)
			{
				if (this.State == ConnectionState.Connected)
				{
					// The handler is stored so that the Closed branch removes this same delegate.
					this.keyPressHandler = new KeyPressEventHandler(this.OnPtyKeyPress);
					this.pty.KeyPress += this.keyPressHandler;
					ThreadPool.QueueUserWorkItem(new WaitCallback(this.ReadLoop), null);
					this.pty.Focus();
					return;
				}
				if (this.State == ConnectionState.Closed)
				{
					this.pty.KeyPress -= this.keyPressHandler;
				}
			}
		}

		private void ReadLoop(object state)
		{
			try
			{
				byte[] buffer = new byte[1024];
				// Reads repeat until Socket is null. Each read result, or the exception that ends
				// the loop, is passed to Marshal.
				while (base.Socket != null)
				{
					base.Marshal(base.Read(buffer, 0, buffer.Length), null, null);
				}
			}
			catch (Exception ex)
			{
				base.Marshal(ex);
			}
		}
	}
}
