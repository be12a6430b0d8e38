/*
 * Builds the 3D view's extra chrome and bakes terrain surface textures. It adds a colour-bar
 * overlay and a member-inspection panel inside the summary card, plus contour and edge combo boxes
 * and an orthophoto menu on the top bar. Combo selections write ContourStep and EdgeMode, and the
 * orthophoto menu obtains a texture from TacticalOrthoDrapeService and passes it to
 * ApplyOrthoDrape. Surface work converges on RebuildSurfaceTextures, which strips earlier overlay
 * layers and then, per terrain node, bakes base colour, orthophoto and contour lines into one
 * bitmap added as an extra diffuse layer. Camera changes re-check the automatic contour interval
 * and the edge width, deferring rebuilds to background dispatcher work or until the view is
 * visible. _surfaceLayers records what was baked and is read for overlap counts and attribution.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace HydroStudio;

public sealed partial class SceneView
{
    /// <summary>
    /// Initializes 3D overlays that live in the root grid and on summary cards.
    /// </summary>
    private void InitEngine3dHud(Grid rootGrid)
    {
        // Fixed 250x300 overlay anchored to the bottom-left corner of the root grid.
        _colorbar = new QuantColorbarOverlay
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(14, 0, 0, 46),
            Width = 250,
            Height = 300
        };
        // Inserting at the drawer's index puts the colour bar earlier in child order, so the tree
        // drawer, later in the collection, draws over it when both share a cell. Without a drawer
        // the bar is simply appended.
        int insertIdx = _treeDrawerBorder != null ? rootGrid.Children.IndexOf(_treeDrawerBorder) : -1;
        if (insertIdx >= 0)
        {
            rootGrid.Children.Insert(insertIdx, _colorbar);
        }
        else
        {
            rootGrid.Children.Add(_colorbar);
        }

        // The member panel is built only when both summary-card pieces exist. Otherwise none of
        // the _member* fields are assigned here, which is why the text-changed handler checks
        // _memberPanel for null.
        if (_summaryCardBorder != null && _summaryCardText != null)
        {
            // One brush is shared by the axial and DC text blocks.
            SolidColorBrush bodyFg = new(Color.FromRgb(224, 247, 250));
            _memberHead = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(128, 216, 255)),
                FontWeight = FontWeights.Bold,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 310,
                Margin = new Thickness(0, 6, 0, 2)
            };
            _memberAxial = new TextBlock
            {
                Foreground = bodyFg,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 310
            };
            // Fill bar inside the 300-px track below. It is left-aligned and given no Width here,
            // so how much of the track it covers is decided wherever its Width is assigned.
            _memberDcFill = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = 8,
                CornerRadius = new CornerRadius(4)
            };
            _memberDcTrack = new Border
            {
                Width = 300,
                Height = 8,
                Margin = new Thickness(0, 5, 0, 3),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = _memberDcFill
            };
            _memberDcText = new TextBlock
            {
                Foreground = bodyFg,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 310
            };
            // Basis text is smaller and dimmer. It sits in a scroll viewer capped at 150 px, so
            // long text scrolls vertically instead of growing the card.
            _memberBasis = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(144, 168, 190)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 310
            };
            // Starts collapsed. This method never makes it visible.
            _memberPanel = new StackPanel { Visibility = Visibility.Collapsed };
            _memberBasisScroll = new ScrollViewer
            {
                Content = _memberBasis,
                MaxHeight = 150,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // Array order is the panel's top-to-bottom visual order.
            foreach (UIElement child in new UIElement[] { _memberHead, _memberAxial, _memberDcTrack, _memberDcText, _memberBasisScroll })
            {
                _memberPanel.Children.Add(child);
            }
            // Pick card = the hover card's content, re-parented one level (styling untouched).
            _summaryCardBorder.Child = null;
            // The border's child is cleared first because a WPF element can have only one logical
            // parent. _summaryCardText must leave the border before it can be added to the new
            // stack.
            StackPanel pickStack = new();
            pickStack.Children.Add(_summaryCardText);
            pickStack.Children.Add(_memberPanel);
            _summaryCardBorder.Child = pickStack;
            // When the hover text changes and no pick inspection is showing, the member
            // panel collapses, so hover info and pick inspection never stack.
            System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(TextBlock.TextProperty, typeof(TextBlock))
                .AddValueChanged(_summaryCardText, (_, _) =>
                {
                    // This handler only ever collapses the panel. Showing it depends on
                    // _memberPanelShowing being set elsewhere.
                    if (!_memberPanelShowing && _memberPanel != null)
                    {
                        _memberPanel.Visibility = Visibility.Collapsed;
                    }
                });
        }
    }

    // ===================== 3D render extras (contour / shell edges / ortho) =====================

    private void FillEngine3dCombos()
    {
        // Returns early until AddOrthoToolbarButton has created both combos, for example when a
        // language refresh runs first.
        if (_contourCombo == null || _edgeCombo == null)
        {
            return;
        }

        // Clearing Items and setting SelectedIndex raise SelectionChanged. The flag makes those
        // handlers return, so refilling does not write ContourStep or EdgeMode back and trigger a
        // rebake. The finally block resets the flag even if an exception occurs.
        _suppressEngine3dCombo = true;
        try
        {
            // If _contourStep is not in ContourChoices, IndexOf gives -1 and Math.Max falls back
            // to index 0.
            int ci = Math.Max(0, Array.IndexOf(ContourChoices, _contourStep));
            _contourCombo.Items.Clear();
            string cLabel = Engine3dText.ContourLabel();
            foreach (double v in ContourChoices)
            {
                // Label encoding is 0 for off, negative for automatic, and positive for a step in
                // metres. Invariant culture keeps 0.5 as "0.5 m" in every locale.
                _contourCombo.Items.Add(cLabel + ": " + (v == 0 ? Engine3dText.ContourOff()
                    : v < 0 ? Engine3dText.ContourAuto()
                    : v.ToString(CultureInfo.InvariantCulture) + " m"));
            }
            _contourCombo.SelectedIndex = ci;
            _contourCombo.ToolTip = Engine3dText.ContourTip();
            _edgeCombo.Items.Clear();
            string eLabel = Engine3dText.EdgeLabel();
            foreach (string v in new[] { Engine3dText.EdgeOff(), Engine3dText.EdgeStandard(), Engine3dText.EdgeHighContrast() })
            {
                _edgeCombo.Items.Add(eLabel + ": " + v);
            }
            // _edgeMode indexes the three entries directly (0 off, 1 standard, 2 high contrast),
            // matching the handler that writes SelectedIndex back to EdgeMode.
            _edgeCombo.SelectedIndex = _edgeMode;
            _edgeCombo.ToolTip = Engine3dText.EdgeTip();
        }
        finally
        {
            _suppressEngine3dCombo = false;
        }
    }

    /// <summary>
    /// Adds three controls to topBar in this order: contour combo, edge combo, ortho button.
    /// </summary>
    private void AddOrthoToolbarButton(Panel topBar)
    {
        _contourCombo = new ComboBox
        {
            Height = 26,
            FontSize = 11.5,
            Margin = new Thickness(4, 0, 2, 0),
            MinWidth = 120
        };
        _edgeCombo = new ComboBox
        {
            Height = 26,
            FontSize = 11.5,
            Margin = new Thickness(2, 0, 4, 0),
            MinWidth = 120
        };
        // Filled before the handlers are attached, so the initial selection triggers no rebake.
        FillEngine3dCombos();
        _contourCombo.SelectionChanged += (_, _) =>
        {
            if (_suppressEngine3dCombo || _contourCombo.SelectedIndex < 0)
            {
                return;
            }

            // The ContourStep setter rebakes surface textures immediately.
            ContourStep = ContourChoices[_contourCombo.SelectedIndex];
        };
        _edgeCombo.SelectionChanged += (_, _) =>
        {
            if (_suppressEngine3dCombo || _edgeCombo.SelectedIndex < 0)
            {
                return;
            }

            EdgeMode = _edgeCombo.SelectedIndex;
        };
        topBar.Children.Add(_contourCombo);
        topBar.Children.Add(_edgeCombo);

        _orthoBtn = MakeTacticalButton(Engine3dText.OrthoToggle(), Engine3dText.OrthoTip);
        // A fresh menu is built on every click, so the Clear item's enabled state reflects the
        // current OrthoDrape.
        _orthoBtn.Click += (_, _) =>
        {
            ContextMenu menu = new() { PlacementTarget = _orthoBtn };
            MenuItem loadLocal = new() { Header = Engine3dText.OrthoLoadLocal };
            loadLocal.Click += (_, _) => PromptLoadLocalOrtho();
            MenuItem loadNlsc = new() { Header = Engine3dText.OrthoLoadNlsc };
            // The returned DrapeResult is discarded. ApplyNlscOrthoAsync reports status itself.
            loadNlsc.Click += async (_, _) => await ApplyNlscOrthoAsync();
            MenuItem loadNlscCadastral = new() { Header = Engine3dText.OrthoLoadNlscCadastral };
            loadNlscCadastral.Click += async (_, _) => await ApplyNlscOrthoAsync(cadastral: true);
            MenuItem clear = new() { Header = Engine3dText.OrthoClear, IsEnabled = OrthoDrape != null };
            clear.Click += (_, _) => ClearOrthoDrape();
            menu.Items.Add(loadLocal);
            menu.Items.Add(loadNlsc);
            menu.Items.Add(loadNlscCadastral);
            menu.Items.Add(clear);
            menu.IsOpen = true;
        };
        topBar.Children.Add(_orthoBtn);
    }

    /// <summary>
    /// Re-reads localized strings for the button and combos. The colour bar is invalidated so it
    /// redraws its own text.
    /// </summary>
    private void RefreshEngine3dLanguage()
    {
        if (_orthoBtn != null)
        {
            _orthoBtn.Content = Engine3dText.OrthoToggle();
            _orthoBtn.ToolTip = Engine3dText.OrthoTip;
        }

        FillEngine3dCombos();
        _colorbar?.InvalidateVisual();
    }

    private void PromptLoadLocalOrtho()
    {
        Microsoft.Win32.OpenFileDialog dlg = new()
        {
            Title = Engine3dText.OrthoLoadLocal,
            Filter = Engine3dText.OrthoFileFilter
        };
        // Any result other than true, including cancel, leaves the scene unchanged.
        if (UiFileDialogs.Show(dlg) != true)
        {
            return;
        }

        MainWindow mw = Window.GetWindow(this) as MainWindow;
        try
        {
            // Only IO, access and invalid-data exceptions are caught and shown as a danger status.
            // Any other exception propagates.
            TacticalOrthoDrapeService.OrthoDrapeTexture tex = TacticalOrthoDrapeService.LoadFromLocalGeoreferencedImage(dlg.FileName, MapProjection.Code);
            // The count is the number of baked terrain nodes overlapping the image. Zero means
            // ApplyOrthoDrape discarded it, which is reported as a warning.
            int applied = ApplyOrthoDrape(tex);
            mw?.SetStatus(applied > 0
                    ? Engine3dText.OrthoApplied(tex.WidthPx, tex.HeightPx, tex.AttributionText)
                    : Engine3dText.OrthoNoOverlap,
                applied > 0 ? Theme.Success : Theme.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            mw?.SetStatus(ex.Message, Theme.Danger);
        }
    }

    /// <summary>
    /// Loads NLSC basemap tiles over the current terrain world extent and applies them as an
    /// orthophoto drape. <paramref name="cacheRoot"/> overrides the tile cache path.
    /// </summary>
    internal async Task<TacticalOrthoDrapeService.DrapeResult> ApplyNlscOrthoAsync(
        string layer = "PHOTO3826",
        string cacheRoot = null, bool cadastral = false)
    {
        MainWindow mw = Window.GetWindow(this) as MainWindow;
        // Without a terrain envelope of positive area there is nothing to request tiles for. The
        // result then carries only the no-overlap message and no texture.
        if (!TryGetTerrainWorldBounds(out (double MinX, double MaxX, double MinY, double MaxY) worldBounds))
        {
            mw?.SetStatus(Engine3dText.OrthoNoOverlap, Theme.Warning);
            return new TacticalOrthoDrapeService.DrapeResult { Message = Engine3dText.OrthoNoOverlap };
        }

        TacticalOrthoDrapeService.DrapeResult result = await TacticalOrthoDrapeService.BuildFromNlscBasemapAsync(worldBounds, layer, cacheRoot,
            cadastralOverlay: cadastral);
        if (result.Texture != null)
        {
            // The overlap count is ignored here. Success is judged only by whether a texture came
            // back.
            _ = ApplyOrthoDrape(result.Texture);
        }

        // On success, a non-empty service message is appended after " | ". On failure, the service
        // message is the entire status.
        string msg = result.Texture != null
            ? Engine3dText.OrthoApplied(result.Texture.WidthPx, result.Texture.HeightPx, result.Texture.AttributionText)
              + (result.Message.Length > 0 ? " | " + result.Message : "")
            : result.Message;
        mw?.SetStatus(msg, result.Texture != null ? Theme.Success : Theme.Warning);
        return result;
    }

    /// <summary>World XY envelope of the terrain nodes, shifted back by <c>_center</c>.</summary>
    internal bool TryGetTerrainWorldBounds(
        out (double MinX, double MaxX, double MinY, double MaxY) w)
    {
        // Extremes start inverted so the first point sets both. With no terrain points they stay
        // inverted and the method returns false.
        double minX = double.MaxValue;
        double maxX = double.MinValue;
        double minY = double.MaxValue;
        double maxY = double.MinValue;
        foreach (NodeRt nd in _nodes.Where(IsTerrainNode))
        {
            Matrix3D t = nd.Model.Transform.Value;
            foreach (Point3D b in nd.Base)
            {
                Point3D p = t.Transform(b);     // Base is already _center-centered
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }
        }

        // _center is added back because node coordinates are centred on it. For example, local x
        // of -50..50 with _center.X = 1000 gives 950..1050.
        w = (minX + _center.X, maxX + _center.X, minY + _center.Y, maxY + _center.Y);
        // Requires positive extent on both axes, so a single point or a straight line fails.
        return maxX > minX && maxY > minY;
    }

    /// <summary>
    /// A terrain node is one classified as Base or RouteEnclave. Here classification varies only
    /// with the node name, the other two arguments being fixed.
    /// </summary>
    private static bool IsTerrainNode(NodeRt nd) =>
        TacticalBinarySceneCodec.ClassifyNode(nd.Name, 1.0, false).Kind
            is TacticalBinarySceneCodec.TacticalMaterialKind.Base
            or TacticalBinarySceneCodec.TacticalMaterialKind.RouteEnclave;

    // ===================== ⓫ 等高线 / 正射影像（烘焙进地形纹理） =====================

    internal double ContourStep
    {
        get => _contourStep;
        set
        {
            // The setter always rebakes, even when the value is unchanged.
            _contourStep = value;
            RebuildSurfaceTextures();
        }
    }

    /// <summary>每 N 条主加粗（固定步长下 = N 倍步长）。</summary>
    internal int ContourIndexEvery { get; } = 5;

    /// <summary>当前烘焙间隔：固定模式=设定步长；自动=按相机距离→屏幕像素尺度 LOD。</summary>
    internal double CurrentContourInterval()
    {
        // A non-negative step, including 0 for off, is returned as is. RebuildSurfaceTextures
        // skips contours when it is 0.
        if (_contourStep >= 0)
        {
            return _contourStep;
        }

        // Half the field of view in radians. worldPerPx is the visible height at camera distance
        // divided by the pixel height, with 540 used while ActualHeight is still 0.
        double halfFov = (_cam.FieldOfView * Math.PI) / 360.0;
        double worldPerPx = (2.0 * _distance * Math.Tan(halfFov))
                            / Math.Max(1.0, ActualHeight > 0 ? ActualHeight : 540.0);
        // The interval must be at least a sixtieth of the scene height span and at least 2.5 px on
        // screen. Example: FOV 45, distance 1000, height 540 gives tan(22.5°)≈0.414, visible ≈828,
        // ≈1.53 per px, so ≈3.83; with a 120 height span (2), want is 3.83 and 5 is chosen.
        double want = Math.Max(_sceneHeightSpan / 60.0, worldPerPx * 2.5);
        foreach (double lod in new[] { 0.5, 1, 2, 5, 10, 20, 50 })
        {
            if (lod >= want)
            {
                return lod;
            }
        }

        // Wants above 50 get 100, so the automatic interval is never 0.
        return 100.0;
    }

    private void OnCameraChangedForContours(object sender, EventArgs e)
    {
        // A rebuild is already deferred until the view is shown.
        if (_engine3dRebuildPending)
        {
            return; // 等显示后一次性重建
        }

        if (!IsVisible)
        {   // 不可见时相机/窗口仍可变：记下延期项，显示后按当前视口重建
            // The deferral is marked only when something would change: either the automatic
            // interval has left its baked value or edge prisms exist.
            if (_nodes.Count > 0 && ((_contourStep < 0
                        && Math.Abs(CurrentContourInterval() - _bakedInterval) > 1e-9)
                    || (_edgeMode != 0 && _edgeCache.Count > 0)))
            {
                _engine3dRebuildPending = true;
            }

            return;
        }
        // Edges are rebuilt when the wanted width differs from the current width by 30% or more.
        // With _edgeWidth 2, a wanted 2.5 (ratio 1.25) is kept and a wanted 3 (ratio 1.5)
        // rebuilds. The negated form also rebuilds when the ratio is NaN.
        if (_edgeMode != 0 && _edgeCache.Count > 0 && !_edgeRebuildQueued)
        {
            double wanted = WantedEdgeWidth();
            if (!(Math.Abs((wanted / _edgeWidth) - 1.0) < 0.3))
            {
                // The queued flag coalesces bursts of camera events into one background rebuild.
                _edgeRebuildQueued = true;
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    _edgeRebuildQueued = false;
                    BuildEdgePrisms();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        // A fixed step does not depend on the camera, so only automatic mode rebakes here.
        if (_contourStep >= 0 || _surfaceRebuildQueued || _nodes.Count == 0)
        {
            return;
        }

        // LOD values come from a discrete list, so an unchanged bucket compares equal and skips
        // the bake.
        if (Math.Abs(CurrentContourInterval() - _bakedInterval) < 1e-9)
        {
            return;
        }

        // Background priority lets input and rendering run before the costly rebake.
        _surfaceRebuildQueued = true;
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            _surfaceRebuildQueued = false;
            RebuildSurfaceTextures();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Applies (or clears when null) an orthophoto overlay. Only drapes on terrain nodes whose
    /// world XY bounds overlap the texture's; per node it is baked INTO the terrain texture
    /// (orthophoto base + contour lines in world planimetry), off-extent areas keep the
    /// base colour. <paramref name="blend"/> 0..1.
    /// </summary>
    internal int ApplyOrthoDrape(TacticalOrthoDrapeService.OrthoDrapeTexture tex, double blend = 1.0)
    {
        OrthoDrape = tex;
        // Blend is clamped, so 1.5 becomes 1 and -0.2 becomes 0.
        _orthoBlend = Math.Clamp(blend, 0, 1);
        RebuildSurfaceTextures();
        // Counts baked nodes whose recorded bounds strictly overlap the texture bounds. Boxes that
        // only touch at an edge do not count.
        int applied = tex == null ? 0 : _surfaceLayers.Count(kv =>
        {
            (double MinX, double MaxX, double MinY, double MaxY) nb = kv.Value.Bounds;
            return nb.MinX < tex.WorldBounds.MaxX && tex.WorldBounds.MinX < nb.MaxX
                && nb.MinY < tex.WorldBounds.MaxY && tex.WorldBounds.MinY < nb.MaxY;
        });
        if (applied == 0)
        {
            OrthoDrape = null;       // 未烘焙任何节点：不保留孤立影像
        }

        // Attribution follows the drape that survived. It is cleared when the image was discarded.
        _colorbar?.SetAttribution(OrthoDrape?.AttributionText);
        return applied;
    }

    internal void ClearOrthoDrape()
    {
        // Unlike ApplyOrthoDrape(null), this leaves _orthoBlend untouched.
        OrthoDrape = null;
        RebuildSurfaceTextures();
        _colorbar?.SetAttribution(null);
    }

    /// <summary>
    /// Strict comparisons, so boxes sharing only an edge are not overlapping.
    /// </summary>
    private static bool Overlaps(
        (double MinX, double MaxX, double MinY, double MaxY) a,
        (double MinX, double MaxX, double MinY, double MaxY) b) =>
        a.MinX < b.MaxX && b.MinX < a.MaxX && a.MinY < b.MaxY && b.MinY < a.MaxY;

    // 所有烘焙纹理 = 覆盖层材质 → 等高线开关即重烘；每节点只替换自己的覆盖层。
    private void RemoveSurfaceLayers()
    {
        // Each entry remembers the group it was inserted into, so exactly that layer is removed.
        // Texture coordinates are reset along with it.
        foreach ((NodeRt nd, (MaterialGroup Group, DiffuseMaterial Layer, BitmapSource Texture, (double MinX, double MaxX, double MinY, double MaxY) Bounds) v) in _surfaceLayers)
        {
            _ = v.Group.Children.Remove(v.Layer);
            nd.Mesh.TextureCoordinates = null;
        }

        // Cleared after the loop because changing a dictionary while enumerating it throws.
        _surfaceLayers.Clear();
    }

    /// <summary>Rebakes the base colour + orthophoto + contour surface texture on every
    /// terrain node (world-planimetry raster stretched over the x/y bounds).</summary>
    internal void RebuildSurfaceTextures()
    {
        // Removing old layers first keeps layers from piling up across rebuilds.
        RemoveSurfaceLayers();
        double interval = CurrentContourInterval();
        // Stored so the camera handler can tell whether the automatic interval has moved.
        _bakedInterval = interval;
        TacticalOrthoDrapeService.OrthoDrapeTexture tex = OrthoDrape;

        // Nothing to bake when there is no drape and contours are off. Automatic mode never
        // reaches here because its minimum is 0.5.
        if (tex == null && interval <= 0)
        {
            _colorbar?.SetAttribution(null);
            return;
        }

        foreach (NodeRt nd in _nodes.Where(IsTerrainNode))
        {
            Matrix3D nodeXform = nd.Model.Transform.Value;
            // Uses current vertex positions (Cur), whereas TryGetTerrainWorldBounds uses Base.
            Point3D[] world = new Point3D[nd.Cur.Length];
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            for (int i = 0; i < world.Length; i++)
            {
                Point3D p = nodeXform.Transform(nd.Cur[i]);
                // Z is shifted too, so contours are drawn against real elevations.
                world[i] = new Point3D(p.X + _center.X, p.Y + _center.Y, p.Z + _center.Z);
                minX = Math.Min(minX, world[i].X);
                maxX = Math.Max(maxX, world[i].X);
                minY = Math.Min(minY, world[i].Y);
                maxY = Math.Max(maxY, world[i].Y);
            }
            // Nodes with a degenerate footprint are skipped and get no layer.
            if (maxX <= minX || maxY <= minY)
            {
                continue;
            }

            double maxSpan = Math.Max(maxX - minX, maxY - minY);
            // The longer side gets 2048 px and the shorter side is proportional, with a minimum of
            // 16. A 1000x250 footprint gives 2048x512; 1000x5 rounds to 10 and is raised to 16.
            int w = (int)Math.Clamp(Math.Round((maxX - minX) / maxSpan * 2048), 16, 2048);
            int h = (int)Math.Clamp(Math.Round((maxY - minY) / maxSpan * 2048), 16, 2048);
            // World-to-pixel scales per axis. They differ when clamping distorts the aspect ratio.
            double sx = w / (maxX - minX);
            double sy = h / (maxY - minY);
            // Uses the first solid-colour diffuse brush in the node's material, falling back to
            // RGB 74,106,70.
            Color baseColor = nd.Mat.Children.OfType<DiffuseMaterial>().Select(d => d.Brush)
                .OfType<SolidColorBrush>().Select(b => b.Color).FirstOrDefault(Color.FromRgb(74, 106, 70));

            DrawingVisual dv = new();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // The colour is rebuilt from RGB only, so the base fill is opaque.
                dc.DrawRectangle(new SolidColorBrush(
                    Color.FromRgb(baseColor.R, baseColor.G, baseColor.B)), null, new Rect(0, 0, w, h));
                // 正射影像作底图。
                if (tex != null && Overlaps((minX, maxX, minY, maxY), tex.WorldBounds))
                {
                    (double MinX, double MaxX, double MinY, double MaxY) = tex.WorldBounds;
                    // The orthophoto is drawn at _orthoBlend opacity over the base colour.
                    dc.PushOpacity(_orthoBlend);
                    // Y flips because bitmap row 0 is world maxY. Example: node 0..1000 on both
                    // axes at 2048 px (sx = 2.048) and texture x 500..1500, y 200..800 gives the
                    // rect (1024, 409.6, 2048, 1228.8), with the overhang clipped.
                    dc.DrawImage(tex.Image, new Rect(
                        (MinX - minX) * sx, (maxY - MaxY) * sy,
                        (MaxX - MinX) * sx, (MaxY - MinY) * sy));
                    dc.Pop();
                }
                if (interval > 0)
                {
                    // Passing minX, maxY, sx and sy lets contours use the same world-to-pixel
                    // mapping as the orthophoto.
                    DrawContours(dc, nd, world, interval, minX, maxY, sx, sy, w);
                }
            }
            // At 96 dpi, pixels equal device-independent units, so the drawing coordinates map
            // one-to-one.
            RenderTargetBitmap bmp = new(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            // Freezing makes the bitmap immutable once rendered.
            bmp.Freeze();

            PointCollection coords = new(world.Length);
            foreach (Point3D wp in world)
            {
                // UVs use the same flip, with (0,0) at (minX, maxY). For a node spanning 0..1000,
                // vertex (250, 750) maps to (0.25, 0.25).
                coords.Add(new Point((wp.X - minX) / (maxX - minX), (maxY - wp.Y) / (maxY - minY)));
            }

            nd.Mesh.TextureCoordinates = coords;
            // An absolute 0..1 viewport with Fill and no tiling maps the whole bitmap onto the
            // unit UV square.
            ImageBrush paint = new(bmp)
            {
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, 1, 1),
                TileMode = TileMode.None,
                Stretch = Stretch.Fill
            };
            DiffuseMaterial layer = new(paint);
            // Inserted at position 1, after the first existing child, or at 0 when the group is
            // empty.
            nd.Mat.Children.Insert(Math.Min(1, nd.Mat.Children.Count), layer);
            // Keyed by node, so a node holds one layer. The stored bounds feed overlap counting
            // and attribution.
            _surfaceLayers[nd] = (nd.Mat, layer, bmp, (minX, maxX, minY, maxY));
        }
        // Attribution is shown only if at least one baked node overlaps the drape.
        _colorbar?.SetAttribution(tex != null && _surfaceLayers.Values.Any(
            v => Overlaps(v.Bounds, tex.WorldBounds)) ? tex.AttributionText : null);
    }
}
