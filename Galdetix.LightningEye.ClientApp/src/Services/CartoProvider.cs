/*
 * Builds Mapsui tile layers that fetch Carto raster basemap tiles for one chosen style. Downloaded
 * tiles are kept in a per-style folder on disk. CreateTileLayer gets the URL template for the
 * style, makes the folder-backed cache and passes both to a BruTile HTTP tile source.
 */
using BruTile;
using BruTile.Cache;
using BruTile.Predefined;
using BruTile.Web;

using Mapsui.Tiling.Layers;

namespace Galdetix.LightningEye.ClientApp.Services;

public class CartoProvider
{
    private readonly CartoStyle _style;

    /// <summary>
    /// Computed once per process, when the class is first used, and shared by every instance.
    /// </summary>
    private static readonly string CacheBasePath = GetCacheBasePath();

    public CartoProvider(CartoStyle style)
    {
        _style = style;
    }

    public string Name => $"Carto {_style}";

    public TileLayer CreateTileLayer(string layerName)
    {
        var url = GetTileUrl();

        var persistentCache = CreatePersistentCache();

        var tileSource = new HttpTileSource(
            new GlobalSphericalMercator(),
            url,
            persistentCache: persistentCache,
            name: Name
        );

        return new TileLayer(tileSource)
        {
            Name = layerName
        };
    }

    /// <summary>
    /// Each style gets its own subfolder, so tiles of different styles never overwrite each other.
    /// </summary>
    private FileCache CreatePersistentCache()
    {
        // Create a cache directory for this specific provider and style
        var cacheDir = Path.Combine(CacheBasePath, _style.ToString());

        // Does nothing if the folder already exists, so repeated layer creation is harmless.
        Directory.CreateDirectory(cacheDir);

        return new FileCache(cacheDir, "png");
    }

    private string GetTileUrl()
    {
        // Any enum value not listed falls back to the Positron (light) template.
        return _style switch
        {
            CartoStyle.Positron =>
                "https://basemaps.cartocdn.com/light_all/{0}/{1}/{2}.png",
            CartoStyle.DarkMatter =>
                "https://basemaps.cartocdn.com/dark_all/{0}/{1}/{2}.png",
            CartoStyle.Voyager =>
                "https://basemaps.cartocdn.com/rastertiles/voyager/{0}/{1}/{2}.png",
            _ =>
                "https://basemaps.cartocdn.com/light_all/{0}/{1}/{2}.png"
        };
    }

    private static string GetCacheBasePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galdetix", "Lightning Eye",
                            "cache", "MapTiles");
    }
}
