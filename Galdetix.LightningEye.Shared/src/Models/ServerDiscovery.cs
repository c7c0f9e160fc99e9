/*
 * Builds and parses the two text messages of a discovery exchange: a "DISCOVER:<nonce>" probe and
 * an "OFFER:<nonce>:<port>:<addresses>" reply that carries the probe's nonce back. Prefixes match
 * case-insensitively.
 */
namespace Galdetix.LightningEye.Shared.Models;

public static class ServerDiscovery
{
    private const string DiscoverPrefix = "DISCOVER:";
    private const string OfferPrefix = "OFFER:";

    public static string CreateDiscoveryBroadcast(string nonce) => DiscoverPrefix + nonce;

    public static string CreateDiscoveryReply(string nonce, int apiPort, string[] addresses)
    {
        // Null addresses produce an empty last segment, which TryParseOffer rejects because it
        // requires at least one address.
        string addrs = string.Empty;
        if (addresses is not null) addrs = string.Join(",", addresses);
        return $"{OfferPrefix}{nonce}:{apiPort}:{addrs}";
    }

    public static bool TryParseDiscover(string message, out string nonce)
    {
        nonce = "";
        if (string.IsNullOrWhiteSpace(message)) return false;
        if (!message.StartsWith(DiscoverPrefix, StringComparison.OrdinalIgnoreCase)) return false;

        nonce = message[DiscoverPrefix.Length..].Trim();
        return !string.IsNullOrEmpty(nonce);
    }

    public static bool TryParseOffer(string message, out string nonce, out int apiPort, out string[] addrs)
    {
        nonce = "";
        apiPort = 0;
        addrs = Array.Empty<string>();

        if (string.IsNullOrWhiteSpace(message)) return false;
        if (!message.StartsWith(OfferPrefix, StringComparison.OrdinalIgnoreCase)) return false;

        // OFFER:<nonce>:<port>:<csv ips or empty>
        // split into max 4 parts: ["OFFER", nonce, port, addrs]
        string[] parts = message.Split(':', 4);
        // Capping the split at four keeps colons inside the address list, such as IPv6 addresses,
        // in the last part; the nonce must not contain ':'.
        if (parts.Length != 4) return false;

        nonce = parts[1].Trim();
        if (string.IsNullOrEmpty(nonce)) return false;

        if (!int.TryParse(parts[2], out apiPort)) return false;

        string csv = parts[3]; // ip,ip,...
        addrs = csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return addrs.Length > 0;
    }
}
