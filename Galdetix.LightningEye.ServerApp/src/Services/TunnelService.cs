/*
 * Turns remote access on and off for the current sensor. It asks TunnelAPI for a hostname and
 * token, writes an ingress config.yml, and registers le-tunnel.exe as a system service named
 * LE_Tunnel that runs with that config and token. Every TunnelAPI request is signed with
 * ActivationHash.Sign. When activation or deactivation gets a 401 and the fallback setting allows
 * it, the request is resent once with the legacy daily hash. After activation, the serial, secret
 * code and API base URL go into a restricted cleanup file, which deactivation or a remote removal
 * deletes. The tunnel counts as active only while that service is running.
 */
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Api;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ServerApp.Models;
using ServerApp.Services;

namespace Galdetix.LightningEye.ServerApp.Services;

public class TunnelService : ITunnelService
{
    /// <summary>
    /// Both paths sit in the application folder. ActivateTunnelAsync makes them absolute before
    /// writing the config and building the service command line.
    /// </summary>
    private static readonly string _tunnelExePath = Path.Combine(AppContext.BaseDirectory, "External", "le-tunnel.exe");
    private static readonly string _configPath = Path.Combine(AppContext.BaseDirectory, "External", "config.yml");

    private const string _serverUrl = "http://localhost";
    /// <summary>
    /// Used to create, start, stop, delete and query the service, so IsTunnelActive only sees the
    /// service that CreateTunnelService registered under this name.
    /// </summary>
    private const string _serviceName = "LE_Tunnel";
    private const string _serviceDisplayName = "Lightning Eye Remote Access";
    private readonly ITunnelApi _tunnelApi;
    private readonly ISensorService _sensorService;
    private readonly IServerSettingsService _serverSettingsService;
    private readonly ILogger<TunnelService> _logger;
    private readonly string _tunnelApiBaseUrl;
    private readonly bool _allowLegacyHashFallback;

    public TunnelService(ITunnelApi tunnelApi, ISensorService sensorService, IServerSettingsService serverSettingsService, IConfiguration configuration, ILogger<TunnelService> logger)
    {
        _tunnelApi = tunnelApi;
        _sensorService = sensorService;
        _serverSettingsService = serverSettingsService;
        _logger = logger;
        // In the code shown, this value is only written into the cleanup file by SaveTunnelInfo.
        _tunnelApiBaseUrl = configuration["TunnelApiSettings:BaseUrl"] ?? "https://localhost:5443";
        // A missing setting counts as true, so the legacy retry stays on unless the setting turns
        // it off.
        _allowLegacyHashFallback = configuration.GetValue<bool?>("TunnelApiSettings:AllowLegacyHashFallback") ?? true;
    }

    /// <summary>
    /// TunnelAPI must accept the request before the config and service are written, and the cleanup
    /// file is saved only after the service exists. Any failure up to then is rethrown, and this
    /// call leaves no cleanup file of its own.
    /// </summary>
    public async Task<string> ActivateTunnelAsync(string termsVersion)
    {
        var sensor = await GetSensorAsync();
        var serverConfig = await _serverSettingsService.LoadConfigAsync();
        var port = serverConfig.ServerApi.LocalTunnelPort;

        _logger.LogInformation("Activating tunnel for sensor {SensorId}", sensor.Id);

        try
        {
            var (hash, timestamp, nonce) = ActivationHash.Sign(ActivationHash.Activate, sensor.SerialNumber, sensor.SecretCode);
            var request = new TunnelActivationRequest(sensor.SerialNumber, hash, timestamp, nonce, termsVersion);
            var response = await _tunnelApi.ActivateTunnelAsync(request);

            // The retry puts timestamp 0 and an empty nonce in place of the signed fields. Its
            // response replaces the first one, so only the retry's status decides success.
            if (ShouldRetryWithLegacyHash(response.StatusCode, "activate"))
            {
                response = await _tunnelApi.ActivateTunnelAsync(
                    new TunnelActivationRequest(sensor.SerialNumber, ActivationHash.ComputeLegacy(sensor.SerialNumber, sensor.SecretCode), 0, string.Empty, termsVersion));
            }

            // A success status with no body still fails, because the hostname and token below are
            // read from the body.
            if (!response.IsSuccessStatusCode || response.Content == null)
            {
                throw new Exception($"Failed to activate tunnel. Status: {response.StatusCode}");
            }

            var configPathAbs = Path.GetFullPath(_configPath);
            var tunnelExePathAbs = Path.GetFullPath(_tunnelExePath);

            // The single rule maps the returned hostname to the local port and adds an
            // X-Forwarded-Proto https header toward the origin. A catch-all 404 rule follows by
            // default.
            EnsureConfigYaml(response.Content.Hostname, _serverUrl, port, new[] { new KeyValuePair<string, string>("X-Forwarded-Proto", "https") }, configPathAbs);
            // The token ends up on the service command line built in CreateTunnelService.
            await CreateTunnelService(configPathAbs, tunnelExePathAbs, response.Content.Token);

            // Save tunnel info for cleanup during uninstall
            SaveTunnelInfo(sensor.SerialNumber, sensor.SecretCode);

            return sensor.SerialNumber;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to activate tunnel for sensor {SensorId}", sensor.Id);
            throw;
        }
    }

    /// <summary>
    /// The local service is removed before TunnelAPI is told, so the tunnel is stopped even when
    /// the API call fails. A non-success reply is only logged and the cleanup file is still
    /// deleted. An exception from the call skips the deletion and is rethrown.
    /// </summary>
    public async Task DeactivateTunnelAsync()
    {
        var sensor = await GetSensorAsync();
        _logger.LogInformation("Deactivating tunnel for sensor {SensorId}", sensor.Id);

        try
        {
            await RemoveTunnelService();

            var (hash, timestamp, nonce) = ActivationHash.Sign(ActivationHash.Deactivate, sensor.SerialNumber, sensor.SecretCode);
            var request = new TunnelDeactivationRequest(sensor.SerialNumber, hash, timestamp, nonce);
            var response = await _tunnelApi.DeactivateTunnelAsync(request);

            if (ShouldRetryWithLegacyHash(response.StatusCode, "deactivate"))
            {
                response = await _tunnelApi.DeactivateTunnelAsync(
                    new TunnelDeactivationRequest(sensor.SerialNumber, ActivationHash.ComputeLegacy(sensor.SerialNumber, sensor.SecretCode), 0, string.Empty));
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Tunnel deactivation API returned status: {StatusCode}", response.StatusCode);
            }

            // Clear tunnel info after deactivation
            ClearTunnelInfo();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deactivate tunnel for sensor {SensorId}", sensor.Id);
            throw;
        }
    }

    /// <summary>
    /// While TunnelAPI is being rolled out the endpoints accept both the signed
    /// request and the old date-only hash, so a signed request that is declined
    /// by that TunnelAPI build can still be answered with the old hash. Once
    /// every TunnelAPI accepts the signed request this fallback can be turned
    /// off with TunnelApiSettings:AllowLegacyHashFallback.
    /// </summary>
    private bool ShouldRetryWithLegacyHash(HttpStatusCode? statusCode, string action)
    {
        // Only 401 triggers the retry. Other statuses such as 400 or 500, a null status, or a
        // disabled setting leave the response to the caller's own checks.
        if (statusCode != HttpStatusCode.Unauthorized || !_allowLegacyHashFallback)
        {
            return false;
        }

        _logger.LogWarning("TunnelAPI rejected the signed {Action} request; retrying with the old daily hash for an older TunnelAPI", action);
        return true;
    }

    public async Task<bool> IsTunnelActive()
    {
        // Any state other than Running counts as inactive.
        var serviceState = await ServiceHelper.GetServiceStateAsync(_serviceName);
        return serviceState == ServiceState.Running;
    }

    public async Task<string?> GetActiveSensorSerialAsync()
    {
        if (!await IsTunnelActive()) return null;
        // The serial comes from the current sensor lookup, not from the running service or the
        // cleanup file.
        return (await GetSensorAsync()).SerialNumber;
    }

    /// <summary>
    /// Returns true only when the local service was running and TunnelAPI replied successfully that
    /// no tunnel exists; the service and cleanup file are then removed. Errors, including a failed
    /// removal, are logged and give false.
    /// </summary>
    public async Task<bool> RemoveIfRemovedRemotelyAsync()
    {
        if (!await IsTunnelActive()) return false;

        try
        {
            var sensor = await GetSensorAsync();
            var (hash, timestamp, nonce) = ActivationHash.Sign(ActivationHash.Status, sensor.SerialNumber, sensor.SecretCode);
            var response = await _tunnelApi.GetTunnelStatusAsync(new TunnelStatusRequest(sensor.SerialNumber, hash, timestamp, nonce));

            // Only a definite "there is no tunnel" from TunnelAPI removes the local
            // tunnel - anything else (offline, error, no internet, a maintenance
            // window) and the tunnel is left as it is.
            if (!response.IsSuccessStatusCode || response.Content == null)
            {
                _logger.LogDebug("Tunnel status check returned {StatusCode}; leaving the tunnel as it is", response.StatusCode);
                return false;
            }

            if (response.Content.TunnelActive)
            {
                return false;
            }

            _logger.LogWarning("TunnelAPI no longer has a tunnel for sensor {SerialNumber} (licence expired or revoked); removing the local tunnel service", sensor.SerialNumber);
            await RemoveTunnelService();
            ClearTunnelInfo();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not check the tunnel status with TunnelAPI");
            return false;
        }
    }

    private async Task<Sensor> GetSensorAsync()
    {
        // The selected sensor wins. With none selected, the first known id is used, so ids ["A",
        // "B"] give "A". An empty list throws below.
        var sensorId = _sensorService.CurrentSensorId;

        if (string.IsNullOrEmpty(sensorId))
        {
            var sensorIds = await _sensorService.GetSensorIdsAsync();
            sensorId = sensorIds.FirstOrDefault();
        }

        if (string.IsNullOrEmpty(sensorId))
            throw new InvalidOperationException("No sensor available");

        var sensor = await _sensorService.GetSensorAsync(sensorId);
        // A null result throws, so every caller gets a non-null sensor.
        if (sensor == null)
            throw new InvalidOperationException($"Sensor {sensorId} not found or missing serial number/secret code");

        return sensor;
    }

    private async Task CreateTunnelService(string configPath, string tunnelExePath, string token)
    {
        // Removing first lets activation run again over an existing service; re-activating
        // replaces the old token and config.
        await RemoveTunnelService();

        _logger.LogInformation("Creating Cloudflared service with config {ConfigFilePath}", configPath);

        // Each path is wrapped in backslash-escaped quotes, so a path with spaces stays one
        // argument once the command line is stored; the token is left unquoted.
        var binPath = $"\\\"{tunnelExePath}\\\" tunnel --config \\\"{configPath}\\\" run --token {token}";

        // The service is created for manual start, so it is started explicitly right after.
        await ServiceHelper.CreateServiceAsync(
            _serviceName,
            binPath,
            _logger,
            startAutomatic: false,
            displayName: _serviceDisplayName);

        await ServiceHelper.StartServiceAsync(_serviceName, _logger, true, false);

        _logger.LogInformation("Cloudflared service installed and started.");
    }

    private async Task RemoveTunnelService()
    {
        _logger.LogInformation("Removing existing Cloudflared service.");

        // The service is stopped before it is deleted.
        await ServiceHelper.StopServiceAsync(_serviceName, _logger, false, true);

        await ServiceHelper.DeleteServiceAsync(_serviceName, _logger, true);

        _logger.LogInformation("Cloudflared service removed.");
    }

    /// <summary>
    /// Builds the ingress YAML in memory and writes it as UTF-8 without a BOM, but only when the
    /// file is missing or its text differs. An unchanged config leaves the file untouched. The
    /// parent folder is created if needed.
    /// </summary>
    private void EnsureConfigYaml(
        string hostname,
        string service,
        int port,
        IEnumerable<KeyValuePair<string, string>>? originRequestHeaders,
        string configPath,
        bool include404 = true)
    {
        var sb = new StringBuilder();
        sb.AppendLine("ingress:");
        sb.AppendLine($"  - hostname: {hostname}");
        sb.AppendLine($"    service: {service}:{port}");

        // Keys are written as given; only values are quoted and escaped. A null or empty header
        // list writes no originRequest block.
        if (originRequestHeaders is not null && originRequestHeaders.Any())
        {
            sb.AppendLine("    originRequest:");
            sb.AppendLine("      headers:");
            foreach (var (k, v) in originRequestHeaders)
                sb.AppendLine($"        {k}: \"{EscapeYaml(v)}\"");
        }

        // The trailing rule has no hostname, so it answers every other request with 404.
        if (include404)
            sb.AppendLine("  - service: http_status:404");

        var content = sb.ToString();

        var dir = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        if (!File.Exists(configPath) || File.ReadAllText(configPath) != content)
            File.WriteAllText(configPath, content, new UTF8Encoding(false));
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again: a\b becomes a\\b and a"b becomes a\"b.
    /// </summary>
    private string EscapeYaml(string v) => v.Replace("\\", "\\\\").Replace("\"", "\\\"");

    // Tunnel info storage for uninstall cleanup
    private static readonly string _tunnelInfoPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Galdetix", "Lightning Eye", "tunnel-info.json");

    /// <summary>
    /// JSON shape of the cleanup file. It carries the secret code, which is why SaveTunnelInfo
    /// restricts access before writing it.
    /// </summary>
    private record TunnelCleanupInfo
    {
        public string SerialNumber { get; init; } = string.Empty;
        public string SecretCode { get; init; } = string.Empty;
        public string ApiBaseUrl { get; init; } = string.Empty;
    }

    /// <summary>
    /// Failures are logged and swallowed, so activation still returns successfully without a
    /// cleanup file.
    /// </summary>
    private void SaveTunnelInfo(string serialNumber, string secretCode)
    {
        try
        {
            var info = new TunnelCleanupInfo
            {
                SerialNumber = serialNumber,
                SecretCode = secretCode,
                // Save the configured TunnelAPI address so the uninstall cleanup
                // deactivates against the same endpoint the app used to activate this
                // tunnel, whatever it is.
                ApiBaseUrl = _tunnelApiBaseUrl,
            };

            var dir = Path.GetDirectoryName(_tunnelInfoPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(info);

            // Writing over a hidden file fails on Windows, so the hidden attribute left by an
            // earlier save is cleared first.
            if (File.Exists(_tunnelInfoPath))
                File.SetAttributes(_tunnelInfoPath, FileAttributes.Normal);

            // The file is emptied and closed to all but the system and administrators (on other
            // systems, its owner) before the secret code is written to it; the uninstall cleanup
            // runs as an administrator.
            File.WriteAllText(_tunnelInfoPath, string.Empty);
            if (OperatingSystem.IsWindows())
            {
                var security = new FileSecurity();
                // Turning on protection without keeping inherited rules leaves only the two allow
                // entries added next.
                security.SetAccessRuleProtection(true, false);
                foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
                new FileInfo(_tunnelInfoPath).SetAccessControl(security);
            }
            else
                File.SetUnixFileMode(_tunnelInfoPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);

            File.WriteAllText(_tunnelInfoPath, json);
            // The file is hidden only after the JSON is written; the next save resets it to Normal
            // before writing again.
            File.SetAttributes(_tunnelInfoPath, FileAttributes.Hidden);

            _logger.LogDebug("Saved tunnel info to {Path} for cleanup", _tunnelInfoPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save tunnel info");
        }
    }

    /// <summary>
    /// A missing file is not an error, and a failed delete is only logged, so deactivation does not
    /// fail here.
    /// </summary>
    private void ClearTunnelInfo()
    {
        try
        {
            if (File.Exists(_tunnelInfoPath))
            {
                File.Delete(_tunnelInfoPath);
                _logger.LogDebug("Cleared tunnel info file");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear tunnel info");
        }
    }
}
