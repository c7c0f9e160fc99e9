/*
 * Pairs resolution information with the parameters of a navigation.
 */
namespace UXDivers.Navigation.Resolution;
public interface INavigationInfo
{
    INavigationResolutionInfo ResolutionInfo { get; }
    INavigationParameters Parameters { get; }
}
