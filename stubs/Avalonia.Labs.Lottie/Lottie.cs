// Stand-in for the Avalonia.Labs.Lottie package, which the package feed does not serve: it does not
// play the animation at Path, it draws a turning arc instead.
using Avalonia.Controls;
using Avalonia.Media;

namespace Avalonia.Labs.Lottie;

/// <summary>
/// Loading spinner in place of a Lottie animation. RepeatCount -1 turns for ever, otherwise it stops
/// after that many turns.
/// </summary>
public class Lottie : Control
{
    private const double TurnMilliseconds = 1000;

    public static readonly StyledProperty<string?> PathProperty =
        AvaloniaProperty.Register<Lottie, string?>(nameof(Path));

    public static readonly StyledProperty<int> RepeatCountProperty =
        AvaloniaProperty.Register<Lottie, int>(nameof(RepeatCount), -1);

    private readonly long _start = Environment.TickCount64;

    static Lottie()
    {
        AffectsRender<Lottie>(PathProperty, RepeatCountProperty);
    }

    public string? Path
    {
        get => GetValue(PathProperty);
        set => SetValue(PathProperty, value);
    }

    public int RepeatCount
    {
        get => GetValue(RepeatCountProperty);
        set => SetValue(RepeatCountProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 4)
        {
            return;
        }

        var turns = (Environment.TickCount64 - _start) / TurnMilliseconds;
        var running = RepeatCount < 0 || turns < RepeatCount;
        var angle = running ? turns % 1 * 2 * Math.PI : 0;

        var radius = size / 2 - 2;
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(centre + new Vector(Math.Cos(angle), Math.Sin(angle)) * radius, false);
            g.ArcTo(centre + new Vector(Math.Cos(angle + 4.7), Math.Sin(angle + 4.7)) * radius,
                new Size(radius, radius), 0, true, SweepDirection.Clockwise);
            g.EndFigure(false);
        }

        context.DrawGeometry(null, new Pen(Brushes.Gray, 3), geometry);

        if (running && IsEffectivelyVisible)
        {
            TopLevel.GetTopLevel(this)?.RequestAnimationFrame(_ => InvalidateVisual());
        }
    }
}
