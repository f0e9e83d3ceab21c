/// <summary>
/// Follows the same flow as EcdhBasicAgreement, but handles the private scalar differently. The
/// scalar always passes through obuvb.fafpi(...).fafoo(obuva), and the point is never sent through
/// fmscp. Init must run before the other methods.
/// </summary>
internal class EcdhCBasicAgreement
{
    private dlxkn privateKey;

    internal virtual void Init(dlxkc key)
    {
        if (key is dlxkp)
            key = ((dlxkp)key).rxlnh;

        // Throws InvalidCastException for anything that is neither a dlxkn nor a dlxkp wrapping
        // one.
        privateKey = (dlxkn)key;
    }

    internal virtual int GetFieldSize()
    {
        return (privateKey.blitj.obuuy.vvxem + 7) / 8;
    }

    internal virtual Org.BouncyCastle.Math.BigInteger CalculateAgreement(dlxkc key)
    {
        dlxko publicKey = (dlxko)key;
        dlxkk domain = privateKey.blitj;
        if (!domain.Equals(publicKey.blitj))
            throw new System.InvalidOperationException("ECDHC internal key has wrong domain parameters");

        // Runs even when obuvb equals One. EcdhBasicAgreement uses obuvc here and skips this step
        // in that case.
        Org.BouncyCastle.Math.BigInteger    hd = domain.obuvb.fafpi(privateKey.mlpmc).fafoo(domain.obuva);

        dlxhp point = dlxhe.fmscr(domain.obuuy, publicKey.sdukm);
        // Either altcc check stops the call with InvalidOperationException.
        if (point.altcc)
            throw new System.InvalidOperationException("Infinity is not a valid internal key for ECDHC");

        dlxhp shared = point.qrlkx(hd).ppwby();
        if (shared.altcc)
            throw new System.InvalidOperationException("Infinity is not a valid agreement value for ECDHC");

        return shared.altcg.yajbu();
    }
}
