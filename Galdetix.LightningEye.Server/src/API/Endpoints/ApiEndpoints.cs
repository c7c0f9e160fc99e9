/*
 * Builds the /api route tree: a ping route plus the auth, user, historical data and notification
 * groups, all under one HttpOnlyFilter.
 */
using Microsoft.AspNetCore.Routing;
using Galdetix.LightningEye.Server.Authorization;
using Galdetix.LightningEye.Server.Components.ServerAPI.Endpoints;

namespace Galdetix.LightningEye.Server.API.Endpoints;

public static class ApiEndpoints
{
	public static void MapApiEndpoints(this IEndpointRouteBuilder app)
	{
		var api = app.MapGroup("/api")
			.AddEndpointFilter<HttpOnlyFilter>();

		// Public ping endpoint (no auth required server-side)
		api.MapGet("/ping", () => Results.Ok()).AllowAnonymous();

		// Nested groups inherit the /api prefix and the filter, e.g. /api/auth/login.
		api.MapAuthEndpoints();
		api.MapUserEndpoints();
		api.MapHistoricalDataEndpoints();
		api.MapNotificationsEndpoints();
	}
}
