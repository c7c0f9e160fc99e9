/*
 * Edits the installed server's settings from the app. Loading layers config.json over
 * appsettings.json in the server folder. ValidateAsync checks the HTTPS port, database folder and
 * serial port and returns one message per field. SaveAsync writes the edited values into
 * config.json and starts the server's Windows service if it is not running. Relative paths resolve
 * against the app's own folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galdetix.LightningEye.ServerApp.Configuration;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.Shared.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ServerApp.Models;
using ServerApp.Services;

namespace Galdetix.LightningEye.ServerApp.Services;

/// <summary>
/// Reads and writes the server's config.json in ServerSettings:ServerPath, checks edited values, and starts and
/// stops the server's service.
/// </summary>
public class ServerSettingsService : IServerSettingsService
{
    /// <summary>
    /// Name of the server's service.
    /// </summary>
    public const string ServerServiceName = "LE_Server";

    /// <summary>
    /// Null properties are left out of config.json, so on load the appsettings.json values under
    /// them stay in force.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly ISerialService _serialService;
    private readonly string _serverPath;
    private readonly ILogger<ServerSettingsService> _logger;

    public ServerSettingsService(ISerialService serialService, IOptions<ServerSettings> serverSettings, ILogger<ServerSettingsService> logger)
    {
        _serialService = serialService;
        _serverPath = serverSettings.Value.ServerPath;
        _logger = logger;
    }

    public async Task<bool> IsServerRunning() =>
        await ServiceHelper.GetServiceStateAsync(ServerServiceName) == ServiceState.Running;

    /// <summary>
    /// Waits for the service to run, and throws on a failed command or a 30-second timeout.
    /// </summary>
    public Task StartServerAsync() => ServiceHelper.StartServiceAsync(ServerServiceName, _logger, true, false);

    public Task StopServerAsync() => ServiceHelper.StopServiceAsync(ServerServiceName, _logger, true, false);

    /// <summary>
    /// The server's settings as the server reads them: its appsettings.json with config.json over it.
    /// </summary>
    public Task<ServerConfig> LoadConfigAsync()
    {
        var folder = ResolveFolder(_serverPath);
        // The later file wins, and both files are optional, so a missing folder loads defaults.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(folder, "appsettings.json"), optional: true)
            .AddJsonFile(Path.Combine(folder, Constants.ConfigFileName), optional: true)
            .Build();

        var config = new ServerConfig();
        // Bind sets only the keys found in the files; the others keep their ServerConfig defaults.
        configuration.Bind(config);
        return Task.FromResult(config);
    }

    public async Task<ServerSettingsValidationResult> ValidateAsync(ServerConfig currentConfig, string serverPath, string databaseLocation, int httpsPort, string serialPort)
    {
        string? portError = null;
        // MinPort is 0, so the accepted range is 1 to 65535; a port that fails the range check is
        // not probed.
        if (httpsPort is < IPEndPoint.MinPort + 1 or > IPEndPoint.MaxPort)
            portError = "Enter a port between 1 and 65535.";
        else if (!IsPortFree(httpsPort))
            portError = "This port is used by another program.";

        string? folderError = null;
        // An empty location passes unchecked. A valid one is created on disk during validation,
        // e.g. "data" becomes a data folder inside the server folder.
        if (!string.IsNullOrWhiteSpace(databaseLocation))
        {
            try
            {
                // The server takes a relative folder from its own folder.
                if (!FileHelper.IsValidDirectoryPath(databaseLocation))
                    folderError = "Enter a valid folder.";
                else
                    Directory.CreateDirectory(Path.Combine(ResolveFolder(serverPath), databaseLocation));
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Database folder {Folder} cannot be created", databaseLocation);
                folderError = "This folder cannot be created.";
            }
        }

        // The probe can take up to the bridge's BroadcastTimeout, 90 seconds by default, before it
        // reports no sensor.
        string? serialError = null;
        // An empty port is "Auto": the server looks for the sensor itself.
        if (!string.IsNullOrEmpty(serialPort) && !await _serialService.TestSerialPortAsync(serialPort, currentConfig.SerialBridge))
            serialError = "No sensor answers on this port.";

        return new ServerSettingsValidationResult(portError, folderError, serialError);
    }

    public async Task SaveAsync(ServerConfig config, string serverPath, string databaseLocation, int httpsPort, string serialPort)
    {
        // The passed config is changed in place, then written whole, overwriting the earlier file.
        config.ServerApi.HttpsPort = httpsPort;
        config.ServerApi.Database.DataPath = databaseLocation;
        config.SerialBridge.PortName = serialPort;

        var folder = ResolveFolder(serverPath);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Constants.ConfigFileName);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(config, JsonOptions));

        _logger.LogInformation("Server settings saved to {Path}", path);

        // The server reads config.json as it starts, so saving ends with it running on the new settings.
        if (!await IsServerRunning())
            await StartServerAsync();
    }

    /// <summary>
    /// An absolute path is kept, and a relative one is joined to the app folder, e.g. "..\Server"
    /// from C:\App\ gives C:\Server.
    /// </summary>
    private static string ResolveFolder(string serverPath) => Path.GetFullPath(serverPath, AppContext.BaseDirectory);

    private static bool IsPortFree(int port)
    {
        try
        {
            // Binding the port on all addresses succeeds only if no other socket holds it, and the
            // listener is released at once.
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
