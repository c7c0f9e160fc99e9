/*
 * Adds a /server-notifications subgroup under an existing route group with two GET endpoints: one
 * returns the unread count, the other lists notifications by optional creation-date bounds. Both
 * hand the work to the server API service and wrap its result in a 200 response.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Galdetix.LightningEye.Server.API;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Components.ServerAPI.Endpoints;

public static class ServerNotificationsEndpoints
{
	public static RouteGroupBuilder MapServerNotificationsEndpoints(this RouteGroupBuilder endpoints)
	{
		// Nested under the caller's group, so the full path carries that group's prefix.
		var group = endpoints.MapGroup("/server-notifications").WithTags("ServerNotifications");

		// Returns the number of unread server notifications
		group.MapGet("/unread-count", async (IServerApiService serverApiService) =>
        {
            var count = await serverApiService.GetServerNotificationsUnreadCountAsync();
            return TypedResults.Ok(count);
        });

		// Returns notifications filtered by creation date range
		group.MapGet("/", async (
				IServerApiService serverApiService,
				[FromQuery] DateTimeOffset? from = null,
				[FromQuery] DateTimeOffset? to = null) =>
        {
            var notifications = await serverApiService.GetServerNotificationsByDateRangeAsync(from, to);
            return TypedResults.Ok(notifications);
        });

		return group;
	}
}
