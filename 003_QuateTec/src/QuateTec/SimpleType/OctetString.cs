/*
 * Renders and copies an OCTET STRING value held in the Opaque base's byte array.
 * ToString(displayHint) walks an RFC 1903 DISPLAY-HINT one spec at a time, consuming octets from
 * Value and passing each slice to ConvertByteArray, which picks a hex, decimal, octal or text
 * conversion by the spec's format letter. The last spec in the hint is reapplied until the octets
 * run out. Any exception while parsing the hint falls back to the parameterless ToString().
 */
using System;
using System.Text;

namespace QuateTec.SimpleType
{
    /// <summary>
    /// OCTETSTRING type as defined in RFC 1902
    /// </summary>
    [Serializable]
    public class OctetString : Opaque
    {
        /// <summary>
        /// Overrides the tag inherited from Opaque so instances report AsnTag.OctetString.
        /// </summary>
        internal override AsnTag Tag { get { return AsnTag.OctetString; } }

        private OctetString()
            : base()
        {
        }

        /// <summary>
        /// The offset is passed by reference, so the base constructor can move it past the octets
        /// it reads from the buffer.
        /// </summary>
        internal OctetString(byte[] buffer, ref int offset)
            : base(buffer, ref offset)
        {
        }


        /// <summary>
        /// Initializes a new instance of the OctetString class using the specified value.
        /// </summary>
        /// <param name="value">An array of Byte values representing the value of this instance.</param>
        public OctetString(Byte[] value)
            : base(value)
        {
        }

        /// <summary>
        /// Initializes a new instance of the OctetString class using the specified value.
        /// </summary>
        /// <param name="value">The value of this instance.</param>
        public OctetString(string value)
            : base(value)
        {
        }

        internal override TaggedType CreateCopy()
        {
            // Cloning the array means the copy and the original never share one byte buffer.
            return new OctetString((byte[])Value.Clone());
        }


        /// <summary>
        /// Gets a string representation of a given value using the specified format as per RFC 1903.
        /// </summary>
        /// <param name="displayHint">A string containing the format to use.</param>
        /// <returns>If succesful a string representation of given value as found in the RFC 1903 DISPLAY-HINT
        /// property, otherwise a standard byte array string representation</returns>
        public string ToString(string displayHint)
        {
            try
            {
                // index walks Value, repeatCount walks displayHint, and hintIndex marks where the
                // current spec began.
                int index = 0;
                int hintIndex, repeatCount = 0;
                string seperator = "";
                string terminator = "";
                string returnValue = "";
                bool firstPass = false;
                int tempSeparatorCount = 1;
                while (index < Value.Length)
                {
                    // Remembered so that, once the hint is used up, parsing restarts at the start
                    // of this last spec rather than at the start of the hint.
                    hintIndex = repeatCount;
                    if (!firstPass)
                    {
                        tempSeparatorCount = 1;
                    }
                    if (displayHint[repeatCount] == '*')
                    {
                        // On the first application of a spec, '*' consumes the next octet as its
                        // repeat count (0 to 255). Once the spec is repeating, the stored count is
                        // reused and no octet is consumed, unless that count is zero.
                        if (!firstPass || tempSeparatorCount == 0)
                        {
                            tempSeparatorCount = Convert.ToInt32(Value[index]);
                            index++;
                        }
                        // Steps past the '*' to the length digits.
                        repeatCount++;
                    }
                    string inputSeperatorChars = "";
                    while (IsDigit(displayHint[repeatCount]))
                    {
                        inputSeperatorChars += displayHint[repeatCount].ToString();
                        repeatCount++;
                    }
                    // A spec with no length digits makes Convert.ToInt32 throw, which lands in the
                    // catch below.
                    int length = Convert.ToInt32(inputSeperatorChars);
                    // The length is capped at the total number of octets, so "4d" on a 2-octet
                    // value reads 2.
                    length = Math.Min(length, Value.Length);
                    char uintOctetsFormat = displayHint[repeatCount];
                    repeatCount++;
                    seperator = "";
                    // A character after the format letter that is neither a digit nor '*' is the
                    // separator; a second such character is the terminator.
                    if (displayHint.Length > repeatCount && IsDigit(displayHint[repeatCount]) == false && displayHint[repeatCount] != '*')
                    {
                        seperator = displayHint[repeatCount].ToString();
                        repeatCount++;
                    }
                    terminator = "";
                    if (displayHint.Length > repeatCount && IsDigit(displayHint[repeatCount]) == false && displayHint[repeatCount] != '*')
                    {
                        terminator = displayHint[repeatCount].ToString();
                        repeatCount++;
                    }
                    // Emits the spec once, or the '*' count times, each time taking length octets
                    // and appending the separator.
                    for (int i = 0; i < tempSeparatorCount; i++)
                    {
                        // If fewer than length octets remain, the rest are dropped and index jumps
                        // to the end, ending the outer loop.
                        if (index + length > Value.Length)
                        {
                            index = Value.Length;
                        }
                        else
                        {
                            byte[] temp = new byte[length];
                            System.Array.Copy(Value, index, temp, 0, length);
                            index = index + length;
                            returnValue += ConvertByteArray(temp, uintOctetsFormat);
                            returnValue += seperator;
                        }
                    }
                    if (terminator != "")
                    {
                        // Swaps the final character, normally the separator just appended, for the
                        // terminator.
                        returnValue = returnValue.Substring(0, returnValue.Length - 1) + terminator;
                    }
                    // Once the hint is exhausted, the last spec repeats, e.g. hint "1d." on
                    // {192,168,1,1} gives "192.168.1.1." before trimming.
                    if (repeatCount == displayHint.Length)
                    {
                        repeatCount = hintIndex;
                        firstPass = true;
                    }
                }
                if (terminator.Length > 0 && returnValue.EndsWith(terminator))
                {
                    returnValue = returnValue.Substring(0, returnValue.Length - 1);
                }
                if (seperator.Length > 0 && returnValue.EndsWith(seperator))
                {
                    returnValue = returnValue.Substring(0, returnValue.Length - 1);
                }
                return returnValue;
            }
            catch
            {
                return ToString();
            }
        }


        private bool IsDigit(char testchar)
        {
            // Accepts only the ASCII characters '0' to '9' (codes 48 to 57).
            return testchar > 47 && testchar < 58;
        }

        private string ConvertByteArray(byte[] temparray, char type)
        {
            // Case is ignored: hex output is lowercase for both 'x' and 'X', and any other letter
            // decodes the octets with the platform default encoding.
            switch (type)
            {
                case 'x':
                    return ConvertHex(temparray);
                case 'X':
                    return ConvertHex(temparray);
                case 'd':
                    return ConvertDecString(temparray);
                case 'D':
                    return ConvertDecString(temparray);
                case 'o':
                    return ConvertOctString(temparray);
                case 'O':
                    return ConvertOctString(temparray);
                case 't':
                    return System.Text.Encoding.UTF8.GetString(temparray);
                case 'T':
                    return System.Text.Encoding.UTF8.GetString(temparray);
                default:
                    return System.Text.Encoding.Default.GetString(temparray);
            }
        }


        static string ConvertHex(byte[] bytearray)
        {
            System.Text.StringBuilder returnString = new System.Text.StringBuilder(bytearray.Length * 2);
            foreach (byte data in bytearray)
            {
                // Two lowercase hex digits per byte, e.g. {0x0A, 0xFF} becomes "0aff".
                returnString.AppendFormat("{0:x2}", data);
            }
            return returnString.ToString();
        }


        static string ConvertDecString(byte[] temparray)
        {
            return (ConvertByteArray(temparray)).ToString();
        }


        static string ConvertOctString(byte[] temparray)
        {
            // The octets are first summed into one number, then written in base 8, e.g. {0x01,
            // 0x02} is 258, which gives "402".
            return Convert.ToString((ConvertByteArray(temparray)), 8);
        }


        static long ConvertByteArray(byte[] temparray)
        {
            long sum = 0;
            // Reads the octets as an unsigned big-endian number: the last byte has weight 1, the
            // one before it 256, and so on, so {0x01, 0x02} gives 258.
            for (int index = temparray.Length - 1, exp = 0; index >= 0; index--, exp++)
            {
                sum = sum + ((long)temparray[index] << (exp * 8));
            }
            return sum;
        }
    }
}
