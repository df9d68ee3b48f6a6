using System;
using System.Collections.Generic;
using System.Linq;

internal static class ByteEncoder
{
    /// <summary>
    /// Maps each uppercase hexadecimal digit to its value, so 'A' maps to 10 and 'F' to 15.
    /// </summary>
    private static readonly Dictionary<char, byte> hexIndex;

    static ByteEncoder()
    {
        // The index from Select is each character's position in the string, which is also its
        // digit value.
        hexIndex = "0123456789ABCDEF".Select((char c, int i) => new
        {
            Char = c,
            Value = (byte)i
        }).ToDictionary(entry => entry.Char, entry => entry.Value);
    }

    public static byte[] Encode(string hex)
    {
        if (hex == null)
        {
            // Null input gives null, not an exception.
            return null;
        }

        byte[] array = new byte[hex.Length];
        for (int i = 0; i < array.Length; i += 3)
        {
            array[i] = hexToByte(hex[i]);
        }

        return array;
    }

    private static byte hexToByte(char hex)
    {
        // ToUpper lets lowercase digits match, so 'f' gives 15; any other character throws
        // ArgumentException.
        if (!hexIndex.TryGetValue(char.ToUpper(hex), out var value))
        {
            throw new ArgumentException($"The binary key cannot have a character '{hex}' at position 0.", "hex");
        }

        return value;
    }
}
