/*
 * Wraps the user-management API calls and turns HTTP errors into plain return values. A Refit
 * ApiException is logged and mapped to an empty list, a failed ApiResult carrying the response
 * status, or false. Any other exception is logged and rethrown, so callers still see transport or
 * programming failures.
 */
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.ClientApp.Services;

public class UserService : IUserService
{
    private readonly ILightningEyeApi _api;
    private readonly ILogger<UserService> _logger;

    public UserService(ILightningEyeApi api, ILogger<UserService> logger)
    {
        _api = api;
        _logger = logger;
    }

    public async Task<IEnumerable<AppUser>> GetUsersAsync()
    {
        try
        {
            var users = await _api.GetUsersAsync();
            _logger.LogInformation("Retrieved {Count} users", users?.Count() ?? 0);
            // A null response becomes an empty sequence, so callers never receive null.
            return users ?? Enumerable.Empty<AppUser>();
        }
        catch (Refit.ApiException ex)
        {
            _logger.LogError(ex, "Error retrieving users: {StatusCode} - {Message}", ex.StatusCode, ex.Message);
            // Callers cannot tell an HTTP error from an empty user list, because both come back
            // empty.
            return Enumerable.Empty<AppUser>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error retrieving users: {Message}", ex.Message);
            throw;
        }
    }

    public async Task<ApiResult<AppUser>> CreateUserAsync(CreateUserRequest request)
    {
        try
        {
            var user = await _api.CreateUserAsync(request);
            _logger.LogInformation("User {Username} created successfully", request.Username);
            // Success always records OK, even when the server answered with another success code.
            return ApiResult<AppUser>.Success(user);
        }
        catch (Refit.ApiException ex)
        {
            _logger.LogError(ex, "Error creating user {Username}: {StatusCode} - {Message}", request.Username, ex.StatusCode, ex.Message);
            // Keeps the server's status code, such as a conflict, so callers can react to the
            // specific error.
            return ApiResult<AppUser>.Failed(ex.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error creating user {Username}: {Message}", request.Username, ex.Message);
            throw;
        }
    }

    public async Task<ApiResult<AppUser>> UpdateUserAsync(string userId, UpdateUserRequest request)
    {
        try
        {
            var user = await _api.UpdateUserAsync(userId, request);
            _logger.LogInformation("User {UserId} updated successfully", userId);
            return ApiResult<AppUser>.Success(user);
        }
        catch (Refit.ApiException ex)
        {
            _logger.LogError(ex, "Error updating user {UserId}: {StatusCode} - {Message}", userId, ex.StatusCode, ex.Message);
            // Passes on the status code from the API exception, the same way CreateUserAsync does.
            return ApiResult<AppUser>.Failed(ex.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error updating user {UserId}: {Message}", userId, ex.Message);
            throw;
        }
    }

    public async Task<bool> DeleteUserAsync(string userId)
    {
        try
        {
            await _api.DeleteUserAsync(userId);
            _logger.LogInformation("User {UserId} deleted successfully", userId);
            return true;
        }
        catch (Refit.ApiException ex)
        {
            _logger.LogError(ex, "Error deleting user {UserId}: {StatusCode} - {Message}", userId, ex.StatusCode, ex.Message);
            // An HTTP error on delete comes back as false with no status code, unlike create and
            // update.
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error deleting user {UserId}: {Message}", userId, ex.Message);
            throw;
        }
    }
}
