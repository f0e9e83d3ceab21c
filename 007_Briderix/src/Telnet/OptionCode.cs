namespace Briderix.Telnet
{
	/// <summary>
	///	Represents the acknowledgement state of the option being negotiated.
	/// </summary>
	public enum OptionState
	{
		/// <summary>
		///	The option is not active.
		/// </summary>
		Off = 0,

		/// <summary>
		///	The option is active.
		/// </summary>
		On = 1,

		/// <summary>
		///	The option is being requested to be disabled.
		/// </summary>
		RequestOff = 6,

		/// <summary>
		///	The option is being requested to be enabled.
		/// </summary>
		RequestOn = 2,

		/// <summary>
		///	The option is considered active locally but not remotely.
		/// </summary>
		Allow = 5
	}

	/// <summary>
	///	Represents the different type of options defined in the Telnet protocol.
	/// </summary>
	public enum OptionCode
	{
		/// <summary>
		/// -1 is outside the byte range of option codes; the parameterless Option constructor uses
		/// it to mean no code. Option(byte[], int, int) casts any byte, so codes not listed here
		/// still keep their numeric value.
		/// </summary>
		None = -1,
		TransmitBinary = 0,
		Echo = 1,
		/// <summary>
		/// <b>Reconnection</b>
		/// 
		/// <p />
		/// Ask that client reconnect.
		/// </summary>
		Reconnection = 2,
		SuppressGoAhead = 3,
		MessageSizeNegotiation = 4,
		StatusBit = 5,
		TimingMark = 6,
		RTSCTSControl = 7,
		OutputPageSize = 8,
		OutputCR = 9,
		OutputHTabs = 10,
		HTabStops = 11,
		OutputFF = 12,
		OutputNewline = 13,
		OutputCharWidth = 14,
		OutputLines = 15,
		LineFeed = 16,
		ExtendedAscii = 17,
		Logout = 18,
		ByteMacro = 19,
		DataEntryTelnet = 20,
		Suboption = 21,
		Input = 22,
		VT3270 = 23,
		VT3270Regimes = 24,
		TerminalType = 24,
		SSIG = 26,
		TerminalLocationNumber = 27,
		Telnet3270Regime = 28,
		XDisplayLocation = 35,
		AuthenticationOption = 37,
		Encryption = 38,
		NewEnvironment = 39,
		
		ExtendedOptions = 255
	}
}
