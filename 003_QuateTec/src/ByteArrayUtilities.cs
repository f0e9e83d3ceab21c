using System;
using System.Linq;

#nullable enable

internal static class ByteArrayUtilities
{
    /// <summary>
    /// Negates a byte array.
    /// </summary>
    /// <param name="bytes">(required)</param>
    /// <returns></returns>
    internal static byte[] Not(byte[] bytes)
    {
        // Works on a clone, so the input is left unchanged.
        var b = (byte[])bytes.Clone();
        for (var i = 0; i < b.Length; i++)
            b[i] = (byte)~b[i];

        return b;
    }

    /// <summary>
    /// Performs an AND operation on 2 byte arrays.
    /// </summary>
    /// <param name="a">(required)</param>
    /// <param name="b">(required)</param>
    /// <returns></returns>
    internal static byte[] And(byte[] a, byte[] b)
    {
        // The result has a's length. b must be at least as long as a or indexing throws, and any
        // extra bytes in b are ignored.
        var r = (byte[])a.Clone();

        for (var i = 0; i < a.Length; i++)
            r[i] &= b[i];

        return r;
    }

    /// <summary>
    /// Performs an OR operation on 2 byte arrays.
    /// </summary>
    /// <param name="a">(required)</param>
    /// <param name="b">(required)</param>
    /// <returns></returns>
    internal static byte[] Or(byte[] a, byte[] b)
    {
        // Same length rule as And: the result follows a, and b must not be shorter.
        var r = (byte[])a.Clone();

        for (var i = 0; i < a.Length; i++)
            r[i] |= b[i];

        return r;
    }

    /// <summary>
    /// Determines if bytes in a are less than or equal to bytes in b.
    /// </summary>
    /// <param name="a">(required)</param>
    /// <param name="b">(required)</param>
    /// <param name="offset">(optional)</param>
    /// <exception cref="ArgumentNullException">a and/or b is null.</exception>
    /// <exception cref="ArgumentException">offset is either non-zero &amp; less than 0, or greater than the length of A and B.</exception>
    /// <returns></returns>
    internal static bool IsLessOrEqual(byte[]? a, byte[]? b, int offset = 0) => a is null ? throw new ArgumentNullException("A") :
            b is null ? throw new ArgumentNullException("B") :
            offset < 0 ? throw new ArgumentException($"{nameof(offset)} must be greater than or equal 0.", nameof(offset)) :
            a.Length <= offset || b.Length <= offset ? throw new ArgumentException($"{nameof(offset)} must be less than length of A and B.", nameof(offset)) : CompareLessOrEqual(a, b, offset);

    /// <summary>
    /// Compares from offset as big-endian unsigned bytes, and only over the shorter length. Arrays
    /// whose common part is equal count as less-or-equal even when their lengths differ. Example:
    /// {1,2} vs {1,3} is true, and {1,2} vs {1,2,9} is true.
    /// </summary>
    internal static bool CompareLessOrEqual(byte[] a, byte[] b, int offset = 0)
    {
        var length = a.Length;
        if (b.Length < length)
            length = b.Length;

        for (var i = offset; i < length; i++)
        {
            if (a[i] == b[i])
                continue;

            return a[i] <= b[i];
        }

        return true;
    }

    /// <summary>
    /// Determines if bytes in a are greater than or equal to bytes in b.
    /// </summary>
    /// <param name="a">(required)</param>
    /// <param name="b">(required)</param>
    /// <param name="offset">(optional)</param>
    /// <exception cref="ArgumentNullException">a and/or b is null.</exception>
    /// <exception cref="ArgumentException">offset is either non-zero &amp; less than 0, or greater than the length of A and B.</exception>
    /// <returns></returns>
    internal static bool IsGreaterOrEqual(byte[] a, byte[] b, int offset = 0) => a is null ? throw new ArgumentNullException("A") :
            b is null ? throw new ArgumentNullException("B") :
            offset < 0 ? throw new ArgumentException($"{nameof(offset)} must be greater than or equal 0.", nameof(offset)) :
            a.Length <= offset || b.Length <= offset ? throw new ArgumentException($"{nameof(offset)} must be less than length of A and B.", nameof(offset)) : CompareGreaterOrEqual(a, b, offset);

    /// <summary>
    /// Mirrors CompareLessOrEqual: the first differing byte decides. An equal common part returns
    /// true.
    /// </summary>
    internal static bool CompareGreaterOrEqual(byte[] a, byte[] b, int offset = 0)
    {
        var length = a.Length;
        if (b.Length < length)
            length = b.Length;

        for (var i = offset; i < length; i++)
        {
            if (a[i] == b[i])
                continue;

            return a[i] >= b[i];
        }

        return true;
    }

    /// <summary>
    /// Determines if A equals B.
    /// </summary>
    /// <param name="a">(required)</param>
    /// <param name="b">(required)</param>
    /// <returns></returns>
    internal static bool AreEqual(byte[] a, byte[] b) => a == null || b == null ? false : a.Length == b.Length && a.Zip(b, (a, b) => a == b).All(a => a);

    /// <summary>
    /// Generates a minimal byte array with the specified number of bits from the left set to 1.
    /// e.g. 5 bits from L in a 6 byte array would be: 11111000 00000000 00000000 00000000 00000000 00000000.
    /// </summary>
    /// <param name="size">The number of bytes required in the prefix.</param>
    /// <param name="prefixBits">The number of bits to be set to 1.</param>
    /// <returns></returns>
    internal static byte[] CreateBitMask(int size, int prefixBits)
    {
        // prefixBits must not exceed size*8, or b[@byte] is out of range. When it equals size*8,
        // bit is 0 and no partial byte is written.
        var b = new byte[size];
        var @byte = prefixBits / 8;
        var bit = prefixBits % 8;

        for (var i = 0; i < @byte; i++)
            b[i] = 0xFF;

        if (bit > 0)
            b[@byte] = (byte)~Enumerable.Range(1, 8 - bit).Select(a => 1 << (a - 1)).Aggregate((a, b) => a | b);

        return b;
    }

    /// <summary>
    /// Counts the leading bits set to 1 in the byte array.
    /// Returns null if the set bits are not contiguous from the left.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException">bytes is null.</exception>
    internal static int? GetLeadingBitCount(byte[] bytes)
    {
        if (bytes == null)
            throw new ArgumentNullException(nameof(bytes));

        var index = 0;
        while (index < bytes.Length && bytes[index] == 0xFF)
            index++;

        // An empty or all-0xFF array returns 8 bits per byte, and 0 when empty.
        var count = 8 * index;
        if (index >= bytes.Length)
            return count;

        // Only a left-aligned run of ones is accepted in the first byte that is not 0xFF. Any
        // other pattern is not a prefix mask.
        switch (bytes[index])
        {
            case 0xFE:
                count += 7;
                break;
            case 0xFC:
                count += 6;
                break;
            case 0xF8:
                count += 5;
                break;
            case 0xF0:
                count += 4;
                break;
            case 0xE0:
                count += 3;
                break;
            case 0xC0:
                count += 2;
                break;
            case 0x80:
                count += 1;
                break;
            case 0:
                break;
            default:
                return null;
        }

        // Every byte after the partial one must be zero. Example: {0xFF,0xF0,0x00} gives 12, while
        // {0xFF,0xF0,0x01} and {0xFF,0x0F} give null.
        return bytes.Skip(index + 1).Any(a => a != 0) ? (int?)null : count;
    }

    /// <summary>
    /// Increments the bytes in the byte array by 1.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException">bytes is null.</exception>
    /// <exception cref="OverflowException">The sequential value exceeds the maximum value for the specified byte size.</exception>
    internal static byte[] Increment(byte[] bytes)
    {
        if (bytes == null)
            throw new ArgumentNullException(nameof(bytes));

        // Treats the array as big-endian and finds the rightmost byte that can take a carry.
        // All-0xFF or empty input gives -1.
        var lastZeroByte = Array.FindLastIndex(bytes, a => a < 0xFF);
        // Builds a new array: the bytes before it are kept, it gains 1, and the bytes after it
        // become zero. Example: {0x01,0xFF} becomes {0x02,0x00}.
        return lastZeroByte < 0 ? throw new OverflowException() : bytes.Take(lastZeroByte).Concat(new[] { (byte)(bytes[lastZeroByte] + 1) }).Concat(new byte[bytes.Length - lastZeroByte - 1]).ToArray();
    }

    /// <summary>
    /// Decrements the bytes in the byte array by 1.
    /// </summary>
    /// <param name="bytes">The byte array.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException">bytes is null.</exception>
    /// <exception cref="OverflowException">The sequential value exceeds the minimum value for the specified byte size.</exception>
    internal static byte[] Decrement(byte[] bytes)
    {
        // Empty input also counts as all-zero, so it throws OverflowException.
        if (bytes == null)
            throw new ArgumentNullException(nameof(bytes));
        else if (bytes.All(a => a == 0))
            throw new OverflowException();

        var result = new byte[bytes.Length];
        Array.Copy(bytes, result, bytes.Length);

        // Borrows from the right: trailing zero bytes become 0xFF until a nonzero byte is reduced.
        // Example: {0x02,0x00} becomes {0x01,0xFF}.
        for (var i = result.Length - 1; i >= 0; i--)
            if (result[i] > 0)
            {
                result[i]--;
                break;
            }
            else
                result[i] = 0xFF;

        return result;
    }
}
