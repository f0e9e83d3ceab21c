/*
 * Runs the client side of an elliptic-curve Diffie-Hellman key exchange over one of three curves.
 * The constructor maps the algorithm name to a hash and a key_size, builds the curve parameters
 * through GetCurve from that key_size, and generates the local key pair at once. ProcessMessage
 * sends the encoded public key at the KEXINIT step. On the server's reply it stores the server's
 * point, host key and signature and computes the shared secret. ComputeExchangeHash then hashes
 * both points and the raw secret bytes, so it needs the reply step first.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;

/// <summary>
/// Implementation of the Elliptic Curve Diffie-Hellman key exchange algorithm
/// over the NIST P-256, P-384 and P-521 curves.
/// </summary>
internal class EcdhExchange : KeyExchange
{
    internal const String EcdhNistp256Name = "ecdh-sha2-nistp256";
    internal const String EcdhNistp384Name = "ecdh-sha2-nistp384";
    internal const String EcdhNistp521Name = "ecdh-sha2-nistp521";

    /// <summary>
    /// Local key pair made once in the constructor; its private part is reused in
    /// ComputeSharedSecret.
    /// </summary>
    private AsymmetricKeyPair keyPair;
    /// <summary>
    /// Set to 256, 384 or 521 by the constructor and read only by GetCurve to pick the curve.
    /// </summary>
    private int key_size;

    /// <summary>
    /// Uncompressed encoding of the local public point, sent in the init message and hashed as the
    /// client value.
    /// </summary>
    internal byte[] EncodedPublicKey;
    internal byte[] PrivateKeyBytes;
    private EcDomainParameters domain;
    /// <summary>
    /// shared_key holds the agreement result as signed big-endian bytes, and Q_S holds the server's
    /// encoded point from the reply.
    /// </summary>
    private byte[] shared_key;
    private byte[] Q_S;
    
    /// <summary>
    /// Decoded by GetCurve as a point on the 256-bit curve and passed as the point argument of the
    /// domain parameters, with the matching 20-byte array passed as the seed; the 384 and 521 pairs
    /// are used the same way.
    /// </summary>
    private byte[] ECDSA_SHA2_NISTP256_OID = {0x04, 0x6b, 0x17, 0xd1, 0xf2, 0xe1,
        0x2c, 0x42, 0x47, 0xf8, 0xbc, 0xe6,
        0xe5, 0x63, 0xa4, 0x40, 0xf2, 0x77,
        0x03, 0x7d, 0x81, 0x2d, 0xeb, 0x33,
        0xa0, 0xf4, 0xa1, 0x39, 0x45, 0xd8,
        0x98, 0xc2, 0x96, 0x4f, 0xe3, 0x42,
        0xe2, 0xfe, 0x1a, 0x7f, 0x9b, 0x8e,
        0xe7, 0xeb, 0x4a, 0x7c, 0x0f, 0x9e,
        0x16, 0x2b, 0xce, 0x33, 0x57, 0x6b,
        0x31, 0x5e, 0xce, 0xcb, 0xb6, 0x40,
        0x68, 0x37, 0xbf, 0x51, 0xf5};

    private byte[] ECDSA_SHA2_NISTP256_DOMAIN =
    {
        (byte)0xc4, (byte)0x9d, 0x36, 0x08,
        (byte)0x86, (byte)0xe7, 0x04, (byte)0x93,
        0x6a, 0x66, 0x78, (byte)0xe1, 0x13, (byte)0x9d,
        0x26, (byte)0xb7, (byte)0x81, (byte)0x9f,
        0x7e, (byte)0x90
    };
    private byte[] ECDSA_SHA2_NISTP384_OID =
    {
        (byte)0x04, (byte)0xaa, (byte)0x87, (byte)0xca, (byte)0x22, (byte)0xbe, (byte)0x8b, 0x05,
        0x37, (byte)0x8e, (byte)0xb1, (byte)0xc7, 0x1e, (byte)0xf3, 0x20, (byte)0xad,
        0x74, 0x6e, 0x1d, 0x3b, 0x62, (byte)0x8b, (byte)0xa7, (byte)0x9b,
        (byte)0x98, 0x59, (byte)0xf7, 0x41, (byte)0xe0, (byte)0x82, 0x54, 0x2a,
        0x38, 0x55, 0x02, (byte)0xf2, 0x5d, (byte)0xbf, 0x55, 0x29,
        0x6c, 0x3a, 0x54, 0x5e, 0x38, 0x72, 0x76, 0x0a,
        (byte)0xb7, 0x36, 0x17, (byte)0xde, 0x4a, (byte)0x96, 0x26, 0x2c,
        0x6f, 0x5d, (byte)0x9e, (byte)0x98, (byte)0xbf, (byte)0x92, (byte)0x92, (byte)0xdc,
        0x29, (byte)0xf8, (byte)0xf4, 0x1d, (byte)0xbd, 0x28, (byte)0x9a, 0x14,
        0x7c, (byte)0xe9, (byte)0xda, 0x31, 0x13, (byte)0xb5, (byte)0xf0, (byte)0xb8,
        (byte)0xc0, 0x0a, 0x60, (byte)0xb1, (byte)0xce, 0x1d, 0x7e, (byte)0x81,
        (byte)0x9d, 0x7a, 0x43, 0x1d, 0x7c, (byte)0x90, (byte)0xea, 0x0e, 0x5f
    };
    private byte[] ECDSA_SHA2_NISTP384_DOMAIN =
    {
        (byte)0xa3, 0x35, (byte)0x92, 0x6a, (byte)0xa3, 0x19, (byte)0xa2, 0x7a, 0x1d, 0x00,
        (byte)0x89, 0x6a, 0x67, 0x73, (byte)0xa4, (byte)0x82, 0x7a, (byte)0xcd,
        (byte)0xac, 0x73
    };
    private byte[] ECDSA_SHA2_NISTP521_OID =
    {
        (byte)0x04, 0x00, (byte)0xc6, (byte)0x85, (byte)0x8e, 0x06, (byte)0xb7,
        0x04, 0x04, (byte)0xe9, (byte)0xcd, (byte)0x9e, 0x3e, (byte)0xcb, 0x66, 0x23,
        (byte)0x95, (byte)0xb4, 0x42, (byte)0x9c, 0x64, (byte)0x81, 0x39, 0x05,
        0x3f, (byte)0xb5, 0x21, (byte)0xf8, 0x28, (byte)0xaf, 0x60, 0x6b,
        0x4d, 0x3d, (byte)0xba, (byte)0xa1, 0x4b, 0x5e, 0x77, (byte)0xef,
        (byte)0xe7, 0x59, 0x28, (byte)0xfe, 0x1d, (byte)0xc1, 0x27, (byte)0xa2,
        (byte)0xff, (byte)0xa8, (byte)0xde, 0x33, 0x48, (byte)0xb3, (byte)0xc1, (byte)0x85,
        0x6a, 0x42, (byte)0x9b, (byte)0xf9, 0x7e, 0x7e, 0x31, (byte)0xc2,
        (byte)0xe5, (byte)0xbd, 0x66, 0x01, 0x18, 0x39, 0x29, 0x6a,
        0x78, (byte)0x9a, 0x3b, (byte)0xc0, 0x04, 0x5c, (byte)0x8a, 0x5f,
        (byte)0xb4, 0x2c, 0x7d, 0x1b, (byte)0xd9, (byte)0x98, (byte)0xf5, 0x44,
        0x49, 0x57, (byte)0x9b, 0x44, 0x68, 0x17, (byte)0xaf, (byte)0xbd,
        0x17, 0x27, 0x3e, 0x66, 0x2c, (byte)0x97, (byte)0xee, 0x72,
        (byte)0x99, 0x5e, (byte)0xf4, 0x26, 0x40, (byte)0xc5, 0x50, (byte)0xb9,
        0x01, 0x3f, (byte)0xad, 0x07, 0x61, 0x35, 0x3c, 0x70, (byte)0x86,
        (byte)0xa2, 0x72, (byte)0xc2, 0x40, (byte)0x88, (byte)0xbe, (byte)0x94, (byte)0x76,
        (byte)0x9f, (byte)0xd1, 0x66, 0x50
    };
    private byte[] ECDSA_SHA2_NISTP521_DOMAIN =
    {
        (byte)0xd0, (byte)0x9e, (byte)0x88, 0x00, 0x29, 0x1c,
        (byte)0xb8, 0x53, (byte)0x96, (byte)0xcc, 0x67, 0x17,
        0x39, 0x32, (byte)0x84, (byte)0xaa, (byte)0xa0, (byte)0xda,
        0x64, (byte)0xba
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="EcdhExchange"/> class.
    /// </summary>
    /// <param name="algorithm">The algorithm.</param>
    public EcdhExchange(String algorithm)
    {
        KeyPairGeneratorFactory keyGen = new KeyPairGeneratorFactory("ECDH");
        EcKeyGenParameters _params = null;
        SecureRandom rand = new SecureRandom();

        // Each supported name fixes both the hash and the key size; an unknown name throws
        // NotImplementedException before any key is generated.
        if (algorithm.Equals(EcdhNistp256Name))
        {
            this.Hasher = HashFactory.CreateSha256();
            key_size = 256;
        }
        else if (algorithm.Equals(EcdhNistp384Name))
        {
            this.Hasher = HashFactory.CreateSha384();
            key_size = 384;
        }
        else if (algorithm.Equals(EcdhNistp521Name))
        {
            this.Hasher = HashFactory.CreateSha512();
            key_size = 521;
        }
        else
        {
            throw new NotImplementedException(
                "Unsupported Elliptic Curve Diffe-Hellman algorithm: " + algorithm);
        }

        // GetCurve reads key_size, so this call has to follow the branch above.
        _params = new EcKeyGenParameters(GetCurve(), rand);
        keyGen.Init(_params);
        keyPair = keyGen.GenerateKeyPair();

        // GetEncoded(false) gives the uncompressed point form, which is what the init message
        // carries and the hash covers.
        EncodedPublicKey = ((EcPublicKey)keyPair.Public).Q.GetEncoded(false);
        PrivateKeyBytes = ((EcPrivateKey)keyPair.Private).D.ToByteArray();
    }

    /// <summary>
    /// Processes a key exchange message.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="start">The start.</param>
    /// <returns></returns>
    internal override byte[] ProcessMessage(byte[] message, int start)
    {
        byte[] H_V = null;

        // The message type selects the step; types other than 20 and 31 leave the state unchanged
        // and return null.
        switch (message[0])
        {
            case 20: // SSH_MSG_KEXINIT
                //client
                EcdhInitMessage _params = new EcdhInitMessage(EncodedPublicKey);
                // Payload of the init message, for the caller to send.
                H_V = _params.Payload;

                State = ExchangeState.DH_INIT;
                break;
            case 31: // SSH_MSG_KEX_ECDH_REPLY
                //server
                EcdhReplyMessage reply = new EcdhReplyMessage(message, 0, start);
                Q_S = reply.ServerPublicKey;
                HostKey = reply.HostKey;
                HostSignature = reply.Signature;
                // The server's point is decoded on the local curve and combined with the local
                // private key.
                shared_key = ComputeSharedSecret((EcPrivateKey)keyPair.Private, Q_S);

                // Read back as a signed BigInteger from the same signed bytes, so
                // RequireSharedSecret and DeriveKeys see the value that is hashed below.
                SharedSecret = new BigInteger(shared_key);
                State = ExchangeState.DH_END;
                break;
        }

        return H_V;
    }

    internal override void ComputeExchangeHash(
        ProtocolVersions initSettings,  //init string of both machines.
        KexNegotiation    hostSettings //host parameters     
    )
    {
        try
        {
            DigestWriter hash = new DigestWriter(Hasher);
            // The order is V_C, V_S, both KEXINIT payloads, host key, client point, server point,
            // then the secret. Each item is length-prefixed, and any change makes ExchangeHash
            // differ from the server's.
            hash.WriteBytes(initSettings.V_C);
            hash.WriteBytes(initSettings.V_S);

            hash.WriteBytes(hostSettings.ClientKexInit.Payload);
            hash.WriteBytes(hostSettings.ServerKexInit.Payload);
            hash.WriteBytes(HostKey);
            hash.WriteBytes(EncodedPublicKey);
            hash.WriteBytes(Q_S);
            // Written with WriteBytes rather than WriteBigInteger, but the bytes already come from
            // ToByteArray, so the encoding is the same signed form.
            hash.WriteBytes(shared_key);
            ExchangeHash = hash.ComputeDigest();
        }
        catch (ArgumentException ae)
        {
            throw new IOException("KEX error.", ae);
        }
    }

    /// <summary>
    /// Compute Elliptic Curve Diffe-Hellman KEX.
    /// </summary>
    /// <param name="privateKey">Local private key</param>
    /// <param name="pub_key">Public key of remote host</param>
    /// <returns>The shared secret produced by KEX</returns>
    internal byte[] ComputeSharedSecret(EcPrivateKey privateKey, byte[] pub_key)
    {
        EcdhAgreement ecDh = new EcdhAgreement();
        // Rebuilds the domain parameters for key_size so the remote point is decoded on the same
        // curve as the local key.
        EcDomainParameters param = GetCurve();
        EcPublicKey remote = null;
        remote = new EcPublicKey(param.Curve.DecodePoint(pub_key), param);
        ecDh.Init(privateKey);

        // The agreement value is turned into signed big-endian bytes, which gain a leading zero
        // byte when the top bit is set.
        return ecDh.CalculateAgreement(remote).ToByteArray();
    }

    /// <summary>
    /// Gets the domain parameters.
    /// </summary>
    /// <returns></returns>
    internal EcDomainParameters GetCurve()
    {
        if (domain != null)
        {
            return domain;
        }

        EcCurve curve = null;
        Org.BouncyCastle.Math.EC.ECPoint keyPoint = null;
        byte[] seed = null;

        // key_size picks the curve class, the byte array decoded as the point, and the seed; the
        // curve itself supplies the order and cofactor.
        if(key_size == 256) {
            curve = new P256Curve();
            keyPoint = curve.DecodePoint(ECDSA_SHA2_NISTP256_OID);
            seed = ECDSA_SHA2_NISTP256_DOMAIN;
        } else if(key_size == 384) {
            curve = new P384Curve();
            keyPoint = curve.DecodePoint(ECDSA_SHA2_NISTP384_OID);
            seed = ECDSA_SHA2_NISTP384_DOMAIN;
        } else if(key_size == 521) {
            curve = new P521Curve();
            keyPoint = curve.DecodePoint(ECDSA_SHA2_NISTP521_OID);
            seed = ECDSA_SHA2_NISTP521_DOMAIN;
        }

        return new EcDomainParameters(curve, keyPoint, curve.Order, curve.Cofactor, seed);
    }

    internal override void ClearHash()
    {
        // Releases the hash algorithm, after which Hasher is unusable.
        Hasher.Clear();
    }
}
