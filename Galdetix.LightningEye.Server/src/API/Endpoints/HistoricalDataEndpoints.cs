/*
 * Maps the /data routes that read a sensor's broadcasts and main data, each requiring
 * authorization. sensorId comes from the route, and the optional from, to, windowMinutes and flag
 * parameters come from the query string. Each handler passes these unchanged to IServerApiService,
 * and most handlers map a null result to 204.
 */
using Microsoft.AspNetCore.Http.HttpResults;

namespace Galdetix.LightningEye.Server.API.Endpoints;

public static class HistoricalDataEndpoints
{
	public static RouteGroupBuilder MapHistoricalDataEndpoints(this IEndpointRouteBuilder endpoints)
	{
		var group = endpoints.MapGroup("/data")
			.WithTags("Historical Data");

		group.MapGet("/{sensorId}/latest",
				async Task<Results<Ok<Shared.Models.Sensor.Broadcast>, NoContent>> (IServerApiService serverApiService, string sensorId) =>
				{
					var data = await serverApiService.GetLatestBroadcastBySensorIdAsync(sensorId);
					// A null from the service is answered with 204 rather than 404.
					return data is not null ? TypedResults.Ok(data) : TypedResults.NoContent();
				})
			.RequireAuthorization();

		group.MapGet("/{sensorId}/history",
				async Task<Results<Ok<IEnumerable<Shared.Models.Sensor.Broadcast>>, NoContent>> (IServerApiService serverApiService,
					string sensorId,
					DateTimeOffset? from = null,
					DateTimeOffset? to = null,
					int? windowMinutes = null,
					bool flashDataOnly = true) =>
				{
					// flashDataOnly defaults to true when the query omits it. The range arguments
					// may all be null and are passed through for the service to interpret.
					var data = await serverApiService.GetBroadcastBySensorIdAndTimeRangeAsync(sensorId, from, to, windowMinutes, flashDataOnly);
					return data is not null ? TypedResults.Ok(data) : TypedResults.NoContent();
				})
			.RequireAuthorization();

		group.MapGet("/{sensorId}/main",
				async Task<Results<Ok<Shared.Models.MainData>, NoContent>> (IServerApiService serverApiService,
					string sensorId,
					DateTimeOffset? from = null,
					DateTimeOffset? to = null,
					int? windowMinutes = null) =>
				{
					var data = await serverApiService.GetMainDataBySensorIdAndTimeRangeAsync(sensorId, from, to, windowMinutes);
					return data is not null ? TypedResults.Ok(data) : TypedResults.NoContent();
				})
			.RequireAuthorization();

		group.MapGet("/{sensorId}/export",
				async Task<Results<Ok<IEnumerable<string>>, NoContent>> (IServerApiService serverApiService,
					string sensorId,
					DateTimeOffset? from = null,
					DateTimeOffset? to = null,
					bool excludeNonFlashData = false,
					CancellationToken ct = default) =>
				{
					// excludeNonFlashData defaults to false, the opposite default from history.
					// The result is returned with 200 on every path, with no null check.
					var data = await serverApiService.ExportDataAsync(sensorId, from, to, excludeNonFlashData, ct);
					return TypedResults.Ok(data);
				})
			.RequireAuthorization();

		return group;
	}
}
