/*
 * Engine 3D scene support for the SceneView control. It covers mesh-edge geometry helpers, loading
 * scene data, and rebuilding the surface, water-depth and edge layers, which is deferred until the
 * view is visible. It also applies a field colour overlay that swaps a node's diffuse layers for a
 * gradient and later puts them back, fills the member detail panel, places the camera and saves
 * snapshots. The rest handles language refresh and the render-tier and context-loss hooks.
 * RunEngine3dRebuild strips field layers first and applies the overlay last, so the overlay
 * replaces the freshly baked surface and water layers of the nodes it covers.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HydroStudio;

public sealed partial class SceneView : Border
{
    /// <summary>Boundary and crease edges of a triangle mesh after welding coincident vertices.</summary>
    private static IEnumerable<(Point3D, Point3D)> FeatureEdges(Point3D[] v, Int32Collection idx, double cosCrease)
    {
        // Vertices are welded by rounding each coordinate to 1e-4 units, so the match is by grid
        // cell, not by distance: X=1.00004 gives key 10000 but X=1.00006 gives 10001, and the two
        // stay apart although they are only 2e-5 units from each other.
        var weld = new Dictionary<(long, long, long), int>();
        // remap sends each input vertex index to its welded index, so idx can be read in welded
        // terms.
        var remap = new int[v.Length];
        var pos = new List<Point3D>();
        for (int i = 0; i < v.Length; i++)
        {
            var key = ((long)Math.Round(v[i].X * 10000.0), (long)Math.Round(v[i].Y * 10000.0), (long)Math.Round(v[i].Z * 10000.0));
            if (!weld.TryGetValue(key, out int welded))
            {
                // The new index equals the count before the add, which keeps welded indices dense
                // from 0, and the first vertex seen in a cell supplies that cell's position.
                welded = pos.Count;
                weld[key] = welded;
                pos.Add(v[i]);
            }
            remap[i] = welded;
        }

        // Key is the welded edge with its smaller index first; the value holds the unit normal of
        // every triangle using that edge.
        var edgeNormals = new Dictionary<(int, int), List<Vector3D>>();
        // The t + 2 < Count test drops a trailing incomplete triangle when the index count is not
        // a multiple of three.
        for (int t = 0; t + 2 < idx.Count; t += 3)
        {
            int a = remap[idx[t]], b = remap[idx[t + 1]], c = remap[idx[t + 2]];
            // A triangle that collapses after welding adds no normals, so its edges count only
            // through the other triangles that use them.
            if (a == b || b == c || a == c) continue;
            var normal = Vector3D.CrossProduct(pos[b] - pos[a], pos[c] - pos[a]);
            // Near-zero-area triangles are skipped before Normalize, which cannot give a unit
            // vector from a zero-length cross product.
            if (normal.Length < 1e-12) continue;
            normal.Normalize();
            foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
            {
                // Ordering the pair makes both neighbours of an edge land in one list whatever the
                // winding of each triangle.
                var edge = p < q ? (p, q) : (q, p);
                if (!edgeNormals.TryGetValue(edge, out var normals))
                    edgeNormals[edge] = normals = new List<Vector3D>(2);
                normals.Add(normal);
            }
        }

        // An edge used by one triangle is a boundary. An edge used by two is a crease when the
        // cosine between their normals is below cosCrease: with cosCrease 0.866 (30°), faces at
        // 90° give 0 and are emitted, while coplanar faces give 1 and are not. Edges used by three
        // or more triangles are never emitted.
        foreach (var ((s, e), normals) in edgeNormals)
        {
            if (normals.Count == 1
                || (normals.Count == 2 && Vector3D.DotProduct(normals[0], normals[1]) < cosCrease))
                yield return (pos[s], pos[e]);
        }
    }

    /// <summary>Append a square prism of width <paramref name="w"/> from <paramref name="a"/> to <paramref name="b"/>.</summary>
    private static void AddPrism(MeshGeometry3D m, Point3D a, Point3D b, double w)
    {
        // A zero-length segment adds nothing to the mesh.
        var axis = b - a;
        if (axis.Length < 1e-9) return;
        axis.Normalize();
        // The reference axis is world Z unless the segment is within about 26° of Z, where X is
        // used, so the cross product never comes from near-parallel vectors.
        var side = Math.Abs(axis.Z) < 0.9
            ? Vector3D.CrossProduct(axis, new Vector3D(0, 0, 1))
            : Vector3D.CrossProduct(axis, new Vector3D(1, 0, 0));
        side.Normalize();
        // axis and side are orthogonal unit vectors, so up is already unit length.
        var up = Vector3D.CrossProduct(axis, side);
        // Half-width offsets put the corners at ±side±up, giving a square cross-section whose
        // sides are w long.
        side *= w * 0.5;
        up *= w * 0.5;
        var corners = new[] { side + up, side - up, -side - up, -side + up };
        // start offsets the new indices so the prism appends to whatever the mesh already holds.
        int start = m.Positions.Count;
        // Corner j becomes vertex start+2j at a and start+2j+1 at b.
        foreach (var offset in corners)
        {
            m.Positions.Add(a + offset);
            m.Positions.Add(b + offset);
        }
        // Each of the four sides gets two triangles joining corner j to corner j+1. The % and *
        // operators share precedence and run left to right, so for j=3 the next corner l is
        // start+0. No end caps are added.
        for (int j = 0; j < 4; j++)
        {
            int k = start + j * 2;
            int l = start + (j + 1) % 4 * 2;
            m.TriangleIndices.Add(k);
            m.TriangleIndices.Add(k + 1);
            m.TriangleIndices.Add(l + 1);
            m.TriangleIndices.Add(k);
            m.TriangleIndices.Add(l + 1);
            m.TriangleIndices.Add(l);
        }
    }

    // 主视口 Engine3D 场景数据包（与 Vm 去耦）
    internal Engine3dSceneData SceneData { get; private set; } = Engine3dSceneData.Empty;

    /// <summary>
    /// Only parses and publishes the data; none of the 3D layers are rebuilt here, and _colorbar
    /// may not exist yet.
    /// </summary>
    internal void LoadEngine3dSceneData(System.Text.Json.JsonElement scene)
    {
        SceneData = Engine3dSceneData.Parse(scene);
        MemberSlots = SceneData.Members;
        Colorbars = SceneData.Colorbars;
        _colorbar?.SetNotes(SceneData.Notes);
    }

    /// <summary>Reset the Engine 3D layers after a scene load and rebuild them now, or once the view becomes visible.</summary>
    private void ReapplyOrthoAfterLoad()
    {
        // The layer records are reset so the rebuild starts without earlier per-node state.
        _surfaceLayers.Clear();
        _waterLayers.Clear();
        _fieldLayers.Clear();
        // Each flag ensures its handler is attached once, however many scenes get loaded.
        if (!_cameraHooked)
        {
            _cameraHooked = true;
            _cam.Changed += OnCameraChangedForContours;
        }
        if (!_visibilityHooked)
        {
            _visibilityHooked = true;
            // When the view turns visible with a rebuild still pending, the rebuild runs then.
            IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is bool v && v && _engine3dRebuildPending)
                    RunEngine3dRebuild();
            };
        }
        // While hidden, the rebuild is deferred, and the cached edges and edge visual content are
        // dropped so stale edges are not shown later.
        if (!IsVisible)
        {
            _engine3dRebuildPending = true;
            _edgeCache.Clear();
            _edgeVisual.Content = null;
            return;
        }
        RunEngine3dRebuild();
    }

    private void RunEngine3dRebuild()
    {
        // The pending flag is cleared first. The field overlay is applied last so it can take over
        // the surface and water layers that were just rebuilt.
        _engine3dRebuildPending = false;
        RemoveFieldLayers();
        RebuildSurfaceTextures();
        RebuildWaterDepthTextures();
        RebuildCreaseEdges();
        ApplyFieldOverlay();
    }

    internal int FieldOverlayNodeCount => _fieldLayers.Count;

    private void RemoveFieldLayers()
    {
        // Each overlaid node gets its gradient layer removed, its saved diffuse layers reinserted
        // at the front of its material group, and its texture coordinates cleared.
        foreach (var (nd, (group, rep, saved)) in _fieldLayers)
        {
            group.Children.Remove(rep);
            foreach (var m in saved) group.Children.Insert(0, m);
            nd.Mesh.TextureCoordinates = null;
        }
        _fieldLayers.Clear();
        // Nodes that were lifted for flood depth go back to their base positions.
        foreach (var nd in _fieldRaised)
            SetPositions(nd, nd.Base);
        _fieldRaised.Clear();
    }

    /// <summary>Cut/fill (mode 5) or flood-depth (mode 3) colour overlay: each matching node's diffuse
    /// layers are replaced by a gradient mapped from its per-vertex values and restored on removal.</summary>
    internal void ApplyFieldOverlay()
    {
        // Records whether an overlay was active before removal, because only then do the baked
        // layers need rebuilding.
        bool rebuildNeeded = _fieldLayers.Count > 0;
        RemoveFieldLayers();
        // Only overlay indices 3 and 5 have a field mode; any other index just removes the
        // overlay.
        string? mode = _tacticalOverlayIndex switch
        {
            3 => "flood_depth",
            5 => "cut_fill",
            _ => null
        };
        if (rebuildNeeded)
        {
            // A previous overlay was removed: re-bake the surface and water-depth layers (deferred while hidden).
            if (IsVisible)
            {
                RebuildSurfaceTextures();
                RebuildWaterDepthTextures();
            }
            else
                _engine3dRebuildPending = true;
        }
        if (mode is null) return;

        foreach (var nd in _nodes)
        {
            // A node is overlaid only when its field exists, has the current mode, and holds
            // exactly one value per current vertex.
            if (!SceneData.Fields.TryGetValue(nd.Name, out var fld) || fld.Mode != mode || fld.Values.Length != nd.Cur.Length) continue;

            // Drop the baked surface layer and put the original surface material back in place of the water-depth body.
            if (_surfaceLayers.Remove(nd, out var savedSurface))
                savedSurface.Group.Children.Remove(savedSurface.Layer);
            if (_waterLayers.Remove(nd, out var savedWater))
            {
                savedWater.Group.Children.Remove(savedWater.Replacement);
                savedWater.Group.Children.Insert(Math.Min(savedWater.Index, savedWater.Group.Children.Count),
                                                 savedWater.Original);
            }

            // Only DiffuseMaterial children are saved and removed; other material kinds in the
            // group stay in place.
            var savedLayers = nd.Mat.Children.OfType<DiffuseMaterial>().Cast<Material>().ToList();
            foreach (var ms in savedLayers) nd.Mat.Children.Remove(ms);

            (double LoV, double HiV, GradientStopCollection Stops) scale;
            if (mode == "flood_depth")   // shallow → deep
            {
                // The 1e-6 floor avoids a zero-width range. With MaxV = 2, a depth of 1 maps to
                // 0.5, halfway from shallow to deep.
                double hi = Math.Max(1e-6, fld.MaxV);
                scale = (0.0, hi, new GradientStopCollection
                {
                    new GradientStop(Engine3dSceneData.FloodShallow, 0.0),
                    new GradientStop(Engine3dSceneData.FloodDeep, 1.0),
                });
            }
            else                          // cut_fill: red = cut (removed) ← white = zero → blue = fill (added)
            {
                // The range is symmetric about zero so zero always lands on white at 0.5. With
                // MinV = -3 and MaxV = 1, max is 3 and a fill of 1 maps to (1+3)/6 ≈ 0.67.
                double max = Math.Max(1e-6, Math.Max(Math.Abs(fld.MinV), Math.Abs(fld.MaxV)));
                scale = (-max, max, new GradientStopCollection
                {
                    new GradientStop(Engine3dSceneData.CutRed,   0.0),
                    new GradientStop(Engine3dSceneData.ZeroWhite, 0.5),
                    new GradientStop(Engine3dSceneData.FillBlue,  1.0),
                });
            }

            // Flood lift runs only when every frame has one Z per base vertex. Each vertex is
            // raised to its highest Z over all frames, keeping its X and Y.
            if (mode == "flood_depth" && nd.FramesZ is { Length: > 0 } floodFrames
                && floodFrames.All(f => f.Length == nd.Base.Length))
            {
                var raised = new Point3D[nd.Base.Length];
                for (int i = 0; i < raised.Length; i++)
                {
                    double lift = floodFrames.Max(f => f[i]);
                    raised[i] = new Point3D(nd.Base[i].X, nd.Base[i].Y, lift);
                }
                SetPositions(nd, raised);
                _fieldRaised.Add(nd);
            }

            // Each vertex gets u = (value − LoV)/(HiV − LoV), clamped to 0..1, with NaN or
            // infinite values forced to 0. v is a constant 0.5, so colour varies along u only.
            var uv = new PointCollection(fld.Values.Length);
            foreach (var v in fld.Values)
                uv.Add(new Point(float.IsFinite(v)
                    ? Math.Clamp((v - scale.LoV) / (scale.HiV - scale.LoV), 0, 1) : 0, 0.5));
            nd.Mesh.TextureCoordinates = uv;
            // Absolute mapping ties the gradient to the fixed 0..1 u range rather than stretching
            // it over the bounding box of the coordinates actually present.
            var brush = new LinearGradientBrush(scale.Stops, new Point(0, 0.5), new Point(1, 0.5))
                { MappingMode = BrushMappingMode.Absolute };
            var rep = new DiffuseMaterial(brush);
            // Inserting at index 0 puts the gradient layer at the front of the node's material
            // group.
            nd.Mat.Children.Insert(0, rep);
            // The group, the replacement layer and the removed layers are kept so
            // RemoveFieldLayers can undo this exactly.
            _fieldLayers[nd] = (nd.Mat, rep, savedLayers);
        }
    }

    /// <summary>Hide the crease-edge visual while a clip plane is active; otherwise re-attach it when it has content.</summary>
    private void SyncEdgesWithClip()
    {
        // Any active clip axis removes the edge visual; Remove on a visual that is not attached
        // leaves the collection as it was.
        if (_clipAxis != ClipAxis.None)
        {
            _root.Children.Remove(_edgeVisual);
            return;
        }
        // The Contains check stops the same visual from being added twice when this runs
        // repeatedly.
        if (_edgeVisual.Content is not null && !_root.Children.Contains(_edgeVisual))
            _root.Children.Add(_edgeVisual);
    }


    /// <summary>Highlight a model by name and show its summary card; false when no node has that name.</summary>
    internal bool SelectNodeByName(string name)
    {
        // With duplicate names, the first node in _nodes is selected.
        var nd = _nodes.FirstOrDefault(n => n.Name == name);
        if (nd is null) return false;
        Highlight(nd);
        UpdateSelectionSummaryCard(nd);
        return true;
    }

    /// <summary>Clear the highlight and the selection summary card.</summary>
    internal void ClearSelectionForShots()
    {
        Highlight(null);
        UpdateSelectionSummaryCard(null);
    }

    /// <summary>
    /// Path.GetExtension returns the extension with its leading dot, or an empty string when there
    /// is none.
    /// </summary>
    internal static bool AcceptsBimFile(string path) => SupportedBimExts.Contains(Path.GetExtension(path));

    internal void SnapCamera(double worldE, double worldN, double worldZ, double distFactor, double azDeg = -55, double elDeg = 32)
    {
        // World coordinates are shifted into the scene frame centred on _center. The distance
        // scales with the scene radius, so distFactor 2 places the camera two radii from the
        // target.
        _target = new Point3D(worldE - _center.X, worldN - _center.Y, worldZ - _center.Z);
        _distance = _radius * distFactor;
        _azimuth = azDeg;
        _elevation = elDeg;
        UpdateCamera();
    }

    /// <summary>Render this control to a PNG file.</summary>
    internal void SaveControlSnapshot(string path)
    {
        // A 16-pixel minimum still gives a valid bitmap when the control has not been laid out. At
        // 96 DPI, one pixel equals one device-independent unit.
        int w = Math.Max(16, (int)Math.Round(ActualWidth));
        int h = Math.Max(16, (int)Math.Round(ActualHeight));
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96,
            PixelFormats.Pbgra32);
        rtb.Render(this);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        // GetFullPath ensures a bare file name still resolves to a directory; File.Create then
        // overwrites any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>Show the colour-bar spec of the current overlay mode and re-apply the field overlay when needed.</summary>
    private void RefreshColorbar()
    {
        if (_colorbar is null) return;
        // When the mode has no spec, SetSpec receives the default value.
        Colorbars.TryGetValue(_tacticalOverlayIndex, out var spec);
        _colorbar.SetSpec(_tacticalOverlayIndex, spec);
        // Runs when an overlay is currently applied or the mode is 3 or 5, so leaving a field mode
        // also removes the old overlay.
        if (_nodes.Count > 0 &&
            (_fieldLayers.Count > 0 || _tacticalOverlayIndex is 3 or 5))
            ApplyFieldOverlay();
    }

    /// <summary>
    /// Fill the member detail panel for the hit node: its design-check card, a no-data line for
    /// steel bracing without a card, or hide the panel.
    /// </summary>
    private void UpdateMemberDetail(NodeRt? hit)
    {
        // Does nothing until every panel element has been built.
        if (_memberPanel is null || _memberHead is null || _memberAxial is null
            || _memberDcText is null || _memberBasis is null || _memberDcFill is null
            || _memberDcTrack is null) return;
        // The flag is set for the duration of the update, and the finally block clears it even if
        // filling the panel throws.
        _memberPanelShowing = true;
        try
        {
            if (hit is not null && MemberSlots.TryGetValue(hit.Name, out var card))
            {
                Color col = card.Verdict switch
                {
                    "pass" => Color.FromRgb(0x00, 0xE6, 0x76),
                    "fail" => Color.FromRgb(0xFF, 0x52, 0x52),
                    _ => Color.FromRgb(0x90, 0xA4, 0xAE),
                };
                string verdictWord = card.Verdict switch
                {
                    "pass" => Engine3dText.VerdictPass(null),
                    "fail" => Engine3dText.VerdictFail(null),
                    _ => Engine3dText.VerdictUndetermined(null),
                };
                // The axial line needs both axial texts, and the D/C bar needs both the ratio and
                // its text.
                bool hasAxial = card.NuText is not null && card.NallText is not null;
                bool hasDc = card.Dc is not null && card.DcText is not null;
                _memberHead.Text = $"{card.MemberId} | {card.Section} | {card.LevelText}";
                // With no axial data, the line shows no-data only when D/C is also missing; when
                // D/C exists it is left empty and collapsed.
                _memberAxial.Text = hasAxial
                    ? $"{Engine3dText.MemberDesignAxial(null)} {card.NuText} / {Engine3dText.MemberAllowableAxial(null)} {card.NallText}"
                    : (!hasDc ? Engine3dText.MemberNoData(null) : "");
                _memberAxial.Visibility = _memberAxial.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                _memberDcTrack.Visibility = hasDc ? Visibility.Visible : Visibility.Collapsed;
                // The fill width is the track width times the ratio clamped to 0..1. A ratio of
                // 0.6 on a 120-wide track gives 72, and any ratio above 1 fills the whole track.
                _memberDcFill.Width = hasDc ? _memberDcTrack.Width * Math.Clamp(card.Dc!.Value, 0, 1) : 0;
                _memberDcFill.Background = new SolidColorBrush(col);
                _memberDcText.Text = hasDc ? "D/C = " + card.DcText + "  ● " + verdictWord
                                            : "● " + verdictWord;
                _memberDcText.Foreground = new SolidColorBrush(col);
                _memberDcText.Visibility = Visibility.Visible;
                // Note and basis are joined on separate lines, skipping the empty ones; the basis
                // row is hidden when both are empty.
                var basisJoined = string.Join("\n",
                    new[] { card.Note, card.Basis }.Where(t => !string.IsNullOrEmpty(t)));
                _memberBasis.Text = basisJoined;
                _memberBasis.ToolTip = card.BasisOriginal.Length > 0 ? card.BasisOriginal : null;
                _memberBasis.Visibility = basisJoined.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                _memberPanel.Visibility = Visibility.Visible;
            }
            else if (hit is not null
                && TacticalBinarySceneCodec.ClassifyNode(hit.Name, 1.0, false).KindCode
                    == TacticalBinarySceneCodec.TacticalMaterialKind.SteelBracing)
            {
                // Steel bracing with no card shows only a no-data header, with every detail row
                // collapsed.
                _memberHead.Text = Engine3dText.MemberNoData(null);
                foreach (var r in new UIElement[] { _memberAxial, _memberDcTrack, _memberDcText, _memberBasis })
                    r.Visibility = Visibility.Collapsed;
                _memberPanel.Visibility = Visibility.Visible;
            }
            else
                _memberPanel.Visibility = Visibility.Collapsed;
        }
        finally { _memberPanelShowing = false; }
    }

    public NavigationHabitMode NavigationHabit
    {
        get => _navHabit;
        set
        {
            _navHabit = value;
            if (_navHabitPillBtn is not null)
                _navHabitPillBtn.Content = GetNavigationHabitLabel(value);
        }
    }

    public bool ReviewerLargeFontMode
    {
        get => _reviewerLargeFontMode;
        set => SetReviewerLargeFontMode(value);
    }

    public int TacticalOverlayModeIndex
    {
        get => _tacticalOverlayIndex;
        set
        {
            // The index is clamped to 0..10 before the overlay visuals are reapplied.
            _tacticalOverlayIndex = Math.Clamp(value, 0, 10);
            ApplyTacticalOverlayVisuals();
        }
    }

    public bool AllowUndergroundCamera
    {
        get => _allowUndergroundCamera;
        set
        {
            _allowUndergroundCamera = value;
            UpdateCamera();
        }
    }

    public TacticalBinarySceneCodec.TacticalScenePackage? CachedBinaryPackage { get; private set; }
    public IReadOnlyList<TacticalBimAlignAndClashManager.ImportedBimResult> ImportedBimModels => _importedBimModels;
    public IReadOnlyDictionary<string, string> IntrinsicDiffNotes => _intrinsicDiffNotes;

    public bool IsWebView2RuntimeDetected { get; private set; }
    public SandboxGraphicsTierKind ActiveHardwareTier { get; private set; }

    public double MeasuredAverageFps { get; private set; }
    public int ContextLostRecoveryCount { get; private set; }

    private void InitTacticalDualHost(Grid rootGrid)
    {
        IsWebView2RuntimeDetected = DetectSystemWebView2Runtime();
        RefreshHardwareTierAndSyncTelemetry();
        // Tier hooks are attached on Loaded and removed on Unloaded, so a control that is unloaded
        // and then reloaded hooks again.
        Loaded += (_, _) => AttachRenderTierLifecycleHook();
        Unloaded += (_, _) => DetachRenderTierLifecycleHook();
        // Inserted at index 0 so the backdrop draws behind the other children of rootGrid.
        rootGrid.Children.Insert(0, _tacticalBackdrop);
        Focusable = true;
        AllowDrop = true;
        DragOver += OnTacticalDragOver;
        Drop += OnTacticalFileDrop;
        KeyDown += OnTacticalKeyDown;
        BuildTacticalHudOverlays(rootGrid);
        // Locale-sensitive labels are re-resolved whenever the UI language changes.
        UiLanguageWatch.Attach(this, RefreshUiLanguage);
    }

    /// <summary>Re-resolve every chip/label/tooltip this view owns to the current language.</summary>
    internal void RefreshUiLanguage()
    {
        _empty.Text = SceneViewText.EmptyScene;
        if (_treeToggleBtn is not null)
        {
            _treeToggleBtn.Content = SceneViewText.TreeToggle;
            _treeToggleBtn.ToolTip = SceneViewText.TreeToggleTip;
        }
        if (_overlayModeCombo is not null)
        {
            // Refill the items and restore the selection without re-running the overlay pipeline.
            int selected = _overlayModeCombo.SelectedIndex;
            // Clearing and refilling the items changes the selection, so the suppress flag is set
            // meanwhile, and the finally block always resets it.
            _suppressOverlayComboSync = true;
            try
            {
                _overlayModeCombo.Items.Clear();
                foreach (var name in SceneViewText.OverlayModeNames())
                    _overlayModeCombo.Items.Add(name);
                _overlayModeCombo.SelectedIndex = selected;
            }
            finally { _suppressOverlayComboSync = false; }
            _overlayModeCombo.Width = UiI18n.IsZh ? 215 : 245;
            _overlayModeCombo.ToolTip = SceneViewText.OverlayModeTip;
        }
        if (_reviewerModeBtn is not null)
        {
            _reviewerModeBtn.Content = SceneViewText.ReviewerMode;
            _reviewerModeBtn.ToolTip = SceneViewText.ReviewerModeTip;
        }
        if (_homeBtn is not null)
        {
            _homeBtn.Content = SceneViewText.HomeView;
            _homeBtn.ToolTip = SceneViewText.HomeViewTip;
        }
        if (_focusBtn is not null)
        {
            _focusBtn.Content = SceneViewText.FocusPicked;
            _focusBtn.ToolTip = SceneViewText.FocusPickedTip;
        }
        if (_navHabitPillBtn is not null)
        {
            _navHabitPillBtn.Content = GetNavigationHabitLabel(_navHabit);
            _navHabitPillBtn.ToolTip = SceneViewText.NavHabitTip;
        }
        // Remote buttons keep a label factory, so each call produces the text in the current
        // language.
        foreach (var (btn, freshLabel) in _remoteButtons)
        {
            btn.Content = freshLabel();
            btn.ToolTip = SceneViewText.RemoteTip;
        }
        // Tree rows: folder headers, isolate buttons and hot-swap menus.
        foreach (var (label, isolate, folder, count) in _treeHeaders)
        {
            label.Text = $"{SceneViewText.FolderTitle(folder)} ({count})";
            isolate.ToolTip = SceneViewText.IsolateTip;
        }
        foreach (var hotSwap in _treeHotSwapItems)
            hotSwap.Header = SceneViewText.HotSwapMenu;
        foreach (var (button, label) in _treeNodeButtons)
            button.Content = label;
        RefreshEngine3dLanguage();
        // The summary card is redrawn only when it is visible, using the picked node if there is
        // one and the overlay visuals otherwise.
        if (_summaryCardBorder?.Visibility == Visibility.Visible)
        {
            if (_picked is not null) UpdateSelectionSummaryCard(_picked);
            else ApplyTacticalOverlayVisuals();
        }
        _tacticalBackdrop.InvalidateVisual();
    }

    private void AttachRenderTierLifecycleHook()
    {
        // The guard keeps a repeated Loaded event from adding the handler twice.
        if (_tierChangedHooked) return;
        _tierChangedHooked = true;
        RenderCapability.TierChanged += OnRenderCapabilityTierChanged;
    }

    private void DetachRenderTierLifecycleHook()
    {
        if (_tierChangedHooked)
        {
            _tierChangedHooked = false;
            RenderCapability.TierChanged -= OnRenderCapabilityTierChanged;
        }
        // A still-running FPS probe is unhooked too, so it does not outlive the unloaded control.
        if (_fpsProbeActive)
        {
            _fpsProbeActive = false;
            CompositionTarget.Rendering -= OnOneShotFpsProbeRendering;
        }
    }

    private void OnRenderCapabilityTierChanged(object? sender, EventArgs e)
    {
        NotifyGraphicsContextLostRecovered();
    }

    /// <summary>After a render-tier change or lost graphics context: re-sync the hardware tier, redraw,
    /// record the recovery and return the running recovery count.</summary>
    public int NotifyGraphicsContextLostRecovered(PrivacyTelemetryManager? telemetryTarget = null)
    {
        // The count is raised before the tier resync and the telemetry record. Telemetry goes to
        // the shared manager when no target is given.
        ContextLostRecoveryCount++;
        RefreshHardwareTierAndSyncTelemetry(telemetryTarget);
        _tacticalBackdrop.InvalidateVisual();
        UpdateCamera();
        (telemetryTarget ?? PrivacyTelemetryManager.Shared).RecordGraphicsContextLostRecovery();
        return ContextLostRecoveryCount;
    }
}
