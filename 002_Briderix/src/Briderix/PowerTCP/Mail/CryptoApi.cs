/*
 * Wraps the Windows CryptoAPI in crypt32 and advapi32 for S/MIME work: the class holds one
 * provider handle, acquired at construction, and one current message handle. DataInput (raw DER,
 * or Base64 text as a fallback) or Verify (detached signature plus content) opens that message,
 * and the query methods such as GetMessageType, GetContent, GetCertificates, TestVerify and
 * GetAttributes then read it; before either call, m_hMsg is still IntPtr.Zero. Encrypt and
 * GetRemoteSigningCert do not use the message handle: one builds an enveloped message for given
 * recipient certificate contexts, the other searches a store. Most queries ask for a size,
 * allocate that much and then fetch. The finalizer closes the message and releases the provider.
 */
using System;
using System.Collections;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Briderix.PowerTCP.Mail;
namespace Briderix.PowerTCP.Mail {
// P/Invoke class containing CryptoApi functions and structures
internal class CryptoApi
{
	//
	// Crypt32 constants
	//
	private const uint X509_ASN_ENCODING                = 0x00000001;
	private const uint PKCS_7_ASN_ENCODING              = 0x00010000;

	private const uint CERT_STORE_PROV_MEMORY           = 2;

	private const uint CERT_KEY_PROV_INFO_PROP_ID       = 2;

	private const uint CERT_CLOSE_STORE_FORCE_FLAG      = 0x00000001;

	private const uint CERT_FIND_SUBJECT_STR_W          = 0x00080007;

	private const uint CERT_INFO_SUBJECT_FLAG           = 7;

	private const uint AT_KEYEXCHANGE                   = 1;

	private const uint CMSG_DATA                    = 1;

	// Predefined Message types used in CryptMsgGetParam()
	private const uint CMSG_CONTENT_PARAM               = 2;
	private const uint CMSG_BARE_CONTENT_PARAM          = 3;
	private const uint CMSG_ENCODED_CONTENT_PARAM       = 4;
	private const uint CMSG_SIGNER_INFO_PARAM    = 7;
	private const uint CMSG_INNER_CONTENT_TYPE_PARAM    = 4;
	private const uint CMSG_SIGNER_CERT_INFO_PARAM      = 7;
	private const uint CMSG_SIGNER_AUTH_ATTR_PARAM      = 9;
	private const uint CMSG_HASH_DATA_PARAM             = 2;
	private const uint CMSG_CERT_COUNT_PARAM            = 11;
	private const uint CMSG_CERT_PARAM                  = 12;
	//
	private const uint CMSG_SIGNER_COUNT_PARAM          = 5;
	private const uint CMSG_TYPE_PARAM                  = 1;
	private const uint CMSG_RECIPIENT_COUNT_PARAM       = 17;
	private const uint CMSG_RECIPIENT_INFO_PARAM        = 19;
	private const uint CMSG_ENVELOPE_ALGORITHM_PARAM    = 15;

	// Predefined infodwFlags used in CryptMsgOpenToEncode() and CryptMsgOpenToDecode()
	private const uint CMSG_DETACHED_FLAG               = 0x00000004;
	private const uint CMSG_AUTHENTICATED_ATTRIBUTES_FLAG= 0x00000008;
	private const uint CMSG_CONTENTS_OCTETS_FLAG        = 0x00000010;


	// Predefined object id's, somewhat self explanatory
	private const string szOID_RSA_data                     = "1.2.840.113549.1.7.1";

	private const uint CERT_ENHKEY_USAGE_PROP_ID            = 9;

	// X509 structure types
	private const uint X509_INTEGER             = 27;
	private const uint X509_MULTI_BYTE_INTEGER  = 28;
	private const uint PKCS_RC2_CBC_PARAMETERS  = 41;
	private const uint PKCS_SMIME_CAPABILITIES  = 42;

	// X509 value types
	private const int X509_ANY                 = 4;
	private const int CERT_RDN_T61_STRING      = 5;
	private const int CERT_RDN_TELETEX_STRING  = 5;
	private const int CERT_RDN_IA5_STRING      = 7;
	private const int CERT_RDN_GENERAL_STRING  = 10;
	private const int CERT_RDN_BMP_STRING      = 12;

	// RC2 version numbers
	private const int RC2_40BITVERSION     = 160;
	/// <summary>
	/// GetContentEncryptionAlgorithmIdentifierKeyLength maps these version codes, together with the
	/// 40-bit one above, to key lengths in bits.
	/// </summary>
	private const int RC2_56BITVERSION     = 52;
	private const int RC2_128BITVERSION    = 58;
	private const int RC2_64BITVERSION     = 120;
	//
	//Algorithm OID's
	private const string sz_RSA_SHA1RSA = "1.2.840.113549.1.1.5";
	private const string sz_OIW_SHA1RSA = "1.2.840.113549.1.1.4";
	//
	private const string szOID_RSA_3DES     = "1.2.840.113549.3.7";
	private const string szOID_RSA_RC2      = "1.2.840.113549.3.2";
	private const string szOID_RSA_RC4      = "1.2.840.113549.3.4";
	private const string szOID_RSA_RC5_CBCPad = "1.2.840.113549.3.9";
	private const string szOID_RSA_SMIMECapabilities   = "1.2.840.113549.1.9.15";
	private const string szOID_RSA_ENCRYPT_1 = "1.2.840.113549.3.1";
	private const string szOID_RSA_RC2CBC  = "1.2.840.113549.3.2";
	private const string szOID_RSA_RC2ECB  = "1.2.840.113549.3.3";
	private const string szOID_RSA_RC4Bulk = "1.2.840.113549.3.4";
	private const string szOID_RSA_RC4WithMAC = "1.2.840.113549.3.5";
	private const string szOID_RSA_DESX_CBC = "1.2.840.113549.3.6";

	// PKCS#7 signed message
	private const string pkcsEnvelopedData = "1.2.840.113549.1.7.2";

		/// <summary>
		/// Values GetMessageType returns: the numeric type reported for the decoded message is cast
		/// to this enum, and UNKNOWN is used only when the type query itself fails.
		/// </summary>
		public enum CmsMessageType
		{
			UNKNOWN 				= -1,
			CMSG_DATA         		= 1,
			CMSG_SIGNED       		= 2,
			CMSG_ENVELOPED    		= 3,
			CMSG_SIGNED_AND_ENVELOPED = 4,
			CMSG_HASHED       		= 5,
			CMSG_ENCRYPTED 			= 6
		}

	//
	// P/Invoked Functions
	//
	//
	// Crypt32
	//
	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern uint CryptMsgCalculateEncodedLength(uint dwMsgEncodingType,uint dwFlags,uint dwMsgType,IntPtr pvMsgEncodeInfo,IntPtr pszInnerContentObjID,uint cbData);

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern IntPtr CryptMsgOpenToEncode(uint dwMsgEncodingType,uint dwFlags,uint dwMsgType,IntPtr pvMsgEncodeInfo,IntPtr pszInnerContentObjID,IntPtr pStreamInfo);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern IntPtr CertOpenStore(uint lpszStoreProvider,uint dwMsgAndCertEncodingType,IntPtr hCryptProv,uint dwFlags,string pvPara);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto,SetLastError=true)]
	public static extern IntPtr CertOpenSystemStore(IntPtr hProv,string szSubSystemProtocol);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CertCloseStore(IntPtr hCertStore,uint dwFlags);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern IntPtr CryptMsgOpenToDecode(uint dwMsgEncodingType,uint dwFlags,uint dwMsgType,IntPtr hCryptProv,IntPtr pRecipientInfo, IntPtr pStreamInfo);

	[System.Runtime.InteropServices.DllImport("AdvAPI32", SetLastError=true)]
	public static extern bool CryptAcquireContext(ref IntPtr hProv,IntPtr pszContainer,IntPtr pszProvider,uint dwProvType,uint dwFlags);

	[System.Runtime.InteropServices.DllImport("AdvAPI32", SetLastError=true)]
	public static extern bool CryptReleaseContext(IntPtr hProv,uint dwFlags);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptMsgUpdate(IntPtr hCryptMsg,byte[] pbData,int cbData,bool fFinal);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptMsgClose(IntPtr hCryptMsg);

	/// <summary>
	/// Four overloads of CryptMsgGetParam marshal the output as a raw pointer, a CRYPT_ATTRIBUTES,
	/// a byte array or a single uint. The pointer and byte-array forms serve the size-then-fill
	/// calls, and the uint form reads counts and the message type, with pcbData set to 4
	/// beforehand.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptMsgGetParam(IntPtr hCryptMsg,uint dwParamType,int dwIndex,IntPtr pvData,ref uint pcbData);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptMsgGetParam(IntPtr hCryptMsg,uint dwParamType,int dwIndex,ref CRYPT_ATTRIBUTES pvData,ref uint pcbData);
	
	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptMsgGetParam(IntPtr hCryptMsg,uint dwParamType,int dwIndex,[System.Runtime.InteropServices.In,System.Runtime.InteropServices.Out]byte[] pvData,ref int pcbData);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptMsgGetAndVerifySigner(IntPtr hCryptMsg,uint cSignerStore,IntPtr rghSignerStore,uint dwFlags,ref IntPtr ppSigner,ref uint pdwSignerIndex);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptVerifyDetachedMessageSignature(ref CRYPT_VERIFY_MESSAGE_PARA pVerifyPara,uint dwSignerIndex,byte[] pbDetachedSignBlob,uint cbDetachedSignBlob,uint cToBeSigned,IntPtr[] rgpbToBeSigned,uint[] rgcbToBeSigned,ref IntPtr ppSignerCert);
    

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptMsgGetParam(IntPtr hCryptMsg,uint dwParamType,int dwIndex, ref uint pvData,ref uint pcbData);

	

	[System.Runtime.InteropServices.DllImport("crypt32.dll")]
	public static extern bool CryptDecodeObject(uint dwCertEncodingType,uint lpszStructType,byte[] pbEncoded,int cbEncoded,uint dwFlags,IntPtr pvStructInfo,ref int pcbStructInfo);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern IntPtr CryptFindOIDInfo(uint dwKeyType,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pvKey,uint dwGroupId);
	
	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptDecryptMessage(ref CRYPT_DECRYPT_MESSAGE_PARA pDecryptPara,byte[] pbEncryptedBlob, int cbEncryptedBlob,[System.Runtime.InteropServices.In,System.Runtime.InteropServices.Out]byte[] pbDecrypted,ref int pcbDecrypted,ref IntPtr ppXchgCert);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore,uint dwCertEncodingType,uint dwFindFlags,uint dwFindType,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string pvFindPara,IntPtr pPrevCertContext);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert,uint dwFlags,IntPtr pvReserved,ref IntPtr phCryptProv,ref uint pdwKeySpec,uint pfCallerFreeProv);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	public static extern bool CryptSignMessage(ref CRYPT_SIGN_MESSAGE_PARA pSignPara,bool fDetachedSignature,uint cToBeSigned,IntPtr[] rgpbToBeSigned,uint[] rgcbToBeSigned,[System.Runtime.InteropServices.In,System.Runtime.InteropServices.Out]byte[] pbSignedBlob,ref uint pcbSignedBlob);

	/// <summary>
	/// The recipient list is passed as an array of certificate context pointers. Encrypt calls this
	/// twice: first with a null output buffer to learn the size, then with a buffer of that size.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	private static extern bool CryptEncryptMessage(ref CRYPT_ENCRYPT_MESSAGE_PARA pEncryptPara,uint cRecipientCert,[System.Runtime.InteropServices.In,System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]IntPtr[] rgpRecipientCert,byte[] pbToBeEncrypted,uint cbToBeEncrypted,[System.Runtime.InteropServices.In,System.Runtime.InteropServices.Out]byte[] pbEncryptedBlob,ref uint pcbEncryptedBlob);
 
	[System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
	private static extern bool CertGetCertificateContextProperty(IntPtr pCertContext,uint dwPropId,IntPtr pvData,ref uint pcbData);

	[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError=true)]
	private static extern uint CertGetNameString(IntPtr pCertContext,uint dwType,uint dwFlags,IntPtr pvTypePara,IntPtr pszNameString,uint cchNameString);
	

	[System.Runtime.InteropServices.DllImport("Kernel32.dll", SetLastError=true)]
	private static extern uint FormatMessage(uint dwFlags,IntPtr lpSource,uint dwMessageId,uint dwLanguageId,IntPtr lpBuffer,uint nSize,IntPtr Arguments);

	/// <summary>
	/// Used by TestVerify to copy each verified signer certificate into the user's address book
	/// store when asked to.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("Crypt32")]
	internal static extern bool CertAddCertificateContextToStore(IntPtr hCertStore,IntPtr pCertContext,uint dwAddDisposition,IntPtr ppStoreContext);
 
	//
	// Members
	//
	static uint X509_ASN_ENCODING_PKCS_7_ASN_ENCODING = X509_ASN_ENCODING | PKCS_7_ASN_ENCODING;
	/// <summary>
	/// Handle of the message currently being decoded; DataInput and Verify assign it, every query
	/// method reads it, and the finalizer closes it.
	/// </summary>
	IntPtr        m_hMsg = IntPtr.Zero;
	/// <summary>
	/// Provider handle acquired in the constructor; DataInput and Encrypt pass it to CryptoAPI, and
	/// the finalizer releases it.
	/// </summary>
	IntPtr        m_hProv = IntPtr.Zero;

	public CryptoApi()
	{
		// Get a PROV_RSA_FULL provider from the default key container
		if (!CryptAcquireContext( ref m_hProv, IntPtr.Zero, IntPtr.Zero, 1/*PROV_RSA_FULL*/, 0x00000000/*default keycontainer*/))
		{
			int errCode = Marshal.GetLastWin32Error();
			throw new Win32Exception(errCode);
		}
	}

	// may throw unmanaged resource exceptions
	~CryptoApi()
	{
		// Each handle is released only when it was set, since DataInput or Verify may never have
		// run.
		if (m_hMsg != IntPtr.Zero)
		{
			CryptMsgClose(m_hMsg);
		}
		if (m_hProv != IntPtr.Zero)
		{
			CryptReleaseContext(m_hProv, 0);
		}
	}

	public void DataInput(byte[] dataInput)
	{
		IntPtr pRecipientInfo = IntPtr.Zero;
		IntPtr pStreamInfo = IntPtr.Zero;

		// First attempt: treat the input as a binary PKCS#7 message. The encoding argument
		// combines X509_ASN_ENCODING and PKCS_7_ASN_ENCODING, giving 0x00010001.
		m_hMsg = CryptMsgOpenToDecode(X509_ASN_ENCODING_PKCS_7_ASN_ENCODING, 0, 0, m_hProv, pRecipientInfo, pStreamInfo);
		if (m_hMsg == IntPtr.Zero)
		{
			int errCode = Marshal.GetLastWin32Error();
			throw new Win32Exception(errCode);
		}

		// If the binary update fails, the input is assumed to be Base64 text. The message is
		// closed and reopened because a decode handle that has already been given final data
		// cannot take a second message.
		if (!CryptMsgUpdate(m_hMsg, dataInput, dataInput.Length, true))
		{
			if (m_hMsg != IntPtr.Zero)
			{
				CryptMsgClose(m_hMsg);
			}

			m_hMsg = CryptMsgOpenToDecode(X509_ASN_ENCODING_PKCS_7_ASN_ENCODING, 0, 0, m_hProv, pRecipientInfo, pStreamInfo);

			System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
			string str = enc.GetString(dataInput);

			// Convert.FromBase64String throws FormatException when the ASCII text is not valid
			// Base64, so input that is neither DER nor Base64 ends here with that exception rather
			// than a Win32Exception.
			dataInput = Convert.FromBase64String(str);
			// Only a failure of this second, decoded update raises a Win32Exception; success
			// leaves m_hMsg ready for the query methods.
			if (!CryptMsgUpdate(m_hMsg, dataInput, dataInput.Length, true))
			{
				int errCode = Marshal.GetLastWin32Error();
				throw new Win32Exception(errCode);
			}
		}
	}

	/// <summary>
	/// Builds an enveloped PKCS#7 message of data for every certificate context in algIDs, whose
	/// elements are cast to IntPtr and passed as recipient certificates. The algorithm follows
	/// encryptingMethod: AUTO and RC2 use RC2 with 128 bits, Rc264 uses RC2 with 64 bits, and
	/// TripleDES, RC4 and DES each use their own OID.
	/// </summary>
	public byte[] Encrypt(byte[] data, bool CMS, ArrayList algIDs, EncryptingMethod encryptingMethod)
	{
		CRYPT_ENCRYPT_MESSAGE_PARA parallElems = new CRYPT_ENCRYPT_MESSAGE_PARA();
		// The size is derived from the pointer width: 20 + 4 * 8 = 52 bytes in a 64-bit process,
		// and 20 + 4 * 4 = 36 in a 32-bit one.
		parallElems.cbSize = (uint)(20 + 4 * IntPtr.Size);
		parallElems.dwMsgEncodingType = X509_ASN_ENCODING_PKCS_7_ASN_ENCODING;
		parallElems.hCryptProv = m_hProv;

		parallElems.ContentEncryptionAlgorithm.cbData = 0;
		parallElems.ContentEncryptionAlgorithm.pbData = IntPtr.Zero;
		parallElems.pvEncryptionAuxInfo = IntPtr.Zero;

		CMSG_RC2_AUX_INFO rc2;
		
		if (encryptingMethod == EncryptingMethod.TripleDES)
			parallElems.ContentEncryptionAlgorithm.pszObjID = szOID_RSA_3DES;
		else if(encryptingMethod == EncryptingMethod.RC2 || encryptingMethod == EncryptingMethod.AUTO ||
			encryptingMethod == EncryptingMethod.Rc264)
		{
			parallElems.ContentEncryptionAlgorithm.pszObjID = szOID_RSA_RC2;

			// RC2 needs its key length passed as auxiliary data. The 8-byte structure is written
			// into a 20-byte unmanaged block, which is freed on every exit path below.
			rc2 = new CMSG_RC2_AUX_INFO();
			rc2.cbSize = 8;
			if(encryptingMethod == EncryptingMethod.AUTO)
				rc2.dwBitLen = 128;
			else if (encryptingMethod == EncryptingMethod.Rc264)
					rc2.dwBitLen = 64;
			else if(encryptingMethod == EncryptingMethod.RC2)
				rc2.dwBitLen = 128;
			parallElems.pvEncryptionAuxInfo = Marshal.AllocHGlobal(20);
			Marshal.StructureToPtr(rc2, parallElems.pvEncryptionAuxInfo, false);
		}
		else if (encryptingMethod == EncryptingMethod.RC4)
			parallElems.ContentEncryptionAlgorithm.pszObjID = szOID_RSA_RC4;
		else if(encryptingMethod == EncryptingMethod.DES)
			parallElems.ContentEncryptionAlgorithm.pszObjID = "1.3.14.3.2.7";

		parallElems.dwFlags = 0;
		parallElems.dwInnerContentType = 0;

		IntPtr [] rgpRecipientCert = new IntPtr[algIDs.Count];
		for(int i=0; i < algIDs.Count; i++)
		{
			rgpRecipientCert[i] = (IntPtr)algIDs[i];
		}
		uint pcbEncryptedBlob = 0;
		// Size query: a null output buffer makes CryptEncryptMessage store the required length in
		// pcbEncryptedBlob.
		if (!CryptEncryptMessage(ref parallElems, (uint)algIDs.Count, rgpRecipientCert, data, (uint)data.Length, null, ref pcbEncryptedBlob))
		{
			if (parallElems.pvEncryptionAuxInfo != IntPtr.Zero)
				Marshal.FreeHGlobal(parallElems.pvEncryptionAuxInfo);
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}

		byte[] pbEncryptedBlob = new byte[pcbEncryptedBlob];
		
		// Second call fills the buffer; pcbEncryptedBlob now holds the bytes actually written.
		if(!CryptEncryptMessage(ref parallElems, (uint)algIDs.Count, rgpRecipientCert, data, (uint)data.Length, pbEncryptedBlob, ref pcbEncryptedBlob))
		{
			if (parallElems.pvEncryptionAuxInfo != IntPtr.Zero)
				Marshal.FreeHGlobal(parallElems.pvEncryptionAuxInfo);
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}
		if (parallElems.pvEncryptionAuxInfo != IntPtr.Zero)
			Marshal.FreeHGlobal(parallElems.pvEncryptionAuxInfo);

		return pbEncryptedBlob;
	}

	// May throw unmanaged code resource exceptions
	public CmsMessageType GetMessageType()
	{
		// pcbData starts at 4, the size of the uint that receives the message type.
		uint uiType = 0;
		uint pcbData = 4;

        if (!CryptMsgGetParam(m_hMsg, CMSG_TYPE_PARAM, 0, ref uiType, ref pcbData))
        {
			return CmsMessageType.UNKNOWN;
        }
        
        // The cast keeps any numeric type CryptoAPI reports, even one not named in CmsMessageType.
        return (CmsMessageType)uiType;
	}

	// May throw com and unmanaged code resource exceptions
	public void Verify(byte[] attachedData, byte[] sigInput)
	{
		IntPtr pRecipientInfo = IntPtr.Zero;
		IntPtr pStreamInfo = IntPtr.Zero;

		
		// For detached signature verification, pass sigInput in via CryptMsgUpdate
		m_hMsg = CryptMsgOpenToDecode(X509_ASN_ENCODING_PKCS_7_ASN_ENCODING,CMSG_DETACHED_FLAG,0,IntPtr.Zero, pRecipientInfo, pStreamInfo);
		if (m_hMsg == IntPtr.Zero)
		{
			int errCode = Marshal.GetLastWin32Error();
			throw new Win32Exception(errCode);
		}

		// Order matters: the encoded signature is supplied first, and the detached content it
		// signs follows in the second update.
		if (!CryptMsgUpdate(m_hMsg, sigInput, sigInput.Length, true))
		{
			int errCode = Marshal.GetLastWin32Error();
			throw new Win32Exception(errCode);
		}
		
		if (!CryptMsgUpdate(m_hMsg, attachedData, attachedData.Length, true))
		{
			int errCode = Marshal.GetLastWin32Error();
			throw new Win32Exception(errCode);
		}
	}

	/// <summary>
	/// Appends to the caller's list an X509Certificate for each certificate embedded in the current
	/// message, in message order.
	/// </summary>
	public void GetCertificates(ArrayList certificates)
	{
		int cbCert = 0;
		uint certCount = 0;
		uint pcbData = 4;

		// Find the number of certificates in the message
		CryptMsgGetParam(m_hMsg, CMSG_CERT_COUNT_PARAM, 0, ref certCount, ref pcbData);

		for(int i = 0; i < certCount; i++)
		{
			// The first call with a null buffer sets cbCert to the size of certificate i; the
			// second copies its DER bytes.
			CryptMsgGetParam(m_hMsg, CMSG_CERT_PARAM, i, null, ref cbCert);
			byte[] certData = new byte[cbCert];
			CryptMsgGetParam(m_hMsg, CMSG_CERT_PARAM, i, certData, ref cbCert);

			System.Security.Cryptography.X509Certificates.X509Certificate x509cert = new System.Security.Cryptography.X509Certificates.X509Certificate(certData);
			certificates.Add(x509cert);
		}
	}

	/// <summary>
	/// Checks every signer of the current message with CryptMsgGetAndVerifySigner and adds a
	/// Certificate wrapping each returned signer context to certStatusMessages. Any failed call
	/// throws Win32Exception, so the only normal result is true.
	/// </summary>
	public bool TestVerify(ArrayList certStatusMessages, bool useStore)
	{
		// Setup the parameter
		IntPtr pStore = IntPtr.Zero;
		uint pdwSignerIndex = 0;
		uint signerCount = 0;
		uint pcbData = 4;

		// Find the number of signers by getting this parameter
		if(!CryptMsgGetParam(m_hMsg, CMSG_SIGNER_COUNT_PARAM, 0, ref signerCount, ref pcbData))
		    throw new Win32Exception(Marshal.GetLastWin32Error());

		// The address book store of the current user, opened for reading and writing by
		// CertificateStore; it is only written to when useStore is true.
		CertificateStore certStore = new CertificateStore(CertificateStoreLocation.CurrentUser, CertificateStoreName.AddressBook);

		// Verify each signer
		for(uint count = 0; count < signerCount; count++)
		{
			// No extra stores are passed, so the signer certificate must be found among those
			// carried in the message itself.
			if(!CryptMsgGetAndVerifySigner(m_hMsg, 0, IntPtr.Zero, 0, ref pStore, ref pdwSignerIndex))
				throw new Win32Exception(Marshal.GetLastWin32Error());
			Certificate signerCert = new Certificate(pStore);

			certStatusMessages.Add(signerCert);

			if(useStore)
				CertAddCertificateContextToStore(certStore.Handle, signerCert.Handle, 1, IntPtr.Zero);
		}

		return true;
	}

	// May throw com and unmanaged code resource exceptions
	public string GetInnerContentOID()
	{
		// Size query first, then the OID is copied out of an unmanaged buffer of that size, which
		// is freed before returning.
		uint pcbData = 0;

		CryptMsgGetParam(m_hMsg, CMSG_INNER_CONTENT_TYPE_PARAM, 0, IntPtr.Zero, ref pcbData);

		IntPtr pInnerContent = Marshal.AllocHGlobal((int) pcbData);

		CryptMsgGetParam(m_hMsg, CMSG_INNER_CONTENT_TYPE_PARAM, 0, pInnerContent, ref pcbData);

		// The parameter is the OID itself, a null-terminated ANSI string.
		string innerContentOID = Marshal.PtrToStringAnsi(pInnerContent);

		Marshal.FreeHGlobal(pInnerContent);

		return innerContentOID;
	}

	// May throw unmanaged resource exceptions
	public CRYPT_ALGORITHM_IDENTIFIER GetSignerDigestAlgorithm()
	{
		// Reads the CMSG_ENVELOPE_ALGORITHM_PARAM parameter into an unmanaged buffer, converts it
		// to a CRYPT_ALGORITHM_IDENTIFIER and frees the buffer; both query failures throw
		// Win32Exception.
		uint cPayload = 0;

		if (!CryptMsgGetParam(m_hMsg, CMSG_ENVELOPE_ALGORITHM_PARAM, 0, IntPtr.Zero, ref cPayload))
		{
			int errCode = Marshal.GetLastWin32Error();
			throw new Win32Exception(errCode);
		}

		IntPtr pHashAlgo = Marshal.AllocHGlobal((int)cPayload);
		
		// On failure the error code is read before the buffer is freed, so FreeHGlobal cannot
		// change the value reported.
		if (!CryptMsgGetParam(m_hMsg, CMSG_ENVELOPE_ALGORITHM_PARAM, 0, pHashAlgo, ref cPayload))
		{
			int errCode = Marshal.GetLastWin32Error();
			Marshal.FreeHGlobal(pHashAlgo);
			throw new Win32Exception(errCode);
		}
        	
		CRYPT_ALGORITHM_IDENTIFIER outAlgo = (CRYPT_ALGORITHM_IDENTIFIER) Marshal.PtrToStructure(pHashAlgo, typeof(CRYPT_ALGORITHM_IDENTIFIER));

		Marshal.FreeHGlobal(pHashAlgo);

		return outAlgo;
	}

	// May throw resource exceptions
	public string GetSignerDigestAlgorithmOID()
	{
		return GetSignerDigestAlgorithm().pszObjID;
	}

	// May throw resource exceptions
	public uint GetContentEncryptionAlgorithmIdentifierKeyLength()
	{
		//get the content encryption algorithm used.(contained in data-PUBLIC BLOB)
		CRYPT_ALGORITHM_IDENTIFIER outAlgo = GetSignerDigestAlgorithm();

		// An algorithm without parameter bytes yields 0, as does any RC2 version code not listed
		// below.
		if(outAlgo.cbData == 0)
			return 0;
		//Decode the data into CRYPT_RC2_CBC_PARAMETERS
		IntPtr pRC2Params = Marshal.AllocHGlobal(16);
		int length = 16;
		//Copy the parameter content to a byte[]
		byte[] content = new byte[(int)outAlgo.cbData];
		Marshal.Copy(outAlgo.pbData,content,0,content.Length);
		//decode the content into an unmanaged pointer
		CryptDecodeObject(X509_ASN_ENCODING_PKCS_7_ASN_ENCODING,PKCS_RC2_CBC_PARAMETERS,content,content.Length,0,pRC2Params,ref length);
		//marshal the unmanaged pointer into a structure
		CRYPT_RC2_CBC_PARAMETERS rc2params = (CRYPT_RC2_CBC_PARAMETERS) Marshal.PtrToStructure(pRC2Params,typeof(CRYPT_RC2_CBC_PARAMETERS));
		Marshal.FreeHGlobal(pRC2Params);
		// Example: parameters decoding to version 58 return 128, and version 160 returns 40.
		if(rc2params.dwVersion == RC2_40BITVERSION)
			return 40;
		else if(rc2params.dwVersion == RC2_56BITVERSION)
			return 56;
		else if(rc2params.dwVersion == RC2_128BITVERSION)
			return 128;
		else if(rc2params.dwVersion == RC2_64BITVERSION)
			return 64;

		return 0;
	}

	/// <summary>
	/// Prints the authenticated attributes of signer 0 to the console: each attribute's OID, its
	/// friendly name and its value count. For the S/MIME capabilities attribute it also decodes and
	/// lists every capability. If the attribute query fails, it prints nothing and returns.
	/// </summary>
	public void GetAttributes()
	{
		// Setup the parameters
		IntPtr pCMSGSignerInfo = IntPtr.Zero;
        	uint cPayload = 0;

		// Get the signer attributes parameter with 0 sized payload
		if (!CryptMsgGetParam(m_hMsg, CMSG_SIGNER_AUTH_ATTR_PARAM, 0, IntPtr.Zero, ref cPayload))
		{
		   return;
		}
		// Allocate the right size for the parameter
		pCMSGSignerInfo = Marshal.AllocHGlobal((int)cPayload);

		// Get the parameter this time
		CryptMsgGetParam(m_hMsg, CMSG_SIGNER_AUTH_ATTR_PARAM, 0, pCMSGSignerInfo, ref cPayload);

		// Marshal the info to an managed wrapper
		CRYPT_ATTRIBUTES	cmsgSignerInfo = (CRYPT_ATTRIBUTES)Marshal.PtrToStructure(pCMSGSignerInfo, typeof(CRYPT_ATTRIBUTES));
		// Loop thru the attribute objects
		IntPtr ptrAttr = cmsgSignerInfo.rgAttr; 
		// The attributes form a contiguous unmanaged array, so ptrAttr is moved forward by one
		// structure size after each entry.
		for(int i = 0; i < cmsgSignerInfo.cAttr; i++)
		{
			// Marshal the attribute
			CRYPT_ATTRIBUTE attr = (CRYPT_ATTRIBUTE)Marshal.PtrToStructure(ptrAttr, typeof(CRYPT_ATTRIBUTE));
            
			string sOID = attr.pszObjId;
			Console.WriteLine("OID: {0} \t{1}  ({2})", sOID, GetOIDString(sOID), attr.cValue);
            
			// Decode the attribute based on the objid, currently handled attributes are:
			//      1.2.840.113549.1.9.15       SMIME capabilities
            
			IntPtr pVal = attr.rgValue;
			// Only the first value of each attribute is copied out, whatever cValue reports.
			CRYPT_ATTR_BLOB crypt_attr = (CRYPT_ATTR_BLOB)Marshal.PtrToStructure(pVal, typeof(CRYPT_ATTR_BLOB));
			int iLen = crypt_attr.cbData;
			byte[] b = new byte[iLen];
			Marshal.Copy(crypt_attr.pbData, b, 0, iLen);
            
			switch(sOID)
			{
				// List the SMIME capabilities of the signer
				case szOID_RSA_SMIMECapabilities:
				{
					Console.WriteLine("\nExtracting SMIME Capabilities Attribute ..");
        		    IntPtr pCAPS = IntPtr.Zero;
					int iSize  = 0;

					// A decode with a null output only measures; the second decode fills the
					// buffer sized by iSize. If measuring fails, the attribute is skipped.
					if(CryptDecodeObject(X509_ASN_ENCODING_PKCS_7_ASN_ENCODING, PKCS_SMIME_CAPABILITIES, b, b.Length, 0, IntPtr.Zero, ref iSize))
					{
						// Second call to really decode the capabilities
						pCAPS = Marshal.AllocHGlobal(iSize);

						CryptDecodeObject(X509_ASN_ENCODING_PKCS_7_ASN_ENCODING, PKCS_SMIME_CAPABILITIES, b, b.Length, 0, pCAPS, ref iSize);

						CRYPT_SMIME_CAPABILITIES capA = (CRYPT_SMIME_CAPABILITIES) Marshal.PtrToStructure(pCAPS, typeof(CRYPT_SMIME_CAPABILITIES));

						int iLenA = capA.cCapability;
						Console.WriteLine("{0} SMIME Capabilities", capA.cCapability);

						IntPtr pVal1 = capA.rgCapability;
						for(int j = 0; j < iLenA; j++)
						{
							CRYPT_SMIME_CAPABILITY cap = (CRYPT_SMIME_CAPABILITY) Marshal.PtrToStructure(pVal1, typeof(CRYPT_SMIME_CAPABILITY));

							string sOID1 = cap.pszObjId;
							Console.Write("\nOID: {0} \t{1} ", sOID1, GetOIDString(sOID1));

							int iLen1 = cap.cbData;
							if(iLen1 > 0)
							{
								byte[] b1 = new byte[iLen1];
								Marshal.Copy(cap.pbData, b1, 0, iLen1);
                
								// RC2-CBC capabilities also print the integer decoded from their
								// parameters by getRC2KeyLength.
								if(sOID1.Equals(szOID_RSA_RC2CBC))
									Console.Write("({0} bits)", getRC2KeyLength(b1));
							}

							pVal1 = (IntPtr)((long)pVal1 + Marshal.SizeOf(cap));
						}
						Marshal.FreeHGlobal(pCAPS);
						Console.WriteLine("");
					}
					break;
				}
				default:
					break;
			}
			ptrAttr = (IntPtr)((long)ptrAttr + Marshal.SizeOf(attr));
		}
		Marshal.FreeHGlobal(pCMSGSignerInfo);
	}

	/// <summary>
	/// Returns the inner content bytes of the current message, or null when either the size query
	/// or the copy fails.
	/// </summary>
	public byte[] GetContent()
	{
		int iPayload = 0;
		if (!CryptMsgGetParam(m_hMsg, CMSG_CONTENT_PARAM, 0, null, ref iPayload))
		{
			return null;
		}

		byte[] bContent = new byte[iPayload];
		if (!CryptMsgGetParam(m_hMsg, CMSG_CONTENT_PARAM, 0, bContent, ref iPayload))
		{
			return null;
		}

		return bContent;
	}

	/// <summary>
	/// Returns the encoded message read as ASCII text, or String.Empty when either call fails.
	/// </summary>
	public string GetEncodedContent()
	{
		int iPayload = 0;
		if (!CryptMsgGetParam(m_hMsg, CMSG_ENCODED_CONTENT_PARAM, 0, null, ref iPayload))
		{
			return String.Empty;
		}

		byte[] bContent = new byte[iPayload];
		if (!CryptMsgGetParam(m_hMsg, CMSG_ENCODED_CONTENT_PARAM, 0, bContent, ref iPayload))
		{
			return String.Empty;
		}

		return System.Text.Encoding.ASCII.GetString(bContent, 0, bContent.Length);
	}

	/// <summary>
	/// Walks the certificates in hStore that match remoteSubject and returns the first whose
	/// KeyUsage shares a bit with keyUsage, or IntPtr.Zero once the search runs out. Each call
	/// passes the previous context, so the search resumes after it. Example: a mask of 2048 (128
	/// &lt;&lt; 4) selects a certificate listing enhanced usage 1.3.6.1.5.5.7.3.4.
	/// </summary>
	public IntPtr GetRemoteSigningCert(string remoteSubject, IntPtr hStore, KeyUsage keyUsage)
	{
		IntPtr pCertContext = IntPtr.Zero;
		do
		{
			pCertContext = CertFindCertificateInStore(hStore, X509_ASN_ENCODING_PKCS_7_ASN_ENCODING, 0, CERT_FIND_SUBJECT_STR_W, remoteSubject, pCertContext);
			if (pCertContext != IntPtr.Zero)
			{
				Certificate cert = new Certificate(pCertContext);
				if((cert.KeyUsage & keyUsage) != 0)
				break;
			}
		} while (pCertContext != IntPtr.Zero);

		return pCertContext;
	}

	// GetOIDString (when called by GetAttributes):  returns the human-readable format of an OID
	private static string GetOIDString(string sOID)
	{
		// Returns null when CryptoAPI has no entry for the OID; otherwise the name is copied out
		// of the returned structure.
		IntPtr pInfo = CryptFindOIDInfo(1, sOID, 0);
		if(pInfo == IntPtr.Zero)
			return null;
		CRYPT_OID_INFO struct_info = (CRYPT_OID_INFO) Marshal.PtrToStructure(pInfo, typeof(CRYPT_OID_INFO));
		return struct_info.pwszName;
	}

	/// <summary>
	/// Decodes paramData as a multi-byte integer and returns it as an int. It returns 0 when the
	/// decode fails or when the value needs more than four bytes.
	/// </summary>
	private static int getRC2KeyLength(byte[] paramData)
	{
		// Setup the parameters
		IntPtr pInteger = IntPtr.Zero;
		int cPayload = 0;
		int retInt = 0;
		if (CryptDecodeObject(X509_ASN_ENCODING_PKCS_7_ASN_ENCODING, X509_MULTI_BYTE_INTEGER, paramData, paramData.Length, 0, IntPtr.Zero, ref cPayload))
		{
			// Valid encoding
			pInteger = Marshal.AllocHGlobal(cPayload);
			CryptDecodeObject(X509_ASN_ENCODING_PKCS_7_ASN_ENCODING, X509_MULTI_BYTE_INTEGER, paramData, paramData.Length, 0, pInteger, ref cPayload);
			CRYPT_INT_BLOB crypt_blob = (CRYPT_INT_BLOB)Marshal.PtrToStructure(pInteger, typeof(CRYPT_INT_BLOB));
			int iLen = crypt_blob.cbData;
			if(iLen > 4)
				return retInt; // not dealt with, currently
			// A value shorter than four bytes fills only the low bytes, and the rest stay zero;
			// for example, a single byte 58 yields 58 on a little-endian machine.
			byte[] b = new byte[4];
			Marshal.Copy(crypt_blob.pbData, b, 0, iLen);
			try
			{
				retInt = BitConverter.ToInt32(b, 0);
			}
			catch(Exception) { } // swallow...
			finally
			{
				Marshal.FreeHGlobal(pInteger);
			}
		}
		return retInt;
	}

		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
		public struct CRYPT_KEY_PROV_INFO
		{
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
			public string szContainerName;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
			public string szProvName;
			public uint dwProvType;
			public uint dwFlags;
			public uint cProvParam;
			public IntPtr rgProvParam;
			public uint dwKeySpec;
		}

		public struct CERT_RDN_ATTR
		{
			public IntPtr pszObjId;
			public int dwValueType;
			public int cbData;
			public IntPtr pbData;
		}

		public struct CERT_EXTENSION
		{
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
			private string szObjId;
			private bool fCritical;
			private CRYPT_OBJID_BLOB Value;
		}

		public struct CERT_BLOB
		{
			public uint cbData;
			public IntPtr pbData;
		}

		public struct CMSG_ENVELOPED_ENCODE_INFO
		{
			public uint cbSize;
			public IntPtr hCryptProv;
			public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
			public IntPtr pvEncryptionAuxInfo;
			public uint cRecipients;
			public IntPtr rgpRecipients;
		}

		public struct CMSG_SIGNED_ENCODE_INFO 
		{
			public uint cbSize;
			public uint cSigners;
			public IntPtr rgSigners;
			public uint cCertEncoded;
			public IntPtr rgCertEncoded;
			public uint cCrlEncoded;
			public IntPtr rgCrlEncoded;
		}

		public struct CMSG_SIGNER_ENCODE_INFO
		{
			public uint cbSize;
			public IntPtr pCertInfo;
			public IntPtr hCryptProv;
			public uint dwKeySpec;
			public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
			public IntPtr pvHashAuxInfo;
			public uint cAuthAttr;
			public IntPtr rgAuthAttr;
			public uint cUnauthAttr;
			public IntPtr rgUnauthAttr;
		}

		/// <summary>
		/// Written by Encrypt into unmanaged memory as the RC2 auxiliary information; cbSize is set
		/// to 8, the size of its two uints.
		/// </summary>
		public struct CMSG_RC2_AUX_INFO
		{
			public uint	cbSize;
			public uint	dwBitLen;
		}

		public struct CRYPT_VERIFY_MESSAGE_PARA
		{
			public uint cbSize;
			public uint dwMsgAndCertEncodingType;
			public IntPtr hCryptProv;
			public IntPtr pfnGetSignerCertificate;
			public IntPtr pvGetArg;
		}

		public struct CERT_INFO
		{
			public uint dwVersion;
			public CRYPT_INT_BLOB SerialNumber;
			public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			public CERT_NAME_BLOB Issuer;
			public FILETIME NotBefore;
			public FILETIME NotAfter;
			public CERT_NAME_BLOB Subject;
			public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
			public CRYPT_BIT_BLOB IssuerUniqueId;
			public CRYPT_BIT_BLOB SubjectUniqueId;
			public uint cExtension;
			public IntPtr rgExtension;
		}
		public struct CERT_CONTEXT
		{
			public uint dwCertEncodingType;
			public IntPtr pbCertEncoded;
			public uint cbCertEncoded;
			public IntPtr pCertInfo;
			public IntPtr hCertStore;
		}

		public struct CERT_PUBLIC_KEY_INFO
		{
			public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
			public CRYPT_BIT_BLOB PublicKey;
		}

		// X509 algorithm identifier
		public struct CRYPT_ALGORITHM_IDENTIFIER
		{
			/// <summary>
			/// The OID is marshaled as an ANSI string, so a structure read back by PtrToStructure
			/// carries a managed copy of it in pszObjID.
			/// </summary>
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
			public string pszObjID;
			public uint cbData;
			public IntPtr pbData;
		}

		public struct CRYPT_RC2_CBC_PARAMETERS
		{
			/// <summary>
			/// dwVersion is the field GetContentEncryptionAlgorithmIdentifierKeyLength maps to a
			/// key length; rgbIV is held inline as exactly 8 bytes.
			/// </summary>
			public int dwVersion;
			public bool fIV;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=8)]
			public byte[] rgbIV;
		}

		// hack of X509 ANY
		public struct CRYPT_ATTR_BLOB
		{
			public int cbData;
			public IntPtr pbData;
		}

		// generic data store
		public struct CRYPT_INT_BLOB
		{
			public int cbData;
			public IntPtr pbData;
		}
		public struct CRYPT_ATTRIBUTE
		{
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
			public string pszObjId;
			public int cValue;
			public IntPtr rgValue;
		}
		public struct CRYPT_ATTRIBUTES
		{
			public int cAttr;
			public IntPtr rgAttr;
		}

		public struct CRYPT_OBJID_BLOB
		{
			public int cbData;
			public IntPtr pbData;
		}
		// ASN1 subset 'bit' definition
		public struct CRYPT_BIT_BLOB
		{
			public uint cbData;
			public IntPtr pbData;
			public uint cUnusedBits;
		}

		public struct CRYPT_DECRYPT_MESSAGE_PARA
		{
			public uint cbSize;
			public uint dwMsgAndCertEncodingType;
			public uint cCertStore;
			public IntPtr rghCertStore;
			public uint dwFlags;
		}

		/// <summary>
		/// Filled field by field in Encrypt and passed by reference to CryptEncryptMessage.
		/// </summary>
		private struct CRYPT_ENCRYPT_MESSAGE_PARA
		{
			public uint cbSize;
			public uint dwMsgEncodingType;
			public IntPtr hCryptProv;
			public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
			public IntPtr pvEncryptionAuxInfo;
			public uint dwFlags;
			public uint dwInnerContentType;
		}

		/// <summary>
		/// Only the first fields are declared; GetOIDString reads just this prefix of the unmanaged
		/// structure to get pwszName.
		/// </summary>
		private struct CRYPT_OID_INFO
		{
			public uint cbSize;
			[MarshalAs(UnmanagedType.LPStr)] public string pszOID;
			[MarshalAs(UnmanagedType.LPWStr)] public string pwszName;
		}

		public struct CRYPT_SIGN_MESSAGE_PARA
		{
			public uint cbSize;
			public uint dwMsgEncodingType;
			public IntPtr pSigningCert;
			public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
			public IntPtr pvHashAuxInfo;
			public uint cMsgCert;
			public IntPtr rgpMsgCert;
			public uint cMsgCrl;
			public IntPtr rgpMsgCrl;
			public uint cAuthAttr;
			public IntPtr rgAuthAttr;
			public uint cUnauthAttr;
			public IntPtr rgUnauthAttr;
			public uint dwFlags;
			public uint dwInnerContentType;
		}

		/// <summary>
		/// Result of decoding the S/MIME capabilities attribute in GetAttributes: a count and a
		/// pointer to that many contiguous CRYPT_SMIME_CAPABILITY entries.
		/// </summary>
		public struct CRYPT_SMIME_CAPABILITIES
		{
			public int cCapability;
			public IntPtr rgCapability;
		}
		public struct CRYPT_SMIME_CAPABILITY
		{
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
			public string pszObjId;
			public int cbData;
			public IntPtr pbData;
		}

		// CERT_NAME_BLOB != CRYPT_INTEGER_BLOB
		public struct CERT_NAME_BLOB
		{
			public int cbData;
			public IntPtr pbData;
		}

		public struct CERT_NAME_INFO
		{
			public int cRDN;
			public IntPtr rgRDN;
		}

		public struct CERT_RDN
		{
			public int cRDNAttr;
			public IntPtr rgRDNAttr;
		}
}
}
