/*
 * Runs an absolute navigation to a view model through the navigation service. When it succeeds and
 * the view model is one of the main menu pages, it raises Navigated with that page's menu entry,
 * so listeners can mark the current entry.
 */
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.ViewModels;
using UXDivers.Navigation;

namespace Galdetix.LightningEye.ClientApp.Services;

/// <summary>
/// Navigates through the navigation service and tells which main menu entry was reached.
/// </summary>
public class AppNavigationService : IAppNavigationService
{
    /// <summary>
    /// Only these five view models count as menu entries. Navigating to any other type still takes
    /// place but raises no event.
    /// </summary>
    private static readonly Dictionary<Type, NavItem> NavItems = new()
    {
        { typeof(MapViewModel), NavItem.Home },
        { typeof(LightningSettingsViewModel), NavItem.LightningSettings },
        { typeof(SensorSettingsViewModel), NavItem.SensorSettings },
        { typeof(AccessSettingsViewModel), NavItem.AccessSettings },
        { typeof(UserSettingsViewModel), NavItem.UserSettings },
    };

    private readonly INavigationService _navigationService;

    public AppNavigationService(INavigationService navigationService)
    {
        _navigationService = navigationService;
    }

    public event EventHandler<NavItem>? Navigated;

    public async Task NavigateAbsoluteAsync<TViewModel>(string region)
    {
        var result = await _navigationService.NavigateAbsoluteAsync<TViewModel>(region);
        if (result.Succeeded && NavItems.TryGetValue(typeof(TViewModel), out var navItem))
            Navigated?.Invoke(this, navItem);
    }
}
