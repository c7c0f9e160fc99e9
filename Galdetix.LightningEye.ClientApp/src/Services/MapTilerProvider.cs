/*
 * Builds Mapsui tile layers that fetch 256-pixel PNG map tiles from MapTiler over HTTP in the
 * spherical Mercator grid, in the light or dark style chosen at construction. Downloaded tiles go
 * to a file cache under the machine-wide application-data folder, in one subfolder per style, so
 * each style reuses its own tiles across runs.
 */
using BruTile.Cache;
using BruTile.Predefined;
using BruTile.Web;
using Mapsui.Tiling.Layers;

namespace Galdetix.LightningEye.ClientApp.Services;

public class MapTilerProvider
{
    /// <summary>
    /// Computed once per process and shared by every instance.
    /// </summary>
    private static readonly string CacheBasePath = GetCacheBasePath();

    private readonly MapTilerStyle _style;

    private static string GetCacheBasePath()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(programData, "Galdetix", "Lightning Eye", "cache", "tiles", "map");
    }

    public MapTilerProvider(MapTilerStyle style)
    {
        _style = style;
    }

    /// <summary>
    /// Also used as the tile source name.
    /// </summary>
    public string Name => $"MapTiler {_style}";

    public TileLayer CreateTileLayer(string layerName)
    {
        var urlTemplate = GetTileUrl();
        // Each call creates the folder if it is absent and builds a new FileCache over it;
        // instances with the same style share that folder.
        var persistentCache = CreatePersistentCache();

        var tileSource = new HttpTileSource(
            new GlobalSphericalMercator(),
            urlTemplate,
            name: Name,
            persistentCache: persistentCache
        );

        var tileLayer = new TileLayer(tileSource)
        {
            Name = layerName
        };

        return tileLayer;
    }

    private FileCache CreatePersistentCache()
    {
        var cacheFolder = Path.Combine(CacheBasePath, _style.ToString());
        Directory.CreateDirectory(cacheFolder);

        // Tiles are stored with the png file extension.
        return new FileCache(cacheFolder, "png");
    }

    private string GetTileUrl()
    {
        // Any style other than the two listed falls back to the light map.
        return _style switch
        {
            MapTilerStyle.DataVizLight =>
                "https://api.maptiler.com/maps/dataviz-v4-light/256/{0}/{1}/{2}.png?key=YOUR_MAPTILER_API_KEY",
            MapTilerStyle.DataVizDark =>
                "https://api.maptiler.com/maps/dataviz-v4-dark/256/{0}/{1}/{2}.png?key=YOUR_MAPTILER_API_KEY",
            _ => "https://api.maptiler.com/maps/dataviz-v4-light/256/{0}/{1}/{2}.png?key=YOUR_MAPTILER_API_KEY"
        };
    }
}
