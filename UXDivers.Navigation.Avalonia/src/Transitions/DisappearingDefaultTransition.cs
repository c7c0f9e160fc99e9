/*
 * Default animation for a page leaving view. It runs three steps in order: keep the target
 * visible, slide it out by the host's size, then hide it.
 */
using Avalonia;

namespace UXDivers.Navigation.Avalonia.Transitions;

public class DisappearingDefaultTransition: StoryboardTransition
{
    public DisappearingDefaultTransition()
    {
        Strategy = StoryboardStrategy.Sequential;
    }
    
    protected override void PrepareTarget(Visual target, ITransitionContext transitionContext)
    {
        Transitions.Clear();
        Transitions.Add(new VisibilityTransition()
        {
            InitialIsVisible = true,
            FinalIsVisible = true
        });
        
        // Forward navigation exits to the left and backward or undirected navigation exits to the
        // right. This mirrors the sides the appearing transition enters from.
        Transitions.Add(new SlideOutTransition()
        {
            Direction = transitionContext is INavigationTransitionContext context 
                        && context.IsForward ? SlideTransition.SlideDirection.Left : SlideTransition.SlideDirection.Right
        });
        
        // Added last, so under the sequential strategy the page is hidden only after the slide
        // finishes.
        Transitions.Add(new VisibilityTransition()
        {
            InitialIsVisible = true,
            FinalIsVisible = false
        });

        base.PrepareTarget(target, transitionContext);
    }
}
