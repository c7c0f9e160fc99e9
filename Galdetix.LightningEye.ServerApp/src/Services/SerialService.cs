using System.IO.Ports;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Config;
using Microsoft.Extensions.Logging;

namespace Galdetix.LightningEye.ServerApp.Services;

/// <summary>
/// Lists the machine's serial ports and probes one for a sensor broadcast with the bridge's line settings.
/// </summary>
public class SerialService : ISerialService
{
    /// <summary>
    /// Used when the bridge config sets no BroadcastTimeout (seconds).
    /// </summary>
    private const int DefaultBroadcastTimeoutSeconds = 90;

    private readonly ILogger<SerialService> _logger;

    public SerialService(ILogger<SerialService> logger)
    {
        _logger = logger;
    }

    public IEnumerable<string> GetSerialPorts() => SerialPort.GetPortNames().Order();

    public async Task<bool> TestSerialPortAsync(string portName, SerialBridgeConfig config)
    {
        try
        {
            var timeout = TimeSpan.FromSeconds(config.BroadcastTimeout ?? DefaultBroadcastTimeoutSeconds);
            var result = await SerialPortProbe.TryPortAsync(portName, SerialLineSettings.FromConfig(config, _logger), timeout, _logger);
            if (result is null) return false;

            // The probe hands over the open port; the test only needed to see the broadcast.
            result.Port.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Serial port {PortName} test failed", portName);
            return false;
        }
    }
}
