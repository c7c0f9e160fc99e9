namespace UXDivers.Navigation.Outlets;

public static class IOutletExtensions
{
    /// <summary>
    /// Navigates backwards in the outlet's navigation journal, with optional navigation parameters
    /// </summary>
    /// <param name="outlet">The outlet to navigate</param>
    /// <param name="parameters">(Optional) The navigation parameters to include when navigating, containing additional information about the navigation</param>
    /// <param name="cancellationToken">(Optional) The cancellation token</param>
    public static Task<INavigationResult> GoBackAsync(this IOutlet outlet,
        INavigationParameters? parameters = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(outlet);
        
        // Builds a relative path one step back; parameters may be null.
        var navigationPath = NavigationPathBuilder.Relative().Back(parameters);
        return outlet.TryNavigateAsync(navigationPath, cancellationToken);
    }
}
