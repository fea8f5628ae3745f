/*
 * Derives a short machine code from the computer and domain names and provides base64url helpers.
 */
using System.Security.Cryptography;
using System.Text;

namespace GarveRia.Security.Services;

public class MachineCodeService
{
    public string GetMachineCode()
    {
        var rawValue = Environment.MachineName + "|" + Environment.UserDomainName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(rawValue.ToUpperInvariant()));
        // Upper-casing first makes the code ignore letter case in the names; the result is the
        // first 20 of 64 hex characters.
        return Convert.ToHexString(hash)[..20];
    }

    public string CreateHardwareToken(string machineCode)
    {
        var normalized = new string(machineCode
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());

        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // 16 bytes encode to 24 base64 characters ending in "==", so the token has 22 characters.
        return Base64Url(digest[..16]);
    }

    public static string Base64Url(byte[] value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static byte[] FromBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4: length 22 gets 2 '=' and length 24 gets none.
        padded = padded.PadRight(padded.Length + ((4 - (padded.Length % 4)) % 4), '=');
        return Convert.FromBase64String(padded);
    }
}
