/*
 * Registers a "/users" group of minimal-API endpoints that list, create, update and delete users
 * by passing each request to IServerApiService and turning its outcome into typed HTTP results.
 * Every route in the group needs an authenticated caller, and create and delete also need the
 * ADMIN role. An UnauthorizedAccessException from the service becomes a 403 problem response.
 * Identity errors from create or update become 409 or 400 bodies.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Galdetix.LightningEye.Server.Models;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.API.Endpoints;

public static class UserEndpoints
{
    /// <summary>
    /// Extension method on the endpoint builder; it returns the group so the caller can chain
    /// further conventions onto all four routes.
    /// </summary>
    public static RouteGroupBuilder MapUserEndpoints(this IEndpointRouteBuilder endpoints)
    {
        RouteGroupBuilder routeGroup = endpoints.MapGroup("/users")
                                                .WithTags("Users")
                                                .RequireAuthorization();
        
        // The caller's ClaimsPrincipal is passed to the service, so what the list contains is
        // decided there; only UnauthorizedAccessException is caught, and any other exception
        // propagates.
        routeGroup.MapGet("/", async Task<Results<Ok<IEnumerable<AppUser>>, NoContent, ProblemHttpResult>> (
                ClaimsPrincipal user,
                IServerApiService serverApiService,
                CancellationToken ct) =>
            {
                try
                {
                    IEnumerable<AppUser> result = await serverApiService.GetUsersAsync(user, ct);
                    // The materialized list is used only for the count test; the Ok body is the
                    // original result sequence, which is enumerated again when serialized.
                    var users                    = result.ToList();

                    // An empty sequence yields 204 No Content rather than 200 with an empty array.
                    return users is { Count: > 0 }
                               ? TypedResults.Ok(result)
                               : TypedResults.NoContent();
                }
                catch (UnauthorizedAccessException ex)
                {
                    return TypedResults.Problem(
                        statusCode: StatusCodes.Status403Forbidden,
                        detail: ex.Message,
                        title: "Access Denied");
                }
            }
        );

        // No ClaimsPrincipal reaches the service here; the ADMIN role requirement on this
        // endpoint, added to the group's policy, is the authorization for creation.
        routeGroup
            .MapPost(
                "/",
                async Task<Results<Created<AppUser>, Conflict<IEnumerable<IdentityError>>, BadRequest<IEnumerable<IdentityError>>>> (
                    IServerApiService  serverApiService,
                    [FromBody]
                    CreateUserRequest signup,
                    CancellationToken  ct) =>
                {
                    IdentityOperationResult<AppUser> result = await serverApiService.CreateUserAsync(signup, ct);
                    if (!result.Succeeded)
                    {
                        // A single duplicate code is enough for 409, and the whole error list is
                        // sent; e.g. DuplicateEmail plus a password error returns 409 carrying
                        // both errors.
                        var hasConflict = result.Errors.Any(
                            e => e.Code
                                      is "DuplicateUserName"
                                      or "DuplicateEmail");

                        return hasConflict
                                   ? TypedResults.Conflict(result.Errors)
                                   : TypedResults.BadRequest(result.Errors);
                    }

                    // The location argument is an empty string, so the Created response points to
                    // no URL for the new user.
                    return TypedResults.Created(string.Empty, result.Value);
                })
            .RequireAuthorization(policy => policy.RequireRole("ADMIN"));

        // Unlike create and delete, update has no role requirement at the endpoint; the claims are
        // passed to the service, which signals refusal by throwing UnauthorizedAccessException.
        routeGroup.MapPut(
                      "/{userId}",
                      async Task<Results<
                          Ok<AppUser>,
                          ProblemHttpResult,
                          BadRequest<IEnumerable<IdentityError>>>>(
                          string userId,
                          [FromBody]
                          UpdateUserRequest request,
                          ClaimsPrincipal     userClaims,
                          IServerApiService   serverApiService,
                          CancellationToken   ct) =>
                      {
                          try
                          {
                              IdentityOperationResult<AppUser> result
                                  = await serverApiService.UpdateUserAsync(userId, request, userClaims, ct);

                              if (!result.Succeeded)
                              {
                                  // Every failed update becomes 400, duplicate-name or
                                  // duplicate-email codes included; there is no 409 branch as in
                                  // create.
                                  return TypedResults.BadRequest(result.Errors);
                              }

                              return TypedResults.Ok(result.Value);
                          }
                          catch (UnauthorizedAccessException ex)
                          {
                              return TypedResults.Problem(
                                  statusCode: StatusCodes.Status403Forbidden,
                                  detail: ex.Message,
                                  title: "Access Denied");
                          }
                      }
                  );

        // The service reports outcomes through exceptions: UnauthorizedAccessException becomes
        // 403, ArgumentException (including derived types such as ArgumentNullException) becomes
        // 404, and InvalidOperationException becomes 400. Any other exception propagates.
        routeGroup.MapDelete(
                      "/{userId}",
                      async Task<Results<NoContent, NotFound<string>, BadRequest<string>, ProblemHttpResult>>(
                          string            userId,
                          ClaimsPrincipal   user,
                          IServerApiService serverApiService,
                          CancellationToken ct) =>
                      {
                          try
                          {
                              await serverApiService.DeleteUserAsync(userId, user, ct);
                              return TypedResults.NoContent();
                          }
                          catch (UnauthorizedAccessException ex)
                          {
                              return TypedResults.Problem(
                                  statusCode: StatusCodes.Status403Forbidden,
                                  detail: ex.Message,
                                  title: "Access Denied");
                          }
                          catch (ArgumentException)
                          {
                              // The exception's message is discarded and a fixed text is returned.
                              return TypedResults.NotFound("User not found");
                          }
                          catch (InvalidOperationException ex)
                          {
                              // The service's message is returned as the 400 body.
                              return TypedResults.BadRequest(ex.Message);
                          }
                      }
                  )
                  .RequireAuthorization(policy => policy.RequireRole("ADMIN"));

        return routeGroup;
    }
}
