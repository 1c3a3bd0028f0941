using System.Text;
using System.Security.Cryptography;

namespace TimeToStart.Licensing;

public static class LicenseKey
{
    /// <summary>
    /// Crockford's 32-symbol alphabet, without I, L, O and U, so each character carries exactly 5
    /// bits.
    /// </summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Base32(ReadOnlySpan<byte> bytes)
    {
        // The capacity is ceil(bits/5); for example, 12 bytes = 96 bits gives 20 characters.
        var sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (byte b in bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            for (; bits >= 5; bits -= 5)
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
            // Keeps only the bits not yet emitted, so buffer never grows past 12 bits.
            buffer &= (1 << bits) - 1;
        }
        // Leftover bits are left-aligned and padded with zeros; for example, 3 bits b become b<<2.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public static char CheckChar(string prefix, string body19)
    {
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(prefix + body19));
        // hash[0] >> 3 ranges from 0 to 31, so it always indexes within the alphabet.
        return Alphabet[hash[0] >> 3];                // top 5 bits of the first hash byte
    }

    /// <summary>Cleans up what a customer pastes in and verifies its checksum; yields forms like KEY-XXXXX-XXXXX-XXXXX-XXXXX (prefix per product). False if it's not a well-formed key.</summary>
    public static bool TryNormalize(string? input, string expectedPrefix, out string key)
    {
        key = "";
        if (string.IsNullOrWhiteSpace(input)) return false;

        var raw = new StringBuilder();
        foreach (char c in input)
            if (!char.IsWhiteSpace(c) && c != '-' && c != '–') raw.Append(char.ToUpperInvariant(c));
        if (raw.Length != 3 + 20) return false;                      // prefix + 20 = 23 characters

        string prefix = raw.ToString(0, 3);
        if (!string.Equals(prefix, expectedPrefix, StringComparison.Ordinal)) return false;

        // Crockford-style lookalike fixes (cheap insurance if a key is copied from similar fonts)
        string body = raw.ToString(3, 20).Replace('O', '0').Replace('I', '1').Replace('L', '1');
        foreach (char c in body) if (Alphabet.IndexOf(c) < 0) return false;

        // The 20th body character is a checksum over the prefix and the first 19 characters; it
        // catches most single typos.
        if (CheckChar(prefix, body[..19]) != body[19]) return false;

        key = $"{prefix}-{body[..5]}-{body[5..10]}-{body[10..15]}-{body[15..]}";
        return true;
    }
}
