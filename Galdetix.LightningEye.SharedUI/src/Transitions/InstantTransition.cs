using Avalonia.Animation;
using UXDivers.Navigation.Avalonia.Transitions;

namespace Galdetix.LightningEye.SharedUI.Transitions;

/// <summary>
/// Represents an instant transition with no animation effect.
/// </summary>
/// <remarks>
/// This transition sets the duration of the animation to zero, making it instantaneous.
/// The target element is set to fully visible (opacity = 1) during the transition preparation.
/// It does not modify the target during the animation.
/// </remarks>
public class InstantTransition : SimpleTransition
{
    #region Constructor and Destructor

    public InstantTransition()
    {
        // A zero duration makes the page switch finish at once.
        Duration = TimeSpan.Zero;
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// Forces the target shown and fully opaque before the run, so a page left hidden or faded by
    /// an earlier transition does not stay invisible.
    /// </summary>
    protected override void PrepareTarget(Avalonia.Visual target, ITransitionContext transitionContext)
    {
        target.IsVisible = true;
        target.Opacity = 1;
    }

    protected override void ResetTarget()
    {
        //No logic needed for instant transition
    }

    protected override void ApplyProgress(double progress)
    {
        //No logic needed for instant transition
    }

    /// <summary>
    /// Both key frames hold opacity at 1, so the animation runs without changing anything, and
    /// FillMode.Forward keeps that value once it ends.
    /// </summary>
    protected override Animation CreateAnimation(Avalonia.Visual target, double progress)
    {
        return new Animation
        {
            FillMode = FillMode.Forward,
            Duration = Duration,
            Easing = Easing,
            Children =
            {
                new KeyFrame { Cue = new Cue(0.0), Setters = { new Avalonia.Styling.Setter(Avalonia.Visual.OpacityProperty, 1d) } },
                new KeyFrame { Cue = new Cue(1.0), Setters = { new Avalonia.Styling.Setter(Avalonia.Visual.OpacityProperty, 1d) } }
            }
        };
    }

    #endregion
}
