using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;
using System.Security.Claims;
using System.Threading;

namespace Galdetix.LightningEye.Server.API;

public interface IServerApiService
{
  #region Authentication

  /// <summary>
  /// connectionScope is "host" for HTTPS, HTTP and Named Pipes, and the session's JwtId for MQTT,
  /// as produced by IConnectionContextService.GetConnectionScope.
  /// </summary>
  Task<LoginResponse> LoginAsync(LoginRequest loginRequest, string connectionScope, CancellationToken ct = default);

  Task<LoginResponse> RefreshTokenAsync(string refreshToken, CancellationToken ct = default);

  /// <summary>
  /// Unlike IAuthService.LogoutAsync, this also receives the caller's claims alongside the raw
  /// refresh token value.
  /// </summary>
  Task LogoutAsync(string refreshTokenValue, ClaimsPrincipal user, CancellationToken ct = default);

  #endregion

  #region Users

  Task<IEnumerable<AppUser>> GetUsersAsync(ClaimsPrincipal user, CancellationToken ct = default);

  Task<IdentityOperationResult<AppUser>> CreateUserAsync(CreateUserRequest signupRequest, CancellationToken ct = default);

  /// <summary>
  /// The API layer receives the caller's claims, whereas IAuthService.UpdateUserAsync takes
  /// isAdmin, isEditingSelf and currentRefreshTokenId as explicit values.
  /// </summary>
  Task<IdentityOperationResult<AppUser>> UpdateUserAsync(string userId, UpdateUserRequest request, ClaimsPrincipal userClaims, CancellationToken ct = default);

  Task DeleteUserAsync(string userId, ClaimsPrincipal userClaims, CancellationToken ct = default);

  #endregion

  #region Sensor Data

  Task<Broadcast> GetLatestBroadcastBySensorIdAsync(string sensorId);

  /// <summary>
  /// When windowMinutes is given, the store treats the range as [to - window, to]. For example, to
  /// = 12:00 and windowMinutes = 30 gives 11:30 to 12:00.
  /// </summary>
  Task<IEnumerable<Broadcast>> GetBroadcastBySensorIdAndTimeRangeAsync(
    string sensorId,
    DateTimeOffset? from = null,
    DateTimeOffset? to = null,
    int? windowMinutes = null,
    bool flashDataOnly = true);

  /// <summary>
  /// Takes the same from, to and windowMinutes as the broadcast query, but has no flash-only
  /// filter.
  /// </summary>
  Task<MainData> GetMainDataBySensorIdAndTimeRangeAsync(
    string sensorId,
    DateTimeOffset? from = null,
    DateTimeOffset? to = null,
    int? windowMinutes = null);

  Task<IEnumerable<Notification>> GetNotificationsByDateRangeAsync(DateTimeOffset? from = null, DateTimeOffset? to = null);

  #endregion

  #region Server Notifications

  /// <summary>
  /// Notifications older than the MaxNotificationDaysToSend cutoff are never counted, whatever
  /// their read status.
  /// </summary>
  Task<int> GetServerNotificationsUnreadCountAsync();

  /// <summary>
  /// Null bounds mean open ends. The store still moves an earlier from forward to the
  /// MaxNotificationDaysToSend cutoff.
  /// </summary>
  Task<IEnumerable<ServerNotification>> GetServerNotificationsByDateRangeAsync(
    DateTimeOffset? from = null,
    DateTimeOffset? to = null);

  #endregion

  #region Sensor Info

  Task<string> GetSensorSerialNumberAsync(string sensorId, CancellationToken ct = default);

  Task<string> GetSensorSecretCodeAsync(string sensorId, CancellationToken ct = default);

  IEnumerable<string> GetAvailableSensors();

  #endregion

  #region Data Export

  /// <summary>
  /// Exports sensor data in NDJSON format (Newline-Delimited JSON).
  /// Each line contains a complete <see cref="ExportDataRecord"/> with sensor readings,
  /// location, weather (when available), and optional flash data.
  /// </summary>
  /// <param name="sensorId">The sensor ID to export data for.</param>
  /// <param name="from">Start of time range (optional).</param>
  /// <param name="to">End of time range (optional).</param>
  /// <param name="excludeNonFlashData">When true, exports only records with lightning flash events.</param>
  /// <param name="ct">Cancellation token.</param>
  /// <returns>An enumerable of JSON strings, one per record (NDJSON format).</returns>
  Task<IEnumerable<string>> ExportDataAsync(
    string sensorId,
    DateTimeOffset? from,
    DateTimeOffset? to,
    bool excludeNonFlashData,
    CancellationToken ct = default);

  #endregion
}
