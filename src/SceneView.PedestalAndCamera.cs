/*
 * Builds the pedestal under the terrain (skirt walls down to a computed base depth, elevation tick
 * bands, and a padded floor slab with minor and major grid strips), generates flow-arrow geometry,
 * plays keyframe animation tracks onto scene nodes, and orbits or pans the perspective camera.
 * Geometry is placed relative to _center so the scene sits near the origin; BuildPedestal works in
 * the chosen node's local coordinates and a group translation of Origin minus _center moves it
 * into place. The mouse handlers and ResetView change the orbit state (_azimuth, _elevation,
 * _distance, _target), and UpdateCamera must run after each change to push that state into _cam.
 * Apply gets each track's value for a given time from Sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HydroStudio
{
public sealed partial class SceneView : Border
{
    #region  ═══ 网格构建(底座 / 剖面墙 / 色卡)═══
    void BuildPedestal()
    {
        // 底座 + 剖面墙取"地形"网格(覆盖全域)。缺失时回退最大网格。
        var t = _nodes.Where(n => n.Name.Contains("地形")).OrderByDescending(n => n.Base.Length).FirstOrDefault()
                ?? _nodes.OrderByDescending(n => n.Base.Length).FirstOrDefault();
        // With fewer than four vertices nothing is built, so _base, _terr and BaseZ keep their
        // previous values.
        if (t == null || t.Base.Length < 4) return;
        var v = t.Base; var idx = t.Mesh.TriangleIndices;
        double xmin = v.Min(p => p.X), xmax = v.Max(p => p.X), ymin = v.Min(p => p.Y), ymax = v.Max(p => p.Y);
        double zmin = v.Min(p => p.Z), zmax = v.Max(p => p.Z);
        // The boundary tolerance scales with the larger horizontal extent; a 500-unit-wide mesh
        // gives eps = 0.0005.
        double eps = 1e-6 * Math.Max(xmax - xmin, ymax - ymin);
        bool OnBox(Point3D a) => Math.Abs(a.X - xmin) < eps || Math.Abs(a.X - xmax) < eps
                                 || Math.Abs(a.Y - ymin) < eps || Math.Abs(a.Y - ymax) < eps;

        // Counts how many triangles use each undirected edge. An edge used by exactly one triangle
        // lies on the mesh boundary.
        var edges = new Dictionary<(int, int), int>();
        for (int i = 0; i + 2 < idx.Count; i += 3)
            foreach (var e in new[] { (idx[i], idx[i + 1]), (idx[i + 1], idx[i + 2]), (idx[i + 2], idx[i]) })
            {
                // Storing the key as (smaller, larger) makes both windings of a shared edge land
                // in the same entry.
                var k = e.Item1 < e.Item2 ? (e.Item1, e.Item2) : (e.Item2, e.Item1);
                edges[k] = edges.TryGetValue(k, out int c) ? c + 1 : 1;
            }
        // 剖面墙底:网格最低点再下沉 z 跨度的 25%,或最深地层高程的 1.25 倍(取大者),至少 1。
        double maxStrataBottom = _strata.Count > 0 ? _strata.SelectMany(st => st.Points.Select(pt => pt.elev)).DefaultIfEmpty(0).Max() : 0;
        // Worked example: zmin 10 and zmax 50 give 0.25 × 40 = 10; a deepest stratum value of 20
        // gives 25; the larger of 1, 10 and 25 is 25, so baseZ = -15.
        double baseZ = zmin - Math.Max(1.0, Math.Max(0.25 * (zmax - zmin), maxStrataBottom * 1.25));
        // BaseZ is published in world elevation, while baseZ stays in the node's local frame for
        // building geometry.
        BaseZ = baseZ + t.Origin.Z;

        // 有地层时逐层剖开,每层用自己的颜色;否则单灰墙。
        MeshGeometry3D slabMeshGeom = NewMesh();
        MeshGeometry3D[] slabStratMeshes = _strata.Count > 0
            ? _strata.Select(_ => NewMesh()).ToArray() : null;
        var base2 = NewMesh();
        // Tick bands are spaced about five steps over the wall height. tickDepth is each band's
        // vertical thickness, never under 0.02.
        double tickSpacing = NiceStep(zmax - baseZ, 5);
        double tickDepth = Math.Max(0.02, 0.006 * (zmax - baseZ));
        // Tick bands are pushed slightly outward from the wall so they do not z-fight with the
        // wall faces.
        double wallOffset = 0.002 * Math.Max(xmax - xmin, ymax - ymin);
        foreach (var kv in edges)
        {
            var (i, j) = kv.Key;
            // Only boundary edges with both endpoints on the bounding box get a wall, so hole rims
            // inside the mesh do not.
            if (kv.Value == 1 && OnBox(v[i]) && OnBox(v[j]))
            {
                var a = v[i];
                var b = v[j];
                if (slabStratMeshes is not null)
                    SkirtQuads += SliceWallToStrata(slabStratMeshes, a, b, a.X + t.Origin.X, a.Y + t.Origin.Y,
                                                    b.X + t.Origin.X, b.Y + t.Origin.Y, baseZ);
                else
                    Quad(slabMeshGeom, a, b, new Point3D(b.X, b.Y, baseZ), new Point3D(a.X, a.Y, baseZ));
                if (slabStratMeshes is null) SkirtQuads++; // 平坦墙仅单灰时计数;剖面时 SliceWallToStrata 已自加
                // The outward offset depends on which box side the edge midpoint lies on. Any edge
                // not on the xmin, xmax or ymin side falls through to +Y.
                var wallAxis = Math.Abs((a.X + b.X) / 2 - xmin) < eps ? new Vector3D(-wallOffset, 0, 0)
                    : Math.Abs((a.X + b.X) / 2 - xmax) < eps ? new Vector3D(wallOffset, 0, 0)
                    : Math.Abs((a.Y + b.Y) / 2 - ymin) < eps ? new Vector3D(0, -wallOffset, 0)
                    : new Vector3D(0, wallOffset, 0);
                // The first tick is the first multiple of the spacing at or above the world base
                // elevation; spacing 10 with a base of -15 starts at -10. The loop stops once a
                // band's top would no longer stay below the edge's lower endpoint.
                double tickElev = Math.Ceiling((baseZ + t.Origin.Z) / tickSpacing) * tickSpacing;
                while (tickElev - t.Origin.Z < Math.Min(a.Z, b.Z) - tickDepth)
                {
                    double tz = tickElev - t.Origin.Z;
                    // Each band is a horizontal strip at local height tz that runs from a to b, is
                    // tickDepth tall, and is shifted outward by wallAxis.
                    Quad(base2,
                        a + wallAxis + new Vector3D(0, 0, tz - a.Z),
                        b + wallAxis + new Vector3D(0, 0, tz - b.Z),
                        b + wallAxis + new Vector3D(0, 0, tz - b.Z + tickDepth),
                        a + wallAxis + new Vector3D(0, 0, tz - a.Z + tickDepth));
                    TickBands++;
                    tickElev += tickSpacing;
                }
            }
        }

        // 水平底座:平面 quad。
        double padX = (xmax - xmin) * 0.25, padY = (ymax - ymin) * 0.25;
        // The slab extends 25% of the terrain extent beyond each side.
        double px0 = xmin - padX, px1 = xmax + padX, py0 = ymin - padY, py1 = ymax + padY;
        double baseSpan = Math.Max(px1 - px0, py1 - py0);
        // The slab sits at least 0.35 below the wall base; a wall height of 40 gives 0.025 × 40 =
        // 1.0 instead.
        double zSlab = baseZ - Math.Max(0.35, 0.025 * Math.Max(1.0, zmax - baseZ));
        var slabMesh = NewMesh();
        Quad(slabMesh, new Point3D(px0, py0, zSlab), new Point3D(px1, py0, zSlab), new Point3D(px1, py1, zSlab), new Point3D(px0, py1, zSlab));
        // 底面网格线:细线 vs 粗线,分两色细片。
        var planeMinor = NewMesh();
        var planeMajor = NewMesh();
        // Large bases use 20/100 grid spacing and smaller ones use 10/50. Bases under 35 wide
        // instead get about twelve lines with a major line every fifth.
        double gridStepX = baseSpan > 450 ? 20 : 10;
        double majorStepX = baseSpan > 450 ? 100 : 50;
        if (baseSpan < 35) { gridStepX = NiceStep(baseSpan, 12); majorStepX = gridStepX * 5; }
        double gridHalf = Math.Max(0.035, 0.0011 * baseSpan);
        double gridMajorHalf = gridHalf * 1.9;
        // The grid floats just above the slab to avoid depth fighting with it.
        double gridZ = zSlab + 0.015;
        for (double gx = Math.Ceiling(px0 / gridStepX) * gridStepX; gx <= px1; gx += gridStepX)
        {
            // A line is major when it lies within 0.001 of a multiple of majorStepX; with step 10
            // and major 50, lines at 50 and 100 are major and 60 is minor.
            bool isMajor = Math.Abs(Math.Round(gx / majorStepX) * majorStepX - gx) < 0.001;
            double gh = isMajor ? gridMajorHalf : gridHalf;
            Quad(isMajor ? planeMajor : planeMinor,
                new Point3D(gx - gh, py0, gridZ), new Point3D(gx + gh, py0, gridZ),
                new Point3D(gx + gh, py1, gridZ), new Point3D(gx - gh, py1, gridZ));
            GridLines++;
        }
        for (double gy = Math.Ceiling(py0 / gridStepX) * gridStepX; gy <= py1; gy += gridStepX)
        {
            bool isMajor = Math.Abs(Math.Round(gy / majorStepX) * majorStepX - gy) < 0.001;
            double gh = isMajor ? gridMajorHalf : gridHalf;
            Quad(isMajor ? planeMajor : planeMinor,
                new Point3D(px0, gy - gh, gridZ), new Point3D(px1, gy - gh, gridZ),
                new Point3D(px1, gy + gh, gridZ), new Point3D(px0, gy + gh, gridZ));
            GridLines++;
        }

        // All pedestal parts share the terrain node's offset to the scene center, because they
        // were built in that node's local frame.
        var translate = new TranslateTransform3D(
            t.Origin.X - _center.X, t.Origin.Y - _center.Y, t.Origin.Z - _center.Z);
        var group = new Model3DGroup { Transform = translate };
        if (slabStratMeshes is not null)
        {
            // Strata that received no wall triangles are skipped rather than added as empty
            // models.
            for (int stIdx = 0; stIdx < slabStratMeshes.Length; stIdx++)
                if (slabStratMeshes[stIdx].TriangleIndices.Count > 0)
                    group.Children.Add(Model(slabStratMeshes[stIdx], _strata[stIdx].Color));
        }
        else
            group.Children.Add(Model(slabMeshGeom, Color.FromRgb(62, 53, 47)));
        group.Children.Add(Model(base2, Color.FromArgb(185, 144, 164, 174)));
        group.Children.Add(Model(slabMesh, Color.FromArgb(92, 10, 38, 54)));
        group.Children.Add(Model(planeMinor, Color.FromArgb(95, 38, 120, 150)));
        var planeMajorMaterial = new MaterialGroup();
        planeMajorMaterial.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(185, 41, 182, 246))));
        planeMajorMaterial.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(80, 0, 229, 255))));
        // The same material is used on the back faces, so the major grid lines stay visible from
        // below.
        group.Children.Add(new GeometryModel3D(planeMajor, planeMajorMaterial) { BackMaterial = planeMajorMaterial });
        _base.Content = group; _terr = t;
    }
    #endregion

    #region  ═══ 动画(glTF)═══
    /// <summary>
    /// The sample point is the arrow's midpoint: the shaft starts len/2 behind it and the head tip
    /// is len/2 ahead of it. With cell 10, a speed of 1.25 gives 0.6 + 1.4 × 0.5 = 1.3, so len =
    /// 13; speeds of 2.5 or more cap it at 20.
    /// </summary>
    public void SetFlowArrows(IEnumerable<(double x, double y, double z, double vx, double vy)> arrows, double cell)
// Flow arrows = one quad shaft + one triangular head per sample, lying in the horizontal plane.
    {
        var geom = new MeshGeometry3D();
        int count = 0;
        foreach (var (x, y, z, vx, vy) in arrows)
        {
            double mag = Math.Sqrt(vx * vx + vy * vy);
            // The negated comparison skips zero-speed samples and also NaN speeds.
            if (!(mag > 0)) continue;
            var d = new Vector3D(vx / mag, vy / mag, 0);
            var perp = new Vector3D(-d.Y, d.X, 0);
            double len = cell * (0.6 + 1.4 * Math.Min(1, mag / 2.5)); // 随流速变化全长
            double w = cell * 0.12;                                   // 矩形杆宽
            var tip = new Point3D(x - _center.X, y - _center.Y, z - _center.Z);
            var tail = tip - d * (len / 2);
            // The head takes the last 2.2 shaft-widths of the arrow, and its base is 3.2 widths
            // across (±1.6w).
            var headBase = tip + d * (len / 2 - w * 2.2);
            Quad(geom, tail - perp * (w / 2), headBase - perp * (w / 2), headBase + perp * (w / 2), tail + perp * (w / 2));
            int b = geom.Positions.Count;
            geom.Positions.Add(headBase - perp * (w * 1.6));
            geom.Positions.Add(tip + d * (len / 2));
            geom.Positions.Add(headBase + perp * (w * 1.6));
            geom.TriangleIndices.Add(b); geom.TriangleIndices.Add(b + 1); geom.TriangleIndices.Add(b + 2);
            count++;
        }
        ArrowCount = count;
        // Hidden arrows keep their geometry and are only given a transparent color, so
        // ShowFlowArrows can toggle them without rebuilding.
        _arrows.Content = count > 0 ? Model(geom, _showArrows ? ActiveArrowColor : Colors.Transparent) : null;
        _arrowIdx = null; // slot layout may have changed in the next ApplyClip
        if (_clipAxis != ClipAxis.None) ApplyClip();
    }

    /// <summary>
    /// Toggling replaces both front and back materials with a new diffuse brush; it has no effect
    /// when no arrow model exists.
    /// </summary>
    public bool ShowFlowArrows { get => _showArrows; set { _showArrows = value; if (_arrows.Content is GeometryModel3D g) g.Material = g.BackMaterial = new DiffuseMaterial(new SolidColorBrush(value ? ActiveArrowColor : Colors.Transparent)); } }

    /// <summary>
    /// Sample assumes Times is non-empty and ascending, with a matching Values entry for each time.
    /// Times outside the range clamp to the end values, and an exact hit returns the stored array
    /// itself. Otherwise the two neighbors are interpolated per component: times [0, 2] with values
    /// [0] and [10] give 2.5 at time 0.5.
    /// </summary>
    static double[] Sample(TrackRt t, double time)
    {
        if (time <= t.Times[0]) return t.Values[0];
        int n = t.Times.Length;
        if (time >= t.Times[n - 1]) return t.Values[n - 1];
        int i = Array.BinarySearch(t.Times, time);
        if (i >= 0) return t.Values[i];
        i = ~i;
        double f = (time - t.Times[i - 1]) / (t.Times[i] - t.Times[i - 1]);
        return t.Values[i - 1].Zip(t.Values[i], (a, b) => a + (b - a) * f).ToArray();
    }

    public void Apply(AnimRt anim, double time)
    {
        if (anim == null) return;
        foreach (var t in anim.Tracks)
        {
            // Tracks that point past the node list are ignored rather than throwing.
            if (t.Node >= _nodes.Count) continue;
            var node = _nodes[t.Node];
            var v = Sample(t, time);
            switch (t.Type)
            {
                case "translation":
                    // Track positions are in scene coordinates, so _center is subtracted to match
                    // the centered geometry.
                    node.Translate.OffsetX = v[0] - _center.X;
                    node.Translate.OffsetY = v[1] - _center.Y;
                    node.Translate.OffsetZ = v[2] - _center.Z;
                    break;
                case "scale":
                    node.Scale.ScaleX = v[0]; node.Scale.ScaleY = v[1]; node.Scale.ScaleZ = v[2];
                    break;
                case "rotation_y":
                    node.RotY.Angle = v[0];
                    break;
                case "morph_weight":
                    if (node.Target == null) break;
                    // The weight is not clamped, so values outside 0..1 extrapolate past Base or
                    // Target.
                    double w = v[0];
                    var mp = new Point3D[node.Base.Length];
                    for (int j = 0; j < node.Base.Length; j++)
                    {
                        var a = node.Base[j]; var b = node.Target[j];
                        mp[j] = new Point3D(a.X + (b.X - a.X) * w, a.Y + (b.Y - a.Y) * w, a.Z + (b.Z - a.Z) * w);
                    }
                    SetPositions(node, mp);
                    break;
                case "frames":
                    var fxy = node.FramesXyz;
                    if (fxy != null && fxy.Length > 0)
                    {
                        // The track value is a fractional frame index. With five frames, 2.3
                        // blends frame 2 toward frame 3 by 0.3; values beyond the last frame hold
                        // the last frame.
                        int fi = Math.Clamp((int)Math.Floor(v[0]), 0, fxy.Length - 1);
                        int fj = Math.Min(fi + 1, fxy.Length - 1);
                        double fw = Math.Clamp(v[0] - fi, 0, 1);
                        var fa = fxy[fi]; var fb = fxy[fj];
                        var pa = new Point3D[fa.Length / 3];
                        for (int k = 0; k < pa.Length; k++)
                            pa[k] = new Point3D(fa[k * 3] + (fb[k * 3] - fa[k * 3]) * fw,
                                                fa[k * 3 + 1] + (fb[k * 3 + 1] - fa[k * 3 + 1]) * fw,
                                                fa[k * 3 + 2] + (fb[k * 3 + 2] - fa[k * 3 + 2]) * fw);
                        SetPositions(node, pa);
                        break;
                    }
                    // Z-only frames are used only when no full XYZ frames exist. X and Y come from
                    // Base, and only the heights are blended.
                    var fz = node.FramesZ;
                    if (fz != null && fz.Length > 0)
                    {
                        int i = Math.Clamp((int)Math.Floor(v[0]), 0, fz.Length - 1);
                        int j = Math.Min(i + 1, fz.Length - 1);
                        double fw = Math.Clamp(v[0] - i, 0, 1);
                        var pos = new Point3D[node.Base.Length];
                        for (int k = 0; k < node.Base.Length; k++)
                            pos[k] = new Point3D(node.Base[k].X, node.Base[k].Y,
                                                 fz[i][k] + (fz[j][k] - fz[i][k]) * fw);
                        SetPositions(node, pos);
                    }
                    break;
            }
        }
    }
    #endregion

    #region  ═══ 鼠标:轨道 / 平移 / 缩放 ═══
    public void ResetView()
    {
        // The default view orbits at 5.8 scene radii and aims a third of the way up the scene's
        // height span.
        _azimuth = -55; _elevation = 32; _distance = _radius * 5.8;
        _target = new Point3D(0, 0, _sceneHeightSpan / 3);
        UpdateCamera();
    }
    void OnMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // _last is updated on every move, even when not dragging, so a drag starts from the
        // current pointer position without a jump.
        var d = p - _last; _last = p;
        if (_rotating)
        {
            _azimuth -= d.X * 0.4;
            // Elevation stays between 2° and 89°, which keeps the view above the horizon and short
            // of straight down.
            _elevation = Math.Clamp(_elevation + d.Y * 0.3, 2.0, 89.0);
            UpdateCamera();
        }
        else if (_panning)
        {
            // 2·tan(FOV/2) is the full view height at unit distance. Multiplying by _distance and
            // dividing by the pixel height (at least 200) gives world units per pixel, so panning
            // tracks the pointer.
            double halfH = 2 * Math.Tan(_cam.FieldOfView * Math.PI / 360);
            double scale = _distance * halfH / Math.Max(200, ActualHeight);
            double a = _azimuth * Math.PI / 180;
            var right = new Vector3D(Math.Cos(a + Math.PI / 2), Math.Sin(a + Math.PI / 2), 0);
            var fwd = new Vector3D(Math.Cos(a), Math.Sin(a), 0);
            // Panning moves only the orbit target within the ground plane, along the current
            // azimuth's right and forward axes.
            _target -= (right * d.X - fwd * d.Y) * scale;
            UpdateCamera();
        }
    }
    void UpdateCamera()
    {
        double az = _azimuth * Math.PI / 180, el = _elevation * Math.PI / 180;
        // The unit vector points from the target toward the eye, based on azimuth and elevation
        // angles.
        var dir = new Vector3D(Math.Cos(el) * Math.Cos(az), Math.Cos(el) * Math.Sin(az), Math.Sin(el));
        var eye = _target + dir * _distance;
        // Stay above the ground plane unless underground viewing is allowed.
        if (!_allowUndergroundCamera && _nodes.Count > 0 && eye.Z < _minGroundRelZ + 1.2) eye.Z = _minGroundRelZ + 1.2;
        _cam.Position = eye;
        _cam.LookDirection = _target - eye;
        // Near/far planes follow the orbit distance and scene radius.
        double nearPlane = _distance - _radius * 1.8;
        // Worked example: distance 100 and radius 20 give 100 - 36 = 64, so the near plane is
        // 35.2. Close in (64 ≤ 2) it falls back to 1.5% of the distance, at least 0.15.
        _cam.NearPlaneDistance = nearPlane > 2
            ? Math.Max(0.5, nearPlane * 0.55) : Math.Max(0.15, _distance * 0.015);
        // The far plane is kept at least 50 beyond the near plane.
        _cam.FarPlaneDistance = Math.Max(_cam.NearPlaneDistance + 50, _distance + _radius * 4.2);
        _triad.Set(_azimuth, _elevation);
        SyncCameraToPeer();
    }
    #endregion

    #region  ═══ TACTICAL-BLUEPRINT V8 HUD: orthographic drape + card interaction hooks ═══
    internal TacticalOrthoDrapeService.OrthoDrapeTexture? OrthoDrape { get; private set; }
    internal IReadOnlyDictionary<string, MemberCardData>? MemberSlots { get; set; }
    internal bool MemberPanelVisible => _memberPanel?.Visibility == Visibility.Visible;
    /// <summary>
    /// Joins the text of the panel's visible lines with newlines, and returns an empty string when
    /// the panel does not exist.
    /// </summary>
    internal string MemberPanelText => _memberPanel is null ? ""
        : string.Join("\n", new[] { _memberHead, _memberAxial!, _memberDcText, _memberBasis }
            .Where(t => t is not null && t.Visibility == Visibility.Visible).Select(t => t!.Text));
    /// <summary>
    /// Returns the fill width as a fraction of the track width. It is 0 when either element is
    /// missing or the track width is zero or negative.
    /// </summary>
    internal double MemberDcBarFraction => _memberDcFill is { } f && _memberDcTrack is { } tr && !(tr.Width <= 0)
        ? f.Width / tr.Width : 0;
    internal IReadOnlyDictionary<int, ColorbarSpec>? Colorbars { get; set; }
    internal QuantColorbarOverlay? ColorbarOverlay => _colorbar;
    #endregion
}
}
