using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace QuateTec {
	using Briderix.Sockets;

	/// <summary>
	/// Exception thrown when a license file could not be found.
	/// </summary>
	[Serializable]
	class LicenseNotFoundException : BriderixLicenseException {
		internal LicenseNotFoundException(string path) : base("The license file could not be found: " + path) { }
	}

	class EmbeddedLicense {
		public EmbeddedLicense() {
		}
	}

	/// <summary>
	/// Describes a user that can be used for authentication and privacy with SNMP version 3 trap messages.
	/// </summary>
	[Serializable]
    [Obsolete("Use User class instead.")]
	public class TrapUser : User {
		/// <summary>
		/// Creates a new instance of the <see cref="TrapUser"/> class.
		/// </summary>
		/// <param name="engineId">Engine id of the sender of the trap.</param>
		/// <param name="name">Username on which the trap was received.</param>
		/// <param name="authenticationPassword">Optional authentication password. Minimum length of the string is 8 characters.</param>
		/// <param name="authenticationProtocol">Optional authentication protocol.</param>
		/// <param name="privacyPassword">Optional privacy password. Minimum length of the string is 8 characters.</param>
		/// <param name="privacyProtocol">Optional privacy protocol.</param>
		public TrapUser(byte[] engineId, string name, string authenticationPassword, AuthenticationProtocol authenticationProtocol, string privacyPassword, PrivacyProtocol privacyProtocol)
			: base(engineId, name, authenticationPassword, authenticationProtocol, privacyPassword, privacyProtocol) { }
	}

	/// <summary>
	/// Tag bytes follow BER: the top two bits give the class (0x40 application, 0x80
	/// context-specific) and 0x20 marks a constructed encoding.
	/// </summary>
	internal enum TagByte {
		Uninitialized = 0x0,
		Constructed = 0x20,
		Application = 0x40,
		ContextSpecific = 0x80,
		Int = 0x2,
		OctetString = 0x4,
		Null = 0x5,
		Id = 0x6,
		/// <summary>
		/// Sequence is Constructed | 0x10, giving 0x30.
		/// </summary>
		Sequence = 0x30,
		SetOf = 0x31,
		/// <summary>
		/// IpAddress shares 0x40 with Application, and NoSuchObject below shares 0x80 with
		/// ContextSpecific, so a switch over TagByte cannot list both names of a pair, and ToString
		/// may print either name.
		/// </summary>
		IpAddress = 0x40,
		Counter = 0x41,
		GaugeOrUnsigned32 = 0x42,
		TimeTicks = 0x43,
		Opaque = 0x44,
		NsapAddress = 0x45,
		Counter64 = 0x46,
		UInteger32 = 0x47,
		/// <summary>
		/// The PDU tags are ContextSpecific | Constructed | n, so Get is 0x80 | 0x20 | 0 = 0xa0.
		/// </summary>
		Get = 0xa0,
		GetNext = 0xa1,
		Response = 0xa2,
		Set = 0xa3,
		Trap = 0xa4,
		GetBulk = 0xa5,
		Inform = 0xa6,
		Trap2 = 0xa7,
		Report = 0xa8,
		/// <summary>
		/// These three are context-specific primitive tags (0x80 | n) with no constructed bit.
		/// </summary>
		NoSuchObject = 0x80,
		NoSuchInstance = 0x81,
		EndOfMibView = 0x82
	}
}
