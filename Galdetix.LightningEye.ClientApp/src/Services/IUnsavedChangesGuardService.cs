/*
 * Collects view models with unsaved changes and answers asynchronously whether navigation may
 * proceed.
 */
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

public interface IUnsavedChangesGuardService
{
    void Register(IHasUnsavedChanges viewModel);

    void Clear();

    Task<bool> CanNavigateAsync();
}
