/*
 * Runs the client side of a Diffie-Hellman group exchange in which the server chooses the group,
 * hashing with SHA-256 or SHA-1 depending on the algorithm name. ProcessMessage moves through
 * three steps keyed by message type. The KEXINIT step sends a size request, the group step checks
 * the server's prime and generator and sends e, and the reply step checks f and computes the
 * shared secret. ComputeExchangeHash then hashes the requested sizes, the group and both public
 * values, so all three steps must be done first.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Org.BouncyCastle.Math;
using LandeDex;

/// <summary>
/// Implementation of the Diffie-Hellman group exchange key exchange algorithm.
/// </summary>
internal class DhGexExchange : KeyExchange
{
    internal const String DhGexSha256Name = "diffie-hellman-group-exchange-sha256";
    internal const String DhGexSha1Name = "diffie-hellman-group-exchange-sha1";

    /// <summary>
    /// Group from the server's group message; q is the private exponent, e = gen^q mod modulus is
    /// sent to the server, and e_rcvd holds the server's f.
    /// </summary>
    private BigInteger modulus;
    private BigInteger gen;
    private BigInteger q;
    private BigInteger e;
    private BigInteger e_rcvd;

    /// <summary>
    /// Requested group sizes; a Min_Group_Length of 0 selects the single-size request form, both
    /// when sending and when hashing.
    /// </summary>
    private DHGexParameters _params;
    private RandomNumberGenerator rand;

    /// <summary>
    /// Create a new diffie helman key exchange implementation.
    /// </summary>
    /// <param name="algorithm">either diffie-hellman-group-exchange-sha256 or diffie-hellman-group-exchange-sha1</param>
    /// <param name="_params"></param>
    /// <param name="rand"></param>
    public DhGexExchange(
        string algorithm,
        DHGexParameters _params,
        RandomNumberGenerator rand)
    {
        // Any name other than the SHA-256 one, including an unknown name, falls back to SHA-1.
        if (algorithm.Equals(DhGexSha256Name))
        {
            this.Hasher = HashFactory.CreateSha256();
        }
        else
        {
            this.Hasher = HashFactory.CreateSha1();
        }

        this._params = _params;
        this.rand = rand;
    }

    internal override byte[] ProcessMessage(byte[] message, int start)
    {
        byte[] H_V = new byte[0];

        switch (message[0])
        {
            case 20: // SSH_MSG_KEXINIT
                // A zero minimum sends the older request carrying only the preferred size;
                // otherwise min, preferred and max are sent, and ComputeExchangeHash writes the
                // matching fields.
                if (_params.Min_Group_Length == 0)
                {
                    DhGexRequestOldMessage Init = new DhGexRequestOldMessage(_params);
                    H_V = Init.Payload;
                }
                else
                {
                    DhGexRequestMessage Init = new DhGexRequestMessage(_params);
                    H_V = Init.Payload;
                }
                State = ExchangeState.DH_GEX_REQUEST;
                break;
            case 31: // SSH_MSG_KEX_DH_GEX_GROUP
                DhGexGroupMessage reply = new DhGexGroupMessage(message, 0, start);
                this.modulus = reply.Prime;
                this.gen = reply.Generator;
                // Rejects a modulus shorter than the requested minimum and any generator outside 1
                // < gen < modulus - 1. For example, with a minimum of 2048 a 1024-bit prime fails,
                // while with a minimum of 0 only the generator is checked.
                if (modulus.BitLength < _params.Min_Group_Length
                    || gen.CompareTo(BigInteger.One) <= 0
                    || gen.CompareTo(modulus.Subtract(BigInteger.One)) >= 0)
                {
                    throw new ArgumentException("Invalid group specified.");
                }
                // Clears any earlier secret, so RequireSharedSecret throws until the reply step
                // sets it again.
                SharedSecret = null;
                // Random exponent one bit shorter than the modulus, so q stays below it.
                q = new BigInteger(modulus.BitLength - 1, rand);
                e = gen.ModPow(q, modulus);
                DhGexInitMessage Init2 = new DhGexInitMessage(e);
                H_V = Init2.Payload;
                State = ExchangeState.DH_INIT;
                break;

            case 33: // SSH_MSG_KEX_DH_GEX_REPLY
                DhGexReplyMessage reply2 = new DhGexReplyMessage(message, 0, start);

                HostKey = reply2.HostKey;
                HostSignature = reply2.Signature;

                // e is set only by the group step, so a reply that arrives before that step is
                // refused.
                if (e == null)
                {
                    throw new SystemException("Not initialized.");
                }
                // Accepts only 0 < f < modulus; zero, negative or oversized values throw.
                if (((BigInteger.Zero.CompareTo(reply2.F) >= 0) || (modulus.CompareTo(reply2.F) <= 0)))
                {
                    throw new ArgumentException("Invalid f specified.");
                }

                this.e_rcvd = reply2.F;
                SharedSecret = e_rcvd.ModPow(q, modulus);

                State = ExchangeState.DH_END;
                break;
            default:
                throw new IOException
                    ("Unexpected DiffieHelman Group Exchange message.");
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

            hash.WriteBytes(init.V_C);
            hash.WriteBytes(init.V_S);

            hash.WriteBytes(kexinit.ClientKexInit.Payload);
            hash.WriteBytes(kexinit.ServerKexInit.Payload);

            hash.WriteBytes(HostKey);

            // Must mirror the request sent in ProcessMessage: one 32-bit size for the older form
            // and three for the newer, or the hash will not match the server's.
            if (_params.Min_Group_Length == 0)
            {
                hash.WriteUInt32(_params.Pref_Group_Length);
            }
            else
            {
                hash.WriteUInt32(_params.Min_Group_Length);
                hash.WriteUInt32(_params.Pref_Group_Length);
                hash.WriteUInt32(_params.Max_Group_Length);
            }

            // The group and both public values follow, each as length-prefixed signed bytes, and
            // the shared secret comes last.
            hash.WriteBigInteger(modulus);
            hash.WriteBigInteger(gen);

            hash.WriteBigInteger(e);
            hash.WriteBigInteger(e_rcvd);
            hash.WriteBigInteger(SharedSecret);
            ExchangeHash = hash.ComputeDigest();
        }
        catch (ArgumentException ae)
        {
            throw new IOException("KEX error.", ae);
        }
    }
    
    internal override void ClearHash()
    {
        // Releases the hash algorithm, after which Hasher is unusable, so call it only once key
        // derivation is finished.
        Hasher.Clear();
    }
}
