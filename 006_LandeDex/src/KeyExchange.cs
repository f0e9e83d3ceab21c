/*
 * Holds the state every key exchange shares: the host key and signature from the server's reply,
 * the exchange hash, the hash algorithm and the shared secret. From these it derives session keys
 * and checks the host signature. Subclasses fill the state through ProcessMessage and
 * ComputeExchangeHash. The calls have to run in order: ComputeExchangeHash needs the reply's host
 * key and secret, VerifyHostKey and DeriveKeys need ExchangeHash, and ClearHash releases the
 * Hasher that DeriveKeys still uses.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;

/// <summary>
/// Base class of the algorithms that perform the key exchange between peers.
/// </summary>
internal abstract class KeyExchange
{
    private byte[] hostKey;
    private byte[] hostSignature;
    private byte[] exchangeHash;
    private HashAlgorithm hasher;
    /// <summary>
    /// Null until a subclass's reply step sets it; read through RequireSharedSecret.
    /// </summary>
    protected BigInteger SharedSecret;
    /// <summary>
    /// Advanced by subclasses as messages are processed, and public so callers can see which step
    /// has been reached.
    /// </summary>
    public ExchangeState State;

    /// <summary>
    /// Takes a received message whose first byte is its type, and returns the payload to send next,
    /// if any.
    /// </summary>
    internal abstract byte[] ProcessMessage(byte[] message, int start);

    internal abstract void ComputeExchangeHash(
            ProtocolVersions init,  //init string of both machines.
            KexNegotiation privateHostInfo //host parameters     
        );

    internal abstract void ClearHash();

    public byte[] HostKey
    {
        get
        {
            return hostKey;
        }
        protected set
        {
            hostKey = value;
        }
    }

    public byte[] HostSignature
    {
        get
        {
            return hostSignature;
        }
        protected set
        {
            hostSignature = value;
        }
    }

    public byte[] ExchangeHash
    {
        get
        {
            return exchangeHash;
        }
        protected set
        {
            exchangeHash = value;
        }
    }

    /// <summary>
    /// Set by each subclass constructor to match the negotiated algorithm; used for the exchange
    /// hash and passed on to key derivation.
    /// </summary>
    public HashAlgorithm Hasher
    {
        get
        {
            return hasher;
        }
        protected set
        {
            hasher = value;
        }
    }

    /// <summary>
    /// Gets the shared secret.
    /// </summary>
    /// <returns>The shared secret; throws if not yet known.</returns>
    internal BigInteger RequireSharedSecret
    {
        get
        {
            // Throws instead of returning null, so deriving keys before the reply step fails at
            // once.
            if (SharedSecret == null)
            {
                throw new SystemException("Shared secret not yet known, need f first.");
            }

            return SharedSecret;
        }
    }

    /// <summary>
    /// Derives the session keys from the result of the key exchange.
    /// </summary>
    /// <param name="settings">all host/peer related parameters</param>
    /// <param name="message">session identifier</param>
    /// <returns>The derived keys, or <code>null</code> if an algorithm is unknown.</returns>
    internal virtual KeyMaterial DeriveKeys(
         KexNegotiation settings
        , byte[] message
       )
    {
        try
        {
            // Each direction is looked up from its own negotiated names; for example, aes128-ctr
            // with hmac-sha2-256 gives key size 16, block size 16 and MAC length 32.
            int clientMacLength = HmacAlgorithm.GetDigestLength(settings.InitPacket.m_macInClient);
            int clientKeySize = CipherRegistry.GetKeySize(settings.InitPacket.m_encryptionInClient);
            int clientBlockSize = CipherRegistry.GetBlockSize(settings.InitPacket.m_encryptionInClient);

            int serverMacLength = HmacAlgorithm.GetDigestLength(settings.InitPacket.m_macInServer);
            int serverKeySize = CipherRegistry.GetKeySize(settings.InitPacket.m_encryptionInServer);
            int serverBlockSize = CipherRegistry.GetBlockSize(settings.InitPacket.m_encryptionInServer);

            // message is passed on as the session identifier, together with the hash, the exchange
            // hash and the secret.
            return KeyMaterial.Create(Hasher, ExchangeHash, RequireSharedSecret, message, clientKeySize, clientBlockSize, clientMacLength, serverKeySize, serverBlockSize, serverMacLength);
        }
        catch (ArgumentException)
        {
        }
        // Unknown cipher or MAC names make the lookups above throw ArgumentException, which is
        // caught, so callers get null and must check for it.
        return null;
    }

    /// <summary>
    /// Verifies the server's host key signature
    /// </summary>
    internal void VerifyHostKey(KexNegotiation host)
    {
        bool verified = false;
        // Dispatches on the negotiated host key algorithm; the three RSA names share one path and
        // pass the name on to the verifier.
        if (host.InitPacket.m_serverHostPublicKeyAlgorithm.Equals("ssh-rsa")
         || host.InitPacket.m_serverHostPublicKeyAlgorithm.Equals("rsa-sha2-256")
         || host.InitPacket.m_serverHostPublicKeyAlgorithm.Equals("rsa-sha2-512"))
        {
            // Each branch parses a key and a signature from the two stored blobs and checks them
            // against ExchangeHash, so ComputeExchangeHash must have run first.
            RsaPublicKey rpub = RsaVerifier.BlobParsePublicKey(HostSignature, host.InitPacket.m_serverHostPublicKeyAlgorithm);
            RsaSignature rsa = RsaVerifier.BlobParseSignature(HostKey);
            verified = RsaVerifier.VerifySignature(ExchangeHash, rpub, rsa, host.InitPacket.m_serverHostPublicKeyAlgorithm);
        }
        else if (host.InitPacket.m_serverHostPublicKeyAlgorithm.Equals("ssh-dss"))
        {
            DsaPublicKey dpub = DssVerifier.BlobParsePublicKey(HostSignature);
            DsaSignature gsig = DssVerifier.BlobParseSignature(HostKey);
            verified = DssVerifier.VerifySignature(ExchangeHash, dpub, gsig);
        }
        else if (host.InitPacket.m_serverHostPublicKeyAlgorithm.Equals("ecdsa-sha2-nistp256")
              || host.InitPacket.m_serverHostPublicKeyAlgorithm.Equals("ecdsa-sha2-nistp384")
              || host.InitPacket.m_serverHostPublicKeyAlgorithm.Equals("ecdsa-sha2-nistp521"))
        {
            EcdsaVerifier ecdsa = new EcdsaVerifier();
            byte[] pk, sig;
            pk = ecdsa.BlobParsePublicKey(HostSignature, host.InitPacket.m_serverHostPublicKeyAlgorithm);
            sig = ecdsa.BlobParseSignature(HostKey, host.InitPacket.m_serverHostPublicKeyAlgorithm);
            verified = ecdsa.VerifySignature(ExchangeHash, pk, sig,
                    host.InitPacket.m_serverHostPublicKeyAlgorithm);
        }
        else if (host.InitPacket.m_serverHostPublicKeyAlgorithm.Equals("ssh-ed25519"))
        {
            Ed25519Verifier ed25519 = new Ed25519Verifier();
            byte[] pk, sig;
            pk = ed25519.BlobParsePublicKey(HostSignature, host.InitPacket.m_serverHostPublicKeyAlgorithm);
            sig = ed25519.BlobParseSignature(HostKey, host.InitPacket.m_serverHostPublicKeyAlgorithm);
            verified = ed25519.VerifySignature(ExchangeHash, pk, sig,
                    host.InitPacket.m_serverHostPublicKeyAlgorithm);
        }
        else
        {
            // An algorithm outside these lists stops the exchange rather than skipping the check.
            throw new IOException("Unknown server host key algorithm '"
                    + host.InitPacket.m_serverHostPublicKeyAlgorithm + "'");
        }

        // A false result from any verifier becomes an IOException, so a normal return means the
        // signature matched.
        if (!verified)
        {
            throw new IOException("The server's signature is invalid.");
        }
    }
}
