using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Galdetix.LightningEye.ServerApp.Helpers;

/// <summary>
/// The sensor-signed data ServerApp sends to TunnelAPI to activate, deactivate and
/// check its remote-access tunnel.
///
/// The value is an HMAC-SHA256 over "{action}\n{serialNumber}\n{timestamp}\n{nonce}",
/// keyed with the sensor's secret code, so only ServerApps that hold the code can use
/// the endpoints and each request only works once.
///
/// MIRROR: this exact formula (and the action names below) must stay identical to the
/// TunnelAPI's Helpers/ActivationHash.cs - both sides compute it, so they must match
/// bit for bit. Keep the two files in step whenever you change either side.
/// </summary>
public static class ActivationHash
{
    /// <summary>The action names signed into the request - they match the endpoint names.</summary>
    public const string Activate = "activate";
    /// <summary>
    /// Any change to these strings must also change TunnelAPI's copy.
    /// </summary>
    public const string Deactivate = "deactivate";
    public const string Licence = "licence";
    public const string Status = "status";

    public static (string Hash, long Timestamp, string Nonce) Sign(string purpose, string serialNumber, string secretCode)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Sixteen random bytes give a 32-character lowercase hex nonce.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        var message = Encoding.UTF8.GetBytes($"{purpose}\n{serialNumber}\n{timestamp}\n{nonce}");
        // The secret code is the HMAC key and is never part of the message; the hex is lowercased
        // before return.
        var hash = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secretCode), message));

        return (hash.ToLowerInvariant(), timestamp, nonce);
    }

    /// <summary>
    /// The pre-signing daily hash, sent along when TunnelAPI did not accept the signed
    /// request so an older TunnelAPI can still serve the app.
    /// </summary>
    public static string ComputeLegacy(string serialNumber, string secretCode)
    {
        // The UTC date makes this hash change at UTC midnight, so a value computed just before
        // midnight no longer matches just after it.
        var today = DateTime.UtcNow.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{serialNumber}:{secretCode}:{today}")));

        return hash.ToLowerInvariant();
    }
}
