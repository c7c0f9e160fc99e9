/*
 * Default animation for a page appearing in modal navigation. It runs in parallel with a
 * visibility step that keeps the page shown. On forward navigation the page slides up from below
 * the host by the host's height; otherwise it scales from 0.8 to full size.
 */
using Avalonia;

namespace UXDivers.Navigation.Avalonia.Transitions;

public class ModalAppearingDefaultTransition: StoryboardTransition
{
    public ModalAppearingDefaultTransition()
    {
        Strategy = StoryboardStrategy.Parallel;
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
            Transitions.Add(new SlideInTransition()
            {
                Direction = SlideTransition.SlideDirection.Bottom
            });
        }
        else 
        {
            // Used when the context is not forward or has no direction. Pairs with the
            // disappearing transition's forward shrink to 0.8.
            Transitions.Add(new ScaleTransition()
            {
                InitialScale = 0.8,
                FinalScale = 1
            });            
        }
        
        base.PrepareTarget(target, transitionContext);
    }
}
