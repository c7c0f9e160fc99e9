/*
 * Animates a control's Opacity from InitialOpacity to FinalOpacity. It can run a keyframe
 * animation that resumes from a given progress, or set an interpolated value directly. Preparation
 * saves the control's current opacity and jumps to the initial value, and reset restores the saved
 * value. Visuals that are not Controls are left untouched by preparation, reset and direct
 * progress.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Styling;
using Avalonia.Controls;

namespace UXDivers.Navigation.Avalonia.Transitions;

/// <summary>
/// A transition that fades a visual from a configurable initial opacity to a final opacity.
/// </summary>
public class FadeTransition : SimpleTransition
{
    /// <summary>
    /// Opacity saved by the latest PrepareTarget call on a Control. Reset writes it back, so it is
    /// only meaningful after that preparation has run.
    /// </summary>
    private double _originalOpacity;

    /// <summary>
    /// The defaults of 0 here and 1 for FinalOpacity give a fade-in; swapping the two values gives
    /// a fade-out.
    /// </summary>
    public static readonly StyledProperty<double> InitialOpacityProperty =
        AvaloniaProperty.Register<FadeTransition, double>(
            nameof(InitialOpacity),
            defaultValue: 0.0);

    /// <summary>
    /// Gets or sets the target opacity at the start of the animation.
    /// </summary>
    public double InitialOpacity
    {
        get => GetValue(InitialOpacityProperty);
        set => SetValue(InitialOpacityProperty, value);
    }

    public static readonly StyledProperty<double> FinalOpacityProperty =
        AvaloniaProperty.Register<FadeTransition, double>(
            nameof(FinalOpacity),
            defaultValue: 1.0);

    /// <summary>
    /// Gets or sets the target opacity at the end of the animation.
    /// </summary>
    public double FinalOpacity
    {
        get => GetValue(FinalOpacityProperty);
        set => SetValue(FinalOpacityProperty, value);
    }
    
    protected override void PrepareTarget(Visual target, ITransitionContext transitionContext)
    {
        if (target is Control control)
        {
            _originalOpacity = control.Opacity;
            control.Opacity = InitialOpacity;
        }
    }

    protected override void ResetTarget()
    {
        if (Target is not Control control)
        {
            return;
        }

        control.Opacity = _originalOpacity;
    }
    
    /// <summary>
    /// The first keyframe starts at the interpolated value, not at InitialOpacity. With the
    /// defaults and progress 0.4, the animation starts at opacity 0.4 and reaches 1 over the full
    /// Duration.
    /// </summary>
    protected override Animation CreateAnimation(Visual target, double progress)
    {
        return new Animation
        {
            FillMode = FillMode.Forward,
            Duration = Duration,
            Easing = Easing,
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0.0),
                    Setters =
                    {
                        new Setter(Control.OpacityProperty, CalculateValueForProgress(InitialOpacity, FinalOpacity, progress))
                    }
                },
                new KeyFrame
                {
                    Cue = new Cue(1.0),
                    Setters =
                    {
                        new Setter(Control.OpacityProperty, FinalOpacity)
                    }
                }
            }
        };
    }

    protected override void ApplyProgress(double progress)
    {
        if (Target is not Control control)
        {
            return;
        }

        control.Opacity = CalculateValueForProgress(InitialOpacity, FinalOpacity, progress);
    }
    
    /// <summary>
    /// Linear interpolation with no clamping. For example, start 0.2, end 1 and progress 0.5 give
    /// 0.2 + 0.8 × 0.5 = 0.6.
    /// </summary>
    private static double CalculateValueForProgress(double start, double end, double progress)
    {
        return start + (end - start) * progress;
    }
}
