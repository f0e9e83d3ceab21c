/*
 * Carries a DSA signature as its two integers r and s, set once by the constructor; DsaHelper
 * builds it when signing or decoding and reads it when encoding or verifying.
 */
using System;

internal class DsaSignature
{
    internal const string SSH_DSS = "ssh-dss";

    private Org.BouncyCastle.Math.BigInteger r;

    private Org.BouncyCastle.Math.BigInteger s;

    public Org.BouncyCastle.Math.BigInteger R
    {
        get
        {
            return this.r;
        }
    }

    public Org.BouncyCastle.Math.BigInteger S
    {
        get
        {
            return this.s;
        }
    }

    public DsaSignature(Org.BouncyCastle.Math.BigInteger r, Org.BouncyCastle.Math.BigInteger s)
    {
        this.r = r;
        this.s = s;
    }
}
