namespace GarveRia.Security.Licensing;

/// <summary>
/// Crockford's Base32, the encoding of the serial body: 5 bits per character, most significant bit
/// first. Invalid input raises FormatException, which the validator turns into a message.
/// </summary>
internal static class CrockfordBase32
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Upper-cases, drops '-' and spaces, and reads the look-alikes O as 0 and I/L as 1.
    /// </summary>
    public static string Normalize(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var character in value.ToUpperInvariant())
        {
            if (character == '-' || char.IsWhiteSpace(character))
                continue;

            var mapped = character switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                _ => character
            };

            if (!Alphabet.Contains(mapped))
                throw new FormatException($"El serial contiene un carácter no válido: '{character}'.");

            builder.Append(mapped);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Decodes normalized text into floor(length·5/8) bytes; leftover padding bits are dropped.
    /// </summary>
    public static byte[] Decode(string value)
    {
        var bytes = new byte[value.Length * 5 / 8];
        var buffer = 0;
        var bits = 0;
        var index = 0;

        foreach (var character in value)
        {
            var digit = Alphabet.IndexOf(character);
            if (digit < 0)
                throw new FormatException($"El serial contiene un carácter no válido: '{character}'.");

            buffer = (buffer << 5) | digit;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes[index++] = (byte)(buffer >> bits);
                buffer &= (1 << bits) - 1;
            }
        }

        return bytes;
    }
}
