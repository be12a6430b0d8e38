using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace HydroStudio;

/// <summary>
/// A basemap with cadastral overlay layers (DMAPS／LANDSECT) drawn over it: the base layer's tiles
/// first, then each overlay's in order. The base may be null (no basemap under the overlays).
/// </summary>
internal sealed class CadastralOverlayBasemap : ITileBasemap
{
    private readonly List<NlscBasemap> _layers;

    public CadastralOverlayBasemap(ITileBasemap? baseLayer, IEnumerable<NlscBasemap> layers)
    {
        BaseLayer = baseLayer;
        _layers = layers.ToList();
        if (BaseLayer != null) BaseLayer.TileArrived += OnTileArrived;
        foreach (var l in _layers) l.TileArrived += OnTileArrived;
    }

    /// <summary>The basemap under the overlays.</summary>
    public ITileBasemap? BaseLayer { get; }

    public IReadOnlyList<NlscBasemap> Layers => _layers;

    public event System.Action? TileArrived;

    private void OnTileArrived() => TileArrived?.Invoke();

    private IEnumerable<ITileBasemap> All => BaseLayer == null ? _layers : _layers.Prepend(BaseLayer);

    public List<(Point Pos, Vector XAxis, Vector YAxis, BitmapSource Image)> Tiles(Rect view, double metersPerPixel)
    {
        var tiles = new List<(Point, Vector, Vector, BitmapSource)>();
        foreach (var layer in All) tiles.AddRange(layer.Tiles(view, metersPerPixel));
        return tiles;
    }

    public string AttributionText => string.Join("；", All.Select(l => l.AttributionText).Where(t => t.Length > 0).Distinct());

    public bool Offline => All.Any(l => l.Offline);
    public int Downloaded => All.Sum(l => l.Downloaded);
    public int FromCache => All.Sum(l => l.FromCache);
    public int InFlight => All.Sum(l => l.InFlight);
}
