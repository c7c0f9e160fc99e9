using System.Security.Claims;
using Galdetix.LightningEye.Server.Components.ServerAPI;
using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Server.Services;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.Shared.Models.Sensor.Data.Commands;

namespace Galdetix.LightningEye.Server.API;

public class ServerApiService(
    IAvailableSensorService availableSensorService,
    IServerNotificationService serverNotificationService,
    ServerApiMqttService serverApiMqttService) : IServerApiService
{
    #region Server Notifications

    public Task<int> GetServerNotificationsUnreadCountAsync() => serverNotificationService.GetUnreadCountAsync();

    public async Task<IEnumerable<ServerNotification>> GetServerNotificationsByDateRangeAsync(DateTimeOffset? from = null, DateTimeOffset? to = null)
        => await serverNotificationService.GetByDateRangeAndMarkAsReadAsync(from, to);

    #endregion

    #region Sensor Info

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

        return serverApiMqttService.SendCommandAsync(sensorId, SensorCommand.Parse(reply.GetHeaderType().Command! + "?"), ct);
    }

    #endregion

    // TODO issue 6: authentication and users.
    #region Authentication and Users

    public Task<LoginResponse> LoginAsync(LoginRequest loginRequest, string connectionScope, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<LoginResponse> RefreshTokenAsync(string refreshToken, CancellationToken ct = default) => throw new NotImplementedException();

    public Task LogoutAsync(string refreshTokenValue, ClaimsPrincipal user, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<IEnumerable<AppUser>> GetUsersAsync(ClaimsPrincipal user, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<IdentityOperationResult<AppUser>> CreateUserAsync(CreateUserRequest signupRequest, CancellationToken ct = default) => throw new NotImplementedException();

    public Task<IdentityOperationResult<AppUser>> UpdateUserAsync(string userId, UpdateUserRequest request, ClaimsPrincipal userClaims, CancellationToken ct = default) => throw new NotImplementedException();

    public Task DeleteUserAsync(string userId, ClaimsPrincipal userClaims, CancellationToken ct = default) => throw new NotImplementedException();

    #endregion

    // TODO issue 7: sensor data, lightning notifications and export.
    #region Sensor Data

    public Task<Broadcast> GetLatestBroadcastBySensorIdAsync(string sensorId) => throw new NotImplementedException();

    public Task<IEnumerable<Broadcast>> GetBroadcastBySensorIdAndTimeRangeAsync(string sensorId, DateTimeOffset? from = null, DateTimeOffset? to = null, int? windowMinutes = null, bool flashDataOnly = true) => throw new NotImplementedException();

    public Task<MainData> GetMainDataBySensorIdAndTimeRangeAsync(string sensorId, DateTimeOffset? from = null, DateTimeOffset? to = null, int? windowMinutes = null) => throw new NotImplementedException();

    public Task<IEnumerable<Notification>> GetNotificationsByDateRangeAsync(DateTimeOffset? from = null, DateTimeOffset? to = null) => throw new NotImplementedException();

    public Task<IEnumerable<string>> ExportDataAsync(string sensorId, DateTimeOffset? from, DateTimeOffset? to, bool excludeNonFlashData, CancellationToken ct = default) => throw new NotImplementedException();

    #endregion
}
