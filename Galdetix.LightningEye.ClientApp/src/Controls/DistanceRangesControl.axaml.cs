/*
 * Draws distance ranges as concentric rings, each ring nested inside the next larger one, with a
 * diameter scaled to its MaxDistance relative to the largest MaxDistance. Loading the control, or
 * changing Ranges, HoveredRangeIndex or RangeLevels, runs UpdateCircles. UpdateCircles rebuilds
 * every ring, or only recolours the rings from the last rebuild when any range has Min above Max.
 * The hovered ring is filled with a theme brush picked from its alert level.
 */
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Controls;

public partial class DistanceRangesControl : UserControl
{
    private const double BaseSize = 400;
    /// <summary>
    /// Radius of the ring with the largest MaxDistance, so that ring is 400 units across.
    /// </summary>
    private const double MaxRadius = 200;

    public static readonly StyledProperty<IEnumerable<DistanceRange>?> RangesProperty =
        AvaloniaProperty.Register<DistanceRangesControl, IEnumerable<DistanceRange>?>(nameof(Ranges));

    public static readonly StyledProperty<int?> HoveredRangeIndexProperty =
        AvaloniaProperty.Register<DistanceRangesControl, int?>(nameof(HoveredRangeIndex));

    /// <summary>Alert level per range (same order as Ranges), used for the highlight fill.</summary>
    public static readonly StyledProperty<IReadOnlyList<AlertLevel>?> RangeLevelsProperty =
        AvaloniaProperty.Register<DistanceRangesControl, IReadOnlyList<AlertLevel>?>(nameof(RangeLevels));

    public IEnumerable<DistanceRange>? Ranges
    {
        get => GetValue(RangesProperty);
        set => SetValue(RangesProperty, value);
    }

    public int? HoveredRangeIndex
    {
        get => GetValue(HoveredRangeIndexProperty);
        set => SetValue(HoveredRangeIndexProperty, value);
    }

    public IReadOnlyList<AlertLevel>? RangeLevels
    {
        get => GetValue(RangeLevelsProperty);
        set => SetValue(RangeLevelsProperty, value);
    }

    /// <summary>
    /// Maps each range Index to the ring built for it in the last full rebuild, so
    /// UpdateHighlightOnly can recolour rings without rebuilding them.
    /// </summary>
    private readonly Dictionary<int, Border> _rangeBorders = [];

    static DistanceRangesControl()
    {
        // All three properties share one handler, and UpdateCircles decides whether to rebuild or
        // only recolour.
        RangesProperty.Changed.AddClassHandler<DistanceRangesControl>((c, _) => c.UpdateCircles());
        HoveredRangeIndexProperty.Changed.AddClassHandler<DistanceRangesControl>((c, _) => c.UpdateCircles());
        RangeLevelsProperty.Changed.AddClassHandler<DistanceRangesControl>((c, _) => c.UpdateCircles());
    }

    public DistanceRangesControl()
    {
        InitializeComponent();
        // Also builds the rings once the control is loaded, not only when a property changes.
        Loaded += (_, _) => UpdateCircles();
    }

    private void UpdateCircles()
    {
        if (CirclesContainer is null)
            return;

        var ranges = Ranges?.ToList();
        // A null or empty Ranges returns early, so rings already shown stay on screen.
        if (ranges is null || ranges.Count == 0)
            return;

        // Avoid crash when user selects a range while they are still editing (e.g. Min=9, Max=0)
        if (ranges.Any(r => r.MinDistance > r.MaxDistance))
        {
            // Keeps the layout from the last valid set of ranges and only updates which ring is
            // highlighted.
            UpdateHighlightOnly();
            return;
        }

        CirclesContainer.Children.Clear();
        _rangeBorders.Clear();
        // Ascending order lets each ring wrap the smaller one built before it.
        var sorted = ranges.OrderBy(r => r.MaxDistance).ToList();
        int maxMaxDistance = sorted.Max(r => r.MaxDistance);
        // Forcing the divisor to 1 avoids dividing by zero, so if every MaxDistance is 0 each ring
        // gets size 0.
        if (maxMaxDistance <= 0)
            maxMaxDistance = 1;

        Control? prev = null;
        for (int i = 0; i < sorted.Count; i++)
        {
            var range = sorted[i];
            double sizeFraction = (double)range.MaxDistance / maxMaxDistance;
            // For example, MaxDistance 10 with a largest of 40 gives fraction 0.25 and a diameter
            // of 100.
            double size = 2 * sizeFraction * MaxRadius;
            // The innermost label stays centred; other labels move down to the scaled midpoint of
            // their band, e.g. Min 10, Max 20, largest 40 gives 15/40*200 = 75, between the inner
            // radius 50 and the outer radius 100.
            double labelY = i == 0 ? 0 : ((range.MinDistance + range.MaxDistance) / 2.0) / maxMaxDistance * MaxRadius;

            var labelBrush = GetResourceBrush("TextPrimary");
            var text = new TextBlock
            {
                Text = range.Index.ToString(),
                FontSize = 14,
                Foreground = labelBrush,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                RenderTransform = new TranslateTransform(0, labelY)
            };

            var inner = new Grid();
            // Putting the previous, smaller ring inside this ring's grid builds the nesting, and
            // adding the text afterwards draws it on top.
            if (prev is not null)
                inner.Children.Add(prev);
            inner.Children.Add(text);

            // Use levels background so range fill matches the list badge colour
            var brush = HoveredRangeIndex == range.Index
                ? GetHighlightBrushForRange(range.Index)
                : GetResourceBrush("RangeBg");
            var borderBrush = GetResourceBrush("RangeBorder");
            var border = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = brush,
                BorderBrush = borderBrush,
                BorderThickness = new Avalonia.Thickness(4),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = inner
            };
            // Keyed by range Index rather than sorted position; a later range with the same Index
            // replaces the earlier entry.
            _rangeBorders[range.Index] = border;

            prev = border;
        }

        // Only the outermost ring joins the container, because it holds every other ring.
        if (prev is not null)
            CirclesContainer.Children.Add(prev);
    }

    private void UpdateHighlightOnly()
    {
        if (_rangeBorders.Count == 0)
            return;

        foreach (var kvp in _rangeBorders)
        {
            int rangeIndex = kvp.Key;
            var border = kvp.Value;
            border.Background = HoveredRangeIndex == rangeIndex
                ? GetHighlightBrushForRange(rangeIndex)
                : GetResourceBrush("RangeBg");
        }
    }

    private IBrush? GetResourceBrush(string key)
    {
        // Resolves against the current theme variant and returns null when the key is missing or
        // the value is not a brush.
        if (Application.Current?.Resources.TryGetResource(key, ActualThemeVariant, out var value) == true
            && value is IBrush brush)
            return brush;
        return null;
    }

    private IBrush? GetHighlightBrushForRange(int rangeIndex)
    {
        var levels = RangeLevels;
        // RangeLevels is read at Index-1, so Index 1 maps to the first level; e.g. Index 3 with
        // two levels falls back to RangeBg.
        if (levels is null || rangeIndex < 1 || rangeIndex > levels.Count)
            return GetResourceBrush("RangeBg");

        var level = levels[rangeIndex - 1];
        var key = level switch
        {
            AlertLevel.Alert => "TagAlertBg",
            AlertLevel.Warning => "TagWarningBg",
            AlertLevel.Caution => "TagCautionBg",
            AlertLevel.Clear => "TagClearBg",
            _ => "TagClearBg"
        };
        return GetResourceBrush(key);
    }
}
