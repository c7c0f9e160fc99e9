using Galdetix.LightningEye.SharedUI.Helpers;

namespace Galdetix.LightningEye.SharedUI.ViewModels;

/// <summary>
/// Represents the base view model for all view models in the application.
/// </summary>
public class ViewModelBase : ObservableBase
{
}
