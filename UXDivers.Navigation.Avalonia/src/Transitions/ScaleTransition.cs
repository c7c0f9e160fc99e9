using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Styling;

namespace UXDivers.Navigation.Avalonia.Transitions;

/// <summary>
/// A transition that smoothly animates the scale of a visual from one scale to another.
/// This transition works with a ScaleTransform, which is applied as a render transform to the visual.
/// </summary>
public class ScaleTransition : SimpleTransition
{
    /// <summary>
    /// True when the target already had a ScaleTransform in its group; reset then restores that
    /// transform instead of removing the render transform.
    /// </summary>
    private bool _isUsingExistingScale;
    private bool _isUsingOwnGroup;
    private ITransform? _originalRenderTransform;
    private ScaleTransform? _scaleTransform;
    /// <summary>
    /// Captured only for an existing user transform; left 0 otherwise, where they are never used.
    /// </summary>
    private double _originalScaleX;
    private double _originalScaleY;

    public static readonly StyledProperty<double> FinalScaleProperty =
        AvaloniaProperty.Register<ScaleTransition, double>(
            nameof(FinalScale),
            1.0);

    public static readonly StyledProperty<double?> FinalScaleXProperty =
        AvaloniaProperty.Register<ScaleTransition, double?>(
            nameof(FinalScaleX),
            defaultValue: null);

    public static readonly StyledProperty<double?> FinalScaleYProperty =
        AvaloniaProperty.Register<ScaleTransition, double?>(
            nameof(FinalScaleY),
            defaultValue: null);

    public static readonly StyledProperty<double> InitialScaleProperty =
        AvaloniaProperty.Register<ScaleTransition, double>(
            nameof(InitialScale),
            1.0);

    public static readonly StyledProperty<double?> InitialScaleXProperty =
        AvaloniaProperty.Register<ScaleTransition, double?>(
            nameof(InitialScaleX),
            defaultValue: null);

    public static readonly StyledProperty<double?> InitialScaleYProperty =
        AvaloniaProperty.Register<ScaleTransition, double?>(
            nameof(InitialScaleY),
            defaultValue: null);

    /// <summary>
    /// Gets or sets the target scale at the end of the animation (applies to both X and Y).
    /// </summary>
    public double FinalScale
    {
        get => GetValue(FinalScaleProperty);
        set => SetValue(FinalScaleProperty, value);
    }

    /// <summary>
    /// Gets or sets the target X scale at the end of the animation.
    /// If not set, uses FinalScale.
    /// </summary>
    public double? FinalScaleX
    {
        get => GetValue(FinalScaleXProperty);
        set => SetValue(FinalScaleXProperty, value);
    }

    /// <summary>
    /// Gets or sets the target Y scale at the end of the animation.
    /// If not set, uses FinalScale.
    /// </summary>
    public double? FinalScaleY
    {
        get => GetValue(FinalScaleYProperty);
        set => SetValue(FinalScaleYProperty, value);
    }

    /// <summary>
    /// Gets or sets the scale value at the start of the animation (applies to both X and Y).
    /// </summary>
    public double InitialScale
    {
        get => GetValue(InitialScaleProperty);
        set => SetValue(InitialScaleProperty, value);
    }

    /// <summary>
    /// Gets or sets the initial X scale at the start of the animation.
    /// If not set, uses InitialScale.
    /// </summary>
    public double? InitialScaleX
    {
        get => GetValue(InitialScaleXProperty);
        set => SetValue(InitialScaleXProperty, value);
    }

    /// <summary>
    /// Gets or sets the initial Y scale at the start of the animation.
    /// If not set, uses InitialScale.
    /// </summary>
    public double? InitialScaleY
    {
        get => GetValue(InitialScaleYProperty);
        set => SetValue(InitialScaleYProperty, value);
    }

    /// <summary>
    /// Gets the effective initial X scale.
    /// </summary>
    private double StartScaleX => InitialScaleX ?? InitialScale;

    /// <summary>
    /// Gets the effective initial Y scale.
    /// </summary>
    private double StartScaleY => InitialScaleY ?? InitialScale;

    /// <summary>
    /// Gets the effective final X scale.
    /// </summary>
    private double EndScaleX => FinalScaleX ?? FinalScale;

    /// <summary>
    /// Gets the effective final Y scale.
    /// </summary>
    private double EndScaleY => FinalScaleY ?? FinalScale;

    /// <summary>
    /// Fields are reset first because the same instance may be prepared for different targets.
    /// </summary>
    protected override void PrepareTarget(Visual target, ITransitionContext transitionContext)
    {
        // Check if target is using a custom RenderTransform
        _isUsingExistingScale = false;
        _isUsingOwnGroup = false;
        _originalRenderTransform = null;
        _originalScaleX = 0d;
        _originalScaleY = 0d;
        _scaleTransform = null;

        // Only a TransformGroup is searched; any other render transform is replaced by a new
        // group.
        if (target.RenderTransform is TransformGroup group)
        {
            var existingScaleTransform = group.Children
                .OfType<ScaleTransform>()
                .FirstOrDefault();

            if (existingScaleTransform != null)
            {
                // User is using their own ScaleTransform - preserve it
                _isUsingExistingScale = true;
                _scaleTransform = existingScaleTransform;
                _originalScaleX = existingScaleTransform.ScaleX;
                _originalScaleY = existingScaleTransform.ScaleY;
            }
            else
            {
                // Add ScaleTransform to group
                _scaleTransform = new ScaleTransform(StartScaleX, StartScaleY);
                // The added transform stays in the user's group after reset, since reset removes
                // only groups this class created.
                group.Children.Add(_scaleTransform);
            }
        }
        else
        {
            // Create new render transform
            group = new TransformGroup();
            _scaleTransform = new ScaleTransform(StartScaleX, StartScaleY);
            group.Children.Add(_scaleTransform);
            // A non-group render transform the target had is replaced here and restored by reset.
            _originalRenderTransform = target.RenderTransform;
            target.RenderTransform = group;
            _isUsingOwnGroup = true;
        }

        // Set initial scale
        _scaleTransform.ScaleX = StartScaleX;
        _scaleTransform.ScaleY = StartScaleY;

        // Centre origin makes the scale grow and shrink around the middle, e.g. 0.8 keeps a 10%
        // margin on each side.
        target.RenderTransformOrigin = RelativePoint.Center;
    }

    protected override void ResetTarget()
    {
        if (Target is null)
        {
            return;
        }

        // When this class created the group, it is discarded and the replaced transform restored.
        if (_isUsingOwnGroup)
        {
            Target.RenderTransform = _originalRenderTransform;
            _originalRenderTransform = null;
        }
        else if (_isUsingExistingScale && _scaleTransform is not null)
        {
            // Restore original scale when reusing existing user transform
            _scaleTransform.ScaleX = _originalScaleX;
            _scaleTransform.ScaleY = _originalScaleY;
        }

        _scaleTransform = null;
    }
    
    /// <summary>
    /// Snaps the final values so the end state holds even if the animation did not reach its last
    /// frame.
    /// </summary>
    protected override void Complete()
    {
        base.Complete();
        if (Target is null || _scaleTransform is null)
        {
            return;
        }

        _scaleTransform.ScaleX = EndScaleX;
        _scaleTransform.ScaleY = EndScaleY;
    }

    /// <summary>
    /// The animation sets ScaleTransform properties, so it is run against the target visual while
    /// the values live on the transform; the first frame is interpolated so resuming mid-way does
    /// not jump.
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
                        new Setter(ScaleTransform.ScaleXProperty, CalculateValueForProgress(StartScaleX, EndScaleX, progress)),
                        new Setter(ScaleTransform.ScaleYProperty, CalculateValueForProgress(StartScaleY, EndScaleY, progress))
                    }
                },
                new KeyFrame
                {
                    Cue = new Cue(1.0),
                    Setters =
                    {
                        new Setter(ScaleTransform.ScaleXProperty, EndScaleX),
                        new Setter(ScaleTransform.ScaleYProperty, EndScaleY)
                    }
                }
            }
        };
    }

    protected override void ApplyProgress(double progress)
    {
        if (Target is null || _scaleTransform is null)
        {
            return;
        }

        _scaleTransform.ScaleX = CalculateValueForProgress(StartScaleX, EndScaleX, progress);
        _scaleTransform.ScaleY = CalculateValueForProgress(StartScaleY, EndScaleY, progress);
    }

    /// <summary>
    /// Example: start 0.8, end 1, progress 0.5 gives 0.9.
    /// </summary>
    private static double CalculateValueForProgress(double start, double end, double progress)
    {
        return start + (end - start) * progress;
    }
}
