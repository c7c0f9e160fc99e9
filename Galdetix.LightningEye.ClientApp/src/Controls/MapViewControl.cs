using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Rendering;
using Mapsui.Rendering.Skia;

namespace Galdetix.LightningEye.ClientApp.Controls;

/// <summary>
/// The lightning map: Mapsui draws the tiles of the theme's Carto style into a bitmap, and the
/// range rings, the sensor and the map elements are drawn over it. Tiles that cannot be fetched
/// (offline) leave the background, and the rest still draws.
/// </summary>
public class MapViewControl : Control
{
    private const double ResolutionAtZoomZero = 156543.03392804097;

    public static readonly StyledProperty<GeoPosition> MapCenterProperty =
        AvaloniaProperty.Register<MapViewControl, GeoPosition>(nameof(MapCenter));
    public static readonly StyledProperty<int> ZoomLevelProperty =
        AvaloniaProperty.Register<MapViewControl, int>(nameof(ZoomLevel), 9);
    public static readonly StyledProperty<MapTheme> MapThemeProperty =
        AvaloniaProperty.Register<MapViewControl, MapTheme>(nameof(MapTheme));
    public static readonly StyledProperty<ObservableCollection<MapElement>?> ElementsProperty =
        AvaloniaProperty.Register<MapViewControl, ObservableCollection<MapElement>?>(nameof(Elements));
    public static readonly StyledProperty<ObservableCollection<int>?> RangeValuesProperty =
        AvaloniaProperty.Register<MapViewControl, ObservableCollection<int>?>(nameof(RangeValues));
    public static readonly StyledProperty<IBrush?> RangeBorderBrushProperty =
        AvaloniaProperty.Register<MapViewControl, IBrush?>(nameof(RangeBorderBrush), Brushes.SteelBlue);
    public static readonly StyledProperty<IBrush?> RangeOutlineBrushProperty =
        AvaloniaProperty.Register<MapViewControl, IBrush?>(nameof(RangeOutlineBrush), Brushes.White);

    private readonly Map _map = new();
    private readonly MapRenderer _renderer = new();
    private Bitmap? _tiles;
    private bool _renderPending;

    static MapViewControl()
    {
        AffectsRender<MapViewControl>(RangeBorderBrushProperty, RangeOutlineBrushProperty);
    }

    public MapViewControl()
    {
        ClipToBounds = true;
        _map.DataChanged += (_, _) => RequestTileRender();
        SetTileLayer();
    }

    public GeoPosition MapCenter { get => GetValue(MapCenterProperty); set => SetValue(MapCenterProperty, value); }
    public int ZoomLevel { get => GetValue(ZoomLevelProperty); set => SetValue(ZoomLevelProperty, value); }
    public MapTheme MapTheme { get => GetValue(MapThemeProperty); set => SetValue(MapThemeProperty, value); }
    public ObservableCollection<MapElement>? Elements { get => GetValue(ElementsProperty); set => SetValue(ElementsProperty, value); }
    public ObservableCollection<int>? RangeValues { get => GetValue(RangeValuesProperty); set => SetValue(RangeValuesProperty, value); }
    public IBrush? RangeBorderBrush { get => GetValue(RangeBorderBrushProperty); set => SetValue(RangeBorderBrushProperty, value); }
    public IBrush? RangeOutlineBrush { get => GetValue(RangeOutlineBrushProperty); set => SetValue(RangeOutlineBrushProperty, value); }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == MapThemeProperty)
        {
            SetTileLayer();
            UpdateViewport();
        }
        else if (change.Property == MapCenterProperty || change.Property == ZoomLevelProperty || change.Property == BoundsProperty)
        {
            UpdateViewport();
        }
        else if (change.Property == ElementsProperty || change.Property == RangeValuesProperty)
        {
            if (change.OldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= OnCollectionChanged;
            if (change.NewValue is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += OnCollectionChanged;
            if (change.OldValue is IEnumerable<MapElement> oldElements)
                foreach (var element in oldElements) element.PropertyChanged -= OnElementChanged;
            if (change.NewValue is IEnumerable<MapElement> newElements)
                foreach (var element in newElements) element.PropertyChanged += OnElementChanged;
            InvalidateVisual();
        }
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(MapTheme == MapTheme.Dark ? Brushes.Black : Brushes.Gainsboro, new Rect(Bounds.Size));
        if (_tiles != null)
            context.DrawImage(_tiles, new Rect(Bounds.Size));

        var viewport = _map.Navigator.Viewport;
        if (viewport.Resolution <= 0)
            return;

        var center = ToScreen(MapCenter, viewport);
        foreach (var range in RangeValues ?? [])
        {
            var radius = RadiusInPixels(range * 1000.0, viewport);
            context.DrawEllipse(null, new Pen(RangeOutlineBrush, 4), center, radius, radius);
            context.DrawEllipse(null, new Pen(RangeBorderBrush, 2), center, radius, radius);
        }

        foreach (var element in Elements ?? [])
        {
            var brush = new SolidColorBrush(element.Color);
            switch (element)
            {
                case MapCircle circle:
                    var radius = RadiusInPixels(circle.Distance, viewport);
                    context.DrawEllipse(null, new Pen(brush, circle.Thickness), center, radius, radius);
                    break;
                case MapPoint point:
                    context.DrawEllipse(brush, null, ToScreen(point.Position, viewport), point.Size, point.Size);
                    break;
            }
        }

        context.DrawEllipse(RangeBorderBrush, new Pen(RangeOutlineBrush, 2), center, 6, 6);
    }

    /// <summary>
    /// The tile cache needs a writable folder; without one the map draws without tiles.
    /// </summary>
    private void SetTileLayer()
    {
        _map.Layers.ClearAllGroups();
        try
        {
            var style = MapTheme == MapTheme.Dark ? CartoStyle.DarkMatter : CartoStyle.Positron;
            _map.Layers.Add(new CartoProvider(style).CreateTileLayer("Tiles"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }

        _tiles = null;
    }

    private void UpdateViewport()
    {
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        var (x, y) = SphericalMercator.FromLonLat(MapCenter.Longitude, MapCenter.Latitude);
        _map.Navigator.SetSize(Bounds.Width, Bounds.Height);
        _map.Navigator.CenterOnAndZoomTo(new MPoint(x, y), ResolutionAtZoomZero / Math.Pow(2, ZoomLevel));
        _map.RefreshData(_map.Navigator.Viewport);
        RequestTileRender();
        InvalidateVisual();
    }

    /// <summary>
    /// Tiles arrive on fetch threads; the bitmap is redrawn once on the UI thread for a burst of
    /// them.
    /// </summary>
    private void RequestTileRender()
    {
        if (_renderPending)
            return;

        _renderPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            _renderPending = false;
            if (_map.Navigator.Viewport.Width <= 0)
                return;

            using var stream = _renderer.RenderToBitmapStream(_map, 1, RenderFormat.Png, 100);
            stream.Position = 0;
            _tiles = new Bitmap(stream);
            InvalidateVisual();
        }, DispatcherPriority.Background);
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var element in e.OldItems?.OfType<MapElement>() ?? [])
            element.PropertyChanged -= OnElementChanged;
        foreach (var element in e.NewItems?.OfType<MapElement>() ?? [])
            element.PropertyChanged += OnElementChanged;
        Dispatcher.UIThread.Post(InvalidateVisual);
    }

    private void OnElementChanged(object? sender, PropertyChangedEventArgs e) => Dispatcher.UIThread.Post(InvalidateVisual);

    private static Point ToScreen(GeoPosition position, Viewport viewport)
    {
        var (x, y) = SphericalMercator.FromLonLat(position.Longitude, position.Latitude);
        return new Point((x - viewport.CenterX) / viewport.Resolution + viewport.Width / 2,
            (viewport.CenterY - y) / viewport.Resolution + viewport.Height / 2);
    }

    /// <summary>
    /// Mercator stretches distances by 1 / cos(latitude).
    /// </summary>
    private double RadiusInPixels(double meters, Viewport viewport) =>
        meters / Math.Cos(MapCenter.Latitude * Math.PI / 180.0) / viewport.Resolution;
}
