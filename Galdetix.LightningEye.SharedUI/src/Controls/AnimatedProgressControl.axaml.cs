/*
 * An Avalonia user control that exposes styled properties a template can bind to for a progress
 * display. Progress is coerced into the range 0 to 1, and a read-only percent text is derived from
 * it. A static class handler raises a change notification for that text whenever Progress changes,
 * so bindings to either value stay in step. The other properties only carry defaults: size 100,
 * stroke 6, font 22, and info shown.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Galdetix.LightningEye.SharedUI.Controls;

public partial class AnimatedProgressControl : UserControl
{
    /// <summary>
    /// Coercion clamps out-of-range input before it is stored, so 1.3 becomes 1.0 and -0.2 becomes
    /// 0.0.
    /// </summary>
    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<AnimatedProgressControl, double>(nameof(Progress), 0.0,
            coerce: (_, value) => Math.Clamp(value, 0.0, 1.0));

    public static readonly StyledProperty<string> StatusInfoProperty =
        AvaloniaProperty.Register<AnimatedProgressControl, string>(nameof(StatusInfo), defaultValue: string.Empty);

    public static readonly StyledProperty<double> ProgressSizeProperty =
        AvaloniaProperty.Register<AnimatedProgressControl, double>(nameof(ProgressSize), defaultValue: 100.0);

    public static readonly StyledProperty<bool> ShowInfoProperty =
        AvaloniaProperty.Register<AnimatedProgressControl, bool>(nameof(ShowInfo), defaultValue: true);

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<AnimatedProgressControl, double>(nameof(StrokeThickness), defaultValue: 6.0);

    public static readonly StyledProperty<double> ProgressFontSizeProperty =
        AvaloniaProperty.Register<AnimatedProgressControl, double>(nameof(ProgressFontSize), defaultValue: 22.0);

    /// <summary>
    /// Has a getter only and no backing field; its value is computed on each read, so it changes
    /// only when notified.
    /// </summary>
    private static readonly DirectProperty<AnimatedProgressControl, string> ProgressPercentTextProperty =
        AvaloniaProperty.RegisterDirect<AnimatedProgressControl, string>(nameof(ProgressPercentText),
            o => o.ProgressPercentText);

    static AnimatedProgressControl()
    {
        ProgressProperty.Changed.AddClassHandler<AnimatedProgressControl>((sender, _) =>
        {
            // The old value is passed as null because the previous text is not kept; without this
            // call, bound percent text would stay stale.
            sender.RaisePropertyChanged(ProgressPercentTextProperty, null, sender.ProgressPercentText);
        });
    }

    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    /// <summary>
    /// F0 rounds to whole percent, so 0.456 gives "46%".
    /// </summary>
    public string ProgressPercentText => $"{Progress * 100:F0}%";

    public string StatusInfo
    {
        get => GetValue(StatusInfoProperty);
        set => SetValue(StatusInfoProperty, value);
    }

    public double ProgressSize
    {
        get => GetValue(ProgressSizeProperty);
        set => SetValue(ProgressSizeProperty, value);
    }

    public bool ShowInfo
    {
        get => GetValue(ShowInfoProperty);
        set => SetValue(ShowInfoProperty, value);
    }

    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public double ProgressFontSize
    {
        get => GetValue(ProgressFontSizeProperty);
        set => SetValue(ProgressFontSizeProperty, value);
    }

    public AnimatedProgressControl() => InitializeComponent();
}
