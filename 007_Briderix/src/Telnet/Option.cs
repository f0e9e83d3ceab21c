namespace Briderix.Telnet
{
	using System;
	using System.ComponentModel;
	using System.Collections.Generic;

	/// <summary>
	///	Represents options for the Telnet protocol.
	/// </summary>
	public class Option
	{
		/// <summary>
		///	Initializes a new instance of the Option class.
		/// </summary>
		public Option()
		{
			m_Code = OptionCode.None;
			// Sets both states directly, bypassing the checks in the State setter.
			m_SentState = CurrentState = OptionState.RequestOn;
		}

		/// <summary>
		///	Initializes a new instance of the Option class with the specified OptionCode.
		/// </summary>
		public Option( OptionCode code )
		{
			m_Code = code;
			// CurrentState starts Off, so the setter accepts RequestOn and sets both states.
			State = OptionState.RequestOn;
		}

		/// <summary>
		///	Initializes a new instance of the Option class with the specified OptionCode and OptionState.
		/// </summary>
		public Option( OptionCode code , OptionState state )
		{
			m_Code = code;
			// CurrentState is assigned first, so the setter sees the new value as current. Allow
			// returns early and leaves the acknowledged state Off, RequestOff sets both states,
			// and On or Off throw.
			State = CurrentState = state;
		}

		/// <summary>
		///	Initializes a new instance of the Option class with the specified OptionCode and sub option buffer.
		/// </summary>
		public Option( OptionCode code , byte[] subOption )
		{
			m_Code = code;
			m_SubOption = subOption;
			State = OptionState.RequestOn;
		}

		/// <summary>
		///	Initializes a new instance of the Option class with the specified OptionCode, sub option buffer, and state.
		/// </summary>
		public Option( OptionCode code , byte[] subOption , OptionState state )
		{
			m_Code = code;
			m_SubOption = subOption;
			// CurrentState starts Off here, so RequestOff is ignored and both states stay Off; On
			// or Off throw.
			State = state;
		}

		/// <summary>
		///	Initalizes a new instance of the Option class from a array of bytes returned from the server.
		/// </summary>
		public Option( byte[] buffer , int offset , int count )
		{
			// buffer[offset] is the command byte and buffer[offset + 1] is the option code. For SB
			// the remaining count - 2 bytes are copied as sub-option data, and a count below 2
			// throws. Any other command leaves Code at 0 and the state Off.
			switch( (Command)buffer[offset] )
			{
				case Command.SB:
					m_Code = (OptionCode)buffer[offset + 1];
					m_SubOption = new byte[ count - 2 ];
					Array.Copy( buffer , offset + 2 , m_SubOption , 0 , count - 2 );
					break;
				case Command.Will:
				case Command.Wont:
				case Command.Do:
				case Command.Dont:
					m_Code = (OptionCode)buffer[offset + 1];
					break;
			}
		}

		/// <summary>
		///	Sets an Option back to it initial state.
		/// </summary>
		public void Reset()
		{
			// An acknowledged On falls back to Off. A requested state is kept, so the request
			// stays pending.
			if( m_SentState == OptionState.On )
				m_SentState = OptionState.Off;
			CurrentState = m_SentState;
		}

		/// <summary>
		///	Gets or sets the OptionCode of the Option.
		/// </summary>
		public OptionCode Code
		{
			get { return m_Code; }
			set { m_Code = value; }
		}

		/// <summary>
		///	Gets or sets the sub-option buffer of the Option.
		/// </summary>
		[Description( "Optional sub-options for the option." )]
		[DefaultValue( null )]
		public byte[] SubOption
		{
			get { return m_SubOption; }
			set { m_SubOption = value; }
		}

		/// <summary>
		///	Gets or sets the OptionState of the Option.
		/// </summary>
		[Description( "The requested state for the option." )]
		[DefaultValue( OptionState.RequestOn )]
		public OptionState State
		{
			get { return CurrentState; }
			set
			{
				// From Allow, RequestOn and Allow are ignored; from Off, RequestOff is ignored.
				switch( CurrentState )
				{
					case OptionState.Allow:
						if( value == OptionState.RequestOn || value == OptionState.Allow )
							return;
						break;
					case OptionState.Off:
						if( value == OptionState.RequestOff )
							return;
						break;
				}
				if( value != OptionState.RequestOn && value != OptionState.RequestOff && value != OptionState.Allow )
					throw new InvalidOperationException( "Option.State can only be set to OptionState.RequestOn and OptionState.RequestOff." );
				// Only RequestOn, RequestOff and Allow reach this line, and both the current and
				// the acknowledged states take the value.
				m_SentState = CurrentState = value;
			}
		}

		internal OptionState AcknowledgedState { get { return m_SentState; } }

		private OptionCode m_Code;
		/// <summary>
		/// This is an internal field, so assignments within the assembly skip the setter's rules.
		/// </summary>
		internal OptionState CurrentState;
		private OptionState m_SentState = OptionState.Off;
		private byte[] m_SubOption;
	}

	/// <summary>
	///	Represents a list of Option objects.
	/// </summary>
	public class OptionCollection : List<Option>
	{
		/// <summary>
		///	Adds an Option to the end of the OptionCollection.
		/// </summary>
		/// <param name="value">An Option to be added to the end of the OptionCollection.</param>
		public void Add( Option value )
		{
			// Keeps at most one Option per code: an existing one with the same code is replaced,
			// and Remove(null) does nothing when there is none. This method hides List.Add, so
			// calls through a List<Option> reference skip the check.
			Remove( Find( value.Code ) );
			base.Add( value );
		}

		/// <summary>
		///	Adds the items of the specified array to the end of the OptionCollection.
		/// </summary>
		/// <param name="items">The array whose items should be added to the end of the OptionCollection.</param>
		public void AddRange( Option[] items )
		{
			// On duplicate codes the later item wins.
			foreach( Option o in items )
				Add( o );
		}

		/// <summary>
		///	Searches OptionCollection for an Option with the specified OptionCode.
		/// </summary>
		/// <param name="code">The OptionCode associated with the Option.</param>
		/// <returns>The Option that matches the conditions defined by the specified OptionCode if found; otherwise, null.</returns>
		public Option Find( OptionCode code )
		{
			foreach( Option option in this )
				if( option.Code == code )
					return option;
			return null;
		}

		/// <summary>
		///	Gets a value indicating whether the OptionCollection contains the instiialized TransmitBinary Option.
		/// </summary>
		public bool TransmitBinary
		{
			get
			{
				Option option = Find( OptionCode.TransmitBinary );
				// True only when the option exists and its state is On; requested states count as
				// off.
				if( option != null )
					return option.State == OptionState.On;
				return false;
			}
		}
	}
}
