/// <summary>
/// Maps each of the 85 VectorId members to a byte array, all built during type initialization by
/// cc.agb from a null string. DigestOids reads five of these entries as the expected values for its
/// DigestVerifier instances. IsAvailable answers false for every member regardless of the table's
/// contents, and BogusValue is a separate byte array built by ca.afk.
/// </summary>
class VectorTable
{
    /// <summary>
    /// Members carry no explicit values, so they take the consecutive int values 0 to 84. The
    /// dictionary is keyed by member, so renaming a member changes nothing at run time, but
    /// reordering or inserting shifts the numbers.
    /// </summary>
    internal enum VectorId
    {
        Vector0,
        Vector1,
        Vector2,
        Vector3,
        Vector4,
        Vector5,
        Vector6,
        Vector7,
        Vector8,
        Vector9,
        Vector10,
        Vector11,
        Vector12,
        Vector13,
        Vector14,
        Vector15,
        Vector16,
        Vector17,
        Vector18,
        Vector19,
        Vector20,
        Vector21,
        Vector22,
        Vector23,
        Vector24,
        Vector25,
        Vector26,
        Vector27,
        Vector28,
        Vector29,
        Vector30,
        Vector31,
        Vector32,
        Vector33,
        Vector34,
        Vector35,
        Vector36,
        Vector37,
        Vector38,
        Vector39,
        Vector40,
        Vector41,
        Vector42,
        Vector43,
        Vector44,
        Vector45,
        Vector46,
        Vector47,
        Vector48,
        Vector49,
        Vector50,
        Vector51,
        Vector52,
        Vector53,
        Vector54,
        Vector55,
        Vector56,
        Vector57,
        Vector58,
        Vector59,
        Vector60,
        Vector61,
        /// <summary>
        /// Vector62 through Vector66 are the entries DigestOids passes to its DigestVerifier
        /// instances, in order for SHA-1, SHA-224, SHA-256, SHA-384 and SHA-512.
        /// </summary>
        Vector62,
        Vector63,
        Vector64,
        Vector65,
        Vector66,
        Vector67,
        Vector68,
        Vector69,
        Vector70,
        Vector71,
        Vector72,
        Vector73,
        Vector74,
        Vector75,
        Vector76,
        Vector77,
        Vector78,
        Vector79,
        Vector80,
        Vector81,
        Vector82,
        Vector83,
        Vector84,
    }
    /// <summary>
    /// Static and not readonly, so any internal code can replace the dictionary or change its
    /// entries. A lookup with an absent key throws KeyNotFoundException. Stored arrays are handed
    /// out as the same references, so writing into one changes what every later lookup and every
    /// DigestVerifier holding it sees.
    /// </summary>
    internal static System.Collections.Generic.IDictionary<VectorId, byte[]> TestVectors = new System.Collections.Generic.Dictionary<VectorId, byte[]>();
    /// <summary>
    /// Built by the same ca.afk helper that DigestVerifier uses for its "abc" input. Like
    /// TestVectors, it is static and not readonly.
    /// </summary>
    internal static byte[] BogusValue = ca.afk("Bogus Value");
    /// <summary>
    /// Runs once before the first use of any static member, after the field initializers, so
    /// TestVectors already exists when Add is called. Add throws ArgumentException on a repeated
    /// key, so each member may appear only once. Any exception here becomes
    /// TypeInitializationException, and VectorTable stays unusable after that. DigestOids is hit by
    /// this too, because its static constructor runs the factories that read TestVectors.
    /// </summary>
    static VectorTable()
    {
        // The (string) cast picks the string overload of cc.agb for the null argument; without it
        // a null literal could be ambiguous between overloads.
        TestVectors.Add(VectorId.Vector0, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector1, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector2, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector3, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector4, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector5, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector6, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector7, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector8, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector9, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector10, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector11, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector12, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector13, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector14, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector15, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector16, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector17, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector18, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector19, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector20, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector21, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector22, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector23, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector24, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector25, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector26, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector27, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector28, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector29, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector30, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector31, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector32, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector33, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector34, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector35, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector36, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector37, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector38, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector39, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector40, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector41, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector42, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector43, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector44, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector45, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector46, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector47, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector48, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector49, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector50, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector51, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector52, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector53, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector54, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector55, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector56, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector57, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector58, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector59, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector60, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector61, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector62, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector63, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector64, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector65, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector66, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector67, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector68, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector69, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector70, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector71, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector72, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector73, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector74, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector75, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector76, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector77, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector78, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector79, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector80, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector81, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector82, cc.agb((string)null));
        TestVectors.Add(VectorId.Vector83, cc.agb((string)null));
        // The last entry: every member from Vector0 to Vector84 is added here, so a lookup with
        // any declared member succeeds. A new member needs its own Add, or its lookup throws
        // KeyNotFoundException.
        TestVectors.Add(VectorId.Vector84, cc.agb((string)null));
    }
    /// <summary>
    /// Ignores its argument and returns false for every VectorId, including those present in
    /// TestVectors.
    /// </summary>
    internal static bool IsAvailable(VectorId a)
    {
        return false;
    }
}
