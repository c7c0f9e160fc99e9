/*
 * Maps the /auth login, logout and refresh routes and turns service exceptions into HTTP results.
 * Each handler gets IServerApiService from DI, hands the work to it, and maps known exception
 * types to status codes; any other exception propagates out of the handler. Login also takes a
 * per-request scope from IConnectionContextService and is throttled by the "login" rate-limit
 * policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Galdetix.LightningEye.Server.Helpers;
using Galdetix.LightningEye.Shared.Models;
using System.Security.Claims;

namespace Galdetix.LightningEye.Server.API.Endpoints;

public static class AuthEndpoints
{
    public static RouteGroupBuilder MapAuthEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/auth")
            .WithTags("Auth");

        // POST /auth/login
        group.MapPost("/login",
                async Task<Results<Ok<LoginResponse>, UnauthorizedHttpResult, ProblemHttpResult>> (HttpContext httpContext, IServerApiService serverApiService, IConnectionContextService connectionContextService, [FromBody] LoginRequest login) =>
                {
                    // The Results<> return type lists every outcome. An ArgumentException from the
                    // service becomes 401, and an UnauthorizedAccessException becomes 403 with the
                    // exception message as the problem detail.
                    try
                    {
                        // The scope comes from this request's HttpContext and is handed to
                        // LoginAsync together with the credentials.
                        var scope = connectionContextService.GetConnectionScope(httpContext);

                        var loginResponse = await serverApiService.LoginAsync(login, scope);
                        return TypedResults.Ok(loginResponse);
                    }
                    catch (ArgumentException)
                    {
                        return TypedResults.Unauthorized();
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        return TypedResults.Problem(ex.Message, statusCode: StatusCodes.Status403Forbidden, title: "Access Denied");
                    }
                })
            .RequireRateLimiting("login");

        // POST /auth/logout
        {
            // Logout is anonymous, so user may be an unauthenticated principal. Both it and the
            // refresh token go to LogoutAsync, and the route returns 200 unless that call throws.
            group.MapPost("/logout",
                async (ClaimsPrincipal user, [FromBody] RefreshTokenRequest request, IServerApiService serverApiService, CancellationToken ct) =>
                {
                    await serverApiService.LogoutAsync(request.RefreshToken, user, ct);
                    return TypedResults.Ok();
                }).AllowAnonymous();
        }

        // POST /auth/refresh
        {
            group.MapPost("/refresh",
                async Task<Results<Ok<LoginResponse>, BadRequest<ProblemDetails>, UnauthorizedHttpResult>> (
                    [FromBody] RefreshTokenRequest request,
                    IServerApiService serverApiService,
                    CancellationToken ct) =>
                {
                    // An ArgumentException yields 400, whose body is the ProblemDetails taken from
                    // a Problem result so it fits the BadRequest<ProblemDetails> slot. An
                    // InvalidOperationException yields 401.
                    try
                    {
                        var loginResponse = await serverApiService.RefreshTokenAsync(request.RefreshToken, ct);
                        return TypedResults.Ok(loginResponse);
                    }
                    catch (ArgumentException ex)
                    {
                        return TypedResults.BadRequest(TypedResults.Problem(ex.Message, statusCode: StatusCodes.Status400BadRequest, title: "Invalid refresh token").ProblemDetails);
                    }
                    catch (InvalidOperationException)
                    {
                        return TypedResults.Unauthorized();
                    }
                });
        }

        return group;
    }
}
