/*
 * Declares delegates, a status struct and enums shared by the Briderix components for error and
 * user-state events and for certificate and secure-channel settings. Nothing here runs; callers
 * combine the [Flags] values with bitwise operators.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;

namespace Briderix.Common
{
	public delegate void ComponentErrorEventHandler(object sender, ComponentErrorEventArgs e);

	/// <summary>
	/// Each protocol owns its own bits, so Default (240) is exactly Ssl3 | Tls (48 | 192) and
	/// leaves out Ssl2 (12); (value &amp; Tls) != 0 picks Tls out of any combination.
	/// </summary>
	[Flags]
	public enum SslProtocols
	{
		None = 0,
		Ssl2 = 12,
		Ssl3 = 48,
		Tls = 192,
		Default = 240,
	}

	public enum ExchangeAlgorithmType
	{
		None = 0,
		RsaKeyX = 41984,
		DiffieHellman = 43522,
		RsaSign = 9216
	}
	public enum HashAlgorithmType
	{
		None = 0,
		Md5 = 32771,
		Sha1 = 32772
	}

	public enum CipherAlgorithmType
	{
		None = 0,
		Des = 26113,
		Rc2 = 26114,
		TripleDes = 26115,
		Aes128 = 26126,
		Aes192 = 26127,
		Aes256 = 26128,
		Aes = 26129,
		Rc4 = 26625
	}

	public enum X509RevocationMode
	{
		NoCheck,
		Online,
		Offline
	}
	public enum X509RevocationFlag
	{
		EndCertificateOnly,
		EntireChain,
		ExcludeRoot
	}

	public delegate System.Security.Cryptography.X509Certificates.X509Certificate LocalCertificateSelectionCallback(object sender, string targetHost, X509CertificateCollection localCertificates, System.Security.Cryptography.X509Certificates.X509Certificate remoteCertificate, string[] acceptableIssuers);

	public delegate bool RemoteCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);

	/// <summary>
	/// Problems accumulate as separate bits, so a certificate with both a name mismatch and chain
	/// errors reports 6; only None (0) means no problem.
	/// </summary>
	[Flags]
	public enum SslPolicyErrors
	{
		None = 0,
		RemoteCertificateNotAvailable = 1,
		RemoteCertificateNameMismatch = 2,
		RemoteCertificateChainErrors = 4
	}

	public delegate void UserStateEventHandler(object sender, UserStateEventArgs e);

	public struct X509ChainStatus
	{
		public X509ChainStatusFlags Status;
		public string StatusInformation;
	}

	/// <summary>
	/// Every member but NoError is a distinct power of two, so one Status can carry several chain
	/// problems at once.
	/// </summary>
	[Flags]
	public enum X509ChainStatusFlags
	{
		NoError = 0,
		NotTimeValid = 1,
		NotTimeNested = 2,
		Revoked = 4,
		NotSignatureValid = 8,
		NotValidForUsage = 16,
		UntrustedRoot = 32,
		RevocationStatusUnknown = 64,
		Cyclic = 128,
		InvalidExtension = 256,
		InvalidPolicyConstraints = 512,
		InvalidBasicConstraints = 1024,
		InvalidNameConstraints = 2048,
		HasNotSupportedNameConstraint = 4096,
		HasNotDefinedNameConstraint = 8192,
		HasNotPermittedNameConstraint = 16384,
		HasExcludedNameConstraint = 32768,
		PartialChain = 65536,
		CtlNotTimeValid = 131072,
		CtlNotSignatureValid = 262144,
		CtlNotValidForUsage = 524288,
		OfflineRevocation = 1048576,
		NoIssuanceChainPolicy = 2097152
	}
}
