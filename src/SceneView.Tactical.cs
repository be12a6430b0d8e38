/*
 * Runs the tactical layer of the 3D scene view: two-click measuring, the summary card's text for
 * selections, overlays and diff notes, importing, hot-swapping and restoring external BIM models,
 * and camera sync with a peer view. Imported meshes are appended to `_nodes` after the first
 * `_coreNodeCount` entries and tracked in `_bimVisuals`, so a refresh can strip and rebuild them
 * without touching the core nodes. Their vertex animations become `AnimRt` entries flagged
 * `FromExternalModel` and are announced through `AnimationsChanged`. Picked points are
 * scene-relative and become world values by adding `_center`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace HydroStudio;


public sealed partial class SceneView : Border
{
    // --- 1. 狀態與變量宣告 ---
    /// <summary>最新一次兩點量測之結果。</summary>
    internal TacticalReviewPinAndReplyService.RightTriangleMeasureResult? LastMeasure { get; private set; }
    internal bool MeasureArmed => _measureArmed;
    internal string SummaryCardTextForTest => _summaryCardText?.Text ?? "";
    /// <summary>
    /// Arms measuring and discards any half-finished pick, so the next two clicks that reach
    /// `TryHandleMeasureClick` form a new pair; it does nothing when the card controls are absent.
    /// </summary>
    internal void ShowQuickMeasureSummaryInCard()
    {
        if (_summaryCardBorder is null || _summaryCardText is null)
            return;
        _measureArmed = true;
        _measurePts.Clear();
        _summaryCardBorder.Visibility = Visibility.Visible;
        _summaryCardText.Text = SceneViewText.MeasurePickFirst;
    }

    /// <summary>
    /// Returns true whenever measuring is armed and the card exists, even on a miss, so the caller
    /// treats the click as consumed. A miss adds no point, and the prompt depends on whether a
    /// first point is already held.
    /// </summary>
    internal bool TryHandleMeasureClick(Point viewportPt)
    {
        if (!_measureArmed || _summaryCardBorder is null || _summaryCardText is null)
            return false;
        if (!TryPickSurfacePoint3D(viewportPt, out var p3))
        {
            _summaryCardText.Text = _measurePts.Count == 0 ? SceneViewText.MeasureMissedFirst : SceneViewText.MeasureMissedSecond;
            return true;
        }
        _measurePts.Add(p3);
        if (_measurePts.Count == 1)
        {
            _summaryCardText.Text = SceneViewText.MeasurePickSecond;
            return true;
        }
        // Picked points are relative to `_center`, so both are shifted back to world values; with
        // `_center` (100, 200, 0) and a = (1, 2, 3), the first point passed on is (101, 202, 3).
        var a = _measurePts[0];
        var b = _measurePts[1];
        var r = TacticalReviewPinAndReplyService.ComputeRightTriangleMeasure(
            (a.X + _center.X, a.Y + _center.Y, a.Z + _center.Z),
            (b.X + _center.X, b.Y + _center.Y, b.Z + _center.Z));
        LastMeasure = r;
        // Disarms after one result, so measuring again needs another call to
        // `ShowQuickMeasureSummaryInCard`.
        _measureArmed = false;
        _measurePts.Clear();
        _summaryCardText.Text = SceneViewText.MeasureCard(r.WhiteHypotenuseLabel, r.CyanHorizontalLabel, r.AmberVerticalLabel);
        return true;
    }

    private void ShowQuickPinPromptInCard()
    {
        if (_summaryCardBorder is null || _summaryCardText is null)
            return;
        _summaryCardBorder.Visibility = Visibility.Visible;
        _summaryCardText.Text = SceneViewText.PinPrompt;
    }

    // --- 2. 狀態更新邏輯 ---
    private void ApplyTacticalOverlayVisuals()
    {
        RefreshColorbar();

        if (_summaryCardBorder == null || _summaryCardText == null) return;

        // Index 0 means no overlay; the card is hidden only when nothing is picked, so a selection
        // card already on screen stays.
        if (_tacticalOverlayIndex == 0)
        {
            if (_picked == null) _summaryCardBorder.Visibility = Visibility.Collapsed;
            return;
        }

        _summaryCardBorder.Visibility = Visibility.Visible;
        _summaryCardText.Text = SceneViewText.OverlayActive(_tacticalOverlayIndex);
    }
    private void UpdateSelectionSummaryCard(NodeRt? hit)
    {
        if (_summaryCardBorder == null || _summaryCardText == null) return;
        if (hit == null) { _summaryCardBorder.Visibility = Visibility.Collapsed; return; }
        // The node name alone drives the classification; its folder code supplies both the folder
        // title and clause text.
        var cls = TacticalBinarySceneCodec.ClassifyNode(hit.Name, 1.0, false);
        string folderClause = SceneViewText.FolderClause(cls.NodeCode);
        // Nodes with a diff note get a different border colour and the diff card in place of the
        // plain selection card.
        if (TryFindIntrinsicDiffNote(hit.Name, out var diffNote))
        {
            _summaryCardBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0xB3, 0x88, 0xFF));
            _summaryCardText.Text = SceneViewText.DiffCard(SceneData.NodeLabel(hit.Name), diffNote, folderClause);
        }
        else
        {
            _summaryCardBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
            _summaryCardText.Text = SceneViewText.SelectCard(SceneData.NodeLabel(hit.Name), SceneViewText.FolderTitle(cls.NodeCode), folderClause);
        }
        _summaryCardBorder.Visibility = Visibility.Visible;
        UpdateMemberDetail(hit);
    }

    private void OnTacticalDragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only when at least one dropped path has a listed extension; otherwise
        // the event's effects are left as they came.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] files &&
            files.Any(f => SupportedBimExts.Contains(Path.GetExtension(f))))
        {
            e.Effects      = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void OnTacticalFileDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        // Each file is imported on its own: one of the listed exception types only posts a status
        // message and the loop moves on, while any other exception leaves the handler.
        foreach (var f in files.Where(f => SupportedBimExts.Contains(Path.GetExtension(f))))
        {
            try
            {
                ImportExternalBimModelToScene(f);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException
                                      or InvalidOperationException or FormatException or ArgumentException
                                      or UnauthorizedAccessException)
            {
                if (Window.GetWindow(this) is MainWindow mw) mw.SetStatus(TacticalSceneText.BimDropFailed(Path.GetFileName(f), ex.Message), Theme.Danger);
            }
        }
    }

    public TacticalBimAlignAndClashManager.ImportedBimResult ImportExternalBimModelToScene(string filePath)
    {
        // The model is aligned against this view's `_center`, so its meshes share the scene's
        // relative coordinates.
        var br = TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(filePath, _center.X, _center.Y, _center.Z);
        _importedBimModels.Add(br);
        var created = AppendTacticalMeshesToWpfScene(br.TacticalMeshes);
        // Only the last animation created is reported to listeners.
        if (created.Count > 0) AnimationsChanged?.Invoke(created[^1]);
        RebuildTacticalTreeDrawer();
        if (_summaryCardBorder != null && _summaryCardText != null)
        {
            _summaryCardBorder.Visibility = Visibility.Visible;
            _summaryCardText.Text = SceneViewText.BimLoaded(br.ModelName, br.UserPromptMessage);
        }
        return br;
    }

    public TacticalBimAlignAndClashManager.ImportedBimResult? HotSwapExternalBimModel(string recordId, string newFilePath)
    {
        // Models are looked up by the record id of their alignment lock; an unknown id returns
        // null and changes nothing.
        int idx = _importedBimModels.FindIndex(x => x.Lock.RecordId == recordId);
        if (idx < 0) return null;
        var br = TacticalBimAlignAndClashManager.HotSwapBimSourceFile(_importedBimModels[idx].Lock, newFilePath, _center.X, _center.Y, _center.Z);
        _importedBimModels[idx] = br;
        // The whole imported set is rebuilt, since the swapped model's meshes replace nodes and
        // visuals already in the scene.
        RefreshImportedBimInView();
        RebuildTacticalTreeDrawer();
        // Rebuilt nodes carry new materials, so diff highlights are applied again.
        ApplyIntrinsicDiffHighlights();

        if (_summaryCardBorder != null && _summaryCardText != null)
        {
            _summaryCardBorder.Visibility = Visibility.Visible;
            _summaryCardText.Text = SceneViewText.BimLoaded(br.ModelName, br.UserPromptMessage);
        }
        return br;
    }

    /// <summary>Replaces the imported models with those read back from a project's BIM capsule cache.</summary>
    public void RestoreImportedBimModels(IEnumerable<(TacticalBimAlignAndClashManager.AlignmentMatrixLock Lock, TacticalBinarySceneCodec.TacticalScenePackage ScenePackage)> cached)
    {
        // Existing imports are dropped first; each cached entry becomes a result named after its
        // source file without the extension, holding the cached meshes.
        _importedBimModels.Clear();
        foreach (var (lk, pkg) in cached)
        {
            var br = new TacticalBimAlignAndClashManager.ImportedBimResult { ModelName = Path.GetFileNameWithoutExtension(lk.SourceFilePath), Lock = lk };
            br.TacticalMeshes.AddRange(pkg.Meshes);
            _importedBimModels.Add(br);
        }
        RefreshImportedBimInView();
        RebuildTacticalTreeDrawer();
    }


    internal int BimVisualCount => _bimVisuals.Count;

    private void RefreshImportedBimInView(bool notify = true)
    {
        // A picked imported node is about to be removed, so the highlight is cleared first; core
        // nodes keep their selection.
        if (_picked != null && _nodes.IndexOf(_picked) >= _coreNodeCount)
            Highlight(null);
        foreach (var mv in _bimVisuals)
            _root.Children.Remove(mv);
        _bimVisuals.Clear();
        if (_nodes.Count > _coreNodeCount)
            _nodes.RemoveRange(_coreNodeCount, _nodes.Count - _coreNodeCount);
        // Only animations from external models are dropped; they are recreated below from the
        // remaining meshes.
        Animations.RemoveAll(a => a.FromExternalModel);
        var meshes = _importedBimModels.SelectMany(b => b.TacticalMeshes).ToList();
        foreach (var tm in meshes)
            tm.RebaseInPlace((_center.X, _center.Y, _center.Z));
        var created = AppendTacticalMeshesToWpfScene(_importedBimModels.SelectMany(b => b.TacticalMeshes));
        // The active clip plane is applied again so rebuilt meshes are cut like the rest of the
        // scene.
        if (_clipAxis != ClipAxis.None && _importedBimModels.Count > 0)
            ApplyClip();
        // `notify` false skips the event; otherwise listeners get the last new animation, or null
        // when none was created.
        if (notify)
            AnimationsChanged?.Invoke(created.Count > 0 ? created[^1] : null);
    }

    private void PromptHotSwapBimDialog(string recordId)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = SceneViewText.HotSwapDialogTitle,
            Filter = SceneViewText.HotSwapDialogFilter
        };
        if (UiFileDialogs.Show(dlg, null) == true)
            HotSwapExternalBimModel(recordId, dlg.FileName);
    }
    // --- 3. 事件委派 ---
    public event Action<AnimRt?>? AnimationsChanged;
    /// <summary>
    /// Both wrap codes equal to 0x812F give no tiling; either code equal to 0x8370 gives mirrored
    /// tiling; any other pair repeats. The brush is frozen, so callers wanting a changed brush must
    /// clone it.
    /// </summary>
    internal static ImageBrush BimTextureBrush(TacticalBinarySceneCodec.BimTexture t)
    {
        var b = new ImageBrush(t.Image)
        {
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport      = new Rect(0, 0, 1, 1),
            Stretch       = Stretch.Fill,
            TileMode      = t.WrapS == 0x812F && t.WrapT == 0x812F
                ? TileMode.None
                : t.WrapS == 0x8370 || t.WrapT == 0x8370 ? TileMode.FlipXY : TileMode.Tile
        };
        b.Freeze();
        return b;
    }

    private List<AnimRt> AppendTacticalMeshesToWpfScene(IEnumerable<TacticalBinarySceneCodec.TacticalMeshEntry> meshes)
    {
        List<(TacticalBinarySceneCodec.BimVertexAnimation anim, int nodeIdx)> pending = [];
        var created = new List<AnimRt>();
        foreach (var tm in meshes)
        {
            // `RelativeVertices` is flat x,y,z triples; a length that is not a multiple of 3 drops
            // the trailing values.
            var verts = new Point3D[tm.RelativeVertices.Length / 3];
            for (int i = 0; i < verts.Length; ++i)
                verts[i] = new Point3D(tm.RelativeVertices[i * 3], tm.RelativeVertices[i * 3 + 1],
                    tm.RelativeVertices[i * 3 + 2]);
            var mesh = new MeshGeometry3D
            {
                Positions = new Point3DCollection(verts),
                TriangleIndices = new Int32Collection(tm.Indices)
            };
            var baseColor = Color.FromArgb(tm.Rgba[3], tm.Rgba[0], tm.Rgba[1], tm.Rgba[2]);
            var matGroup = new MaterialGroup();
            System.Windows.Point[]? uvs = null;
            // A texture is used only when the mesh is not a placement preview and holds exactly
            // two UV values per vertex, e.g. 8 for 4 vertices; otherwise the mesh gets a solid
            // brush from its RGBA bytes.
            if (!tm.IsPlacementPreview && tm.Texture is { } tex && tm.TexCoords is { } tc && tc.Length == verts.Length * 2)
            {
                uvs = new System.Windows.Point[verts.Length];
                for (int i = 0; i < uvs.Length; ++i)
                    uvs[i] = new System.Windows.Point(tc[i * 2], tc[i * 2 + 1]);
                mesh.TextureCoordinates = new PointCollection(uvs);
                matGroup.Children.Add(new DiffuseMaterial(BimTextureBrush(tex)));
            }
            else
            {
                matGroup.Children.Add(new DiffuseMaterial(new SolidColorBrush(baseColor)));
            }

            // The same material group is used as back material, so both faces of each triangle
            // render.
            var gm = new GeometryModel3D(mesh, matGroup) { BackMaterial = matGroup };
            var mv = new ModelVisual3D { Content = gm };
            _root.Children.Add(mv);
            _bimVisuals.Add(mv);
            var node = new NodeRt { Name = tm.Name, Base = verts, Cur = verts, Mesh = mesh, Model = gm, Mat = matGroup, OrigIdx = mesh.TriangleIndices.Clone(), Uv = uvs };
            var va = tm.VertexAnimation;
            // Vertex animation is accepted only with at least two frames, one time per frame, and
            // every frame as long as the flat vertex array; otherwise the node stays static.
            if (va is { Frames: { Length: >= 2 } } && va.TimesS.Length == va.Frames.Length &&
                va.Frames.All(f => f.Length == tm.RelativeVertices.Length))
            {
                node.FramesXyz = va.Frames;
                node.Animated = true;
                // `_nodes.Count` here is the index this node gets at the next `Add`, which the
                // track needs.
                pending.Add((va, _nodes.Count));
            }

            _nodes.Add(node);
        }

        // Entries sharing a model and clip name merge into one `AnimRt` with one track per node;
        // name, frame count and times come from the group's first entry.
        foreach (var grp in pending
                     .GroupBy(p => (p.anim.ModelName, p.anim.ClipName))
                     .Select(g => g.ToList()))
        {
            var an = grp.First().anim;
            var model = an.ModelName;
            var clip = an.ClipName;
            var frames = an.Frames.Length;
            var times = an.TimesS;
            // Duration is the last time value; with times [0, 0.5, 1.0] it is 1.0.
            double dur = times[^1];
            var animRt = new AnimRt
            {
                Name = clip,
                Description = "",
                LocalizedName = () => SceneViewText.BimAnimName(model, clip),
                LocalizedDescription = () => SceneViewText.BimAnimDesc(frames, dur),
                Duration = dur,
                FromExternalModel = true
            };
            foreach (var (anim, nodeIdx) in grp)
            {
                // Track values are frame indices, one per time: times [0, 0.5, 1.0] give values
                // [[0], [1], [2]].
                animRt.Tracks.Add(new TrackRt
                {
                    Type = "frames",
                    Node = nodeIdx,
                    Times = anim.TimesS,
                    Values = anim.TimesS.Select((_, k) => new double[] { k }).ToArray()
                });
            }

            Animations.Add(animRt);
            created.Add(animRt);
        }

        return created;
    }

    // ========================================================================
    // 唯讀取材，不修改場景
    // ========================================================================

    /// <summary>
    /// 回傳某節點的圖源影像與原始網格座標/UV，供製圖師看圖後釘標。
    /// Positions 為當前生效座標；TexCoords 為真值 UV。
    /// </summary>
    internal (BitmapSource? Image, Point3D[] Positions, System.Windows.Point[] TexCoords) BimNodeTextureInfo(string nodeName)
    {
        // The first node with the name is used; an unknown name gives a null image and empty
        // arrays.
        var node = _nodes.FirstOrDefault(n => n.Name == nodeName);
        if (node is null)
            return (null, Array.Empty<Point3D>(), Array.Empty<System.Windows.Point>());
        // The image comes from the first `ImageBrush` among the diffuse materials, so
        // solid-coloured nodes return a null image.
        var img = node.Mat.Children.OfType<DiffuseMaterial>().Select(d => d.Brush).OfType<ImageBrush>()
            .FirstOrDefault()?.ImageSource as BitmapSource;
        var pos = node.Mesh.Positions.ToArray();
        var tc = node.Mesh.TextureCoordinates?.ToArray() ?? Array.Empty<System.Windows.Point>();
        return (img, pos, tc);
    }

    /// <summary>
    /// 回傳某節點當下的場景座標（相對於 sceneCenter）。
    /// 供製圖師讀錨點在場景中的位置以供釘標使用。
    /// </summary>
    internal Point3D[] NodeCurrentVertices(string nodeName) =>
        _nodes.FirstOrDefault(n => n.Name == nodeName)?.Cur ?? Array.Empty<Point3D>();

    public void LockSharedWorldOrigin(Point3D sharedOriginWorld) =>
        _lockedWorldOriginOverride = sharedOriginWorld;

    public void SetIntrinsicDiffHighlights(IReadOnlyDictionary<string, string> elementDiffNotes)
    {
        // The note map is replaced wholesale, not merged, before highlights are applied again.
        _intrinsicDiffNotes.Clear();
        foreach (var kv in elementDiffNotes)
            _intrinsicDiffNotes[kv.Key] = kv.Value;
        ApplyIntrinsicDiffHighlights();
    }

    private static string StripDomainPrefix(string key)
    {
        var t = key.Trim();
        // Only the first matching prefix, including its trailing space, is removed and the rest
        // trimmed; keys without one come back trimmed.
        foreach (var prefix in new[] { "擋土牆 ", "涵洞 ", "邊坡剖面 ", "滯洪池 ", "排水溝 " })
        {
            if (t.StartsWith(prefix, StringComparison.Ordinal))
                return t[prefix.Length..].Trim();
        }

        return t;
    }

    private bool TryFindIntrinsicDiffNote(string nodeName, out string note)
    {
        // An exact name match wins; otherwise the first entry found whose stripped key and the
        // node name contain one another, ignoring case, supplies the note.
        if (_intrinsicDiffNotes.TryGetValue(nodeName, out var direct))
        {
            note = direct;
            return true;
        }

        foreach (var kv in _intrinsicDiffNotes)
        {
            var core = StripDomainPrefix(kv.Key);
            // Cores shorter than two characters are skipped so that a single character does not
            // match large numbers of names.
            if (core.Length < 2)
                continue;
            if (nodeName.Contains(core, StringComparison.OrdinalIgnoreCase) ||
                core.Contains(nodeName, StringComparison.OrdinalIgnoreCase))
            {
                note = kv.Value;
                return true;
            }
        }

        note = string.Empty;
        return false;
    }

    private void ApplyIntrinsicDiffHighlights()
    {
        // One emissive material is shared by every highlighted node.
        EmissiveMaterial em = new(new SolidColorBrush(Color.FromArgb(0xA5, 0xB3, 0x88, 0xFF)));
        foreach (var nd in _nodes)
        {
            if (!TryFindIntrinsicDiffNote(nd.Name, out _))
            {
                // Nodes without a note lose emissive layers whose solid colour equals the
                // highlight colour.
                foreach (var old in nd.Mat.Children.OfType<EmissiveMaterial>()
                             .Where(m => m.Brush is SolidColorBrush sb && sb.Color == ((SolidColorBrush)em.Brush).Color).ToList())
                    nd.Mat.Children.Remove(old);
                continue;
            }
            // A node that already has any emissive layer gets no second one, so repeated calls do
            // not stack highlights.
            if (nd.Mat.Children.OfType<EmissiveMaterial>().Any())
                continue;
            nd.Mat.Children.Add(em);
        }
    }

    /// <summary>
    /// The link is two-way and the peer adopts this view's `_center` as its world origin; a null
    /// peer only clears this view's link.
    /// </summary>
    public void AttachSynchronizedPeer(SceneView peer)
    {
        _syncPeer = peer;
        if (peer is null)
            return;
        peer._syncPeer = this;
        peer.LockSharedWorldOrigin(_center);
        SyncCameraToPeer();
    }

    internal void SyncCameraToPeer()
    {
        if (_suppressSyncCallback || _syncPeer is null)
            return;
        // While the peer is being updated its flag makes its own `SyncCameraToPeer` return early,
        // so the copy does not bounce back; `finally` clears the flag even when `UpdateCamera`
        // throws.
        _syncPeer._suppressSyncCallback = true;
        try
        {
            _syncPeer._azimuth = _azimuth;
            _syncPeer._elevation = _elevation;
            _syncPeer._distance = _distance;
            _syncPeer._target = _target;
            _syncPeer.UpdateCamera();
        }
        finally
        {
            _syncPeer._suppressSyncCallback = false;
        }
    }
    private static void SetNodeOpacity(NodeRt nd, double opacity)
    {
        foreach (var dm in nd.Mat.Children.OfType<DiffuseMaterial>())
        {
            if (dm.Brush is SolidColorBrush sb)
            {
                var c = sb.Color;
                // Solid alpha is clamped to 18..255 bytes: opacity 0.05 gives 12.75, raised to 18,
                // so a node never fully disappears.
                dm.Brush = new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(opacity * 255, 18, 255), c.R, c.G, c.B));
            }
            else if (dm.Brush is ImageBrush ib)
            {
                // Image brushes built by `BimTextureBrush` are frozen, so a modifiable copy is
                // set; its opacity is held between 0.07 and 1.
                var b = ib.CloneCurrentValue();
                b.Opacity = Math.Clamp(opacity, 0.07, 1);
                dm.Brush = b;
            }
        }
    }
}
