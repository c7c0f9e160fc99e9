namespace UXDivers.Navigation.Resolution;

/// <summary>
/// Represents view navigation information with an optional associated view model type.
/// </summary>
public class ViewResolutionInfo(
    string name,
    Type viewType,
    Type? viewModelType = null)
    : NavigationResolutionInfo(name, viewType), IViewNavigationResolutionInfo
{
    /// <summary>
    /// Gets the type of the view model.
    /// </summary>
    public Type? ViewModelType { get; } = viewModelType;
}
