/*
 * Maps an unprefixed health route that returns IHealthService.CurrentHealth with 200 on each call;
 * mapped from IpcEndpoints it becomes /ipc/health.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Galdetix.LightningEye.Server.Services;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.API.Endpoints;

public static class HealthEndpoints
{
	public static RouteGroupBuilder MapHealthEndpoints(this IEndpointRouteBuilder endpoints)
	{
		var group = endpoints.MapGroup("")
			.WithTags("Health");

		group.MapGet("health",
			(IHealthService healthService) => TypedResults.Ok(healthService.CurrentHealth));

		return group;
	}
}
