/*
 * Runs a UDP responder for the life of the host. It waits for datagrams on the configured
 * discovery port and accepts only those that ServerDiscovery.TryParseDiscover recognises. Each
 * accepted request gets a reply, sent straight back to its sender, that carries the request's
 * nonce, the HTTPS API port and the host's LAN IPv4 addresses. Addresses are gathered again for
 * every request, so interface changes show up without a restart. Receive and send failures are
 * logged and skipped, and only cancellation ends the loop.
 */
using System.Buffers.Binary;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Config;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Options;

namespace Galdetix.LightningEye.Server.Services;

public class DiscoveryService : BackgroundService
{
    private readonly ILogger<DiscoveryService> _logger;
    private readonly DiscoveryConfig _config;
    private readonly ServerApiConfig _serverApiConfig;

    public DiscoveryService (ILogger<DiscoveryService> logger, IOptions<DiscoveryConfig> config, IOptions<ServerApiConfig> serverApiConfig)
    {
        _logger = logger;
        _config = config.Value;
        _serverApiConfig = serverApiConfig.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// The advertised port is the API's HTTPS port, not the UDP port, and it is read once from
		// options captured at construction.
		var apiPort = _serverApiConfig.HttpsPort;
		// The socket is bound to every IPv4 interface on the configured port, and the using
		// declaration closes it when the loop ends or an exception escapes.
		using var server = new UdpClient(new IPEndPoint(IPAddress.Any, _config.UdpPort))
		{
			EnableBroadcast = true
		};
		_logger.LogInformation("Discovery responder started. Listening on 0.0.0.0:{UdpPort}, ApiPort={ApiPort}",
			_config.UdpPort, apiPort);

		while (!stoppingToken.IsCancellationRequested)
		{
			UdpReceiveResult result;
			try
			{
				// Passing the token makes a stop request throw OperationCanceledException here,
				// which breaks the loop; any other receive error skips to the next datagram.
				result = await server.ReceiveAsync(stoppingToken);
			}
			catch (OperationCanceledException) { break; }
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Discovery: UDP receive failed.");
				continue;
			}

			// Leading and trailing NUL, CR, LF and space characters are removed, so a padded or
			// newline-terminated request parses the same as a bare one.
			var msg = Encoding.ASCII.GetString(result.Buffer).Trim('\0', '\r', '\n', ' ');
			_logger.LogInformation("Discovery: Received message from {Remote}: {Message}", result.RemoteEndPoint, msg);

			if (!ServerDiscovery.TryParseDiscover(msg, out var nonce))
			{
				_logger.LogWarning("Discovery: Failed to parse message as DISCOVER request");
				continue; // ignore other packets
			}

			// Distinct drops repeats when the same address is reported on more than one interface.
			var addrs = GetLanIPv4AddressesByGateway()
				.Select(ip => ip.ToString())
				.Distinct()
				.ToArray();
			
			if (addrs.Length == 0)
			{
				_logger.LogWarning("Discovery: no LAN IPv4 addresses found (by gateway filter). Reply will include empty addr list.");
			}

			var replyJson = ServerDiscovery.CreateDiscoveryReply(nonce, apiPort, addrs);
			// ASCII encoding turns any non-ASCII character in the reply into '?'.
			var replyBytes = Encoding.ASCII.GetBytes(replyJson);

			try
			{
				await server.SendAsync(replyBytes, replyBytes.Length, result.RemoteEndPoint);
				_logger.LogInformation("Discovery: Sent reply to {Remote}: {Reply}", result.RemoteEndPoint, replyJson);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Discovery: UDP send failed to {Remote}", result.RemoteEndPoint);
			}
		}

		_logger.LogInformation("Discovery responder stopped.");
	}

    /// <summary>Address family: IPv4, interface up, and has a non-empty gateway.</summary>
	private static IReadOnlyList<IPAddress> GetLanIPv4AddressesByGateway()
	{
		var list = new List<IPAddress>();
		foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (nic.OperationalStatus != OperationalStatus.Up) continue;
			if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

			var props = nic.GetIPProperties();

			// Only keep IPv4 interfaces that actually have a non-empty gateway
			var hasIpv4Gateway = props.GatewayAddresses.Any(g =>
				g.Address.AddressFamily == AddressFamily.InterNetwork &&
				!g.Address.Equals(IPAddress.Any) &&
				!g.Address.Equals(IPAddress.None));

			if (!hasIpv4Gateway) continue;

			foreach (var ua in props.UnicastAddresses)
			{
				if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
				var ip = ua.Address;
				if (IPAddress.IsLoopback(ip)) continue;
				var b = ip.GetAddressBytes();
				if (b[0] == 169 && b[1] == 254) continue; // APIPA
				list.Add(ip);
			}
		}

		// No fallback: if nothing found, return empty list.
		return list;
	}
}
