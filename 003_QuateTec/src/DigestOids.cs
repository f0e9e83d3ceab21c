/// <summary>
/// Maps five SHA digest identifiers to factories that build digest objects, and runs each factory
/// once when the class is first initialized. Each DigestOid is both the key into the shared
/// factories dictionary and the value handed to the result factory. CreateDigest returns a fresh
/// object from a factory's Convert. The function returned by ProjectSingle instead wraps the oid,
/// its factory and its byte length in a dj. Every Convert passes its identifier, a new
/// gu/gv/gw/gx/gy and a DigestVerifier over a VectorTable entry to Errors.apt.
/// </summary>
class DigestOids
{
    /// <summary>
    /// Five hw identifiers, each built from an algorithm name; the DigestOid fields below and every
    /// factory's Convert use these same instances.
    /// </summary>
    internal static class DigestOids2
    {
        internal static readonly hw Sha512Oid = new hw("SHA-512");
        internal static readonly hw Sha384Oid = new hw("SHA-384");
        internal static readonly hw Sha256Oid = new hw("SHA-256");
        internal static readonly hw Sha224Oid = new hw("SHA-224");
        internal static readonly hw Sha1Oid = new hw("SHA-1");
    }
    /// <summary>
    /// The constructor copies bll and blm from the given hw, and Identifier returns the object
    /// itself, so one instance serves as dictionary key and as factory input.
    /// </summary>
    internal class DigestOid : hw, CipherProcessor<hw>, ef<HashProvider<DigestOid>>, ISingleProjector<HashProvider<DigestOid>>
    {
        internal DigestOid(hw a) : base(a.bll, a.blm)
        {
        }
        public hw Identifier
        {
            get
            {
                return this;
            }
        }
        /// <summary>
        /// Ignores the context; the returned function casts its argument with as, so an argument of
        /// another type becomes null and CreateResult then throws NullReferenceException at
        /// a.Identifier.
        /// </summary>
        System.Func<CipherProcessor<CipherEngine>, HashProvider<DigestOid>> ISingleProjector<HashProvider<DigestOid>>.ProjectSingle(ResolveContext a)
        {
            return b => new DigestEntryFactory().CreateResult(b as DigestOid);
        }
    }
    /// <summary>
    /// These read DigestOids2 fields, so that nested class is initialized first; these five
    /// instances are the only keys the static constructor stores.
    /// </summary>
    internal static readonly DigestOid Sha224Digest = new DigestOid(DigestOids2.Sha224Oid);
    internal static readonly DigestOid Sha256Digest = new DigestOid(DigestOids2.Sha256Oid);
    internal static readonly DigestOid Sha384Digest = new DigestOid(DigestOids2.Sha384Oid);
    internal static readonly DigestOid Sha512Digest = new DigestOid(DigestOids2.Sha512Oid);
    internal static readonly DigestOid Sha1Digest = new DigestOid(DigestOids2.Sha1Oid);
    /// <summary>
    /// Filled only in the static constructor and only read afterwards; keys are DigestOid
    /// instances, values are DigestFactory subclasses.
    /// </summary>
    private static readonly System.Collections.IDictionary factories;
    static DigestOids()
    {
        factories = bz.aeu();
        factories[Sha224Digest] = new Sha224Factory()
        ;
        factories[Sha256Digest] = new Sha256Factory()
        ;
        factories[Sha384Digest] = new Sha384Factory()
        ;
        factories[Sha512Digest] = new Sha512Factory()
        ;
        factories[Sha1Digest] = new Sha1Factory()
        ;
        // Convert's result is discarded, so this just runs each algorithm's build with its
        // verifier during type initialization; an exception here surfaces as
        // TypeInitializationException and leaves DigestOids unusable afterwards.
        foreach (object a in factories.Keys)
        {
            ((DigestFactory)factories[a]).Convert(default(Step));
        }
    }
    /// <summary>
    /// Private, so the class is used only through its static members.
    /// </summary>
    private DigestOids()
    {
    }
    /// <summary>
    /// Builds a new object on every call; default(Step) is enough because no factory's Convert
    /// reads its argument. A key matching none of the five DigestOid entries finds no factory, and
    /// the call fails.
    /// </summary>
    internal static IStackBuffer CreateDigest(dg a)
    {
        return ((DigestFactory)factories[a]).Convert(default(Step));
    }
    private class DigestEntryFactory : IResultFactory<DigestOid>
    {
        /// <summary>
        /// Uses the oid itself as the key and passes the factory's length in bytes, e.g. 32 for
        /// SHA-256.
        /// </summary>
        public HashProvider<DigestOid> CreateResult(DigestOid a)
        {
            DigestFactory b = (DigestFactory)DigestOids.factories[a.Identifier];
            return new dj<DigestOid>(a, b, b.DigestLength);
        }
    }
    private class DigestVerifier : IMatcher<IStackBuffer>
    {
        /// <summary>
        /// Kept as the same array, not a copy, so changes to the caller's array change what Matches
        /// compares against.
        /// </summary>
        private readonly byte[] expected;
        /// <summary>
        /// Static, so all verifiers share one byte array made by ca.afk from "abc".
        /// </summary>
        private static byte[] input = ca.afk("abc");
        internal DigestVerifier(byte[] a)
        {
            expected = a;
        }
        public bool Matches(IStackBuffer a)
        {
            // Hands the buffer and the whole of input (offset 0, full length) to bw.aej, then
            // returns ArrayCopier.ach's comparison of that result with expected.
            return ArrayCopier.ach(bw.aej(a, input, 0, input.Length), expected);
        }
    }
    private abstract class DigestFactory : IConverter<IStackBuffer>
    {
        private readonly int digestLength;
        public abstract IStackBuffer Convert(Step step);
        internal DigestFactory(int a)
        {
            // Bits to bytes by integer division: 160→20, 224→28, 256→32, 384→48, 512→64; all five
            // sizes are multiples of 8, so nothing is lost.
            digestLength = a / 8;
        }
        public int DigestLength
        {
            get
            {
                return digestLength;
            }
        }
    }
    private class Sha1Factory : DigestFactory
    {
        internal Sha1Factory() : base(160)
        {
        }
        public override IStackBuffer Convert(Step a)
        {
            // Builds a new gu and a DigestVerifier over Vector62 on each call; the other four
            // factories follow this shape with their own class and Vector63 to Vector66.
            return Errors.apt<IStackBuffer>(DigestOids2.Sha1Oid, new gu(), new DigestVerifier(VectorTable.TestVectors[VectorTable.VectorId.Vector62]));
        }
    }
    private class Sha224Factory : DigestFactory
    {
        internal Sha224Factory() : base(224)
        {
        }
        public override IStackBuffer Convert(Step a)
        {
            return Errors.apt<IStackBuffer>(DigestOids2.Sha224Oid, new gv(), new DigestVerifier(VectorTable.TestVectors[VectorTable.VectorId.Vector63]));
        }
    }
    private class Sha256Factory : DigestFactory
    {
        internal Sha256Factory() : base(256)
        {
        }
        public override IStackBuffer Convert(Step a)
        {
            return Errors.apt<IStackBuffer>(DigestOids2.Sha256Oid, new gw(), new DigestVerifier(VectorTable.TestVectors[VectorTable.VectorId.Vector64]));
        }
    }
    private class Sha384Factory : DigestFactory
    {
        internal Sha384Factory() : base(384)
        {
        }
        public override IStackBuffer Convert(Step a)
        {
            return Errors.apt<IStackBuffer>(DigestOids2.Sha384Oid, new gx(), new DigestVerifier(VectorTable.TestVectors[VectorTable.VectorId.Vector65]));
        }
    }
    private class Sha512Factory : DigestFactory
    {
        /// <summary>
        /// The largest size: base(512) gives a DigestLength of 64 bytes.
        /// </summary>
        internal Sha512Factory() : base(512)
        {
        }
        public override IStackBuffer Convert(Step a)
        {
            return Errors.apt<IStackBuffer>(DigestOids2.Sha512Oid, new gy(), new DigestVerifier(VectorTable.TestVectors[VectorTable.VectorId.Vector66]));
        }
    }
}
