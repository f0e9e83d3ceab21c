// Stand-in for BouncyCastle's CmsSignedHelper (internal in Portable.BouncyCastle 1.9.0), which
// 003_QuateTec/src/CertificateValidator.cs calls: the digest and encryption names of a signature
// algorithm OID, taken from the public SignerUtilities name ("SHA-256withRSA" gives SHA256 and RSA).
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Security;

internal class CmsSignedHelper
{
	internal static readonly CmsSignedHelper Instance = new CmsSignedHelper();

	internal string GetDigestAlgName(string oid)
	{
		var name = SignerUtilities.GetEncodingName(new DerObjectIdentifier(oid)) ?? oid;
		int with = name.IndexOf("with", System.StringComparison.OrdinalIgnoreCase);
		return with < 0 ? oid : name.Substring(0, with).Replace("-", string.Empty);
	}

	internal string GetEncryptionAlgName(string oid)
	{
		var name = SignerUtilities.GetEncodingName(new DerObjectIdentifier(oid)) ?? oid;
		int with = name.IndexOf("with", System.StringComparison.OrdinalIgnoreCase);
		return with < 0 ? oid : name.Substring(with + 4);
	}
}
