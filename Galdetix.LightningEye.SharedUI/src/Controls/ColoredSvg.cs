/*
 * Recolours an SVG image by applying a stylesheet. Whenever Fill or UseStrokeOnly changes, one
 * static handler rebuilds a rule from the brush colour without alpha, or clears it when Fill is
 * null.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Galdetix.LightningEye.SharedUI.Helpers;

namespace Galdetix.LightningEye.SharedUI.Controls;

public class ColoredSvg : Avalonia.Svg.Skia.Svg
{
    public static readonly StyledProperty<SolidColorBrush?> FillProperty =
        AvaloniaProperty.Register<ColoredSvg, SolidColorBrush?>(nameof(Fill));

    public SolidColorBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public static readonly StyledProperty<bool> UseStrokeOnlyProperty =
        AvaloniaProperty.Register<ColoredSvg, bool>(nameof(UseStrokeOnly));

    public bool UseStrokeOnly
    {
        get => GetValue(UseStrokeOnlyProperty);
        set => SetValue(UseStrokeOnlyProperty, value);
    }

    static ColoredSvg()
    {
        FillProperty.Changed.AddClassHandler<ColoredSvg>(OnPropertiesChanged);
        UseStrokeOnlyProperty.Changed.AddClassHandler<ColoredSvg>(OnPropertiesChanged);
    }
    
    public ColoredSvg(Uri uri) : base(uri)
    {
    }

    public ColoredSvg(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }
    
    /// <summary>
    /// Both properties route here, so the stylesheet always reflects the current pair of values no
    /// matter which one changed.
    /// </summary>
    private static void OnPropertiesChanged(ColoredSvg me, AvaloniaPropertyChangedEventArgs args)
    {
        if (me.Fill is { } brush)
        {
            var hex = brush.Color.ToHexWithoutAlpha();
            if(me.UseStrokeOnly)
            {
                // In stroke-only mode, shapes lose their fill and only their outlines take the
                // colour.
                SetCurrentCss(me, "* {fill: none; stroke: " + hex + ";}");
            }
            else
            {
                SetCurrentCss(me, $"* {{fill: {hex}; stroke: {hex};}}");
            }
        }
        else
        {
            // A null Fill removes the override, and the SVG falls back to its own colours.
            SetCurrentCss(me, "");
        }
    }
}
