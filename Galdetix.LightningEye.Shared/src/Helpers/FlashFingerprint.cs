/*
 * Derives a flash fingerprint by joining the fields with '|', converting the time to UTC, hashing
 * the UTF-8 text with SHA-256, and returning 64 uppercase hex characters.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Galdetix.LightningEye.Shared.Helpers;

public static class FlashFingerprint
{
    public static string Compute(
        string sensorId,
        DateTime dateTimeUtc,
        int distanceMeters,
        int directionDegrees,
        string flashFlags)
    {
        // Invariant culture keeps the numeric text identical on every machine, so equal inputs
        // give equal hashes.
        var input = string.Create(
            CultureInfo.InvariantCulture,
            $"{sensorId}|{dateTimeUtc.ToUniversalTime():O}|{distanceMeters}|{directionDegrees}|{flashFlags}");

        using var sha256 = SHA256.Create();
        var inputBytes = Encoding.UTF8.GetBytes(input);
        return ConvertToHex(sha256.ComputeHash(inputBytes));
    }

    private static string ConvertToHex(byte[] bytes)
    {
        return Convert.ToHexString(bytes);
    }
}
