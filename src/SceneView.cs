/*
 * Builds the cut side walls of a 3D scene, clips triangle meshes against a signed distance, and
 * handles picking, screen projection, theming and mouse navigation for the viewport. Clip keeps
 * the positive side of a mesh and records each new edge vertex as (A, B, T). SetPositions rebuilds
 * those vertices in the same order whenever a node's points change, and reruns BuildCap for the
 * terrain. Hit tests against _vp map WPF mesh hits back to entries in _nodes. The pivot (_target)
 * and orbit distance are moved by mouse input, and the selection glow is kept in _picked/_glow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HydroStudio;

/// <summary>
/// 实景 3D 视图: WPF Viewport3D + 轨道相机 + 动画.
/// </summary>
public sealed partial class SceneView : Border
{
    /// <summary>
    /// Rebuilds _cap from scratch each call. Terrain cut segments become vertical walls, either one
    /// mesh per stratum or a fixed rock/soil/repair stack, plus a thin stripe at height iz. Every
    /// other node with at least three cut segments is closed by a triangle fan. CapQuads counts the
    /// pieces emitted.
    /// </summary>
    private void BuildCap()
    {
        _cap.Content = null; CapQuads = 0;
        var mg = new Model3DGroup();
        // baseZ is scene-relative, because _center.Z is subtracted. A non-finite BaseZ falls back
        // to 0.
        double baseZ = double.IsFinite(BaseZ) ? BaseZ - _center.Z : 0;
        var segs = _terr?.CapSegs;
        MeshGeometry3D NewMesh() => new()
        {
            Positions = new Point3DCollection(), TriangleIndices = new Int32Collection(), Normals = new Vector3DCollection()
        };
        if (segs is not null && segs.Count > 0)
        {
            // Segment indices point into the terrain mesh's positions, so each endpoint goes
            // through the model transform before walls are placed.
            var mat = _terr!.Model.Transform.Value;
            var spos = _terr.Mesh.Positions;

            var iso = NewMesh();
            // Stripe height: with baseZ = 0 and _sz1 = 10 it is max(0.8, 3.6) = 3.6. The stripe is
            // 0.16 thick and is drawn only where both endpoints stand above it.
            double iz = baseZ + Math.Max(0.8, (_sz1 - baseZ) * 0.36);
            if (StrataCount > 0)
            {
                var bands = Enumerable.Range(0, StrataCount).Select(_ => NewMesh()).ToArray();
                foreach (var (aa, bb) in segs)
                {
                    var pa = mat.Transform(spos[aa]);
                    var pb = mat.Transform(spos[bb]);
                    // A segment lying wholly at or below the base gets no wall.
                    if (pa.Z <= baseZ && pb.Z <= baseZ) continue;
                    // The slicer receives the scene-relative endpoints and also their X/Y shifted
                    // back by _center. It returns the count that is added to CapQuads.
                    CapQuads += SliceWallToStrata(bands, pa, pb, pa.X + _center.X, pa.Y + _center.Y, pb.X + _center.X, pb.Y + _center.Y, baseZ);
                    if (iz > baseZ && iz < Math.Min(pa.Z, pb.Z))
                        Quad(iso, new Point3D(pa.X, pa.Y, iz + 0.08), new Point3D(pb.X, pb.Y, iz + 0.08), new Point3D(pb.X, pb.Y, iz - 0.08), new Point3D(pa.X, pa.Y, iz - 0.08));
                }
                // Band i is colored by _strata[i]. Bands that received no triangles are left out
                // of the group.
                for (int i = 0; i < bands.Length; i++)
                    if (bands[i].TriangleIndices.Count > 0)
                        mg.Children.Add(Model(bands[i], _strata[i].Color));
            }
            else
            {
                var rock = NewMesh(); var soil = NewMesh(); var repair = NewMesh();
                foreach (var (aa, bb) in segs)
                {
                    var pa = mat.Transform(spos[aa]);
                    var pb = mat.Transform(spos[bb]);
                    if (pa.Z <= baseZ && pb.Z <= baseZ) continue;
                    // Layer split by height above base: rock spans the top down to 68%, soil spans
                    // 68% to 34%, repair spans 34% to the base. For pa.Z = 10 and baseZ = 0 the
                    // breaks fall at 6.8 and 3.4.
                    double rockZ = baseZ + (pa.Z - baseZ) * 0.68;
                    double rockZ2 = baseZ + (pb.Z - baseZ) * 0.68;
                    double soilZ = baseZ + (pa.Z - baseZ) * 0.34;
                    double soilZ2 = baseZ + (pb.Z - baseZ) * 0.34;
                    Quad(rock, pa, pb, new Point3D(pb.X, pb.Y, rockZ2), new Point3D(pa.X, pa.Y, rockZ));
                    Quad(soil, new Point3D(pa.X, pa.Y, rockZ), new Point3D(pb.X, pb.Y, rockZ2), new Point3D(pb.X, pb.Y, soilZ2), new Point3D(pa.X, pa.Y, soilZ));
                    Quad(repair, new Point3D(pa.X, pa.Y, soilZ), new Point3D(pb.X, pb.Y, soilZ2), new Point3D(pb.X, pb.Y, baseZ), new Point3D(pa.X, pa.Y, baseZ));
                    CapQuads += 3;
                    if (iz > baseZ && iz < Math.Min(pa.Z, pb.Z))
                        Quad(iso, new Point3D(pa.X, pa.Y, iz + 0.08), new Point3D(pb.X, pb.Y, iz + 0.08), new Point3D(pb.X, pb.Y, iz - 0.08), new Point3D(pa.X, pa.Y, iz - 0.08));
                }
                if (rock.TriangleIndices.Count > 0) mg.Children.Add(Model(rock, System.Windows.Media.Color.FromRgb(141, 110, 83)));
                if (soil.TriangleIndices.Count > 0) mg.Children.Add(Model(soil, System.Windows.Media.Color.FromRgb(97, 88, 79)));
                if (repair.TriangleIndices.Count > 0) mg.Children.Add(Model(repair, System.Windows.Media.Color.FromRgb(61, 74, 84)));
            }
            if (iso.TriangleIndices.Count > 0) mg.Children.Add(Model(iso, System.Windows.Media.Color.FromRgb(41, 182, 246)));
        }

        var bad = NewMesh();
        // For each node other than the terrain, the fan centre is the mean of all segment
        // endpoints. Each endpoint is counted once per segment that uses it.
        foreach (var nd in _nodes.Where(x => x != _terr && x.CapSegs?.Count >= 3))
        {
            var sm = nd.Model.Transform.Value;
            var spos = nd.Mesh.Positions;
            var wp = nd.CapSegs!.SelectMany(sg => new[] { sm.Transform(spos[sg.Item1]), sm.Transform(spos[sg.Item2]) }).ToList();
            var bgc = new Point3D(wp.Average(p => p.X), wp.Average(p => p.Y), wp.Average(p => p.Z));
            foreach (var (aa, bb) in nd.CapSegs!)
            {
                Tri(bad, bgc, sm.Transform(spos[aa]), sm.Transform(spos[bb]));
                CapQuads++;
            }
        }
        if (bad.TriangleIndices.Count > 0) mg.Children.Add(Model(bad, System.Windows.Media.Color.FromRgb(144, 158, 171)));
        // _cap stays empty when nothing was produced.
        if (mg.Children.Count > 0) _cap.Content = mg;
    }

    /// <summary>
    /// Records pts as the node's current points. With cuts, the cut vertices are appended after the
    /// originals in cuts order, which reproduces the indices Clip assigned to them, so the existing
    /// triangle indices stay valid.
    /// </summary>
    void SetPositions(NodeRt nd, Point3D[] pts)
    {
        nd.Cur = pts;
        if (nd.Cuts is { } cuts)
        {
            // 融合网格: 原始 + 交线顶点 (scene相对)
            var p2 = new Point3DCollection(pts.Length + cuts.Count);
            foreach (var q in pts) p2.Add(q);
            foreach (var (a, b, t) in cuts)
                p2.Add(pts[a] + (pts[b] - pts[a]) * t);
            nd.Mesh.Positions = p2;
            if (nd == _terr) BuildCap();   // 地表作业→逐帧刷新被剖切侧壁
        }
        else nd.Mesh.Positions = new Point3DCollection(pts);
    }

    /// <summary>
    /// Keeps the part of each triangle where d &gt; 0. It returns the original points plus
    /// interpolated cut vertices, the new index list, the cut segments on the boundary when
    /// wantSegs is set, and the (A, B, T) recipe for each added vertex.
    /// </summary>
    internal static (Point3DCollection P, Int32Collection I, List<(int A, int B)> Segs, List<(int A, int B, double T)> Cuts) Clip(
        IReadOnlyList<Point3D> pts, Int32Collection idx, Func<Point3D, double> d, bool wantSegs)
    {
        var pos = new Point3DCollection(pts);
        var I = new Int32Collection();
        var segs = new List<(int, int)>();
        var cuts = new List<(int A, int B, double T)>();                    // 交线顶点: 所在边端点 + 插值参数
        // Distances are computed once per vertex, so every triangle that shares a vertex agrees on
        // which side it lies.
        var dist = pts.Select(d).ToArray();                                // 每独立顶点距离缓存
        var edge = new Dictionary<(int, int), int>();
        // Returns the cut vertex on edge a–b. The pair is sorted so both triangles sharing an edge
        // reuse one vertex instead of adding a duplicate.
        int Mid(int a, int b)
        {
            if (a > b) (a, b) = (b, a);
            if (edge.TryGetValue((a, b), out int m)) return m;
            // Mid is only called on edges with one endpoint above zero and the other at or below
            // it, so the denominator is never zero. For dist[a] = -1 and dist[b] = 3, t = 0.25.
            double t = (0 - dist[a]) / (dist[b] - dist[a]);
            m = pos.Count; edge[(a, b)] = m;
            cuts.Add((a, b, Math.Clamp(t, 0, 1)));
            pos.Add(pts[a] + (pts[b] - pts[a]) * t);
            return m;
        }
        // idx is read as a triangle list. A trailing group of fewer than three indices is ignored.
        for (int t = 0; t + 2 < idx.Count; t += 3)
        {
            var v = new[] { idx[t], idx[t + 1], idx[t + 2] };
            var kp = v.Select(i => dist[i] > 0).ToArray();
            int cnt = kp.Count(x => x);
            if (cnt == 3) { I.Add(v[0]); I.Add(v[1]); I.Add(v[2]); continue; }
            if (cnt == 0) continue;
            // odd is the vertex alone on its side: the single kept vertex when cnt is 1, the
            // single dropped vertex when cnt is 2. Rotating from odd to n and p preserves the
            // triangle's winding.
            int odd = cnt == 1 ? Array.IndexOf(kp, true) : Array.IndexOf(kp, false);
            int k = v[odd], n = v[(odd + 1) % 3], p = v[(odd + 2) % 3];
            if (cnt == 1)                                                   // 剩一个顶点 → 单三角截断
            {
                int m1 = Mid(k, n), m2 = Mid(k, p);
                I.Add(k); I.Add(m1); I.Add(m2);
                if (wantSegs) segs.Add((m1, m2));
            }
            else                                                            // 剩两个 → 余下为四边形, 拆双三角
            {
                // Here k is dropped. The kept quad m1, n, p, m2 is split along the diagonal m1–p.
                int m1 = Mid(k, n), m2 = Mid(k, p);
                I.Add(m1); I.Add(n); I.Add(p);
                I.Add(m1); I.Add(p); I.Add(m2);
                if (wantSegs) segs.Add((m1, m2));
            }
        }
        return (pos, I, segs, cuts);
    }
    // 屏幕 → 场景轴心相对坐标 (首个命中的网格).
    internal bool TryPickSurfacePoint3D(Point viewportPt, out Point3D hitSceneRelPoint)
    {
        var found = default(Point3D);
        var got = false;
        // HitTest runs the callback synchronously, so found and got are set before they are read
        // below. Only the first hit on a mesh belonging to a node counts, and its point is mapped
        // through that node's model transform.
        VisualTreeHelper.HitTest(_vp, null, HitCb, new PointHitTestParameters(viewportPt));
        hitSceneRelPoint = found;
        return got;
        HitTestResultBehavior HitCb(HitTestResult r)
        {
            if (r is RayMeshGeometry3DHitTestResult rr && _nodes.FirstOrDefault(n => n.Model == rr.ModelHit) is { } node)
            {
                found = node.Model.Transform.Transform(rr.PointHit);
                got = true;
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        }
    }

    /// <summary>
    /// A miss passes null, which clears the highlight and the summary card. Picked fires only on an
    /// actual hit.
    /// </summary>
    internal string PickAt(Point p)
    {
        NodeRt? hit = null;
        VisualTreeHelper.HitTest(_vp, null, r =>
        {
            if (r is RayMeshGeometry3DHitTestResult rr)
            {
                var n = _nodes.FirstOrDefault(x => x.Model == rr.ModelHit);
                if (n is not null) { hit = n; return HitTestResultBehavior.Stop; }
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(p));
        Highlight(hit);
        UpdateSelectionSummaryCard(hit);
        if (hit is not null) Picked?.Invoke(hit.Name);
        return hit?.Name;
    }

    /// <summary>
    /// Projects a representative point of the named node into viewport coordinates. It returns null
    /// when the node has no base points, is not a direct child of _root, or cannot be transformed.
    /// </summary>
    internal Point? ScreenOf(string name)
    {
        var n = _nodes.FirstOrDefault(x => x.Name == name);
        if (n is null || n.Base.Length == 0) return null;
        var mv = _root.Children.OfType<ModelVisual3D>().FirstOrDefault(v => v.Content == n.Model);
        if (mv is null) return null;
        var xform = mv.TransformToAncestor(_vp);
        var center = new Point3D(n.Base.Average(q => q.X), n.Base.Average(q => q.Y), n.Base.Average(q => q.Z));
        // Fallback point is the vertex nearest the mean of Base. If OrigIdx exists, the triangle
        // centroid nearest that mean replaces it, which tends to land on the surface.
        var best = n.Base.OrderBy(q => (q - center).LengthSquared).First();
        double bestD = double.MaxValue;
        var io = n.OrigIdx;
        for (int i = 0; io is not null && i + 2 < io.Count; i += 3)
        {
            var a = n.Base[io[i]]; var b = n.Base[io[i + 1]]; var c = n.Base[io[i + 2]];
            var ctri = new Point3D((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
            double d = (ctri - center).LengthSquared;
            if (d < bestD) { bestD = d; best = ctri; }
        }
        var world = n.Model.Transform.Transform(best);
        return xform is not null && xform.TryTransform(world, out var p) ? p : null;
    }

    /// <summary>
    /// At most one node carries the glow: the previous node's emissive layer is removed before a
    /// new one is added to n's material group.
    /// </summary>
    void Highlight(NodeRt? n)
    {
        if (_picked is not null && _glow is not null)
            _picked.Mat.Children.Remove(_glow);
        _picked = n; _glow = null;
        if (n is null) return;
        _glow = new EmissiveMaterial(new SolidColorBrush(System.Windows.Media.Color.FromArgb(150, 0x00, 0xE5, 0xFF)));
        n.Mat.Children.Add(_glow);
    }

    public List<AnimRt> Animations { get; }

    internal int StrataCount => _strata.Count;
    internal int SkirtQuads { get; private set; }
    internal int TickBands { get; private set; }
    internal int GridLines { get; private set; }
    internal int ArrowCount { get; private set; }
    internal double BaseZ { get; private set; }
    internal TriadOverlay Triad => _triad;
    public Point3D WorldCenterOrigin => _center;
    public (double Az, double El, double Fov, double Dist) CameraParameters => (_azimuth, _elevation, _cam.FieldOfView, _distance);

    /// <summary>
    /// Setting the same value does nothing. Any change repaints through RefreshTheme.
    /// </summary>
    public bool LockWhiteCanvas
    {
        get => _lockWhiteCanvas;
        set
        {
            if (_lockWhiteCanvas == value) return;
            _lockWhiteCanvas = value;
            RefreshTheme();
        }
    }

    private Color ActiveArrowColor => (CanvasThemePalette.ForceLightForExport || _lockWhiteCanvas)
        ? System.Windows.Media.Color.FromRgb(38, 50, 56)
        : System.Windows.Media.Color.FromRgb(125, 211, 252);

    public void RefreshTheme()
    {
        // White mode applies when export forces light colors or the canvas is locked white. Every
        // themed element below follows this flag.
        bool wht = CanvasThemePalette.ForceLightForExport || _lockWhiteCanvas;
        if (wht)
            Background = System.Windows.Media.Brushes.White;
        else
        {
            var gb = new GradientStopCollection();
            gb.Add(new GradientStop(System.Windows.Media.Color.FromRgb(9, 14, 20), 0));
            gb.Add(new GradientStop(System.Windows.Media.Color.FromRgb(11, 20, 28), 0.55));
            gb.Add(new GradientStop(System.Windows.Media.Color.FromRgb(13, 25, 34), 1));
            Background = new LinearGradientBrush(gb, 90);
        }
        _tacticalBackdrop.VisibleDark = !wht;
        _tacticalBackdrop.InvalidateVisual();
        _empty.Foreground = wht ? Brushes.Gray : CanvasThemePalette.Brush(0x9A, 0xB4, 0xC8);
        _triad.IsDark = !wht;
        _triad.InvalidateVisual();

        // Arrows are hidden by giving both faces a transparent material rather than by removing
        // the model.
        if (_arrows.Content is GeometryModel3D ge)
        {
            ge.Material = new DiffuseMaterial(new SolidColorBrush(
                _showArrows ? ActiveArrowColor : System.Windows.Media.Colors.Transparent));
            ge.BackMaterial = new DiffuseMaterial(new SolidColorBrush(
                _showArrows ? ActiveArrowColor : System.Windows.Media.Colors.Transparent));
        }
        InvalidateVisual();
    }

    private void OnSceneMouseDown(object sender, MouseButtonEventArgs e)
    {
        Focus(); _last = _down = e.GetPosition(this);
        bool aux = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // Button mapping: the default mode rotates with the left button and pans with right or
        // middle. ClassicCad uses Shift+middle to rotate and middle to pan. BimModeling rotates
        // with the right button or Shift+middle.
        switch (_navHabit)
        {
            case NavigationHabitMode.ClassicCad:
                _rotating = e.MiddleButton == MouseButtonState.Pressed && aux;
                _panning = e.MiddleButton == MouseButtonState.Pressed && !aux;
                break;
            case NavigationHabitMode.BimModeling:
                _rotating = e.RightButton == MouseButtonState.Pressed || (e.MiddleButton == MouseButtonState.Pressed && aux);
                _panning = e.MiddleButton == MouseButtonState.Pressed && !aux;
                break;
            default:
                _rotating = e.LeftButton == MouseButtonState.Pressed;
                _panning = e.RightButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed;
                break;
        }

        // When rotation starts from a non-left button or with Shift held, the pivot moves 35%
        // toward the surface under the cursor. A target at (0,0,0) with a hit at (10,0,0) becomes
        // (3.5,0,0).
        if (_rotating && (!(e.LeftButton == MouseButtonState.Pressed) || aux) && TryPickSurfacePoint3D(e.GetPosition(_vp), out var sp))
        {
            _target = new Point3D(
                _target.X * 0.65 + sp.X * 0.35,
                _target.Y * 0.65 + sp.Y * 0.35,
                _target.Z * 0.65 + sp.Z * 0.35);
        }

        // Capturing the mouse keeps move and up events arriving after the cursor leaves the
        // control.
        CaptureMouse();
    }

    private void OnSceneMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A click is a left release within 3.5 px of the press point. The measure tool gets it
        // first; only an unhandled click picks.
        bool click = e.ChangedButton == MouseButton.Left &&
                     (e.GetPosition(this) - _down).Length < 3.5;
        _rotating = _panning = false;
        ReleaseMouseCapture();
        if (click && !TryHandleMeasureClick(e.GetPosition(_vp)))
            PickAt(e.GetPosition(_vp));
    }

    private void OnSceneMouseWheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;
        // Zooming in multiplies the distance by 0.88 and zooming out by 1.14.
        double f = e.Delta > 0 ? 0.88 : 1.14;
        // Only zoom-in pulls the pivot 14% toward the surface point under the cursor.
        if (e.Delta > 0 && TryPickSurfacePoint3D(e.GetPosition(_vp), out var sp))
        {
            _target = new Point3D(
                _target.X + (sp.X - _target.X) * 0.14,
                _target.Y + (sp.Y - _target.Y) * 0.14,
                _target.Z + (sp.Z - _target.Z) * 0.14);
        }

        // With _radius = 100 the distance stays within [12, 3500]. The lower bound never drops
        // below 4.
        _distance = Math.Clamp(_distance * f, Math.Max(4, _radius * 0.12), _radius * 35);
        UpdateCamera();
    }

    public bool HasScene => _nodes.Count > 0;

    public double Exaggeration
    {
        get => _exag.ScaleZ;
        // Vertical exaggeration is floored at 0.1, so the scale is never zero or negative.
        set => _exag.ScaleZ = Math.Max(0.1, value);
    }
}
