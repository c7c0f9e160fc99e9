/*
 * Holds a registered name and its target type, rejecting null for either at construction.
 */
namespace UXDivers.Navigation.Resolution;

public class NavigationResolutionInfo(
    string name,
    Type targetType) : INavigationResolutionInfo
{
    public string Name { get; } = name ?? throw new ArgumentNullException(nameof(name));
    public Type TargetType { get; } = targetType ?? throw new ArgumentNullException(nameof(targetType));
}
