using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace HydroStudio;

/// <summary>
/// The view's state and its construction: viewport, orbit camera, lights, overlays, and the
/// clip plane that the other SceneView pieces read and write.
/// </summary>
public sealed partial class SceneView : Border
{
    // ---- viewport, camera and scene graph ----
    private readonly Viewport3D _vp = new() { ClipToBounds = true };
    private readonly PerspectiveCamera _cam = new() { FieldOfView = 45, UpDirection = new Vector3D(0, 0, 1) };
    private readonly ModelVisual3D _root = new();
    private readonly ModelVisual3D _base = new();
    private readonly ModelVisual3D _arrows = new();
    private readonly ModelVisual3D _cap = new();
    private readonly ModelVisual3D _edgeVisual = new();
    private readonly ScaleTransform3D _exag = new(1, 1, 1);
    private readonly TextBlock _empty = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        MaxWidth = 560,
        FontSize = 13,
        IsHitTestVisible = false
    };
    private readonly TriadOverlay _triad = new()
    {
        Width = 96, Height = 96,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 10, 10),
        IsHitTestVisible = false
    };
    private readonly TacticalBackdropOverlay _tacticalBackdrop = new();

    private readonly List<NodeRt> _nodes = new();
    private readonly List<StratumRt> _strata = new();
    private NodeRt? _terr;
    private NodeRt? _picked;
    private EmissiveMaterial? _glow;
    private int _coreNodeCount;
    private readonly List<ModelVisual3D> _bimVisuals = new();
    private readonly List<TacticalBimAlignAndClashManager.ImportedBimResult> _importedBimModels = new();
    private Point3D? _lockedWorldOriginOverride;

    // ---- orbit camera ----
    private Point3D _center;
    private Point3D _target;
    private double _azimuth = -55, _elevation = 32, _radius = 10, _distance = 58;
    private double _sceneHeightSpan = 1, _minGroundRelZ;
    private bool _allowUndergroundCamera;
    private Point _last, _down;
    private bool _rotating, _panning;
    private NavigationHabitMode _navHabit;
    private DispatcherTimer? _flyAnimTimer;
    private int _bookmarkCycleIdx;
    private SceneView? _syncPeer;
    private bool _suppressSyncCallback;

    // ---- display state ----
    private bool _showArrows = true;
    private bool _lockWhiteCanvas;
    private Int32Collection? _arrowIdx;
    private double _sz1;
    private ClipAxis _clipAxis;
    private double _clipPos = 0.5;
    private bool _clipFlip;
    private Func<Point3D, double>? _clipPlane;

    /// <summary>Cut-face pieces (strata bands, wall quads, fan triangles) built by the last cap.</summary>
    internal int CapQuads { get; private set; }

    // ---- HUD ----
    private TextBlock? _summaryCardText;
    private Border? _summaryCardBorder;
    private bool _measureArmed;
    private readonly List<Point3D> _measurePts = new();
    private readonly Dictionary<string, string> _intrinsicDiffNotes = new(StringComparer.Ordinal);
    private int _tacticalOverlayIndex;
    private ComboBox? _overlayModeCombo;
    private bool _suppressOverlayComboSync;
    private Button? _treeToggleBtn, _reviewerModeBtn, _homeBtn, _focusBtn, _navHabitPillBtn, _orthoBtn;
    private StackPanel? _treeItemsHost;
    private Border? _treeDrawerBorder, _reviewerRemoteBar;
    private bool _reviewerLargeFontMode;
    private string? _isolatedFolderOrName;
    private readonly List<(TextBlock Label, Button Isolate, string Folder, int Count)> _treeHeaders = new();
    private readonly List<MenuItem> _treeHotSwapItems = new();
    private readonly List<(Button Button, string Label)> _treeNodeButtons = new();
    private readonly List<(Button Button, Func<string> Label)> _remoteButtons = new();
    private bool _fpsProbeActive;
    private int _fpsProbeFrames;
    private DateTime _fpsProbeStartUtc;
    private bool _tierChangedHooked, _cameraHooked, _visibilityHooked;

    // ---- member card ----
    private QuantColorbarOverlay? _colorbar;
    private StackPanel? _memberPanel;
    private TextBlock? _memberHead, _memberAxial, _memberDcText, _memberBasis;
    private Border? _memberDcFill, _memberDcTrack;
    private ScrollViewer? _memberBasisScroll;
    private bool _memberPanelShowing;

    // ---- Engine 3D layers: contours, crease edges, ortho, water depth, fields ----
    private const int MaxCreaseEdges = 60000;
    private ComboBox? _contourCombo, _edgeCombo;
    private bool _suppressEngine3dCombo;
    private double _contourStep = -1;
    private double _bakedInterval;
    private int _edgeMode = 1;
    private double _edgeWidth;
    private readonly List<(NodeRt Node, List<(Point3D, Point3D)> Edges)> _edgeCache = new();
    private bool _edgeRebuildQueued, _surfaceRebuildQueued, _engine3dRebuildPending;
    private double _orthoBlend = 1.0;
    private readonly Dictionary<NodeRt, (MaterialGroup Group, DiffuseMaterial Layer, BitmapSource Texture,
        (double MinX, double MaxX, double MinY, double MaxY) Bounds)> _surfaceLayers = new();
    private readonly Dictionary<NodeRt, (MaterialGroup Group, DiffuseMaterial Original, int Index, DiffuseMaterial Replacement)> _waterLayers = new();
    private readonly Dictionary<NodeRt, (MaterialGroup Group, DiffuseMaterial Rep, List<Material> Saved)> _fieldLayers = new();
    private readonly List<NodeRt> _fieldRaised = new();

    /// <summary>Raised with the node name when a node is picked in the view or in the tree.</summary>
    public event Action<string>? Picked;

    public SceneView()
    {
        Animations = new List<AnimRt>();
        _vp.Camera = _cam;
        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(96, 102, 110)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(205, 205, 200), new Vector3D(-0.45, -0.6, -1)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(80, 86, 96), new Vector3D(0.5, 0.45, -0.35)));
        _vp.Children.Add(new ModelVisual3D { Content = lights });
        // Vertical exaggeration scales the whole scene about the ground plane (local Z = 0).
        _root.Transform = _exag;
        _vp.Children.Add(_root);

        var rootGrid = new Grid();
        rootGrid.Children.Add(_vp);
        rootGrid.Children.Add(_empty);
        rootGrid.Children.Add(_triad);
        Child = rootGrid;

        MouseDown += OnSceneMouseDown;
        MouseUp += OnSceneMouseUp;
        MouseMove += OnMouseMove;
        MouseWheel += OnSceneMouseWheel;

        InitTacticalDualHost(rootGrid);
        _empty.Text = SceneViewText.EmptyScene;
        RefreshTheme();
        UpdateCamera();
    }

    /// <summary>Per-load reset after the nodes are built: drop the old pick and re-apply the clip.</summary>
    private void AfterLoad()
    {
        _picked = null;
        _glow = null;
        _arrowIdx = null;
        if (_clipAxis != ClipAxis.None) ApplyClip();
        else BuildCap();
    }

    /// <summary>
    /// Sets an axis clip. <paramref name="pos"/> is the 0..1 fraction of the scene extent along the
    /// axis; the part below it is kept, or above it when <paramref name="flip"/> is set.
    /// </summary>
    public void SetClip(ClipAxis axis, double pos = 0.5, bool flip = false)
    {
        _clipAxis = axis;
        _clipPos = pos;
        _clipFlip = flip;
        _clipPlane = null;
        ApplyClip();
    }

    /// <summary>
    /// Clips the scene with a vertical plane through the centroid of the first node named (or
    /// containing) <paramref name="name"/>: along its long plan axis (its centreline) when
    /// <paramref name="alongCenterline"/> is set, else across it. False when no such node exists.
    /// </summary>
    internal bool SetClipAlongElement(string name, bool alongCenterline, bool flip)
    {
        var nd = _nodes.FirstOrDefault(n => n.Name == name)
                 ?? _nodes.FirstOrDefault(n => n.Name.Contains(name, StringComparison.Ordinal));
        if (nd is null || nd.Cur.Length < 2) return false;
        var xf = nd.Model.Transform.Value;
        var w = nd.Cur.Select(p => xf.Transform(p)).ToArray();
        double cx = w.Average(p => p.X), cy = w.Average(p => p.Y);
        double sxx = w.Sum(p => (p.X - cx) * (p.X - cx));
        double syy = w.Sum(p => (p.Y - cy) * (p.Y - cy));
        double sxy = w.Sum(p => (p.X - cx) * (p.Y - cy));
        // Principal plan direction of the vertices: the long axis of a wall or quad.
        double th = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        double nx = alongCenterline ? -Math.Sin(th) : Math.Cos(th);
        double ny = alongCenterline ? Math.Cos(th) : Math.Sin(th);
        double s = flip ? -1 : 1;
        _clipAxis = ClipAxis.ElementAligned;
        _clipFlip = flip;
        _clipPlane = p => s * ((p.X - cx) * nx + (p.Y - cy) * ny);
        ApplyClip();
        return nd.Cuts is { Count: > 0 };
    }

    /// <summary>Signed distance of the active clip plane (kept side positive), or null with no clip.</summary>
    private Func<Point3D, double>? ClipFunction()
    {
        if (_clipAxis == ClipAxis.None || _nodes.Count == 0) return null;
        if (_clipAxis == ClipAxis.ElementAligned) return _clipPlane;
        var axis = _clipAxis;
        double Coord(Point3D p) => axis == ClipAxis.X ? p.X : axis == ClipAxis.Y ? p.Y : p.Z;
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (var nd in _nodes)
        {
            var xf = nd.Model.Transform.Value;
            foreach (var p in nd.Cur)
            {
                double v = Coord(xf.Transform(p));
                lo = Math.Min(lo, v); hi = Math.Max(hi, v);
            }
        }
        if (!(hi >= lo)) return null;
        double cut = lo + (hi - lo) * Math.Clamp(_clipPos, 0, 1);
        double s = _clipFlip ? -1 : 1;
        return p => s * (cut - Coord(p));
    }

    /// <summary>Re-clips every node, the flow arrows and the cut caps against the active plane.</summary>
    private void ApplyClip()
    {
        var d = ClipFunction();
        foreach (var nd in _nodes)
        {
            if (nd.OrigIdx is null) continue;
            var tc = nd.Mesh.TextureCoordinates;
            if (d is null)
            {
                nd.Cuts = null;
                nd.CapSegs = null;
                SetPositions(nd, nd.Cur);
                nd.Mesh.TriangleIndices = nd.OrigIdx;
            }
            else
            {
                var xf = nd.Model.Transform.Value;
                var r = Clip(nd.Cur, nd.OrigIdx, p => d(xf.Transform(p)), true);
                nd.Cuts = r.Cuts;
                nd.CapSegs = r.Segs;
                SetPositions(nd, nd.Cur);
                nd.Mesh.TriangleIndices = r.I;
            }
            // Texture coordinates follow the cut vertices with the same edge parameter.
            if (tc is { Count: > 0 } && tc.Count >= nd.Cur.Length)
            {
                var uv = new PointCollection(nd.Cur.Length + (nd.Cuts?.Count ?? 0));
                for (int i = 0; i < nd.Cur.Length; i++) uv.Add(tc[i]);
                if (nd.Cuts is { } cuts)
                    foreach (var (a, b, t) in cuts) uv.Add(tc[a] + (tc[b] - tc[a]) * t);
                nd.Mesh.TextureCoordinates = uv;
            }
        }

        if (_arrows.Content is GeometryModel3D ag && ag.Geometry is MeshGeometry3D am)
        {
            _arrowIdx ??= am.TriangleIndices.Clone();
            if (d is null) am.TriangleIndices = _arrowIdx;
            else
            {
                var keep = new Int32Collection();
                for (int i = 0; i + 2 < _arrowIdx.Count; i += 3)
                    if (d(am.Positions[_arrowIdx[i]]) > 0 && d(am.Positions[_arrowIdx[i + 1]]) > 0 && d(am.Positions[_arrowIdx[i + 2]]) > 0)
                    { keep.Add(_arrowIdx[i]); keep.Add(_arrowIdx[i + 1]); keep.Add(_arrowIdx[i + 2]); }
                am.TriangleIndices = keep;
            }
        }

        if (_terr is { Cur.Length: > 0 } terr)
        {
            var tx = terr.Model.Transform.Value;
            _sz1 = terr.Cur.Max(p => tx.Transform(p).Z);
        }
        if (d is null) { _cap.Content = null; CapQuads = 0; }
        else BuildCap();
        SyncEdgesWithClip();
    }

    /// <summary>Largest distance of any drawn vertex beyond the clip plane (0 with no clip).</summary>
    internal double MaxClipDistance()
    {
        var d = ClipFunction();
        if (d is null) return 0;
        double worst = 0;
        foreach (var nd in _nodes)
        {
            var xf = nd.Model.Transform.Value;
            var pos = nd.Mesh.Positions;
            foreach (int i in nd.Mesh.TriangleIndices)
                if (i < pos.Count) worst = Math.Max(worst, -d(xf.Transform(pos[i])));
        }
        return worst;
    }

    // ---- node and external-model queries used by the window's audits ----
    internal IReadOnlyList<string> NodeNames => _nodes.Select(n => n.Name).ToList();
    internal IReadOnlyList<GeometryModel3D> Meshes => _nodes.Select(n => n.Model).ToList();

    /// <summary>Screen position of a world point in this view, or Ok = false when it cannot be projected.</summary>
    internal (double X, double Y, bool Ok) ProjectToScreen((double E, double N, double Z) p)
    {
        var xf = _root.TransformToAncestor(_vp);
        return xf is not null && xf.TryTransform(new Point3D(p.E - _center.X, p.N - _center.Y, p.Z - _center.Z), out var s)
            ? (s.X, s.Y, true) : (0, 0, false);
    }

    /// <summary>Removes one imported model by its lock record id; false when no model has it.</summary>
    public bool DeleteImportedBimModel(string recordId)
    {
        int idx = _importedBimModels.FindIndex(x => x.Lock.RecordId == recordId);
        if (idx < 0) return false;
        _importedBimModels.RemoveAt(idx);
        RefreshImportedBimInView();
        RebuildTacticalTreeDrawer();
        return true;
    }

    /// <summary>Removes every imported model and returns how many there were.</summary>
    public int RemoveAllExternalBimModels()
    {
        int n = _importedBimModels.Count;
        _importedBimModels.Clear();
        RefreshImportedBimInView();
        RebuildTacticalTreeDrawer();
        return n;
    }

    /// <summary>Rebuilds the imported models' visuals with fresh materials; returns the visual count.</summary>
    public int RegenerateAllMaterialSlots()
    {
        RefreshImportedBimInView(false);
        ApplyIntrinsicDiffHighlights();
        return _bimVisuals.Count;
    }

    /// <summary>Re-bases every imported model on the current scene centre; returns the model count.</summary>
    public int ApplyLocalTransformToAllExternalBimModels()
    {
        RefreshImportedBimInView(false);
        return _importedBimModels.Count;
    }
}
