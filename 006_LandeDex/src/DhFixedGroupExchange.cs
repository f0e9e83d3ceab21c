/*
 * Runs the client side of a Diffie-Hellman key exchange over one of two fixed primes, using
 * generator 2 and SHA-1. The constructor picks the prime by algorithm name and draws the private
 * exponent and the public value right away. ProcessMessage first answers the KEXINIT step with
 * that public value, then takes the server's reply, checks its f and computes the shared secret.
 * ComputeExchangeHash has to come after the reply step, since it hashes the host key and the
 * secret that step stores.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Org.BouncyCastle.Math;

/// <summary>
/// Implementation of the Diffie-Hellman key exchange algorithm
/// over the fixed groups 1 and 14.
/// </summary>
internal class DhFixedGroupExchange : KeyExchange
{
    internal const String DhGroup14Sha1Name = "diffie-hellman-group14-sha1";
    internal const String DhGroup1Sha1Name = "diffie-hellman-group1-sha1";

    /// <summary>
    /// Parsed once in the static constructor and shared by every instance; Prime points at one of
    /// the two primes.
    /// </summary>
    internal static BigInteger Group1Prime;
    internal static BigInteger Group14Prime;
    internal static BigInteger Generator;

    /// <summary>
    /// Per-exchange values: Prime is the chosen modulus, LocalPublic is Generator^PrivateExponent
    /// mod Prime, and RemotePublic is the server's f.
    /// </summary>
    internal BigInteger Prime;
    internal BigInteger LocalPublic;
    internal BigInteger PrivateExponent;
    internal BigInteger RemotePublic;

    static DhFixedGroupExchange()
    {
        // Decimal form, parsed base 10 below; the group 14 prime is written in hex and parsed base
        // 16.
        String primeStrOld1 = "179769313486231590770839156793787453197860296048756011706444423684197180216158"
            + "519368947833795864925541502180565485980503646440548199239100050792877003355816639229553136239076"
            + "508735759914822574862575007425302077447712589550957937778424442426617334727629299387668709205606" 
            + "050270810842907692932019128194467627007";

        String PRIME14Str =
        "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1" +
        "29024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
        "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245" +
        "E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
        "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3D" +
        "C2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
        "83655D23DCA3AD961C62F356208552BB9ED529077096966D" +
        "670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
        "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9" +
        "DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
        "15728E5A8AACAA68FFFFFFFFFFFFFFFF";

        Group1Prime = new BigInteger(primeStrOld1);
        Group14Prime = new BigInteger(PRIME14Str, 16);
        Generator = new BigInteger("2");
    }

    /// <summary>
    /// Create a new diffie helman key exchange implementation.
    /// </summary>
    /// <param name="algorithm">either diffie-hellman-group14-sha1 or diffie-hellman-group1-sha1</param>
    /// <param name="rand">secure random</param>
    internal DhFixedGroupExchange(string algorithm, RandomNumberGenerator rand)
    {
        this.Hasher = HashFactory.CreateSha1();


        this.SharedSecret = null;
        // Names are compared exactly, so any other name, including one in different case, throws
        // before any key material is made.
        if (algorithm.Equals(DhGroup1Sha1Name))
        {
            this.Prime = Group1Prime;
        }
        else if (algorithm.Equals(DhGroup14Sha1Name))
        {
            this.Prime = Group14Prime;
        }
        else
        {
            throw new ArgumentException("Unknown DH group " + algorithm);
        }

        // Asks for a random value one bit shorter than the prime, which keeps the exponent below
        // Prime; LocalPublic is then the e sent to the server.
        PrivateExponent = new BigInteger(Prime.BitLength - 1, rand);
        LocalPublic = Generator.ModPow(PrivateExponent, Prime);
    }

    internal override byte[] ProcessMessage(
        byte[] message, int start)
    {
        byte[] H_V = new byte[0];

        // The first byte is the message type and selects the step; any other type ends the
        // exchange with an IOException.
        switch (message[0])
        {
            case 20: // SSH_MSG_KEXINIT
                DhInitMessage DH_init = new DhInitMessage(LocalPublic);
                // The returned payload is the init message to send; the reply branch returns an
                // empty array.
                H_V = DH_init.Payload;
                State = ExchangeState.DH_INIT;
                break;
            case 31: // SSH_MSG_KEXDH_REPLY
                DhReplyMessage reply = new DhReplyMessage(message, 0, start);
                HostKey = reply.HostKey;
                HostSignature = reply.Signature;

                if (LocalPublic == null)
                {
                    throw new SystemException("DhDsaExchange not initialized.");
                }
                // Accepts only 0 < f < Prime, so f = 0, a negative f, or f equal to or above the
                // prime is refused before it reaches ModPow.
                if (((BigInteger.Zero.CompareTo(reply.F) >= 0) || (Prime.CompareTo(reply.F) <= 0)))
                {
                    throw new ArgumentException("Invalid f specified.");
                }

                this.RemotePublic = reply.F;
                // K = f^x mod p, the same value the server derives; ComputeExchangeHash and the
                // base class's key derivation both read it.
                SharedSecret = RemotePublic.ModPow(PrivateExponent, Prime);
                
                State = ExchangeState.DH_END;
                break;
            default:
                throw new IOException
                    ("Unexpected DiffieHelman Key Exchange message.");
        }
        return H_V;
    }

    internal override void ComputeExchangeHash(
        ProtocolVersions init  // init string of both machines.
        , KexNegotiation kexinit // host parameters     
     )
    {
        try
        {
            DigestWriter hash = new DigestWriter(Hasher);

            // The write order fixes the hash input and must be kept. Each WriteBytes puts a 4-byte
            // big-endian length before the bytes, so any change alters ExchangeHash and the host
            // signature check against it fails.
            hash.WriteBytes(init.V_C);
            hash.WriteBytes(init.V_S);

            hash.WriteBytes(kexinit.ClientKexInit.Payload);
            hash.WriteBytes(kexinit.ServerKexInit.Payload);

            // append the host key that was sent by the server
            hash.WriteBytes(HostKey);

            // WriteBigInteger writes signed big-endian bytes with a length prefix; e, f and K
            // follow the host key in that order.
            hash.WriteBigInteger(LocalPublic);
            hash.WriteBigInteger(RemotePublic);
            hash.WriteBigInteger(SharedSecret);

            ExchangeHash = hash.ComputeDigest();
        }
        catch (ArgumentException ae)
        {
            // Argument errors raised while hashing are rethrown as IOException, with the original
            // kept as the inner exception.
            throw new IOException("KEX error.", ae);
        }
    }

    internal override void ClearHash()
    {
        // Releases the hash algorithm, which cannot be used afterwards, so call this only after
        // DeriveKeys has used Hasher.
        Hasher.Clear();
    }
}
