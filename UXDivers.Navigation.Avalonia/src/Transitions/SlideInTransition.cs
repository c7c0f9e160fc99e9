using Avalonia;

namespace UXDivers.Navigation.Avalonia.Transitions;

/// <summary>
/// A transition that automatically slides in a visual from the appropriate direction.
/// When it starts, sets initial X or Y direcion to the size of the host
/// and animates to end position (0).
/// </summary>
public class SlideInTransition: SlideTransition
{
    public SlideInTransition()
    {
        FinalX = 0; // Final position: slide in to position (0)
        FinalY = 0;
    }

    protected override void PrepareTarget(Visual target, ITransitionContext transitionContext)
    {
        // With no host there is no size to slide from, so the initial offset is left unchanged and
        // no transform is prepared.
        var host = transitionContext?.Host;

        if (host == null)
        {
            return;
        }

        // Calculate initial position for the specified direction using current Bounds
        var (initialX, initialY) = CalculateSlideDistance(host, Direction);

        // Set initial position (offset from final position)
        InitialX = initialX;
        InitialY = initialY;

        // Now call base method to apply the transform
        base.PrepareTarget(target, transitionContext);
    }
}
