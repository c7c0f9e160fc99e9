/*
 * Default animation for a page leaving in modal navigation. Its steps run in order: stay visible,
 * then either shrink or slide down, then hide. Forward navigation shrinks the page in place from
 * full size to 0.8; any other case slides it down by the host's height.
 */
using Avalonia;

namespace UXDivers.Navigation.Avalonia.Transitions;

public class ModalDisappearingDefaultTransition: StoryboardTransition
{
    public ModalDisappearingDefaultTransition()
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
        
        if (transitionContext is INavigationTransitionContext context && context.IsForward)
        {
            Transitions.Add(new ScaleTransition
            {
                InitialScale = 1,
                FinalScale = 0.8
            });   
        }
        else 
        {
            Transitions.Add(new SlideOutTransition()
            {
                Direction = SlideTransition.SlideDirection.Bottom
            });      
        }
        
        // Runs after the movement step, so the shrink or slide is visible before the page
        // disappears.
        Transitions.Add(new VisibilityTransition()
        {
            InitialIsVisible = true,
            FinalIsVisible = false
        });

        base.PrepareTarget(target, transitionContext);
    }
}
