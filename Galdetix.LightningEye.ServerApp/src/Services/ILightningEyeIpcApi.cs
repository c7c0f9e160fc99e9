/*
 * Refit interface whose attributes map each method to a GET route under /ipc; Refit builds the
 * implementation, and each call returns an IApiResponse carrying status and content rather than
 * the bare value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Refit;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.Shared.Models.Api;

namespace Galdetix.LightningEye.ServerApp.Services;

public interface ILightningEyeIpcApi
{
    [Get("/ipc/health")]
    Task<IApiResponse<Health>> GetHealthAsync();

    [Get("/ipc/sensor")]
    Task<IApiResponse<IEnumerable<string>>> GetSensorIdsAsync();

    /// <summary>
    /// sensorId fills the {sensorId} route segment.
    /// </summary>
    [Get("/ipc/sensor/{sensorId}/identity")]
    Task<IApiResponse<SensorIdentityResponse>> GetSensorIdentityAsync(string sensorId);

    [Get("/ipc/server-notifications/unread-count")]
    Task<IApiResponse<int>> GetServerNotificationsUnreadCountAsync();

    [Get("/ipc/server-notifications")]
    Task<IApiResponse<IEnumerable<ServerNotification>>> GetServerNotificationsAsync(
        DateTimeOffset? from = null,
        DateTimeOffset? to = null);
}
