/*
 * Animates a circular progress arc whenever its Progress value changes. Progress is clamped to
 * 0..1, and each change starts an eased 350 ms animation of AnimatedSweepAngle toward 360 times
 * Progress. A newer change cancels the running animation, and the new one starts from the current
 * sweep.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Styling;

namespace Galdetix.LightningEye.SharedUI.Controls;

public partial class AnimatedProgressCircle : UserControl
{
    private const double FullSweepDegrees = 360.0;
    private static readonly TimeSpan AnimationDuration = TimeSpan.FromMilliseconds(350);
    private static readonly Easing AnimationEasing = new CubicEaseOut();

    /// <summary>
    /// Coercion stores 1.5 as 1.0 and -0.2 as 0, so the sweep never leaves 0..360 degrees.
    /// </summary>
    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<AnimatedProgressCircle, double>(
            nameof(Progress), 0d, coerce: CoerceProgress);

    /// <summary>
    /// Only the animation writes this sweep in degrees, and it starts at 0.
    /// </summary>
    public static readonly StyledProperty<double> AnimatedSweepAngleProperty =
        AvaloniaProperty.Register<AnimatedProgressCircle, double>(nameof(AnimatedSweepAngle));

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<AnimatedProgressCircle, double>(nameof(StrokeThickness), 6);

    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public double AnimatedSweepAngle
    {
        get => GetValue(AnimatedSweepAngleProperty);
        set => SetValue(AnimatedSweepAngleProperty, value);
    }

    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    private CancellationTokenSource? _animationCts;

    static AnimatedProgressCircle()
    {
        // Registering in the static constructor makes every instance react to its own Progress
        // changes.
        ProgressProperty.Changed.AddClassHandler<AnimatedProgressCircle>(OnProgressChanged);
    }

    public AnimatedProgressCircle()
    {
        InitializeComponent();
    }

    private static double CoerceProgress(AvaloniaObject sender, double value)
    {
        return Math.Clamp(value, 0.0, 1.0);
    }

    private static void OnProgressChanged(AnimatedProgressCircle control, AvaloniaPropertyChangedEventArgs e)
    {
        control.AnimateToTarget();
    }

    private void AnimateToTarget()
    {
        // Cancelling first keeps two animations from driving the sweep at the same time.
        _animationCts?.Cancel();
        _animationCts = new CancellationTokenSource();
        var cancellationToken = _animationCts.Token;

        // For example, Progress 0.25 gives a target of 90 degrees.
        var targetSweep = FullSweepDegrees * Progress;

        var animation = new Animation
        {
            Duration = AnimationDuration,
            Easing = AnimationEasing,
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame
                {
                    // Starting from the current sweep lets an interrupted animation continue from
                    // where it stopped, without jumping.
                    Cue = new Cue(0),
                    Setters = { new Setter(AnimatedSweepAngleProperty, AnimatedSweepAngle) }
                },
                new KeyFrame
                {
                    Cue = new Cue(1),
                    Setters = { new Setter(AnimatedSweepAngleProperty, targetSweep) }
                }
            }
        };

        // The task is discarded so the change handler returns at once.
        _ = RunAnimationAsync(animation, cancellationToken);
    }

    private async Task RunAnimationAsync(Animation animation, CancellationToken cancellationToken)
    {
        try
        {
            // When a newer change cancels this run, the cancellation is swallowed below.
            await animation.RunAsync(this, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
