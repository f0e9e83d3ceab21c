using System;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.ComponentModel.Design;
using Microsoft.Win32;

namespace Briderix.PowerTCP.Mail
{
	#region Public Enums

	/// <summary>
	/// Enumerates how much of a message should be transferred.
	/// </summary>
	[Description("Enumerates how much of a message should be transferred.")]
	public enum MessageSection
	{
		/// <summary>
		/// None of the message should be transferred.
		/// </summary>
		[Description("None of the message should be transferred.")]
		None,

		/// <summary>
		/// Only the header portion of the message should be transferred.
		/// </summary>
		[Description("Only the header portion of the message should be transferred.")]
		Header, 

		/// <summary>
		/// The entire message should be transferred.
		/// </summary>
		[Description("The entire message should be transferred.")]
		Complete,
	}

	/// <summary>
	/// Each member has an explicit value, so renumbering one changes what a stored or persisted
	/// setting means.
	/// </summary>
	public enum ProxyType
	{
		None = 0, 
		Socks4 = 1,
		Socks5 = 2,
		HttpConnect = 3,
	}

	/// <summary>
	/// Identifies the supported POP3 login methods.
	/// </summary>
	public enum PopLoginMethod
	{
		/// <summary>
		/// Clear text login.
		/// </summary>
		Clear,
        
		/// <summary>
		/// POP3 APOP login.
		/// </summary>
		Apop,
	}

	/// <summary>
	/// Identifies the supported SMTP login methods.
	/// </summary>
	public enum SmtpLoginMethod
	{
		/// <summary>
		/// No authenication.
		/// </summary>
		None, 
		
		/// <summary>
		/// Automatic authentication method.
		/// </summary>
		Auto,
		
		/// <summary>
		/// Plain SMTP AUTH.
		/// </summary>
		AuthPlain, 
		
		/// <summary>
		/// SMTP AUTH-LOGIN.
		/// </summary>
		AuthLogin, 
		
		/// <summary>
		/// SMTP AUTH-CRAM-MD5 method.
		/// </summary>
		AuthCramMd5,
	}

	/// <summary>
	/// Specifies how the underlying Socket is to be secured.
	/// </summary>
	public enum Security
	{
		/// <summary>
		/// No security.
		/// </summary>
		None,
		
		/// <summary>
		/// Implicit secure channel negotiation.
		/// </summary>
		Implicit,

		/// <summary>
		/// Explicit secure channel negotiation.
		/// </summary>
		Explicit,
		
		/// <summary>
		/// Explicit secure channel negotiation whereby the secure channel negotiation is optional.
		/// </summary>
		ExplicitOptional,
	}
	
	/// <summary>
	/// Specifies protocols that are used to secure the underlying socket.
	/// </summary>
	public enum SecureProtocol 
	{   
		/// <summary>
		/// Determine secure protocol automatically.
		/// </summary>
		Auto,

		/// <summary>
		/// Request an SSL3 secure connection.
		/// </summary>
		Ssl3,
		
		/// <summary>
		/// Request an SSL2 secure connection.
		/// </summary>
		Ssl2,
		
		/// <summary>
		/// Request a PCT secure connection.
		/// </summary>
		Pct,

		/// <summary>
		/// Request a TLS1 secure connection.
		/// </summary>
		Tls,

		/// <summary>
		/// No preferred secure protocol.
		/// </summary>
		None,
	}
	
	/// <summary>
	/// Identifies the supported signing methods.
	/// </summary>
	public enum SigningMethod
	{
		/// <summary>
		/// SHA message digest.
		/// </summary>
		Sha, 
		
		/// <summary>
		/// MD5 message digest.
		/// </summary>
		Md5,

		/// <summary>
		/// RSA signature.
		/// </summary>
		RSA,

		/// <summary>
		/// DSA signature.
		/// </summary>
		DSA,
	}

	/// <summary>
	/// Identifies how a message is secured with S/MIME.
	/// </summary>
	public enum EncodingMethod
	{
		/// <summary>
		/// Signed only.
		/// </summary>
		BaseOnly,

		/// <summary>
		/// Signed, with the signature detached from the content.
		/// </summary>
		SignDetached,

		/// <summary>
		/// Encrypted only.
		/// </summary>
		EncryptOnly,

		/// <summary>
		/// Signed, then encrypted.
		/// </summary>
		SignEncrypted,
	}

	/// <summary>
	/// Identifies the supported encryption methods. RC2 and AUTO are 128-bit RC2; Rc264 is 64-bit
	/// RC2.
	/// </summary>
	public enum EncryptingMethod
	{
		DES,
		TripleDES,
		MD2,
		MD5,
		RC2,
		RC4,
		Rc264,
		AUTO,
	}

	/// <summary>
	/// Identifies where a certificate store is kept.
	/// </summary>
	public enum CertificateStoreLocation
	{
		/// <summary>
		/// The stores of the current user.
		/// </summary>
		CurrentUser = 1,
	}

	/// <summary>
	/// Identifies a certificate store by its name.
	/// </summary>
	public enum CertificateStoreName
	{
		/// <summary>
		/// Certificates of other people.
		/// </summary>
		AddressBook,

		/// <summary>
		/// Certificates for mail.
		/// </summary>
		Mail,
	}

	/// <summary>
	/// Values for setting the Priority property. Low, Normal or High.
	/// </summary>
	public enum MessagePriority
	{
		/// <summary>
		/// Low priority.
		/// </summary>
		Low,
        
		/// <summary>
		/// Normal priority.
		/// </summary>
		Normal,
        
		/// <summary>
		/// High priority.
		/// </summary>
		High,
	}

	#endregion
    
	#region Delegates

	/// <summary>
	/// Represents a method that handles the InvokeEvent of an invokable object.
	/// </summary>
	public delegate void InvokeEventHandler(object sender, InvokeEventArgs e);
    
	/// <summary>
	/// Represents the method that handles the MailboxEvent of the Logout event
	/// of the Pop3 class.
	/// </summary>
	public delegate void MailboxEventHandler(object sender, MailboxEventArgs e); 

	/// <summary>
	/// Represents the method that handles the MessagePartEvents of the Enumerate 
	/// and Retrieve events of the Pop3 class
	/// </summary>
	public delegate void MessagePartEventHandler(object sender, MessagePartEventArgs e); 

	/// <summary>
	/// Represents the method that handles the PopEvent of the following events of 
	/// the Pop3 class:
	/// - AfterLogin
	/// - AfterLogout
	/// - AfterRetrieve
	/// - AfterStat
	/// - AfterList
	/// - AfterDelete
	/// - AfterNoOp
	/// - AfterRset
	/// - AfterGetQuickInfo.
	/// </summary>
	public delegate void PopEventHandler(object sender, PopEventArgs e);
    
	/// <summary>
	/// Represents the method that handles the PopProgressEvent of the following 
	/// events of the Pop3 class:
	/// - AfterLogin 
	/// - AfterLogout
	///	- BeforeEnumerate
	/// - BeforeRetrieve
	/// - BeforeDelete.
	/// </summary>
	public delegate void PopProgressEventHandler(object sender, PopProgressEventArgs e); 

	/// <summary>
	/// Represents the method that handles the ProgressEvents of the Dns, Pop3, Smtp
	/// and Transmit class
	/// </summary>
	public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
    
	/// <summary>
	/// Represents the method that handles the SegmentEvent of the Transmit class.
	/// </summary>
	public delegate void SegmentEventHandler(object sender, SegmentEventArgs e); 

	/// <summary>
	/// Represents the method that handles the SendEvent of the following events
	/// of the Smtp class.
	/// - BeforeHello
	/// - AfterHello
	/// - BeforeLogin
	/// - AfterLogin
	/// - BeforeStart
	/// - AfterStart
	/// - BeforeStop
	/// - AfterStop
	/// - BeforeQuit
	/// - AfterQuit
	/// - BeforeSender
	/// - AfterSender
	/// - BeforeRecipient
	/// - AfterRecipient
	/// - BeforeMessage
	/// - AfterMessage
	/// </summary>
	public delegate void SendEventHandler(object sender, SmtpEventArgs e); 

	/// <summary>
	/// Represents the method that handles the SmtpProgressEvent of the following 
	/// events of the Smtp class.
	/// - BeforeHello 
	/// - AfterHello 
	/// - BeforeLogin 
	/// - AfterLogin 
	/// - BeforeSender 
	/// - AfterSender 
	/// - BeforeRecipient 
	/// - AfterRecipient 
	/// - BeforeMessage 
	/// - AfterMessage
	/// </summary>
	public delegate void SmtpProgressEventHandler(object sender, ProgressEventArgs e); 

	#endregion

	#region Event arguments

	public class InvokeEventArgs : EventArgs {}
	public class MailboxEventArgs : EventArgs {}
	public class MessagePartEventArgs : EventArgs {}
	public class PopEventArgs : EventArgs {}
	public class PopProgressEventArgs : EventArgs {}
	public class ProgressEventArgs : EventArgs {}
	public class SegmentEventArgs : EventArgs {}
	public class SmtpEventArgs : EventArgs {}

	#endregion

	#region Interop structures

	/// <summary>
	/// These values start at 1, so a zero NameType is not a valid member.
	/// </summary>
	internal enum NameType 
	{
		CERT_SIMPLE_NAME_STR			= 1,
		CERT_OID_NAME_STR				= 2,
		CERT_X500_NAME_STR				= 3
	}

	/// <summary>
	/// This enum has the Flags attribute, so members combine with OR. The low eight bits each get
	/// their own bit, and the usage values from 256 on are further single bits. All is 65535, which
	/// sets all sixteen bits.
	/// </summary>
	[Flags()]
	public enum KeyUsage 
	{
		EncipherOnly					= (1 << 0),
		CrlSigning						= (1 << 1),
		CertificateSigning				= (1 << 2),
		KeyAgreement					= (1 << 3),
		DataEncipherment				= (1 << 4),
		KeyEncipherment					= (1 << 5),
		NonRepudiation					= (1 << 6),
		DigitalSignature				= (1 << 7),
		ServerAuth						= 256,
		ClientAuth						= 512,
		CodeSigning						= 1024,
		EmailProtection					= 2048,
		IPSecEndSystem					= 4096,
		IPSecTunnel						= 8192,
		IPSecUser						= 16384,
		TimestampSigning				= 32768,
		All								= 65535,
	} 

	/// <summary>
	/// The underlying type is uint because CRYPT_VERIFYCONTEXT sets the top bit and would not fit
	/// in an int. Several members share a value (0x8, 0x10, 0x40), so a value cannot be turned back
	/// into a single name.
	/// </summary>
	internal enum KeyGen: uint 
	{
		CRYPT_VERIFYCONTEXT             = 0xF0000000,
		CRYPT_NEWKEYSET                 = 0x8,          
		CRYPT_DELETEKEYSET              = 0x10,        
		CRYPT_MACHINE_KEYSET            = 0x20,        
		CRYPT_SILENT                    = 0x40,        
		CRYPT_EXPORTABLE                = 0x00000001,
		CRYPT_USER_PROTECTED            = 0x00000002,
		CRYPT_CREATE_SALT               = 0x00000004,
		CRYPT_UPDATE_KEY                = 0x00000008,
		CRYPT_NO_SALT                   = 0x00000010,
		CRYPT_PREGEN                    = 0x00000040,
		/// <summary>
		/// This has the same value as CRYPT_NO_SALT. The meaning depends on the call it is passed
		/// to.
		/// </summary>
		CRYPT_RECIPIENT                 = 0x00000010,
		/// <summary>
		/// This has the same value as CRYPT_PREGEN.
		/// </summary>
		CRYPT_INITIATOR                 = 0x00000040,
		CRYPT_ONLINE                    = 0x00000080,
		CRYPT_SF                        = 0x00000100,
		CRYPT_CREATE_IV                 = 0x00000200,
		CRYPT_KEK                       = 0x00000400,
		CRYPT_DATA_KEY                  = 0x00000800,
		CRYPT_VOLATILE                  = 0x00001000,
		CRYPT_SGCKEY                    = 0x00002000,
		CRYPT_ARCHIVABLE                = 0x00004000,
		RSA1024BIT_KEY                  = 0x04000000,
    }

	/// <summary>
	/// The two ulong fields give this struct 16 bytes.
	/// </summary>
	internal struct UUID 
	{
		ulong part1;
		ulong part2; 
	}

	internal enum ProtocolSupport : uint 
	{
		SP_PROT_PCT1_SERVER				= 0x00000001,
		SP_PROT_PCT1_CLIENT				= 0x00000002,
		SP_PROT_PCT1					= 0x00000003,
     
		SP_PROT_SSL2_SERVER				= 0x00000004,
		SP_PROT_SSL2_CLIENT				= 0x00000008,
		SP_PROT_SSL2					= 0x0000000C,
     
		SP_PROT_SSL3_SERVER				= 0x00000010,
		SP_PROT_SSL3_CLIENT				= 0x00000020,
		SP_PROT_SSL3					= 0x00000030,
     
		SP_PROT_TLS1_SERVER				= 0x00000040,
		SP_PROT_TLS1_CLIENT				= 0x00000080,
		SP_PROT_TLS1					= 0x000000C0,
     
		/// <summary>
		/// Only the client bits of SSL3 and TLS1 are kept: 0x20 | 0x80 gives 0xA0.
		/// </summary>
		SP_PROT_SSL3TLS1_CLIENTS		= 0x000000A0,
		/// <summary>
		/// Only the server bits are kept: 0x10 | 0x40 gives 0x50.
		/// </summary>
		SP_PROT_SSL3TLS1_SERVERS		= 0x00000050,
		/// <summary>
		/// This is the union of the two masks above, 0xA0 | 0x50, so both roles of SSL3 and TLS1
		/// are set.
		/// </summary>
		SP_PROT_SSL3TLS1				= 0x000000F0,
     
		SP_PROT_UNI_SERVER				= 0x40000000,
		SP_PROT_UNI_CLIENT				= 0x80000000,
		SP_PROT_UNI						= 0xC0000000,
     
		SP_PROT_ALL						= 0xffffffff,
		/// <summary>
		/// Each member keeps only the server and client bits of PCT1, SSL2 and SSL3, so OR-ing them
		/// gives 0x3F and leaves out the TLS1 bits 0x40 and 0x80. The cast on the last operand is
		/// needed because enum members are not yet of the underlying type inside their own
		/// declaration.
		/// </summary>
		SP_PROT_ALL_NOT_TLS				= (SP_PROT_PCT1     | SP_PROT_SSL2    |
																					(uint)SP_PROT_SSL3),
     
		SP_PROT_NONE					= 0,
		/// <summary>
		/// The client bits are the odd-numbered halves of each protocol pair: 0x2 | 0x8 | 0x20 |
		/// 0x80 | 0x80000000 gives 0x800000AA.
		/// </summary>
		SP_PROT_CLIENTS					= (SP_PROT_PCT1_CLIENT     | SP_PROT_SSL2_CLIENT    |
																					SP_PROT_SSL3_CLIENT     | SP_PROT_TLS1_CLIENT | SP_PROT_UNI_CLIENT),
     
		/// <summary>
		/// The server bits are the even-numbered halves: 0x1 | 0x4 | 0x10 | 0x40 | 0x40000000 gives
		/// 0x40000055. Together with the client mask this covers every bit set in SP_PROT_ALL that
		/// names a protocol.
		/// </summary>
		SP_PROT_SERVERS					= (SP_PROT_PCT1_SERVER     | SP_PROT_SSL2_SERVER    |
																					SP_PROT_SSL3_SERVER     | SP_PROT_TLS1_SERVER | SP_PROT_UNI_SERVER),
	}

	/// <summary>
	/// This struct is passed to native code by its memory layout, so the field order and types must
	/// stay the same. The pointer fields make it usable only in unsafe code.
	/// </summary>
	internal struct SCHANNEL_CRED 
	{
		/// <summary>
		/// The native side checks this version value before it reads the rest of the struct.
		/// </summary>
		internal uint dwVersion;
		/// <summary>
		/// This count has to equal the number of entries paCred points to. When it is zero, no
		/// client certificate is offered.
		/// </summary>
		internal uint cCreds;
		internal unsafe CryptoApi.CERT_CONTEXT** paCred;
		internal System.IntPtr hRootStore;
    
		internal uint cMappers;
		internal unsafe System.IntPtr* aphMappers;
   
		internal uint cSupportedAlgs;
    internal unsafe uint* palgSupportedAlgs;
    
		/// <summary>
		/// This field takes ProtocolSupport bits cast to uint. Zero means no preferred protocol.
		/// </summary>
		internal uint grbitEnabledProtocols;
		internal uint dwMinimumCipherStrength;
		internal uint dwMaximumCipherStrength;
		internal uint dwSessionLifespan;
		internal uint dwFlags;
		internal uint reserved;
	}

	/// <summary>
	/// The native side fills this struct when it is asked for SECPKG_ATTR_STREAM_SIZES. The field
	/// order must stay the same.
	/// </summary>
	internal struct SecPkgContext_StreamSizes
	{
		/// <summary>
		/// An encrypted record needs cbHeader + cbMaximumMessage + cbTrailer bytes of buffer. For
		/// example, sizes of 5, 16384 and 36 need 16425 bytes.
		/// </summary>
		internal uint  cbHeader;
		internal uint  cbTrailer;
		internal uint  cbMaximumMessage;
		internal uint  cBuffers;
		internal uint  cbBlockSize;
	}

	/// <summary>
	/// The two IntPtr fields make this struct pointer-sized, so it works in 32-bit and 64-bit
	/// processes alike.
	/// </summary>
	internal struct SecHandle
	{
		internal System.IntPtr dwUpper;
		internal System.IntPtr dwLower;
	}  

	/// <summary>
	/// cbBuffer must not be larger than the memory pvBuffer points to. The native side reads and
	/// writes this many bytes.
	/// </summary>
	internal struct SecBuffer
	{     
		internal uint cbBuffer;       // size of buffer
		internal uint BufferType;     // type of the buffer
		internal unsafe byte* pvBuffer;     // pointer to buffer memory
	}
  
	/// <summary>
	/// cBuffers has to match the number of elements in the array pBuffers points to.
	/// </summary>
	internal struct SecBufferDesc
	{
		internal uint ulVersion;      // version number
		internal uint cBuffers;       // number of buffers
		internal unsafe SecBuffer* pBuffers;    // pointer to array of buffers
	}

	/// <summary>
	/// The ISC_ and ASC_ groups reuse the same bit values, and their RET and REQ values differ from
	/// 0x1000 up. So a flag from one group must not be tested against a mask from another. For
	/// example, ISC_RET_CALL_LEVEL is 0x2000 while ISC_REQ_CALL_LEVEL is 0x1000.
	/// </summary>
	internal enum InitializeConstants
	{	
		ISC_REQ_DELEGATE					= 0x00000001,
		ISC_REQ_MUTUAL_AUTH					= 0x00000002,
		ISC_REQ_REPLAY_DETECT				= 0x00000004,
		ISC_REQ_SEQUENCE_DETECT				= 0x00000008,
		ISC_REQ_CONFIDENTIALITY				= 0x00000010,
		ISC_REQ_USE_SESSION_KEY				= 0x00000020,
		ISC_REQ_PROMPT_FOR_CREDS			= 0x00000040,
		ISC_REQ_USE_SUPPLIED_CREDS			= 0x00000080,
		ISC_REQ_ALLOCATE_MEMORY				= 0x00000100,
		ISC_REQ_USE_DCE_STYLE				= 0x00000200,
		ISC_REQ_DATAGRAM					= 0x00000400,
		ISC_REQ_CONNECTION					= 0x00000800,
		ISC_REQ_CALL_LEVEL					= 0x00001000,
		ISC_REQ_EXTENDED_ERROR				= 0x00004000,
		ISC_REQ_STREAM						= 0x00008000,
		ISC_REQ_INTEGRITY					= 0x00010000,
		ISC_REQ_IDENTIFY					= 0x00020000,
		ISC_REQ_NULL_SESSION				= 0x00040000,

		ISC_RET_DELEGATE					= 0x00000001,
		ISC_RET_MUTUAL_AUTH					= 0x00000002,
		ISC_RET_REPLAY_DETECT				= 0x00000004,
		ISC_RET_SEQUENCE_DETECT				= 0x00000008,
		ISC_RET_CONFIDENTIALITY				= 0x00000010,
		ISC_RET_USE_SESSION_KEY				= 0x00000020,
		ISC_RET_USED_COLLECTED_CREDS		= 0x00000040,
		ISC_RET_USED_SUPPLIED_CREDS			= 0x00000080,
		ISC_RET_ALLOCATED_MEMORY			= 0x00000100,
		ISC_RET_USED_DCE_STYLE				= 0x00000200,
		ISC_RET_DATAGRAM					= 0x00000400,
		ISC_RET_CONNECTION					= 0x00000800,
		ISC_RET_INTERMEDIATE_RETURN			= 0x00001000,
		ISC_RET_CALL_LEVEL					= 0x00002000,
		ISC_RET_EXTENDED_ERROR				= 0x00004000,
		ISC_RET_STREAM						= 0x00008000,
		ISC_RET_INTEGRITY					= 0x00010000,
		ISC_RET_IDENTIFY					= 0x00020000,
		ISC_RET_NULL_SESSION				= 0x00040000,

		ASC_REQ_DELEGATE					= 0x00000001,
		ASC_REQ_MUTUAL_AUTH					= 0x00000002,
		ASC_REQ_REPLAY_DETECT				= 0x00000004,
		ASC_REQ_SEQUENCE_DETECT				= 0x00000008,
		ASC_REQ_CONFIDENTIALITY				= 0x00000010,
		ASC_REQ_USE_SESSION_KEY				= 0x00000020,
		ASC_REQ_ALLOCATE_MEMORY				= 0x00000100,
		ASC_REQ_USE_DCE_STYLE				= 0x00000200,
		ASC_REQ_DATAGRAM					= 0x00000400,
		ASC_REQ_CONNECTION					= 0x00000800,
		ASC_REQ_CALL_LEVEL					= 0x00001000,
		ASC_REQ_EXTENDED_ERROR				= 0x00008000,
		ASC_REQ_STREAM						= 0x00010000,
		ASC_REQ_INTEGRITY					= 0x00020000,
		ASC_REQ_LICENSING					= 0x00040000,
		ASC_REQ_IDENTIFY					= 0x00080000,
		ASC_REQ_ALLOW_NULL_SESSION			= 0x00100000,

		ASC_RET_DELEGATE					= 0x00000001,
		ASC_RET_MUTUAL_AUTH					= 0x00000002,
		ASC_RET_REPLAY_DETECT				= 0x00000004,
		ASC_RET_SEQUENCE_DETECT				= 0x00000008,
		ASC_RET_CONFIDENTIALITY				= 0x00000010,
		ASC_RET_USE_SESSION_KEY				= 0x00000020,
		ASC_RET_ALLOCATED_MEMORY			= 0x00000100,
		ASC_RET_USED_DCE_STYLE				= 0x00000200,
		ASC_RET_DATAGRAM					= 0x00000400,
		ASC_RET_CONNECTION					= 0x00000800,
		ASC_RET_CALL_LEVEL					= 0x00002000,
		ASC_RET_THIRD_LEG_FAILED			= 0x00004000,
		ASC_RET_EXTENDED_ERROR				= 0x00008000,
		ASC_RET_STREAM						= 0x00010000,
		ASC_RET_INTEGRITY					= 0x00020000,
		ASC_RET_LICENSING					= 0x00040000,
		ASC_RET_IDENTIFY					= 0x00080000,
		ASC_RET_NULL_SESSION				= 0x00100000,

		/// <summary>
		/// This and the member below are attribute identifiers, not bit flags, so they must never
		/// be OR-ed with the flags above.
		/// </summary>
		SECPKG_ATTR_STREAM_SIZES			= 4,
		SECPKG_ATTR_REMOTE_CERT_CONTEXT     = 83,
	}
	#endregion
}
