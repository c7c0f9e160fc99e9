/*
 * Transition context that carries a fixed navigation direction, which the default transitions read
 * to choose their effect.
 */
using Avalonia;

namespace UXDivers.Navigation.Avalonia.Transitions;

public class NavigationTransitionContext : TransitionContext, INavigationTransitionContext
{
    public NavigationTransitionContext(Visual host, bool isForward) 
        : base(host)
    {
        IsForward = isForward;
    }

    public bool IsForward { get; }
}
