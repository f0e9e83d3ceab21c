/*
 * Compares byte arrays element by element for use in hashed collections, and AreEqual can also be
 * called directly. A null on either side makes the arrays unequal, even when both are null.
 */
using System;
using System.Collections.Generic;

namespace QuateTec
{
    [Serializable]
    internal class ByteArrayEqualityComparer : EqualityComparer<byte[]>
    {
        public override bool Equals(byte[] x, byte[] y)
        {
            return AreEqual(x, y);
        }

        internal static bool AreEqual(byte[] a, byte[] b)
        {
            int lengthA, lengthB;
            if (a == null || b == null)
            {
                return false;
            }

            lengthA = a.Length;
            lengthB = b.Length;
            if (lengthA != lengthB)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i += 1)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sums the byte values, so {1,2} and {2,1} both hash to 3, which is consistent with
        /// AreEqual. A null array throws on its Length.
        /// </summary>
        public override int GetHashCode(byte[] obj)
        {
            int sum;
            sum = 0;
            for (int i = 0; i < obj.Length; i += 1)
            {
                sum += (int)obj[i];
            }

            return sum;
        }
    }
}
