/*
 * Lets a view model report pending edits to the navigation guard.
 */
namespace Galdetix.LightningEye.ClientApp.Services;

public interface IHasUnsavedChanges
{
    bool HasChanges { get; }
}
