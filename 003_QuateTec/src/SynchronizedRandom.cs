/// <summary>
/// Serializes random output through an ICryptoEngine. Every fill locks on the engine and calls
/// Verify to write into the caller's array. On a negative result it calls SetKey(null) and tries
/// exactly once more. The wrapped RandomSource is touched only by SetSeed, under the same lock.
/// </summary>
class SynchronizedRandom : RandomSource
{
    private readonly RandomSource random;
    private readonly ICryptoEngine engine;
    private readonly bool predictionResistant;
    internal SynchronizedRandom(RandomSource a, ICryptoEngine b, bool o)
    {
        random = a;
        engine = b;
        predictionResistant = o;
    }
    public override void SetSeed(long a)
    {
        // Without an engine there is nothing to lock on, so the seed is dropped.
        if (engine == null)
        {
            return;
        }
        lock (engine)
        {
            random.SetSeed(a);
        }
    }
    public override void NextBytes(byte[] bytes)
    {
        ICryptoEngine o = engine;
        lock (o)
        {
            // The retry's result is not checked, so a second negative value is not reported to the
            // caller.
            if (engine.Verify(bytes, null, predictionResistant) < 0)
            {
                engine.SetKey(null);
                engine.Verify(bytes, null, predictionResistant);
            }
        }
    }
    public void NextBytesInto(byte[] a, byte[] b)
    {
        ICryptoEngine o = engine;
        lock (o)
        {
            if (engine.Verify(a, b, predictionResistant) < 0)
            {
                engine.SetKey(null);
                engine.Verify(a, b, predictionResistant);
            }
        }
    }
    public int SecurityBits
    {
        get
        {
            return engine.KeySize;
        }
    }
    internal int InternalBits
    {
        get
        {
            return engine.BlockSize;
        }
    }
    public void Reseed()
    {
        engine.SetKey(null);
    }
    public void Reseed(byte[] a)
    {
        engine.SetKey(a);
    }
}
