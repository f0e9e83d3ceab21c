using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace QuateTec
{
    /// <summary>
    /// A range of IP addresses of one family, from Low to High, enumerated in order.
    /// </summary>
    internal class AddressRange : IEnumerable<IPAddress>
    {
        /// <summary>
        /// The first address of the range.
        /// </summary>
        public readonly IPAddress Low;

        /// <summary>
        /// The last address of the range.
        /// </summary>
        public readonly IPAddress High;

        public AddressRange(IPAddress low, IPAddress high)
        {
            Low = low;
            High = high;
        }

        /// <summary>
        /// Parses "192.168.1.1-200" (the last part of the low address up to 200), "low-high" with two
        /// whole addresses, or a single address.
        /// </summary>
        public static AddressRange Parse(string range)
        {
            string[] parts = range.Split('-');
            IPAddress low = IPAddress.Parse(parts[0].Trim());
            if (parts.Length == 1)
            {
                return new AddressRange(low, low);
            }
            string high = parts[1].Trim();
            IPAddress address;
            if (high.IndexOfAny(new char[] { '.', ':' }) < 0)
            {
                // Only the last part is given: it replaces the low address's last part.
                string text = low.ToString();
                int last = text.LastIndexOfAny(new char[] { '.', ':' });
                high = text.Substring(0, last + 1) + high;
            }
            address = IPAddress.Parse(high);
            if (address.AddressFamily != low.AddressFamily)
            {
                throw new FormatException("Range addresses must be within the same IPv4/IPv6 address family.");
            }
            return new AddressRange(low, address);
        }

        public IEnumerator<IPAddress> GetEnumerator()
        {
            byte[] address = Low.GetAddressBytes();
            byte[] high = High.GetAddressBytes();
            while (Compare(address, high) <= 0)
            {
                yield return new IPAddress(address);
                // Counts up as a big-endian number; past the family's last address the range ends.
                int i = address.Length - 1;
                while (i >= 0 && ++address[i] == 0)
                {
                    i--;
                }
                if (i < 0)
                {
                    yield break;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static int Compare(byte[] x, byte[] y)
        {
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                {
                    return x[i] < y[i] ? -1 : 1;
                }
            }
            return 0;
        }
    }
}
