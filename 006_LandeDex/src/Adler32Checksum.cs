/// <summary>
/// Computes a running Adler-32 checksum over part of a byte array. It continues from a previous
/// result, so data can be fed in pieces: the caller passes the prior value (1 to start) and gets
/// the updated one back.
/// </summary>
internal sealed class Adler32Checksum
{
    // largest prime smaller than 65536
    private const int BASE = 65521;

    // NMAX is the largest n such that 255n(n+1)/2 + (n+1)(BASE-1) <= 2^32-1
    private const int NMAX = 5552;

    internal long ComputeAdler32(long adler, byte[] buffer, int offset, int length)
    {
        // A null buffer returns 1, the Adler-32 start value, whatever adler was passed.
        if (buffer == null)
        {
            return 1L;
        }

        // The low 16 bits hold the byte sum s1 and the high 16 bits the sum of sums s2; for
        // example, adler 1 gives s1 = 1 and s2 = 0.
        long s1 = adler & 0xffff;

        long s2 = (adler >> 16) & 0xffff;

        while (length > 0)
        {
            // Blocks are capped at NMAX bytes so both sums need reducing modulo BASE only once per
            // block instead of once per byte.
            int blockLength = length < NMAX ? length : NMAX;

            length -= blockLength;

            // The loop is unrolled by 16 bytes, and the do-while below takes the fewer than 16
            // bytes left over.
            for (; blockLength >= 16; blockLength -= 16)
            {
                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;

                s1 += buffer[offset++] & 0xff;
                s2 += s1;
            }

            if (blockLength != 0)
            {
                do
                {
                    s1 += buffer[offset++] & 0xff;
                    s2 += s1;
                }
                while (--blockLength != 0);
            }

            s1 %= BASE;

            s2 %= BASE;
        }

        // For the single byte "a" starting from 1, s1 = 1 + 97 = 98 and s2 = 98, so the result is
        // (98 << 16) | 98 = 0x00620062.
        return (s2 << 16) | s1;
    }
}
