/*
 * Enumerates serial port names and tests one port asynchronously against a serial bridge
 * configuration, returning success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Galdetix.LightningEye.Shared.Models.Config;

namespace Galdetix.LightningEye.ServerApp.Services;

public interface ISerialService
{
    IEnumerable<string> GetSerialPorts();

    Task<bool> TestSerialPortAsync(string portName, SerialBridgeConfig config);
}
