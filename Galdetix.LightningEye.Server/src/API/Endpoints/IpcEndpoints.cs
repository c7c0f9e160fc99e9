/*
 * Maps the /ipc routes for sensor identity lookups and sensor listing, all behind
 * NamedPipeOnlyFilter. It also nests the notification, health and server notification groups under
 * the same filter. The notification group is therefore reachable both here and under /api, each
 * copy with its own group filter.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Galdetix.LightningEye.Server.Authorization;
using Galdetix.LightningEye.Server.Components.ServerAPI.Endpoints;
using Galdetix.LightningEye.Shared.Models.Api;

namespace Galdetix.LightningEye.Server.API.Endpoints;

public static class IpcEndpoints
{
	public static void MapIpcEndpoints(this IEndpointRouteBuilder app)
	{
		var group = app.MapGroup("/ipc")
			.WithTags("IPC")
			.AddEndpointFilter<NamedPipeOnlyFilter>();

		// IPC-specific endpoint for sensor communication
		group.MapGet("/sensor/{sensorId}/sn",
				async Task<Results<Ok<string>, NoContent>> (IServerApiService serverApiService, string sensorId, CancellationToken ct) =>
				{
					var serialNumber = await serverApiService.GetSensorSerialNumberAsync(sensorId, ct);

					return string.IsNullOrEmpty(serialNumber) ? TypedResults.NoContent() : TypedResults.Ok(serialNumber);
				});

		group.MapGet("/sensor/{sensorId}/identity",
				async Task<Results<Ok<SensorIdentityResponse>, NoContent>> (IServerApiService serverApiService, string sensorId, CancellationToken ct) =>
				{
					// The serial number is checked before the secret code is fetched. If either is
					// null or empty the route returns 204, so a 200 response always carries both
					// values.
					var serialNumber = await serverApiService.GetSensorSerialNumberAsync(sensorId, ct);
					if (string.IsNullOrEmpty(serialNumber))
					{
						return TypedResults.NoContent();
					}

					var secretCode = await serverApiService.GetSensorSecretCodeAsync(sensorId, ct);
					if (string.IsNullOrEmpty(secretCode))
					{
						return TypedResults.NoContent();
					}

					return TypedResults.Ok(new SensorIdentityResponse(serialNumber, secretCode));
				});

		// The result of the synchronous GetAvailableSensors call is returned with 200 directly.
		group.MapGet("/sensor",
				(IServerApiService serverApiService) => TypedResults.Ok(serverApiService.GetAvailableSensors()));

		group.MapNotificationsEndpoints();

		group.MapHealthEndpoints();

		group.MapServerNotificationsEndpoints();
	}
}
