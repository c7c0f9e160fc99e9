/*
 * Produces the lowercase hex proofs a deactivation request carries: Sign computes an HMAC-SHA256
 * keyed by the secret, and ComputeLegacy computes a plain SHA-256 over the serial, the secret and
 * the UTC day.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

internal static class DeactivationSignature
{
    public static string Sign(string serialNumber, string secretCode, long timestamp, string nonce)
    {
        // For serial "A1", timestamp 42 and nonce "ff", the signed text is
        // "deactivate\nA1\n42\nff"; the result is always 64 hex characters.
        var payload = Encoding.UTF8.GetBytes("deactivate\n" + serialNumber + "\n" + timestamp + "\n" + nonce);
        var key = Encoding.UTF8.GetBytes(secretCode);
        var hash = HMACSHA256.HashData(key, payload);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string ComputeLegacy(string serialNumber, string secretCode, DateTime dateUtc)
    {
        var dateStr = dateUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var input = $"{serialNumber}:{secretCode}:{dateStr}";
        var bytes = Encoding.UTF8.GetBytes(input);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
