using System.Threading.Tasks;

namespace Galdetix.LightningEye.SharedUI.ViewModels;

/// <summary>
/// Base view model for dialog content.
/// </summary>
public abstract class BaseDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Initialize the dialog content
    /// </summary>
    public virtual Task InitializeAsync()
    {
        // Default does nothing, so dialogs without setup still complete immediately when awaited.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Initialize the dialog content with parameters
    /// </summary>
    /// <param name="param">Initialization parameters</param>
    public virtual Task InitializeAsync(object param)
    {
        // Ignores param and falls back to the parameterless overload, so subclasses overriding
        // only that one still run.
        return InitializeAsync();
    }
}
