// Stand-in for the FIPS crypto library that 003_QuateTec/src/QuateTec/Security.cs calls for SHA-1/SHA-2
// hashing and AES-CFB128 (its excerpt FipsAes.cs and siblings stays out of the build). Only the members
// Security.cs calls, under the names it calls them (and the excerpt's AlgorithmMode); the work is handed on to Portable.BouncyCastle.
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

internal static class CryptoHelper
{
	/// <summary>Whether only approved algorithms are used on this thread.</summary>
	[System.ThreadStatic]
	internal static bool ApprovedOnlyMode;

	internal static void anc(bool approvedOnly) { ApprovedOnlyMode = approvedOnly; }

	/// <summary>Creates the hash provider of a digest.</summary>
	internal static T ani<T>(DigestOids.DigestOid digest) where T : class { return new HashProvider<DigestOids.DigestOid>(digest) as T; }

	/// <summary>Creates the cipher transform of an AES key.</summary>
	internal static T anh<T>(FipsAes.AesKey key) where T : class { return new CipherTransform(key.Key) as T; }
}

namespace Org.BouncyCastle.Fips.Crypto
{
	/// <summary>The cipher modes the library names; CFBn is cipher feedback of n bits.</summary>
	internal enum AlgorithmMode { NONE, CFB8, CFB128 }
}

internal class DigestOids
{
	internal class DigestOid
	{
		internal readonly string Name;
		internal DigestOid(string name) { Name = name; }
	}
	internal static readonly DigestOid bfl = new DigestOid("SHA-1");
	internal static readonly DigestOid bfh = new DigestOid("SHA-224");
	internal static readonly DigestOid bfi = new DigestOid("SHA-256");
	internal static readonly DigestOid bfj = new DigestOid("SHA-384");
	internal static readonly DigestOid bfk = new DigestOid("SHA-512");
}

internal class HashProvider<T>
{
	private readonly DigestOids.DigestOid digest;
	internal HashProvider(DigestOids.DigestOid digest) { this.digest = digest; }
	/// <summary>Starts a new hash calculation.</summary>
	internal HashTransform<Hash> __n7d3e0822be61a1e8ee3f13ba() { return new HashTransform<Hash>(DigestUtilities.GetDigest(digest.Name)); }
}

internal class HashTransform<T>
{
	private readonly IDigest digest;
	/// <summary>The stream the data to hash is written to.</summary>
	internal readonly Stream bmz;
	internal HashTransform(IDigest digest) { this.digest = digest; bmz = new DigestStream(Stream.Null, null, digest); }
	/// <summary>Ends the calculation.</summary>
	internal Hash __na6894668f1efaa422f1e68b0() { return new Hash(DigestUtilities.DoFinal(digest)); }
}

internal class Hash
{
	private readonly byte[] value;
	internal Hash(byte[] value) { this.value = value; }
	/// <summary>The hash value.</summary>
	internal byte[] __ne224790a925abe47c0bf7a1e() { return (byte[])value.Clone(); }
}

internal class FipsAes
{
	internal class AesKey
	{
		internal readonly byte[] Key;
		internal AesKey(byte[] key) { Key = key; }
	}
	internal class AesBlockMode
	{
		internal readonly Org.BouncyCastle.Fips.Crypto.AlgorithmMode Mode;
		internal readonly byte[] IV;
		internal AesBlockMode(Org.BouncyCastle.Fips.Crypto.AlgorithmMode mode, byte[] iv) { Mode = mode; IV = iv; }
		internal AesBlockMode CreateFromBytes(byte[] iv) { return new AesBlockMode(Mode, (byte[])iv.Clone()); }
	}
	internal static readonly AesBlockMode Cfb128Mode = new AesBlockMode(Org.BouncyCastle.Fips.Crypto.AlgorithmMode.CFB128, null);
}

internal class CipherEngine { }
internal interface CipherProcessor<out T> where T : CipherEngine { }

internal class CipherTransform
{
	private readonly byte[] key;
	internal CipherTransform(byte[] key) { this.key = key; }
	/// <summary>A decryptor in the given mode.</summary>
	internal CipherContext<CipherProcessor<CipherEngine>> __n924239a4f238acb76e946436<T>(T mode) where T : FipsAes.AesBlockMode { return new CipherContext<CipherProcessor<CipherEngine>>(Create(false, mode), false); }
	/// <summary>An encryptor in the given mode.</summary>
	internal CipherContext<CipherProcessor<CipherEngine>> __nd282a0fcf9126c58ae960244<T>(T mode) where T : FipsAes.AesBlockMode { return new CipherContext<CipherProcessor<CipherEngine>>(Create(true, mode), true); }
	private IBufferedCipher Create(bool forEncryption, FipsAes.AesBlockMode mode)
	{
		var cipher = CipherUtilities.GetCipher("AES/" + mode.Mode + "/NoPadding");
		cipher.Init(forEncryption, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", key), mode.IV));
		return cipher;
	}
}

internal class CipherContext<T>
{
	private readonly IBufferedCipher cipher;
	private readonly bool forEncryption;
	internal CipherContext(IBufferedCipher cipher, bool forEncryption) { this.cipher = cipher; this.forEncryption = forEncryption; }
	/// <summary>Binds the cipher to a stream: a decryptor reads from it, an encryptor writes to it.</summary>
	internal CipherResult __n17f1d30c5d259c8cf0f1f7c6(Stream stream)
	{
		return new CipherResult(forEncryption ? new CipherStream(stream, null, cipher) : new CipherStream(stream, cipher, null));
	}
}

internal class CipherResult
{
	/// <summary>The stream that decrypts or encrypts.</summary>
	internal readonly Stream bmk;
	internal CipherResult(Stream stream) { bmk = stream; }
}
