/*
 * Default animation for a page coming into view. It runs two steps in parallel: a visibility step
 * that keeps the target shown, and a slide-in whose side depends on the navigation direction.
 */
using Avalonia;

namespace UXDivers.Navigation.Avalonia.Transitions;

public class AppearingDefaultTransition: StoryboardTransition
{
    public AppearingDefaultTransition()
    {
        Strategy = StoryboardStrategy.Parallel;
    }
    
    protected override void PrepareTarget(Visual target, ITransitionContext transitionContext)
    {
        // The list is rebuilt on every preparation. Without clearing it, a reused instance would
        // pile up duplicate child transitions.
        Transitions.Clear();
        Transitions.Add(new VisibilityTransition()
        {
            InitialIsVisible = true,
            FinalIsVisible = true
        });
        
        // Forward navigation enters from the right. Backward navigation, or a context with no
        // direction, enters from the left.
        Transitions.Add(new SlideInTransition()
        {
            Direction = transitionContext is INavigationTransitionContext context 
            && context.IsForward ? SlideTransition.SlideDirection.Right : SlideTransition.SlideDirection.Left
        });

        base.PrepareTarget(target, transitionContext);
    }
}
