using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Animators;
using Avalonia.Animation.Easings;
using Avalonia.Styling;

namespace UXDivers.Navigation.Avalonia.Transitions;

/// <summary>
/// A simple transition that smoothly transitions the value of a StyledProperty
/// from one value to another over a given duration.
/// </summary>
public abstract class SimpleTransition: TransitionBase
{
    /// <summary>
    /// Creates an animation for the target at a specific progress (0.0 to 1.0).
    /// </summary>
    /// <param name="target">The visual to animate.</param>
    /// <param name="progress">The progress value (0.0 to 1.0) where the animation should start.</param>
    /// <returns>An animation that represents the current state at the given progress.</returns>
    protected abstract Animation CreateAnimation(Visual target, double progress);
    
    /// <summary>
    /// Hides the base properties with direct properties backed by fields, defaulting to 250 ms and
    /// cubic ease-in-out.
    /// </summary>
    public static readonly new DirectProperty<SimpleTransition, TimeSpan> DurationProperty = AvaloniaProperty.RegisterDirect<SimpleTransition, TimeSpan>(
        nameof(Duration),
        o => o.Duration,
        (o, v) => o.Duration = v);
    
    public static readonly new DirectProperty<SimpleTransition, Easing> EasingProperty = AvaloniaProperty.RegisterDirect<SimpleTransition, Easing>(
        nameof(Easing),
        o => o.Easing,
        (o, v) => o.Easing = v);
    
    private Easing _easing = new CubicEaseInOut();
    private TimeSpan _duration = TimeSpan.FromMilliseconds(250);
    
    public new TimeSpan Duration
    {
        get => _duration;
        set => SetAndRaise(DurationProperty, ref _duration, value);
    }
    
    public new Easing Easing
    {
        get => _easing;
        set => SetAndRaise(EasingProperty, ref _easing, value);
    }

    /// <summary>
    /// Progress lets an interrupted transition resume from where it was rather than restarting.
    /// </summary>
    protected override Task StartAsync(
        double progress,
        CancellationToken cancellationToken = default)
    {
        // Without a target there is nothing to animate, and the transition completes immediately.
        if (Target == null)
            return Task.FromResult(false);

        // Create animation from current progress to completion
        var animation = CreateAnimation(Target, progress);

        return animation.RunAsync(Target, cancellationToken);
    }

    /// <summary>
    /// Empty by default; subclasses override it to fix their end state.
    /// </summary>
    protected override void Complete()
    {
        
    }
}
