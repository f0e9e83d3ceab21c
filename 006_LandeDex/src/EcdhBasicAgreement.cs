/// <summary>
/// Computes a shared BigInteger from a stored private key and a peer key. Init must run first,
/// since the other two methods read privateKey. CalculateAgreement first requires both keys to have
/// equal blitj. It then maps the peer's sdukm to a point. When obuvb is not One, it adjusts both
/// the scalar and the point. Finally it multiplies the point by the scalar and returns the
/// product's altcg.
/// </summary>
internal class EcdhBasicAgreement
{
    internal dlxkn privateKey;

    internal virtual void Init(dlxkc key)
    {
        if (key is dlxkp)
            key = ((dlxkp)key).rxlnh;

        // A dlxkp has already been unwrapped to its rxlnh. Any other non-dlxkn key makes this cast
        // throw InvalidCastException.
        privateKey = (dlxkn)key;
    }

    internal virtual int GetFieldSize()
    {
        // Ceiling division: for example, a vvxem of 521 gives 528 / 8 = 66.
        return (privateKey.blitj.obuuy.vvxem + 7) / 8;
    }

    internal virtual Org.BouncyCastle.Math.BigInteger CalculateAgreement(dlxkc key)
    {
        dlxko publicKey = (dlxko)key;
        dlxkk domain = privateKey.blitj;
        if (!domain.Equals(publicKey.blitj))
            throw new System.InvalidOperationException("ECDH internal key has wrong domain parameters");

        Org.BouncyCastle.Math.BigInteger    d = privateKey.mlpmc;
        dlxhp point = dlxhe.fmscr(domain.obuuy, publicKey.sdukm);
        if (point.altcc)
            throw new System.InvalidOperationException("Infinity is not a valid internal key for ECDH");

        Org.BouncyCastle.Math.BigInteger cofactor = domain.obuvb;
        // With obuvb equal to One, neither the scalar nor the point is changed.
        if (!cofactor.Equals(Org.BouncyCastle.Math.BigInteger.One))
        {
            d = domain.obuvc.fafpi(d).fafoo(domain.obuva);
            point = dlxhe.fmscp(point, cofactor);
        }

        // Throws below if the product has altcc set, as it does earlier for the mapped point.
        dlxhp shared = point.qrlkx(d).ppwby();
        if (shared.altcc)
            throw new System.InvalidOperationException("Infinity is not a valid agreement value for ECDH");

        return shared.altcg.yajbu();
    }
}
