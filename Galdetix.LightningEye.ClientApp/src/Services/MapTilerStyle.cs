namespace Galdetix.LightningEye.ClientApp.Services;

/// <summary>
/// Identifies which MapTiler style variant to use for a Mapsui tile layer.
/// </summary>
public enum MapTilerStyle
{
    /// <summary>
    /// Light and dark variants of the style.
    /// </summary>
    DataVizLight,
    DataVizDark
}
