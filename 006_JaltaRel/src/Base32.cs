/*
 * Converts between bytes and Base32 text in the RFC 4648 alphabet, without padding, for
 * AccessCode's export strings. Five bytes map to exactly eight characters and back; other lengths
 * leave a partly filled last byte or character.
 */
namespace JaltaRel;

public static class Base32
{
    /// <summary>
    /// A character's index in this string is its 5-bit value.
    /// </summary>
    private static string _base32Table = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static byte[] BytesFromBase32(string encodedString)
    {
        List<byte> bytesFromString = new List<byte>();
        // Number of bits already filled in the last byte.
        int remainder = 0;
        bytesFromString.Add(0);
        foreach (char c in encodedString)
        {
            if (remainder <= 3)
            {
                // All five bits fit. For example, with remainder 0 the value lands in bits 7-3.
                bytesFromString[^1] |= (byte)((_base32Table.IndexOf(c)) << (3 - remainder));
            }
            else
            {
                // Otherwise the high bits close this byte and the low bits start the next one; the
                // byte cast drops any bits shifted past the top.
                bytesFromString[^1] |= (byte)(_base32Table.IndexOf(c) >> (remainder - 3));
                bytesFromString.Add(0);
                bytesFromString[^1] |= (byte)(_base32Table.IndexOf(c) << (11 - remainder));
            }

            remainder += 5;
            remainder %= 8;
        }
        

        // Over eight characters the remainder runs 0, 5, 2, 7, 4, 1, 6, 3, 0, adding four bytes to
        // the first, so eight characters give five bytes.
        return bytesFromString.ToArray();
    }

    public static string Base32FromBytes(byte[] decodedBytes)
    {
        List<int> intValues = new List<int>();
        // Bits already filled in the last 5-bit group. That group takes the top 5-remainder bits
        // of the next byte through a shift of remainder+3.
        int remainder = 0;
        string result = string.Empty;
        intValues.Add(0);

        foreach (byte b in decodedBytes)
        {
            // With 0-2 bits already filled, a byte spans two groups; otherwise it spans three.
            if (remainder <= 2)
            {
                intValues[^1] |= 0b11111 & (b >> (remainder + 3));
                intValues.Add(0);
                intValues[^1] |= 0b11111 & (b << (2 - remainder));
            }
            else
            {
                intValues[^1] |= 0b11111 & (b >> (remainder + 3));
                intValues.Add(0);
                intValues[^1] |= 0b11111 & (b >> (remainder - 2));
                intValues.Add(0);
                intValues[^1] |= 0b11111 & (b << (7 - remainder));
            }

            remainder += 8;
            remainder %= 5;
        }

        foreach (int intVal in intValues)
        {
            result += _base32Table[intVal];
        }
        return result;
    }

    public static bool IsValidBase32(string base32)
    {
        foreach (char c in base32)
        {
            if (_base32Table.IndexOf(c) == -1)
            {
                return false;
            }
        }

        return true;
    }
}
