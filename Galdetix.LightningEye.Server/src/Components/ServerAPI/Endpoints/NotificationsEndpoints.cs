/*
 * Maps an authorized GET at /notifications that returns notifications for an optional from/to
 * query range, and returns the group so callers can chain more settings.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Galdetix.LightningEye.Server.API;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Components.ServerAPI.Endpoints;

public static class NotificationsEndpoints
{
	public static RouteGroupBuilder MapNotificationsEndpoints(this IEndpointRouteBuilder endpoints)
	{
		var group = endpoints.MapGroup("/notifications").WithTags("Notifications");

		group.MapGet("/", async (
				IServerApiService serverApiService,
				[FromQuery] DateTimeOffset? from = null,
				[FromQuery] DateTimeOffset? to = null) =>
        {
            // Missing bounds reach the service as null, and the service decides their defaults.
            var notifications = await serverApiService.GetNotificationsByDateRangeAsync(from, to);
            return TypedResults.Ok(notifications);
        })
        .RequireAuthorization();

		return group;
	}
}
