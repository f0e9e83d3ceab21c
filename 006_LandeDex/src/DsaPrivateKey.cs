/*
 * Holds the five DSA values of a signing key, which cannot change after construction;
 * GenerateSignature reads P, Q, G and X from it.
 */
using System.Net.Sockets;
using Org.BouncyCastle.Math;

internal class DsaPrivateKey
{
    private BigInteger p;

    private BigInteger q;

    private BigInteger g;

    private BigInteger x;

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

    public BigInteger X
    {
        get
        {
            return this.x;
        }
    }

    /// <summary>
    /// Builds a new DsaPublicKey from the same p, q, g and y on every read, leaving x out.
    /// </summary>
    public DsaPublicKey PublicKey
    {
        get
        {
            return new DsaPublicKey(this.p, this.q, this.g, this.y);
        }
    }

    /// <summary>
    /// Note the parameter order: y comes before x.
    /// </summary>
    public DsaPrivateKey(BigInteger p, BigInteger q, BigInteger g, BigInteger y, BigInteger x)
    {
        this.p = p;
        this.q = q;
        this.g = g;
        this.y = y;
        this.x = x;
    }
}
