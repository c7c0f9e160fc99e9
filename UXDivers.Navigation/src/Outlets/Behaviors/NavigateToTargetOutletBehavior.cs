/*
 * When attached to an outlet, asks the registry whether a target is configured for the outlet's
 * name and, if one is, navigates the outlet there with a relative one-segment path.
 */
using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Resolution;

namespace UXDivers.Navigation.Outlets.Behaviors;

public class NavigateToTargetOutletBehavior : BehaviorBase<IOutlet>
{
    private readonly INavigationRegistry _navigationRegistry;

    public NavigateToTargetOutletBehavior(INavigationRegistry navigationRegistry)
    {
        _navigationRegistry = navigationRegistry;
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        TryNavigateToTarget();
    }

    private void TryNavigateToTarget()
    {
        if (_navigationRegistry.TryGetOutletTarget(Target.Identifier.Name, out var target))
        {
            NavigationPath navigationPath = NavigationPathBuilder
                .Relative()
                .To(target.Name);

            // The returned task is not awaited, so attaching doesn't wait for navigation or see
            // its failure.
            Target.TryNavigateAsync(navigationPath);
        }
    }
}
