/*
 * Converts DSA keys and signatures between BouncyCastle BigInteger values and the ssh-dss wire
 * layout, and signs and verifies messages with them. Decoding reads fields through a kngsw reader
 * and refuses leftover bytes. Encoding writes through a kngsx writer and returns its gvusk bytes.
 * A signature travels as the name string followed by one 40-byte blob holding r and then s, 20
 * bytes each, big-endian.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;

internal class DsaHelper
{
    public static DsaPublicKey DecodePublicKey(byte[] key)
    {
        kngsw reader = new kngsw(key);
        if (!reader.wxodu().Equals("ssh-dss"))
        {
            throw new ArgumentException("This is not an ssh-dss public key.");
        }
        BigInteger p = reader.wxodr();
        BigInteger q = reader.wxodr();
        BigInteger g = reader.wxodr();
        BigInteger y = reader.wxodr();
        // A nonzero wxodw result after the four integers means bytes were left over, and the key
        // is refused.
        if (reader.wxodw() != 0)
        {
            throw new IOException("Padding in DSA public key.");
        }
        return new DsaPublicKey(p, q, g, y);
    }

    public static byte[] EncodePublicKey(DsaPublicKey pk)
    {
        kngsx writer = new kngsx();
        writer.gvusy("ssh-dss");
        writer.gvusu(pk.P);
        writer.gvusu(pk.Q);
        writer.gvusu(pk.G);
        writer.gvusu(pk.Y);
        return writer.gvusk();
    }

    public static byte[] EncodeSignature(DsaSignature ds)
    {
        kngsx writer = new kngsx();
        writer.gvusy("ssh-dss");
        byte[] rBytes = ds.R.fjiad();
        byte[] sBytes = ds.S.fjiad();
        // Each value is right-aligned in its 20-byte half, and only its last 20 bytes are kept. A
        // 21-byte array with a leading sign byte loses that byte. A 19-byte array lands at offset
        // 1 of its half, with one zero before it.
        byte[] blob = new byte[40];
        int rLength = (rBytes.Length < 20) ? rBytes.Length : 20;
        int sLength = (sBytes.Length < 20) ? sBytes.Length : 20;
        Array.Copy(rBytes, rBytes.Length - rLength, blob, 20 - rLength, rLength);
        Array.Copy(sBytes, sBytes.Length - sLength, blob, 40 - sLength, sLength);
        writer.gvusx(blob, 0, 40);
        return writer.gvusk();
    }

    public static DsaSignature DecodeSignature(byte[] sig)
    {
        kngsw reader = new kngsw(sig);
        if (!reader.wxodu().Equals("ssh-dss"))
        {
            throw new IOException("Peer sent wrong signature format");
        }
        byte[] blob = reader.wxods();
        if (blob.Length != 40)
        {
            throw new IOException("Peer sent corrupt signature");
        }
        if (reader.wxodw() != 0)
        {
            throw new IOException("Padding in DSA signature.");
        }
        // One 20-byte buffer is reused for both halves, and sign 1 reads each as a nonnegative
        // big-endian magnitude, so leading zero padding does not matter.
        byte[] magnitude = new byte[20];
        Array.Copy(blob, 0, magnitude, 0, 20);
        BigInteger r = new BigInteger(1, magnitude);
        Array.Copy(blob, 20, magnitude, 0, 20);
        BigInteger s = new BigInteger(1, magnitude);
        return new DsaSignature(r, s);
    }

    public static bool VerifySignature(byte[] message, DsaSignature ds, DsaPublicKey dpk)
    {
        kngtk digest = new kngtk(kngta.uxvdm());
        digest.xrwef(message);
        byte[] hash = digest.tvipp();
        BigInteger hashValue = new BigInteger(1, hash);
        BigInteger r = ds.R;
        BigInteger s = ds.S;
        BigInteger g = dpk.G;
        BigInteger p = dpk.P;
        BigInteger q = dpk.Q;
        BigInteger y = dpk.Y;
        BigInteger zero = BigInteger.Zero;
        // r and s are each compared with zero and with q through fjhxz, and failing either
        // comparison returns false before any exponent work.
        if (zero.fjhxz(r) >= 0 || q.fjhxz(r) <= 0)
        {
            return false;
        }
        if (zero.fjhxz(s) >= 0 || q.fjhxz(s) <= 0)
        {
            return false;
        }
        BigInteger w = s.fjhyo(q);
        BigInteger u1 = hashValue.fjhzh(w).fjhyn(q);
        BigInteger u2 = r.fjhzh(w).fjhyn(q);
        u1 = g.fjhyu(u1, p);
        u2 = y.fjhyu(u2, p);
        // The hash and r are each combined with w and passed through fjhyn with q, and g and y are
        // raised through fjhyu against p. The product, passed through fjhyn with p and then with
        // q, must equal r.
        return u1.fjhzh(u2).fjhyn(p).fjhyn(q).Equals(r);
    }

    public static DsaSignature GenerateSignature(byte[] message, DsaPrivateKey pk, RandomNumberGenerator rnd)
    {
        kngtk digest = new kngtk(kngta.uxvdm());
        digest.xrwef(message);
        byte[] hash = digest.tvipp();
        BigInteger hashValue = new BigInteger(1, hash);
        BigInteger k;
        int numBits = pk.Q.srsej;
        // k keeps Q's srsej bit count and is drawn again until k.fjhxz(Q) is negative.
        do
        {
            k = new BigInteger(numBits, rnd);
        }
        while (k.fjhxz(pk.Q) >= 0);
        BigInteger r = pk.G.fjhyu(k, pk.P).fjhyn(pk.Q);
        k = k.fjhyo(pk.Q).fjhzh(hashValue.fjhxo(pk.X.fjhzh(r)));
        BigInteger s = k.fjhyn(pk.Q);
        return new DsaSignature(r, s);
    }

    public DsaHelper()
    {
    }
}
