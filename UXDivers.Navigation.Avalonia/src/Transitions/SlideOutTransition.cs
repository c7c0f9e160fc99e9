using Avalonia;

namespace UXDivers.Navigation.Avalonia.Transitions;

/// <summary>
/// A transition that automatically slides out a visual from the X or Y direction and at end
/// sets X or Y to the size of the host.
/// </summary>
public class SlideOutTransition: SlideTransition
{
    public SlideOutTransition()
    {
        InitialX = 0; // Start from current position
        InitialY = 0;
    }
    
    protected override void PrepareTarget(Visual target, ITransitionContext transitionContext)
    {
        // Without a host the slide-out is skipped, leaving the target where it is.
        var host = transitionContext?.Host;

        if (host == null)
        {
            return;
        }

        // Calculate final position for the specified direction using current Bounds
        var (finalX, finalY) = CalculateSlideDistance(host, Direction);

        // Set final position (offset from initial position)
        FinalX = finalX;
        FinalY = finalY;

        // Now call base method to apply the transform
        base.PrepareTarget(target, transitionContext);
    }
}
