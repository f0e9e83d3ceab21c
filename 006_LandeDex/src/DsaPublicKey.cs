/*
 * Holds the four DSA verification values p, q, g and y, which cannot change after construction.
 * DsaHelper reads and writes them in that same order when decoding or encoding an ssh-dss key.
 */
using System.Net.Sockets;
using Org.BouncyCastle.Math;

internal class DsaPublicKey
{
    private BigInteger p;

    private BigInteger q;

    private BigInteger g;

    private BigInteger y;

    public BigInteger P
    {
        get
        {
            return this.p;
        }
    }

    public BigInteger Q
    {
        get
        {
            return this.q;
        }
    }

    public BigInteger G
    {
        get
        {
            return this.g;
        }
    }

    public BigInteger Y
    {
        get
        {
            return this.y;
        }
    }

    public DsaPublicKey(BigInteger p, BigInteger q, BigInteger g, BigInteger y)
    {
        this.p = p;
        this.q = q;
        this.g = g;
        this.y = y;
    }
}
