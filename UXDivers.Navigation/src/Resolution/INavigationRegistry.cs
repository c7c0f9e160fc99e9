/*
 * A registry keyed by string that can also be queried by outlet name.
 */
namespace UXDivers.Navigation.Resolution;
public interface INavigationRegistry : IRegistry<string, INavigationResolutionInfo>
{
    bool TryGetOutletTarget(string outletName, out INavigationResolutionInfo? targetInfo);
}
