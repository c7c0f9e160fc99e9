/*
 * Routes a navigation path to a named outlet. It checks the name, looks the outlet up through the
 * outlet manager under an identifier built from the name and the optional scope id, and delegates
 * to the outlet's TryNavigateAsync. Every failure comes back as a result instead of an exception.
 */
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Scopes;

namespace UXDivers.Navigation;

#pragma warning disable

internal class NavigationService : INavigationService
{
    private readonly IOutletManager _outletManager;
    private readonly IScopeInformation? _scopeInformation;

    public NavigationService(IOutletManager outletManager, IScopeInformation? scopeInformation = null)
    {
        _outletManager = outletManager;
        _scopeInformation = scopeInformation;
    }

    public async Task<INavigationResult> NavigateAsync(string outletName, NavigationPath navigationPath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(outletName)) return NavigationResult.Failed(new Exception("Outlet name cannot be null or empty.")); 
            
            // With no scope information, the scope id passed is null.
            var outletIdentifier = OutletIdentifier.Create(outletName, _scopeInformation?.ScopeId);
            var outlet = _outletManager.GetOutlet(outletIdentifier);
            
            if (outlet == null) return NavigationResult.Failed(new Exception($"Outlet with identifier '{outletIdentifier}' not found. Ensure the outlet is registered with the OutletManager.")); 
            
            return await outlet.TryNavigateAsync(navigationPath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return NavigationResult.Canceled();
        }
        catch (Exception ex)
        {
            return NavigationResult.ExceptionThrown(ex);
        }
    }
}
