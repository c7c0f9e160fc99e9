/*
 * Starts, stops and queries the server, loads its configuration, and validates then saves edited
 * settings; ValidateAsync and SaveAsync take the current config plus the edited path, database
 * location, HTTPS port and serial port.
 */
using System.IO.Ports;
using System.Threading.Tasks;
using ServerApp.Models;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.Shared.Models.Config;

namespace Galdetix.LightningEye.ServerApp.Services;

public interface IServerSettingsService
{
    Task<bool> IsServerRunning();
    Task StartServerAsync();
    Task StopServerAsync();
    Task<ServerConfig> LoadConfigAsync();
    Task<ServerSettingsValidationResult> ValidateAsync(ServerConfig currentConfig, string serverPath, string databaseLocation, int httpsPort, string serialPort);
    Task SaveAsync(ServerConfig config, string serverPath, string databaseLocation, int httpsPort, string serialPort);
}
