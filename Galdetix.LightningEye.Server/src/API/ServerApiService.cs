/*
 * Serves the server's API by passing calls on to the auth, notification, sensor data and MQTT
 * services, adding checks and shaping results where needed. Sensor queries reach the MQTT service
 * only for sensors the available-sensor service lists. Logout revokes the access token's id along
 * with the refresh token. A user edit goes ahead only for an admin or for a user editing
 * themselves. Main data combines the latest broadcast, flashes, the last flash and an E-field
 * trend over a derived time span. Export turns each broadcast into one JSON string that carries
 * the sensor's configured location.
 */
using System.Security.Claims;
using System.Text.Json;
using Galdetix.LightningEye.Server.Components.ServerAPI;
using Galdetix.LightningEye.Server.Data.Stores;
using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Server.Services;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.Shared.Models.Sensor.Data.Commands;

namespace Galdetix.LightningEye.Server.API;

public class ServerApiService(
    IAvailableSensorService availableSensorService,
    IAuthService authService,
    Data.Stores.IAuthStore authStore,
    IJwtBlacklistService jwtBlacklistService,
    IServerNotificationService serverNotificationService,
    ISensorDataStore sensorDataStore,
    INotificationStore notificationStore,
    ServerApiMqttService serverApiMqttService) : IServerApiService
{
    #region Server Notifications

    public Task<int> GetServerNotificationsUnreadCountAsync() => serverNotificationService.GetUnreadCountAsync();

    public async Task<IEnumerable<ServerNotification>> GetServerNotificationsByDateRangeAsync(DateTimeOffset? from = null, DateTimeOffset? to = null)
        => await serverNotificationService.GetByDateRangeAndMarkAsReadAsync(from, to);

    #endregion

    #region Sensor Info

    /// <summary>
    /// An unknown sensor, a missing reply and a reply of another type all yield an empty string.
    /// </summary>
    public async Task<string> GetSensorSerialNumberAsync(string sensorId, CancellationToken ct = default)
        => (await AskSensorAsync(sensorId, HeaderType.SerialNumber, ct) as SensorSerialNumber)?.SerialNumber ?? string.Empty;

    public async Task<string> GetSensorSecretCodeAsync(string sensorId, CancellationToken ct = default)
        => (await AskSensorAsync(sensorId, HeaderType.TunnelSecretCode, ct) as SensorTunnelSecretCode)?.TunnelSecretCode ?? string.Empty;

    public IEnumerable<string> GetAvailableSensors() => availableSensorService.Sensors;

    /// <summary>
    /// Sends the query whose reply carries the given header; an unknown sensor gets no answer.
    /// </summary>
    private Task<SensorData?> AskSensorAsync(string sensorId, HeaderType reply, CancellationToken ct)
    {
        if (!availableSensorService.Sensors.Contains(sensorId))
            return Task.FromResult<SensorData?>(null);

        // The query is the reply header's command text with "?" appended. The MQTT service returns
        // null when delivery fails or no reply arrives in time.
        return serverApiMqttService.SendCommandAsync(sensorId, SensorCommand.Parse(reply.GetHeaderType().Command! + "?"), ct);
    }

    #endregion

    #region Authentication and Users

    public Task<LoginResponse> LoginAsync(LoginRequest loginRequest, string connectionScope, CancellationToken ct = default)
        => authService.LoginAsync(loginRequest, connectionScope, ct);

    public Task<LoginResponse> RefreshTokenAsync(string refreshToken, CancellationToken ct = default)
        => authService.RefreshTokenAsync(refreshToken, ct);

    /// <summary>
    /// The caller's access token, when the request carried one, is revoked along with the refresh
    /// token.
    /// </summary>
    public async Task LogoutAsync(string refreshTokenValue, ClaimsPrincipal user, CancellationToken ct = default)
    {
        // Revocation needs both the jti and the exp claim. Exp is read as seconds since the Unix
        // epoch and passed on as UTC, so 60 becomes one minute past the epoch.
        if (user.FindFirst(Microsoft.IdentityModel.JsonWebTokens.JwtRegisteredClaimNames.Jti)?.Value is { } jti
            && long.TryParse(user.FindFirst(Microsoft.IdentityModel.JsonWebTokens.JwtRegisteredClaimNames.Exp)?.Value, out var exp))
            jwtBlacklistService.Revoke(jti, DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime);

        // The refresh token is revoked even when the access token lacked those claims.
        await authService.LogoutAsync(refreshTokenValue, ct);
    }

    public Task<IEnumerable<AppUser>> GetUsersAsync(ClaimsPrincipal user, CancellationToken ct = default) => authStore.GetUsersAsync(ct);

    public Task<IdentityOperationResult<AppUser>> CreateUserAsync(CreateUserRequest signupRequest, CancellationToken ct = default)
        => authService.CreateUserAsync(signupRequest, ct);

    /// <summary>
    /// Admins may edit anyone; other users only themselves.
    /// </summary>
    public Task<IdentityOperationResult<AppUser>> UpdateUserAsync(string userId, UpdateUserRequest request, ClaimsPrincipal userClaims, CancellationToken ct = default)
    {
        var isAdmin = userClaims.IsInRole("ADMIN");
        var isEditingSelf = userClaims.FindFirst(ClaimTypes.NameIdentifier)?.Value == userId;
        if (!isAdmin && !isEditingSelf)
            throw new UnauthorizedAccessException("Only an admin may edit another user.");

        // Passes the caller's refresh token id when its claim parses as an integer, and null
        // otherwise.
        int? currentRefreshTokenId = int.TryParse(userClaims.FindFirst(CustomClaimTypes.RefreshTokenId)?.Value, out var id) ? id : null;
        return authService.UpdateUserAsync(userId, request, isAdmin, isEditingSelf, currentRefreshTokenId, ct);
    }

    public Task DeleteUserAsync(string userId, ClaimsPrincipal userClaims, CancellationToken ct = default) => authService.DeleteUserAsync(userId, ct);

    #endregion

    #region Sensor Data

    public Task<Broadcast> GetLatestBroadcastBySensorIdAsync(string sensorId) => sensorDataStore.GetLatestBroadcastBySensorIdAsync(sensorId);

    /// <summary>
    /// Flashes are always included, and by default only flash data is returned.
    /// </summary>
    public Task<IEnumerable<Broadcast>> GetBroadcastBySensorIdAndTimeRangeAsync(string sensorId, DateTimeOffset? from = null, DateTimeOffset? to = null, int? windowMinutes = null, bool flashDataOnly = true)
        => sensorDataStore.GetBroadcastBySensorIdAndTimeRangeAsync(sensorId, from, to, windowMinutes, flashDataOnly, includeFlashes: true);

    /// <summary>
    /// Null when the sensor has sent nothing yet. The E-field trend spans the window, or else the
    /// range from "from" (or the first broadcast) to "to".
    /// </summary>
    public async Task<MainData> GetMainDataBySensorIdAndTimeRangeAsync(string sensorId, DateTimeOffset? from = null, DateTimeOffset? to = null, int? windowMinutes = null)
    {
        var latest = await sensorDataStore.GetLatestBroadcastBySensorIdAsync(sensorId);
        // Returns null rather than an empty result when the sensor has sent no broadcast.
        if (latest is null)
            return null!;

        // With no "to", the range ends now, and that end is used for both the broadcasts and the
        // flashes.
        var end = to ?? DateTimeOffset.UtcNow;
        // Every broadcast in the range, whether or not it has flash data, feeds the trend.
        var broadcasts = (await sensorDataStore.GetBroadcastBySensorIdAndTimeRangeAsync(sensorId, from, end, windowMinutes, flashDataOnly: false)).ToList();
        // The start is the end minus the window when a window is given. Otherwise it is "from",
        // then the first broadcast's sensor time, then the end itself. For example, an end of
        // 12:30 with a 20-minute window gives 12:10.
        var start = windowMinutes is { } window ? end.AddMinutes(-window) : from ?? broadcasts.FirstOrDefault()?.CurrentSensorDateTime ?? end;

        // The trend's minute count is the span rounded up, with a minimum of 1: a span of 20.5
        // minutes gives 21, and a zero span gives 1.
        return new MainData
        {
            LatestBroadcast = latest,
            Flashes = (await sensorDataStore.GetFlashesBySensorIdAndTimeRangeAsync(sensorId, from, end, windowMinutes)).ToList(),
            LastFlash = await sensorDataStore.GetLastFlashBySensorIdAsync(sensorId),
            ElectricFieldTrend = EFieldTrendHelper.CalculateEFieldTrend(broadcasts.Select(b => (b.CurrentSensorDateTime, (double)b.EFieldData)),
                Math.Max(1, (int)Math.Ceiling((end - start).TotalMinutes)), end)
        };
    }

    public async Task<IEnumerable<Notification>> GetNotificationsByDateRangeAsync(DateTimeOffset? from = null, DateTimeOffset? to = null)
        => await notificationStore.GetNotificationsByDateRangeAsync(from, to);

    public async Task<IEnumerable<string>> ExportDataAsync(string sensorId, DateTimeOffset? from, DateTimeOffset? to, bool excludeNonFlashData, CancellationToken ct = default)
    {
        // The location comes from the configuration the MQTT service last published, so latitude
        // and longitude are null until the sensor's configuration has been read.
        var location = serverApiMqttService.GetSettings(sensorId)?.SysConfig;
        // Unlike main data, "to" is passed as given and no window applies.
        var broadcasts = await sensorDataStore.GetBroadcastBySensorIdAndTimeRangeAsync(sensorId, from, to, null, excludeNonFlashData, includeFlashes: true);
        // ToList serializes every record here, one JSON string per broadcast.
        return broadcasts.Select(b => JsonSerializer.Serialize(new ExportDataRecord(b.SensorId, b.CurrentSensorDateTime, b.AlertLevel, b.ActiveFlags,
            b.SystemLevelStatusFlags, b.RelayStatusFlags, b.EFieldData, location?.Latitude, location?.Longitude, b.Flashes))).ToList();
    }

    #endregion
}
