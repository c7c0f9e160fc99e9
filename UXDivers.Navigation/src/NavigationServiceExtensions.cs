/*
 * Each method builds a path with NavigationPathBuilder and passes it to
 * INavigationService.NavigateAsync. The outlet name, parameters and cancellation token go through
 * unchanged, and parameters default to null.
 */
namespace UXDivers.Navigation;

/// <summary>
/// Typed shortcuts that build the path from the view model type, which the registry resolves by its
/// full name.
/// </summary>
public static class NavigationServiceExtensions
{
    /// <summary>
    /// Only this shortcut starts from an absolute path, which clears the outlet's history first;
    /// the other three start relative.
    /// </summary>
    public static Task<INavigationResult> NavigateAbsoluteAsync<T>(this INavigationService navigationService, string outletName,
        IDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
        => navigationService.NavigateAsync(outletName, NavigationPathBuilder.Absolute().To<T>(parameters), cancellationToken);

    public static Task<INavigationResult> NavigateAsync<T>(this INavigationService navigationService, string outletName,
        IDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
        => navigationService.NavigateAsync(outletName, NavigationPathBuilder.Relative().To<T>(parameters), cancellationToken);

    /// <summary>
    /// Differs from the relative NavigateAsync shortcut only in calling Modal instead of To on the
    /// builder.
    /// </summary>
    public static Task<INavigationResult> NavigateModalAsync<T>(this INavigationService navigationService, string outletName,
        IDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
        => navigationService.NavigateAsync(outletName, NavigationPathBuilder.Relative().Modal<T>(parameters), cancellationToken);

    /// <summary>
    /// Takes no view model type; the parameters go to the Back step instead.
    /// </summary>
    public static Task<INavigationResult> NavigateBackAsync(this INavigationService navigationService, string outletName,
        IDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
        => navigationService.NavigateAsync(outletName, NavigationPathBuilder.Relative().Back(parameters), cancellationToken);
}
