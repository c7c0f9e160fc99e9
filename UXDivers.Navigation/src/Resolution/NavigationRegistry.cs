/*
 * Resolves navigation targets by name and maps outlet names to a target. Targets live in the base
 * registry, whose lookups compare names case-sensitively and reject duplicates. Outlet targets sit
 * in a separate case-insensitive dictionary.
 */
using System.Collections.Concurrent;

namespace UXDivers.Navigation.Resolution;

public class NavigationRegistry : Registry<string, INavigationResolutionInfo>, INavigationRegistry
{
    private readonly ConcurrentDictionary<string, INavigationResolutionInfo> _outletTargets;

    public NavigationRegistry()
    {
        _outletTargets = new ConcurrentDictionary<string, INavigationResolutionInfo>(StringComparer.OrdinalIgnoreCase);
    }

    public NavigationRegistry(IEnumerable<INavigationResolutionInfo> targets, Dictionary<string, INavigationResolutionInfo> outletTargets) : this()
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(outletTargets);
        
        foreach (var target in targets) RegisterValue(target.Name, target);
        // Outlet names differing only in case collapse to one entry, with the later one winning; a
        // null target or a blank name throws.
        foreach (var outletTarget in outletTargets) RegisterOutletTarget(outletTarget.Key, outletTarget.Value);
    }

    public override bool TryGetValueForKey(string key, out INavigationResolutionInfo value)
    {
        // Tries an exact name match first. Otherwise a linear scan looks for a view entry whose
        // view model full name equals the key ignoring case, e.g. "myapp.homeviewmodel" finds the
        // view whose view model is MyApp.HomeViewModel. If several entries match, enumeration
        // order decides.
        if (base.TryGetValueForKey(key, out value)) return true;
        
        foreach (var item in this)
        {
            if (item.Value is not IViewNavigationResolutionInfo descriptor) continue;
            
            if (string.Equals(descriptor.ViewModelType?.FullName, key, StringComparison.OrdinalIgnoreCase))
            {
                value = item.Value;
                return true;
            }
        }
            
        return false;
    }

    public bool TryGetOutletTarget(string outletName, out INavigationResolutionInfo targetInfo) => _outletTargets.TryGetValue(outletName, out targetInfo);

    private void RegisterOutletTarget(string outletName, INavigationResolutionInfo targetInfo)
    {
        if (targetInfo is null) throw new ArgumentNullException(nameof(targetInfo));
        if (string.IsNullOrWhiteSpace(outletName)) throw new ArgumentException("Outlet name cannot be null or whitespace.", nameof(outletName));

        _outletTargets[outletName] = targetInfo;
    }
}
