/*
 * Turns a Windows Forms text box into a simple terminal for the connection. The constructor
 * subscribes to its own StateChanged and Data events. When the state becomes Connected, keystrokes
 * from the box are hooked and written to the socket, and a thread-pool loop starts reading and
 * hands each result to Marshal. Data events append the received text to the box, and Closed
 * removes the keystroke handler again.
 */
using System;
using System.ComponentModel;

namespace Briderix.Telnet
{
    public class PtyBase : TcpBase {
		private System.Windows.Forms.TextBoxBase textBoxBase;
		private bool crLf;
		private bool localEcho;

		/// <summary>
		/// Kept so that the exact delegate added on Connected can be removed again on Closed.
		/// </summary>
		System.Windows.Forms.KeyPressEventHandler keyPressEventHandler;

		internal PtyBase() {
			this.StateChanged += new System.EventHandler(this._StateChanged);
			this.Data += new System.EventHandler<DataEventArgs>(_Data);
		}

		[Description("Provides automatic terminal support to and from the control provided.")]
		[DefaultValue(null)]
		public System.Windows.Forms.TextBoxBase Pty {
			// A non-null box becomes the synchronizing object only if none is set yet, and is
			// forced to Multiline; a null value just detaches the box.
			set {
				if(value != null) {
					if(this.SynchronizingObject == null) {
						this.SynchronizingObject = value;
					}

					value.Multiline = true;
				}

				this.textBoxBase = value;
			}

			get {
				return this.textBoxBase;
			}
		}

		[Description("Set to true if the Pty property is used and a CR should be converted to a CRLF for sending.")]
		[DefaultValue(false)]
			public bool CRLF {
			set {
				this.crLf = value;
			}

			get {
				return this.crLf;
			}
		}

		[Description("Set to true if the Pty property is used and keystrokes should be displayed in the textbox.")]
		[DefaultValue(false)]
		public bool LocalEcho {
			get {
				return this.localEcho;
			}

			set {
				this.localEcho = value;
			}
		}

		void textBoxBase_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs ex) {
			// With local echo off, the key is marked handled, so the box does not insert the
			// character itself and the shown text comes only from received data.
			ex.Handled = !this.localEcho;

			byte[] bytes = Encoding.GetBytes(ex.KeyChar.ToString());

			if(this.CRLF) {
				// With CRLF on, a typed Enter (CR) is sent as the two bytes 13, 10 instead of its
				// encoded single character.
				if (ex.KeyChar == '\r') bytes = new Byte[] {13, 10};
			}

			try {
				this.Write(bytes);
			}
			catch(Exception e) {
				// A write failure is printed into the box rather than thrown out of the key event.
				this.textBoxBase.AppendText(System.Environment.NewLine + e.ToString());
			}
		}

		private void _Data(object sender, DataEventArgs e) {
			if(this.textBoxBase != null) {
				// Moves the caret toward the end before appending; a start beyond the text length
				// is clamped to the end.
				this.textBoxBase.SelectionStart = this.textBoxBase.MaxLength;

				if (e.Data != null) this.textBoxBase.AppendText(e.Data.ToString());
			}
		}

		void _StateChanged(object sender, System.EventArgs e) {
			if(this.textBoxBase != null) {
				switch(this.State) {
					case ConnectionState.Connected: {
						this.keyPressEventHandler = new System.Windows.Forms.KeyPressEventHandler(this.textBoxBase_KeyPress);

						this.textBoxBase.KeyPress += this.keyPressEventHandler;

						// Reading begins only once connected and runs on a thread-pool thread, not
						// the UI thread.
						System.Threading.ThreadPool.QueueUserWorkItem(this.ReadData);

						this.textBoxBase.Focus();

						break;
					}

					default: {
						// ConnectedAndSecure also lands here, but it neither hooks nor unhooks
						// keystrokes.
						if(this.State == ConnectionState.Closed) {
							this.textBoxBase.KeyPress -= this.keyPressEventHandler;
						}

						break;
					}
				}
			}
		}

		private void ReadData(object state) {
			try {
				// The loop runs until Socket becomes null, passing each Read result to Marshal
				// with no exception or state.
				byte[] bytes = new Byte[1024];

				while(base.Socket != null) this.Marshal(this.Read(bytes, 0, bytes.Length), null, null);
			}

			catch(Exception e) {
				// Any read failure ends the loop and goes to Marshal instead of escaping the pool
				// thread.
				this.Marshal(e);
			}
		}
	}
}
