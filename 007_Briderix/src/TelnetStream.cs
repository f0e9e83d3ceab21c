/*
 * Wraps a connection stream and speaks the Telnet protocol over it. Read strips protocol bytes
 * from incoming data: outside binary mode it drops the NUL after a CR, it turns doubled IAC back
 * into data, and it hands commands to DoCommand. DoCommand fires events on the owning Telnet
 * object and answers option negotiation from the client and server option collections. Write
 * escapes outgoing data the opposite way. The first Read sends queued option requests through
 * Refresh, and Reset clears the buffers and options so that the next Read negotiates again.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Net;
using Briderix.Telnet;
using Briderix.Sockets;

class TelnetStream : WrappedStream {
	/// <summary>
	/// Set on the first Read so that Refresh sends option requests only once; Reset clears it.
	/// </summary>
	private bool optionsRefreshed;
	/// <summary>
	/// Cleared before each command notification and set by SendOption and SendSubOption, so a reply
	/// sent by a handler suppresses the default one.
	/// </summary>
	private bool replySent;
	/// <summary>
	/// Raw bytes from the socket; an unfinished command sequence is kept at its front between
	/// reads, with receiveCount counting the valid bytes.
	/// </summary>
	private Byte[] receiveBuffer;
	private int receiveCount;
	/// <summary>
	/// Decoded payload not yet handed to a caller; any leftover stays at the front for the next
	/// Read.
	/// </summary>
	private Byte[] dataBuffer;
	private int dataCount;

	/// <summary>
	/// Fixed subnegotiation payloads, attached to the window size and terminal type client options
	/// and sent back by DoCommand.
	/// </summary>
	static private Byte[] windowSize = new Byte[] {0, 80, 0, 24};
	static private Byte[] terminalType = new Byte[] {0, 116, 116, 121};

	/// <summary>
	/// Options this end performs, addressed by DO, DONT and SB; serverOptions holds the peer's
	/// options, addressed by WILL and WONT.
	/// </summary>
	private Briderix.Telnet.OptionCollection clientOptions = new Briderix.Telnet.OptionCollection();
	private Briderix.Telnet.OptionCollection serverOptions = new Briderix.Telnet.OptionCollection();

	/// <summary>
	/// Whether the last byte seen was CR; it is kept across reads so that a CR NUL pair split
	/// between two reads is still collapsed.
	/// </summary>
	private bool lastWasCr;
	private Briderix.Telnet.Telnet telnet;

	internal TelnetStream(Briderix.Telnet.Telnet telnet) {
		this.Init(telnet);
	}

	private void Init(Briderix.Telnet.Telnet telnet) {
		this.receiveBuffer = new Byte[1024];
		this.dataBuffer = new Byte[1024];

		this.clientOptions.Add(new Briderix.Telnet.Option(Briderix.Telnet.OptionCode.SuppressGoAheads));
		this.clientOptions.Add(new Briderix.Telnet.Option(Briderix.Telnet.OptionCode.WindowSize, windowSize));
		this.clientOptions.Add(new Briderix.Telnet.Option(Briderix.Telnet.OptionCode.TerminalType, terminalType));

		this.serverOptions.Add(new Briderix.Telnet.Option(Briderix.Telnet.OptionCode.SuppressGoAheads));
		this.serverOptions.Add(new Briderix.Telnet.Option(Briderix.Telnet.OptionCode.Echo));

		this.telnet = telnet;
	}

	public override void Close() {
		base.Close();
	}

	public Briderix.Telnet.OptionCollection ClientOptions {
		get {return this.clientOptions;}
	}

	public Briderix.Telnet.OptionCollection ServerOptions {
		get {return this.serverOptions;}
	}

	public override int Read(byte[] buffer, int offset, int count) {
		int bytesRead;

		// The first Read announces the pending option requests before it waits for any data.
		if(!this.optionsRefreshed) {
			this.optionsRefreshed = true;
			this.Refresh();
		}

		// Keeps reading until at least one payload byte is decoded, so a chunk that holds only
		// commands loops again.
		while(this.dataCount == 0) {
			// A buffer filled entirely by an unfinished command is discarded to make room.
			if(this.receiveCount == this.receiveBuffer.Length) this.receiveCount = 0;

			int received = base.Read(this.receiveBuffer, this.receiveCount, this.receiveBuffer.Length - this.receiveCount);
			// End of stream returns 0 to the caller.
			if(received <= 0) return 0;
			this.receiveCount += received;

			int index = -1, start = -1;

			// Outside binary mode the buffer is compacted in place, dropping each NUL that follows
			// a CR; e.g. 'a',13,0,'b' becomes 'a',13,'b' and receiveCount goes from 4 to 3.
			if(!this.ServerOptions.TransmitBinary) {
				for(int i = 0;i < this.receiveCount;i++) {
					if(this.lastWasCr && this.receiveBuffer[i] == 0) this.lastWasCr = this.receiveBuffer[i] == 13;
					else if(++index != i) {
						this.receiveBuffer[index] = this.receiveBuffer[i];
					}

					this.lastWasCr = this.receiveBuffer[i] == 13;
				}

				this.receiveCount = index + 1;
			}

			// start holds the index of a pending IAC, or -1 while plain data is being copied.
			for(int i = 0;i < this.receiveCount;i++) {
				if(start != -1) {
					if(i == start + 1) {
						// IAC IAC is an escaped data byte of 255.
						if(this.receiveBuffer[i] == (byte)Command.Iac) {
							this.dataBuffer[this.dataCount++] = (byte)Command.Iac;
							start = -1;
						}
						else if(this.receiveBuffer[i] > (byte)Command.SE && this.receiveBuffer[i] < (byte)Command.SB) {
							this.DoCommand(this.receiveBuffer, start + 1, 1);
							start = -1;
						}
						else if(this.receiveBuffer[i] <= (byte)Command.SE) {
							this.dataBuffer[this.dataCount++] = this.receiveBuffer[i];
							start = -1;
						}
					}
					else if(i  == start + 2 && this.receiveBuffer[i - 1] > (byte)Command.SB && this.receiveBuffer[i - 1] < (byte)Command.Iac) {
						this.DoCommand(this.receiveBuffer, start + 1, 2);
						start = -1;
					}
					else if (this.receiveBuffer[i] == (byte)Command.SE) {
						this.DoCommand(this.receiveBuffer, start + 1, i - start + 1);
						start = -1;

						// A handler may have closed the connection during DoCommand, so reading
						// stops with 0.
						if(this.telnet.Socket == null) return 0;
					}
				}
				else {
					if(this.receiveBuffer[i] == (byte)Command.Iac) start = i;
					else this.dataBuffer[this.dataCount++] = this.receiveBuffer[i];
				}
			}

			// With no pending command, everything was consumed; otherwise the unfinished sequence
			// moves to the buffer front, where the next base.Read appends after it and parsing
			// starts over.
			if(start == -1) this.receiveCount = 0;
			else if (start != 0) {
				this.receiveCount -= start;
				Array.Copy(this.receiveBuffer, start, this.receiveBuffer, 0, this.receiveCount);
				start = 0;
			}
		}

		// When more bytes are decoded than were asked for, count bytes are copied and the rest
		// shifts down for the next call.
		if(this.dataCount > count) {
			Array.Copy(this.dataBuffer, 0, buffer, offset, count);
			this.dataCount -= count;
			Array.Copy(this.dataBuffer, count, this.dataBuffer, 0, this.dataCount);

			bytesRead = count;
		}
		else {
			Array.Copy(this.dataBuffer, 0, buffer, offset, this.dataCount);

			bytesRead = this.dataCount;
			this.dataCount = 0;
		}

		return bytesRead;
	}

	/// <summary>
	/// Clears decoded data and the receive buffer and re-arms Refresh, so the next Read
	/// renegotiates from each option's reset state.
	/// </summary>
	public void Reset() {
		this.dataCount = 0;
		this.receiveBuffer = new Byte[1024];
		this.optionsRefreshed = false;

		foreach(Briderix.Telnet.Option option in this.ClientOptions) option.Reset();
		foreach(Briderix.Telnet.Option option in this.ServerOptions) option.Reset();
	}

	public void Refresh() {
		// Options in RequestOn or RequestOff become Waiting and are announced with WILL or WONT;
		// other states and code None send nothing.
		foreach(Briderix.Telnet.Option option in this.ClientOptions) {
			switch(option.Code) {
				case OptionCode.None: break;
				default: {
					switch(option.State) {
						case OptionState.RequestOn: {
							option.CurrentState = OptionState.Waiting;
							SendOption(Briderix.Telnet.Command.Will, option.Code);
							break;
						}

						case OptionState.RequestOff:
							option.CurrentState = OptionState.Waiting;
							SendOption(Briderix.Telnet.Command.Wont, option.Code);
							break;
					}

					break;
				}
			}
		}

		// The same pass for the peer's options, asking with DO or DONT.
		foreach(Briderix.Telnet.Option option in this.ServerOptions) {
			switch(option.Code) {
				case OptionCode.None: break;
				default: {
					switch(option.State) {
						case OptionState.RequestOn:
							option.CurrentState = OptionState.Waiting;
							this.SendOption(Briderix.Telnet.Command.Do, option.Code);
							break;

						case OptionState.RequestOff:
							option.CurrentState = OptionState.Waiting;
							this.SendOption(Briderix.Telnet.Command.Dont, option.Code);
							break;
					}

					break;
				}
			}
		}
	}

	/// <summary>
	/// data[start] is the command byte, and for negotiations and SB the option code follows it.
	/// </summary>
	private void DoCommand(byte[] data, int start, int length) {
		Briderix.Telnet.Command command = (Briderix.Telnet.Command)data[start];
		Briderix.Telnet.Option option = null;
		byte[] subOption = null;
		Briderix.Telnet.OptionCode code;

		switch(command) {
			// DO and DONT refer to options this end performs, WILL and WONT to the peer's.
			case Briderix.Telnet.Command.Do: {
				code = (OptionCode)data[start + 1];
				option = this.clientOptions.Find(code);

				break;
			}

			case Briderix.Telnet.Command.Will: {
				code = (OptionCode)data[start + 1];
				option = this.serverOptions.Find(code);

				break;
			}

			case Briderix.Telnet.Command.Dont: {
				code = (OptionCode)data[start + 1];

				option = this.clientOptions.Find(code);

				break;
			}

			case Briderix.Telnet.Command.Wont: {
				code = (OptionCode)data[start + 1];
				option = this.serverOptions.Find(code);

				break;
			}

			case Briderix.Telnet.Command.SB: {
				code = (OptionCode)data[start + 1];
				option = this.clientOptions.Find(code);

				// The payload runs from after the option code up to the first IAC; e.g. a call on
				// 24,1,IAC,SE with length 5 yields end 3 and the payload [1].
				int end = Math.Min(start + length - 2, data.Length);
				int i = start + 2;
				while(i < end && data[i] != (byte)Briderix.Telnet.Command.Iac) i++;

				int subLength = Math.Max(0, i - start - 2);
				subOption = new Byte[subLength];
				Array.Copy(data, start + 2, subOption, 0, subLength);

				break;
			}

			// Commands without an option, such as Ayt, are only reported to the event.
			default: {
				code = OptionCode.None;

				break;
			}
		}

		// A handler that replies via SendOption or SendSubOption sets replySent, which skips the
		// default answer below; SendCommand does not set it.
		this.replySent = false;
		this.telnet.NotifyCommandReceived(new CommandEventArgs(command, code, subOption));

		if(this.replySent || code == OptionCode.None) return;

		// Unknown or disabled options are refused, DO with WONT and WILL with DONT; DONT, WONT and
		// SB for them get no reply.
		if(option == null || option.State == OptionState.Off) {
			switch(command) {
				case Command.Do: {
					SendOption(Command.Wont, code);
					break;
				}

				case Command.Will: {
					SendOption(Command.Dont, code);
					break;
				}
			}
		}
		else {
			switch(command) {
				case Command.Dont:
				case Command.Wont: {
					// Answers with the matching WONT or DONT only if the option was on or had been
					// requested on; otherwise the message is taken as a reply and left unanswered.
					if(option.State == OptionState.On || option.AcknowledgedState == OptionState.RequestOn) {
						switch(command) {
							case Command.Dont: SendOption(Command.Wont, code); break;
							case Command.Wont: SendOption(Command.Dont, code); break;
						}
					}

					// Notifies only when an active option turns off or an off request is being
					// answered; either way the option ends Off.
					if(option.CurrentState == OptionState.On || option.AcknowledgedState == OptionState.RequestOff) {
						option.CurrentState = OptionState.Off;

						switch(command) {
							case Command.Dont: this.telnet.NotifyClientOptionChanged(new OptionEventArgs(option)); break;
							case Command.Wont: this.telnet.NotifyServerOptionChanged(new OptionEventArgs(option)); break;
						}
					}

					option.CurrentState = OptionState.Off;

					break;
				}

				default: {
					switch(option.State) {
						// Waiting means this end asked first, so DO or WILL is the peer's
						// acceptance and is not answered.
						case OptionState.Waiting: {
							option.CurrentState = OptionState.On;

							switch(command) {
								case Command.Do: this.telnet.NotifyClientOptionChanged(new OptionEventArgs(option)); break;
								default:  this.telnet.NotifyServerOptionChanged(new OptionEventArgs(option)); break;
							}

							//send window size here
							if(option.Code == OptionCode.WindowSize && option.SubOption != null) {
								this.SendSubOption(option.Code, option.SubOption);
							}

							break;
						}

						// Allow means the peer is proposing an option this end accepts, so it is
						// confirmed with WILL or DO and turned on.
						case OptionState.Allow: {
							option.CurrentState = OptionState.On;

							switch(command) {
								case Command.Do: this.SendOption(Command.Will, code); break;
								case Command.Will: this.SendOption(Command.Do, code); break;
							}

							switch(command) {
								case Command.Do: this.telnet.NotifyClientOptionChanged(new OptionEventArgs(option)); break;
								default: this.telnet.NotifyServerOptionChanged(new OptionEventArgs(option)); break;
							}

							break;
						}

						// Already on: DO or WILL is not answered again, while an SB request is
						// answered with the stored payload.
						case OptionState.On: {
							if(command == Command.SB && option.SubOption != null) {
								this.SendSubOption(option.Code, option.SubOption);
							}

							break;
						}

						// The remaining states, RequestOn and RequestOff, throw.
						default: {
							throw new System.Net.ProtocolViolationException("Unexpected Option (" + option.Code.ToString() + ") and Command (" + command.ToString() + ") received");
						}
					}

					break;
				}
			}
		}
	}

	/// <summary>
	/// Frames IAC SB code payload IAC SE, five bytes more than the payload (4 bytes become 9), and
	/// uses base.Write so this class's Write does not double the framing IACs.
	/// </summary>
	public byte[] SendSubOption(Briderix.Telnet.OptionCode code, byte[] subOption) {
		this.replySent = true;

		byte[] bytes = new Byte[subOption.Length + 5];

		bytes[0] = (byte)Briderix.Telnet.Command.Iac;
		bytes[1] = (byte)Briderix.Telnet.Command.SB;
		bytes[2] = (byte)code;
		Array.Copy(subOption, 0, bytes, 3, subOption.Length);
		bytes[subOption.Length + 3] = (byte)Briderix.Telnet.Command.Iac;
		bytes[subOption.Length + 4] = (byte)Briderix.Telnet.Command.SE;

		base.Write(bytes, 0, bytes.Length);

		return bytes;
	}

	/// <summary>
	/// Sends the three bytes IAC, command and code through base.Write, unescaped, and marks that a
	/// reply was sent.
	/// </summary>
	public byte[] SendOption(Briderix.Telnet.Command command, Briderix.Telnet.OptionCode code) {
		this.replySent = true;

		byte[] bytes = new Byte[3];

		bytes[0] = (byte)Briderix.Telnet.Command.Iac;
		bytes[1] = (byte)command;
		bytes[2] = (byte)code;

		base.Write(bytes, 0, 3);
		return bytes;
	}

	/// <summary>
	/// A two-byte IAC command; unlike the option senders, it leaves replySent unchanged.
	/// </summary>
	public byte[] SendCommand(Briderix.Telnet.Command command) {
		byte[] bytes = new Byte[2];

		bytes[0] = (byte)Briderix.Telnet.Command.Iac;
		bytes[1] = (byte)command;

		base.Write(bytes, 0, 2);
		return bytes;
	}

	/// <summary>
	/// Escapes payload: each 255 is doubled, and unless the client option TransmitBinary is set, a
	/// CR not followed by LF gets a NUL after it; e.g. 'a',13,'b',255 becomes 'a',13,0,'b',255,255.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count) {
		bool sendCr = false;
		MemoryStream ms = new MemoryStream();

		for(int i = offset;i < offset + count;i++) {
			if(sendCr) {
				if(buffer[i] != 0x0a) ms.WriteByte(0);
				sendCr = false;
			}

			ms.WriteByte(buffer[i]);
			if(buffer[i] == (byte)Briderix.Telnet.Command.Iac) ms.WriteByte(buffer[i]);
			else if(!this.ClientOptions.TransmitBinary && buffer[i] == 0x0d) sendCr = true;
		}

		// A CR that ends the buffer has no next byte to check, so a NUL is added.
		if(sendCr) ms.WriteByte(0);

		// GetBuffer can be longer than the data written, so Position limits the bytes sent.
		this.innerStream.Write(ms.GetBuffer(), 0, (int)ms.Position);
	}
}
