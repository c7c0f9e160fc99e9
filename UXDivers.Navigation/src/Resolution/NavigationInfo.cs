/*
 * Immutable record pairing a resolved navigation target's info with the parameters supplied for
 * it.
 */
namespace UXDivers.Navigation.Resolution;

internal record NavigationInfo : INavigationInfo
{
    public NavigationInfo(INavigationResolutionInfo resolutionInfo, INavigationParameters parameters)
    {
        ResolutionInfo = resolutionInfo;
        Parameters = parameters;
    }

    public INavigationResolutionInfo ResolutionInfo { get; }

    public INavigationParameters Parameters { get; }
}
