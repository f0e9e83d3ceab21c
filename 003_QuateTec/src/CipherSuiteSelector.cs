using System;
using System.Linq;

/// <summary>
/// Helper class to select cipher suites for known certificate key algorithm OIDs.
/// </summary>
internal class CipherSuiteSelector
{
    /// <summary>
    /// Suite ids are kept in preference order. Client calls return the shared static array itself,
    /// so callers must not modify the result.
    /// </summary>
    private static int[] dsaCbcShaSuites = new int[] { 56, 50 };
    private static int[] dsaSuites = new int[] { 163, 162, 106, 64 };
    /// <summary>
    /// Servers list the one-entry arrays first, ahead of the base list. Clients get only the base
    /// list.
    /// </summary>
    private static int[] rsaChaChaSuites = new int[] { 52392 };
    private static int[] rsaSuites = new int[] { 49200, 159, 49202, 49199, 158, 49201, 49192, 49191, 107, 103, 61, 60, 53, 47 };
    private static int[] ecdsaChaChaSuites = new int[] { 52393 };
    private static int[] ecdsaSuites = new int[] { 49196, 49195, 49188, 49187, 49198, 49197, 49190, 49189 };

    /// <summary>
    /// gets a list of all the cipher suites alg in the correct order for a given oid.
    /// </summary>
    /// <param name="oid">The oid.</param>
    /// <param name="isClient">If this function is intended to be used for a client.</param>
    internal static int[] SelectCipherSuites(string oid, bool isClient) => oid == "1.2.840.113549.1.1.1" ? isClient ? rsaSuites : rsaChaChaSuites.Concat(rsaSuites).ToArray()
        : oid == "1.2.840.10040.4.1" ? isClient ? dsaSuites : dsaSuites.Concat(dsaCbcShaSuites).ToArray()
        : !oid.StartsWith("1.2.840.10045.2.1") ? new int[0]
        : isClient ? ecdsaSuites : ecdsaChaChaSuites.Concat(ecdsaSuites).ToArray();
}
