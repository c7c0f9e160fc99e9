/*
 * User management calls: create and update return ApiResult wrappers, while delete reports only a
 * bool.
 */
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.Shared.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

public interface IUserService
{
    Task<IEnumerable<AppUser>> GetUsersAsync();

    Task<ApiResult<AppUser>> CreateUserAsync(CreateUserRequest request);

    Task<ApiResult<AppUser>> UpdateUserAsync(string userId, UpdateUserRequest request);

    Task<bool> DeleteUserAsync(string userId);
}
