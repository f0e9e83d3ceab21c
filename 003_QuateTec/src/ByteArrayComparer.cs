/*
 * Compares byte arrays by content so they can be used as hashed keys. Two nulls are equal, a null
 * never equals an array, and the hash folds in each byte in order, so equal contents always hash
 * alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class ByteArrayComparer : IEqualityComparer<byte[]>
{
    public bool Equals(byte[] left, byte[] right)
    {
        // A null maps to length -1, so a null and an empty array already differ at the length
        // check, while two nulls pass it and match at the reference test.
        int leftLength = left == null ? -1 : left.Length;
        int rightLength = right == null ? -1 : right.Length;

        if (leftLength != rightLength)
        {
            return false;
        }

        if (Object.ReferenceEquals(left, right))
        {
            return true;
        }

        if (left == null || right == null)
        {
            return false;
        }

        return left.SequenceEqual(right);
    }

    public int GetHashCode(byte[] key)
    {
        if (key == null)
        {
            return 0;
        }

        unchecked
        {
            int hash = 17;

            foreach (byte k in key)
            {
                // Byte order changes the hash: {1,2} gives (17*31+1)*31+2 = 16370, while {2,1}
                // gives 16400. Overflow wraps silently inside the unchecked block.
                hash = hash * 31 + k;
            }

            return hash;
        }
    }
}
