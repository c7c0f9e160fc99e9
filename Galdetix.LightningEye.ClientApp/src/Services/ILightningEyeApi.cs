/*
 * A Refit interface over the server's HTTP routes for auth, sensor data, exports, user management
 * and notification history. Refit generates the client, binding braced route segments to
 * parameters of the same name and sending other simple parameters as query strings.
 */
using Refit;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

public interface ILightningEyeApi
{
    // AUTH
    [Post("/api/auth/login")]
    Task<LoginResponse> LoginAsync([Body] LoginRequest request);

    [Post("/api/auth/refresh")]
    Task<LoginResponse> RefreshTokenAsync([Body] RefreshTokenRequest request);

    /// <summary>
    /// Logout posts the same RefreshTokenRequest body that refresh uses.
    /// </summary>
    [Post("/api/auth/logout")]
    Task LogoutAsync([Body] RefreshTokenRequest request);

    /// <summary>
    /// from, to and windowMinutes are optional query values, matching
    /// IFlashService.LoadHistoricalDataAsync.
    /// </summary>
    [Get("/api/data/{sensorId}/main")]
    Task<MainData> GetMainDataAsync(string sensorId, DateTimeOffset? from = null, DateTimeOffset? to = null, int? windowMinutes = null);

    [Get("/api/users")]
    Task<IEnumerable<AppUser>> GetUsersAsync();

    [Post("/api/users")]
    Task<AppUser> CreateUserAsync([Body] CreateUserRequest request);

    [Put("/api/users/{userId}")]
    Task<AppUser> UpdateUserAsync(string userId, [Body] UpdateUserRequest request);

    [Delete("/api/users/{userId}")]
    Task DeleteUserAsync(string userId);

    /// <summary>
    /// excludeNonFlashData is sent as false unless the caller sets it.
    /// </summary>
    [Get("/api/data/{sensorId}/export")]
    Task<IEnumerable<string>> ExportDataAsync(string sensorId, DateTimeOffset? from = null, DateTimeOffset? to = null, bool excludeNonFlashData = false);

    [Get("/api/notifications")]
    Task<IEnumerable<Notification>> GetNotificationsHistory(DateTimeOffset? from = null, DateTimeOffset? to = null);
}
