/*
 * Holds an elliptic-curve Diffie-Hellman agreement with cofactor multiplication. Init stores a
 * private key, and CalculateAgreement then combines it with a peer public key to give the shared x
 * coordinate. The rest declares the interfaces and enums that connect this code to banner checks,
 * connection changes, challenge replies, key exchange stages, MACs, block ciphers, digests, finite
 * fields, curve multiplication and random generation.
 */
using System;
internal class ECDHCBasicAgreement
{
    /// <summary>
    /// Set only by Init; GetFieldSize and CalculateAgreement dereference it, so Init must run
    /// first.
    /// </summary>
    private ECPrivateKeyParameters privKey;

    internal virtual void Init(ICipherParameters parameters)
    {
        // A key wrapped with a random source is unwrapped, and the random source is dropped.
        if (((object)parameters) is ParametersWithRandom)
        {
            parameters = ((ParametersWithRandom)((object)parameters)).Parameters;
        }
        // Any other parameter type makes this cast throw InvalidCastException.
        privKey = (ECPrivateKeyParameters)((object)parameters);
    }

    internal virtual int GetFieldSize()
    {
        // Rounds field bits up to whole bytes: a 521-bit field gives (521+7)/8 = 66 bytes, and a
        // 256-bit field gives 32.
        return (privKey.Parameters.Curve.FieldSize + 7) / 8;
    }

    internal virtual Org.BouncyCastle.Math.BigInteger CalculateAgreement(ICipherParameters pubKey)
    {
        ECPublicKeyParameters pub = (ECPublicKeyParameters)((object)pubKey);
        ECDomainParameters domain = privKey.Parameters;
        // Both keys must share the same curve domain, otherwise the product point is not a shared
        // value.
        if (!((object)domain).Equals(pub.Parameters))
        {
            throw new System.InvalidOperationException("ECDHC internal key has wrong domain parameters");
        }
        // The private scalar is multiplied by the cofactor h, modulo the order n, so the product
        // also clears any small-subgroup part of the peer point. With h = 1 this is plain ECDH;
        // with h = 4 and d = n - 1, hd = 4n - 4 mod n = n - 4.
        Org.BouncyCastle.Math.BigInteger hd = domain.H.Multiply(privKey.D).Mod(domain.N);
        // Brings the peer point onto the domain curve before it is checked and multiplied.
        ECPoint pubPoint = ECAlgorithms.CleanPoint(domain.Curve, pub.Q);
        if (pubPoint.IsInfinity)
        {
            throw new System.InvalidOperationException("Infinity is not a valid internal key for ECDHC");
        }
        // Normalizing gives affine coordinates, so the x coordinate below can be read.
        ECPoint agreement = pubPoint.Multiply(hd).Normalize();
        if (agreement.IsInfinity)
        {
            throw new System.InvalidOperationException("Infinity is not a valid agreement value for ECDHC");
        }
        // Only the affine x coordinate becomes the shared secret; y is dropped.
        return agreement.AffineXCoord.ToBigInteger();
    }
}
internal interface IBannerHandler
{
    bool AcceptBanner(string banner);
}
internal interface IConnectionListener
{
    void ConnectionChanged();
}
/// <summary>
/// Receives the challenge name, the instruction text, numPrompts prompts with matching echo flags,
/// and a password, and returns the reply strings.
/// </summary>
internal interface IChallengeResponder
{
    string[] ReplyToChallenge(string name, string instruction, int numPrompts, string[] prompt, bool[] echo, string password);
}
internal enum EcKeyType
{
    ECDHPublicKey,
    ECDSAPublicKey,
    ECDHPrivateKey,
    ECDSAPrivateKey
}
/// <summary>
/// Values 0 to 3 follow declaration order, from negotiation through key exchange and verification
/// to finished.
/// </summary>
internal enum KeyExchangeState
{
    Negotiating,
    KEX,
    Verfication,
    Finished
}
internal interface IMessageHandler
{
    void HandleMessage(byte[] msg, int msglen);
}
internal interface IMac
{
    int BlockSize
    {
        get;
    }
    int MacSize
    {
        get;
    }

    void Update(byte b);
    void Update(byte[] b);
    void Update(byte[] b, int off, int len);
    void Reset();
    void DoFinal(byte[] out_Renamed);
}
internal interface IBlockTransform
{
    int BlockSize
    {
        get;
    }
    /// <summary>
    /// forEncryption sets the direction; ProcessBlock then transforms one BlockSize-byte block from
    /// src at srcoff into dst at dstoff.
    /// </summary>
    void Init(bool forEncryption, byte[] key, System.Security.Cryptography.SymmetricAlgorithm algo);
    void ProcessBlock(byte[] src, int srcoff, byte[] dst, int dstoff);
}
internal interface IRunnable
{
    void Run();
}
/// <summary>
/// Copy takes a snapshot of the state, and Reset restores this object from such a snapshot, so
/// callers can save intermediate state and rewind to it.
/// </summary>
public interface IMemoable
{
    IMemoable Copy();
    void Reset(IMemoable other);
}
public interface IEncoder
{
    int Encode(byte[] data, int off, int length, System.IO.Stream outStream);
    int Decode(byte[] data, int off, int length, System.IO.Stream outStream);
    int DecodeString(string data, System.IO.Stream outStream);
}
public interface IBlockCodec
{
    int GetEncodedBlockSize();

    int EncodeBlock(byte[] input, int inOff, int length, byte[] outBytes, int outOff);

    int GetDecodedBlockSize();

    int DecodeBlock(byte[] input, int inOff, int length, byte[] outBytes, int outOff);
}
internal interface IExtensionField : IFiniteField
{
    IFiniteField Subfield
    {
        get;
    }
    int Degree
    {
        get;
    }

}
internal interface IFiniteField
{
    object Characteristic
    {
        get;
    }
    int Dimension
    {
        get;
    }

}
internal interface IPolynomial
{
    int Degree
    {
        get;
    }
    int[] GetExponentsPresent();
}
/// <summary>
/// An extension field defined by MinimalPolynomial, whose GetExponentsPresent lists the exponents
/// of its nonzero terms.
/// </summary>
internal interface IPolynomialExtensionField : IExtensionField, IFiniteField
{
    IPolynomial MinimalPolynomial
    {
        get;
    }
}


internal interface IECLookupTable
{
    int Size
    {
        get;
    }

    ECPoint Lookup(int index);
}
public interface IECPointMap
{
    ECPoint Map(ECPoint p);
}
internal interface IECMultiplier
{
    ECPoint Multiply(ECPoint p, Org.BouncyCastle.Math.BigInteger k);
}
internal interface IPreCompCallback
{
    PreCompInfo Precompute(PreCompInfo existing);
}
internal interface IECEndomorphism
{
    IECPointMap PointMap
    {
        get;
    }

    bool HasEfficientPointMap
    {
        get;
    }

}
/// <summary>
/// DecomposeScalar splits a scalar into parts for GLV multiplication; its input and output are
/// typed loosely as object.
/// </summary>
internal interface IGlvEndomorphism : IECEndomorphism
{
    object[] DecomposeScalar(object ok);
}
public interface IKeyPairGenerator
{
    void Init(KeyGenerationParameters parameters);

    AsymmetricKeyPair GenerateKeyPair();
}
/// <summary>
/// Has the same Init, GetFieldSize and CalculateAgreement shape as ECDHCBasicAgreement above.
/// </summary>
internal interface IBasicAgreement
{
    void Init(ICipherParameters parameters);
    int GetFieldSize();
    Org.BouncyCastle.Math.BigInteger CalculateAgreement(ICipherParameters pubKey);
}
public interface IDigest
{
    string AlgorithmName
    {
        get;
    }
    int GetDigestSize();
    int GetByteLength();

    void Update(byte input);

    void BlockUpdate(byte[] input, int inOff, int length);

    int DoFinal(byte[] output, int outOff);

    void Reset();
}
/// <summary>
/// An extendable-output digest: DoFinal with outLen finishes with a chosen output length, while
/// DoOutput can emit output repeatedly before finishing.
/// </summary>
public interface IXof : IDigest
{
    int DoFinal(byte[] output, int outOff, int outLen);

    int DoOutput(byte[] output, int outOff, int outLen);
}
public interface IRandomGenerator
{
    void AddSeedMaterial(byte[] seed);

    void AddSeedMaterial(long seed);

    void NextBytes(byte[] bytes);

    void NextBytes(byte[] bytes, int start, int len);
}
