namespace UXDivers.Navigation;

/// <summary>
/// Navigates a named outlet along a path; failures come back as results rather than exceptions.
/// </summary>
public interface INavigationService
{
    Task<INavigationResult> NavigateAsync(string outletName, NavigationPath navigationPath, CancellationToken cancellationToken = default);
}
