/*
 * Finds the address of a server on this machine or the local network with a UDP request/offer
 * exchange, and returns it as "host:port" or null. DiscoverAsync sends the request first to
 * loopback and then as a broadcast on every active IPv4 interface. All sends and replies share one
 * socket. WaitFirstValidOfferAsync accepts the first reply whose nonce and port are valid and
 * whose address answers an HTTPS ping through CheckPingAsync. GetIPv4BroadcastAddresses works out
 * the broadcast targets from each interface's address and mask.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

using Galdetix.LightningEye.ClientApp.Helpers;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.ClientApp.Services;

public sealed class DiscoveryServerService : IDiscoveryServerService
{
    private readonly ILogger<DiscoveryServerService> _logger;

    public DiscoveryServerService(ILogger<DiscoveryServerService> logger)
    {
        _logger = logger;
    }

    public async Task<string?> DiscoverAsync(
        int               discoveryPort          = 9999,
        int               listenPort             = 9998,
        int               localhostProbeTimeoutMs = 2500,
        int               lanTimeoutMs           = 10000,
        bool              preferLocalhost        = true,
        CancellationToken ct                     = default
    )
    {
        // Offers come back to this fixed local port. This is outside any try, so a port already in
        // use throws to the caller.
        using var udp = new UdpClient(listenPort)
        {
            EnableBroadcast = true
        };

        var localEndpoint = udp.Client.LocalEndPoint as IPEndPoint;

        _logger.LogInformation("Discovery client started. Listening on {LocalEndpoint}", localEndpoint);

        // Prepare the discovery request (with nonce)
        var nonce = Guid.NewGuid().ToString("N");
        // A fresh nonce on each call lets the wait ignore offers answering an earlier discovery
        // run.
        var request = ServerDiscovery.CreateDiscoveryBroadcast(nonce);
        var requestBytes = Encoding.ASCII.GetBytes(request);

        // 1) Try localhost first
        if (preferLocalhost && localhostProbeTimeoutMs > 0 && !ct.IsCancellationRequested)
        {
            _logger.LogInformation("Starting localhost discovery...");
            // Every failure of the localhost stage is logged, and LAN discovery then runs.
            try
            {
                // Send full request
                await udp.SendAsync(requestBytes, requestBytes.Length, new IPEndPoint(IPAddress.Loopback, discoveryPort));

                // Wait only for localhost offers
                var url = await WaitFirstValidOfferAsync(udp, nonce, localhostProbeTimeoutMs, forceHost: "localhost", ct: ct, logger: _logger);

                // Null means the probe timeout passed without an offer that passed the checks and
                // the ping.
                if (url is not null)
                {
                    _logger.LogInformation("Discovery has completed. Server found on {localhostUrl}", url);

                    return url;
                }
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                // ICMP Port Unreachable - no server on localhost
                _logger.LogInformation("No server listening on localhost. Starting LAN discovery...");
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Localhost discovery was cancelled. Starting LAN discovery...");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Localhost discovery has failed. Starting LAN discovery...");
            }
        }

        // 2) Fallback to LAN broadcast
        if (lanTimeoutMs <= 0 || ct.IsCancellationRequested)
        {
            _logger.LogInformation("LAN discovery timeout is less than 0 or the operation has been cancelled");

            // A zero or negative lanTimeoutMs turns off the LAN stage, so a failed localhost stage
            // ends the call here.
            return null;
        }

        // One broadcast is sent per interface address. A failed send is logged and the others
        // still go out. With no addresses the wait below still runs until it times out.
        foreach (var bcast in GetIPv4BroadcastAddresses())
        {
            if (ct.IsCancellationRequested)
            {
                _logger.LogInformation("LAN discovery has been cancelled");

                return null;
            }

            try
            {
                await udp.SendAsync(requestBytes, requestBytes.Length, new IPEndPoint(bcast, discoveryPort));

                _logger.LogInformation("Discovery: Sent broadcast to {Broadcast}:{Port} from {LocalEndpoint}", bcast, discoveryPort, localEndpoint);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error sending broadcast discovery to {Broadcast}", bcast);
            }
        }

        // Wait for LAN offer
        var lan = await WaitFirstValidOfferAsync(udp,
                                                 nonce,
                                                 lanTimeoutMs,
                                                 forceHost: null,
                                                 ct: ct,
                                                 logger: _logger
        );

        _logger.LogInformation("Discovery has completed. Server found on {lanUrl}", lan);

        // Null means no offer passed every check before lanTimeoutMs ran out or ct was cancelled.
        return lan;
    }

    /// <summary>
    /// Waits for a valid discovery response.
    /// Matches nonce, validates that IP is reachable.
    /// If forceHost is specified, it is used as the host of the offered URL.
    /// </summary>
    private static async Task<string?> WaitFirstValidOfferAsync(
        UdpClient             udp,
        string                nonce,
        int                   timeoutMs,
        string?               forceHost,
        CancellationToken     ct,
        ILogger<DiscoveryServerService> logger
    )
    {
        // The wait ends on either caller cancellation or the timeout. The pings below take only
        // the caller's ct, so each ping is bounded by its own timeout, not by this deadline.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        cts.CancelAfter(timeoutMs);

        while (!cts.Token.IsCancellationRequested)
        {
            try
            {
                // Each rejected message falls through to another receive until the deadline.
                var result = await udp.ReceiveAsync(cts.Token);

                // Trailing NUL, CR, LF and space characters are stripped before parsing.
                var msg = Encoding.ASCII.GetString(result.Buffer).Trim('\0', '\r', '\n', ' ');

                logger.LogInformation("Discovery: Received message from {Remote}: {Message}", result.RemoteEndPoint, msg);

                // Messages that ServerDiscovery.TryParseOffer cannot read are skipped. A
                // successful parse yields the nonce, port and address strings.
                if (!ServerDiscovery.TryParseOffer(msg, out var msgNonce, out var port, out var addrs))
                {
                    logger.LogInformation("Failed to parse UDP message received: {msg}", msg);

                    continue;
                }

                // Invalid nonce
                if (!string.Equals(msgNonce, nonce, StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogError("The offerNonce is different from the discoveryNonce: {offerNonce} != {nonce}. {msg}", msgNonce, nonce, msg);

                    continue;
                }

                // Invalid port
                if (port is <= 0 or > 65535)
                {
                    logger.LogError("The port received in the offer was invalid: {port}", port);

                    continue;
                }

                // If forced host, build the URL from it
                if (forceHost is not null)
                {
                    // The offer's own addresses are ignored here. For example, port 5001 gives
                    // "localhost:5001".
                    var url = $"{forceHost}:{port}";

                    // Validate via HTTPS ping
                    if (await CheckPingAsync(url, timeoutMs: 3000, ct: ct, logger))
                    {
                        return url;
                    }

                    continue;
                }

                // Parse addresses, keeping only IPv4
                var orderedAddrs = addrs
                                  .Select(
                                       a =>
                                       {
                                           // Strings that are not IP addresses become null. The
                                           // Where then drops them along with IPv6 entries, and
                                           // the offer's order is kept.
                                           if (!IPAddress.TryParse(a, out var ip))
                                           {
                                               return null;
                                           }

                                           return ip;
                                       })
                                  .Where(ip => ip is { AddressFamily: AddressFamily.InterNetwork })
                                  .Cast<IPAddress>()
                                  .ToList();

                // An offer with no usable IPv4 address is skipped.
                if (orderedAddrs.Count == 0)
                {
                    logger.LogError("The offer received has not valid addresses: {msg}", msg);

                    continue;
                }

                // Try fast path: the one that is the same source IP
                var fast = orderedAddrs.FirstOrDefault(a => a.Equals(result.RemoteEndPoint.Address));
                var firstIp = fast ?? orderedAddrs[0];
                var firstUrl = $"{firstIp}:{port}";

                if (await CheckPingAsync(firstUrl, timeoutMs: 1500, ct: ct, logger))
                {
                    return firstUrl;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // ct is not cancelled, so the cancellation came from the timeout.
                logger.LogInformation("Waiting for server offer has timed out");

                return null;
            }
            catch (OperationCanceledException)
            {
                // The caller cancelled.
                return null;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                // ICMP Port Unreachable - expected when no server is listening
                var target = forceHost ?? "LAN";
                // This is logged and the loop keeps receiving.
                logger.LogInformation("No server listening on {Target}", target);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.OperationAborted)
            {
                // An aborted socket operation ends the wait.
                return null;
            }
            catch (Exception ex)
            {
                // Other errors are logged and the loop keeps going.
                logger.LogWarning(ex, "The discovery has failed");
            }
        }

        // Reached when the token is cancelled between iterations.
        return null;
    }

    /// <summary>
    /// Checks connectivity using a TLS-validated request against the server.
    /// Uses issuer-trust validation (CN=LightningEye Internal CA).
    /// </summary>
    private static async Task<bool> CheckPingAsync(string baseUrl, int timeoutMs, CancellationToken ct, ILogger<DiscoveryServerService> logger)
    {
        try
        {
            // A per-ping deadline is linked to the caller's token. HttpClient.Timeout below uses
            // the same value.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            cts.CancelAfter(timeoutMs);

            // baseUrl is "host:port" with no scheme. The host is taken out for the certificate
            // handler.
            var url = "https://" + baseUrl;
            var host = new Uri(url).Host;
            using var handler = CertificateHelper.CreateIssuerCheckHandler("CN=LightningEye Internal CA", host);
            using var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMilliseconds(timeoutMs)
            };

            // Any 2xx status counts as reachable.
            var resp = await http.GetAsync(url + "/api/ping", cts.Token);

            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Any failure, including TLS errors, timeout or caller cancellation, gives false
            // instead of throwing.
            logger.LogWarning(ex, "Ping has failed for url: {baseUrl}", baseUrl);

            return false;
        }
    }

    /// <summary>
    /// Yields one directed broadcast address for each IPv4 address on an active, non-loopback
    /// interface.
    /// </summary>
    private static IEnumerable<IPAddress> GetIPv4BroadcastAddresses()
    {
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
            {
                continue;
            }

            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            {
                continue;
            }

            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                // Only addresses with a subnet mask are used
                var ipBytes = addr.Address.GetAddressBytes();
                // Without a mask the broadcast address cannot be worked out, so that address is
                // skipped.
                var maskBytes = addr.IPv4Mask?.GetAddressBytes();

                if (maskBytes == null)
                {
                    continue;
                }

                var bcast = new byte[4];

                for (var i = 0; i < 4; i++)
                {
                    bcast[i] = (byte)(ipBytes[i] | (maskBytes[i] ^ 0xFF));
                }

                yield return new IPAddress(bcast);
            }
        }
    }
}
