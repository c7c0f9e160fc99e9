/*
 * Formats an Avalonia Color as an uppercase hex string, either #AARRGGBB or #RRGGBB, two digits
 * per channel.
 */
using Avalonia.Media;

namespace Galdetix.LightningEye.SharedUI.Helpers;

public static class ColorExtensions
{
    public static string ToHex(this Color color) 
        => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    
    public static string ToHexWithoutAlpha(this Color color)
        => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}
