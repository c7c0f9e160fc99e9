namespace Galdetix.LightningEye.ClientApp.Services;

/// <summary>
/// Identifies which CARTO basemap style variant to use for a Mapsui tile layer.
/// </summary>
public enum CartoStyle
{
    /// <summary>
    /// Positron is the light style, DarkMatter the dark style, and Voyager a coloured style.
    /// </summary>
    Positron,
    DarkMatter,
    Voyager
}
