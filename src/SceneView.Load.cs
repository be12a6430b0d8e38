/*
 * Loads a JSON scene into the WPF 3D view. It clears all previous state, measures the world
 * bounding box of every node mesh, centres the scene on that box or on a locked origin, then
 * builds one GeometryModel3D per node and reads the strata and animation tracks. It then marks
 * which nodes qualify for the Z-only morph path, attaches the base, arrow and cap visuals, and
 * calls AfterLoad, OnTacticalSceneLoaded and UpdateCamera in that order. The static helpers tint
 * node colours, choose round grid steps, and append quads and triangles to meshes. They also
 * interpolate stratum depths so that a wall segment can be cut into stacked per-layer slabs.
 */
global using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;

namespace HydroStudio;

/// <summary>
/// WPF 3D 場景控件。
/// 支援 TRS 節點動畫與嚴格的 XY 鎖定 Z_Only morph。
/// </summary>
public sealed partial class SceneView : Border
{
    public void Load(JsonElement scene)
    {
        // Reset runs before the input is checked, so a rejected or empty scene leaves an empty
        // view with the placeholder shown.
        _root.Children.Clear();
        _base.Children.Clear();
        _base.Content = null;
        _arrows.Content = null;
        SkirtQuads = TickBands = GridLines = ArrowCount = 0;
        BaseZ = double.NaN;
        _nodes.Clear();
        _coreNodeCount = 0;
        _bimVisuals.Clear();
        _strata.Clear();
        _terr = null;
        Animations.Clear();
        _empty.Visibility = Visibility.Visible;
        // A missing or empty nodes array returns early with _empty still visible; every later step
        // assumes at least one node.
        if (scene.ValueKind != JsonValueKind.Object || !scene.TryGetProperty("nodes", out var nodes) || nodes.GetArrayLength() == 0)
            return;
        _empty.Visibility = Visibility.Collapsed;

        // First pass: each vertex is shifted by its node origin to find world bounds, so vertex
        // (1,2,3) with origin (100,200,0) counts as (101,202,3).
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (var node in nodes.EnumerateArray())
        {
            var origin = node.GetProperty("origin");
            double ox = origin[0].GetDouble(), oy = origin[1].GetDouble(), oz = origin[2].GetDouble();
            foreach (var v in node.GetProperty("mesh").GetProperty("vertices").EnumerateArray())
            {
                double x = v[0].GetDouble() + ox;
                double y = v[1].GetDouble() + oy;
                double z = v[2].GetDouble() + oz;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
            }
        }

        // The centre uses the XY midpoint but the Z minimum, so without an override the lowest
        // vertex sits at relative Z 0. For X 0..100, Y 0..40 and Z 5..25 the centre is (50,20,5).
        _center = _lockedWorldOriginOverride ?? new Point3D((minX + maxX) / 2, (minY + maxY) / 2, minZ);
        // Flooring the span at 1 keeps a flat scene from giving a zero height range.
        _sceneHeightSpan = Math.Max(1, maxZ - minZ);
        _minGroundRelZ = minZ - _center.Z;
        double spanX = maxX - minX, spanY = maxY - minY, spanZ = maxZ - minZ;
        // Radius is half the box diagonal, floored at 10. For spans 100, 40 and 20 it is about
        // 54.8, which gives a camera distance of about 317.7.
        _radius = Math.Max(10, Math.Sqrt(spanX * spanX + spanY * spanY + spanZ * spanZ) / 2);
        // The look-at target is relative to the centre and sits one third of the way up the top
        // height; the example above gives Z = (25-5)/3 ≈ 6.67.
        _target = new Point3D((minX + maxX) / 2 - _center.X, (minY + maxY) / 2 - _center.Y, (maxZ - _center.Z) / 3);
        _azimuth = -55;
        _elevation = 32;
        _distance = _radius * 5.8;

        foreach (var node in nodes.EnumerateArray())
        {
            // Second pass: vertices stay in local coordinates, and the node origin is applied only
            // through Translate.
            var rt = new NodeRt { Name = node.GetProperty("name").GetString() ?? "" };
            var mesh = node.GetProperty("mesh");
            rt.Base = mesh.GetProperty("vertices").EnumerateArray()
                .Select(p => new Point3D(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble())).ToArray();
            if (node.TryGetProperty("morph_target", out var morph) && morph.ValueKind == JsonValueKind.Array)
                rt.Target = morph.EnumerateArray()
                    .Select(p => new Point3D(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble())).ToArray();
            // Each frames_z entry is one array of Z values per frame, stored as float.
            if (node.TryGetProperty("frames_z", out var framesZ) && framesZ.ValueKind == JsonValueKind.Array)
                rt.FramesZ = framesZ.EnumerateArray()
                    .Select(f => f.EnumerateArray().Select(z => (float)z.GetDouble()).ToArray()).ToArray();
            // Cur starts as the same array as Base until an animation replaces it.
            rt.Mesh.Positions = new Point3DCollection(rt.Base);
            rt.Cur = rt.Base;

            var indices = new Int32Collection();
            foreach (var tri in mesh.GetProperty("triangles").EnumerateArray())
            {
                indices.Add(tri[0].GetInt32());
                indices.Add(tri[1].GetInt32());
                indices.Add(tri[2].GetInt32());
            }
            rt.Mesh.TriangleIndices = indices;

            var rgba = node.GetProperty("rgba");
            var color = TuneTacticalNodeColor(rt.Name, rgba[0].GetDouble(), rgba[1].GetDouble(), rgba[2].GetDouble(), rgba[3].GetDouble());
            var material = new MaterialGroup();
            material.Children.Add(new DiffuseMaterial(new SolidColorBrush(color)));
            // Translucent nodes, and nodes whose names contain 鋼 or 水, get an added specular
            // highlight.
            if (rgba[3].GetDouble() < 1 || rt.Name.Contains("鋼", StringComparison.Ordinal) || rt.Name.Contains("水", StringComparison.Ordinal))
                material.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(105, 220, 245, 255)), 48));

            var nodeOrigin = node.GetProperty("origin");
            rt.Origin = new Point3D(nodeOrigin[0].GetDouble(), nodeOrigin[1].GetDouble(), nodeOrigin[2].GetDouble());
            // Names are checked for 道路 first, so a name that contains both strings gets the 0.015
            // lift.
            double lift = rt.Name.Contains("道路", StringComparison.Ordinal) ? 0.015
                : rt.Name.Contains("水面", StringComparison.Ordinal) ? 0.025 : 0;
            rt.Translate = new TranslateTransform3D(rt.Origin.X - _center.X, rt.Origin.Y - _center.Y, rt.Origin.Z - _center.Z + lift);

            // Children apply in order: scale, Y rotation, Z rotation from rotation_z_deg, then
            // translation, so scaling and rotation happen about the local origin before the node
            // is moved into place.
            var transform = new Transform3DGroup();
            transform.Children.Add(rt.Scale);
            transform.Children.Add(new RotateTransform3D(rt.RotY));
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), node.GetProperty("rotation_z_deg").GetDouble())));
            transform.Children.Add(rt.Translate);

            // Using the same material on the back keeps faces visible from either side.
            var model = new GeometryModel3D(rt.Mesh, material) { BackMaterial = material };
            model.Transform = transform;
            _root.Children.Add(new ModelVisual3D { Content = model });
            rt.Model = model;
            rt.Mat = material;
            // The cloned indices stay independent of later changes to Mesh.TriangleIndices, so the
            // node's original triangle list can be restored.
            rt.OrigIdx = indices.Clone();
            _nodes.Add(rt);
        }

        if (scene.TryGetProperty("strata", out var strata) && strata.ValueKind == JsonValueKind.Array)
        {
            foreach (var stratum in strata.EnumerateArray())
            {
                var rgba = stratum.GetProperty("rgba");
                // The JSON gives channels in RGBA order from 0 to 1; ToByte converts each one and
                // they are reordered to ARGB.
                var color = Color.FromArgb(ToByte(rgba[3].GetDouble()), ToByte(rgba[0].GetDouble()), ToByte(rgba[1].GetDouble()), ToByte(rgba[2].GetDouble()));
                // A stratum without a points array gets no points, and StratumDepthsAt then gives
                // it a null depth.
                var points = stratum.TryGetProperty("points", out var pts) && pts.ValueKind == JsonValueKind.Array
                    ? pts.EnumerateArray().Select(p => (p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble())).ToArray()
                    : Array.Empty<(double, double, double)>();
                _strata.Add(new StratumRt
                {
                    Name = stratum.GetProperty("name").GetString() ?? "",
                    Color = color,
                    Points = points
                });
            }
        }

        // These children are added after all node models, so they come last in _root.
        BuildPedestal();
        _root.Children.Add(_base);
        _root.Children.Add(_arrows);
        _root.Children.Add(_cap);

        if (scene.TryGetProperty("animations", out var animations))
        {
            foreach (var a in animations.EnumerateArray())
            {
                var anim = new AnimRt
                {
                    Name = a.GetProperty("name").GetString() ?? "",
                    Description = a.GetProperty("description").GetString() ?? ""
                };
                // Both timing fields are optional, and a value that is not a number is ignored.
                if (a.TryGetProperty("real_hours_per_second", out var hoursPerSecond) && hoursPerSecond.ValueKind == JsonValueKind.Number)
                    anim.RealHoursPerSecond = hoursPerSecond.GetDouble();
                if (a.TryGetProperty("real_hours_offset", out var hoursOffset) && hoursOffset.ValueKind == JsonValueKind.Number)
                    anim.RealHoursOffset = hoursOffset.GetDouble();

                foreach (var tr in a.GetProperty("tracks").EnumerateArray())
                {
                    var track = new TrackRt
                    {
                        Type = tr.GetProperty("type").GetString() ?? "",
                        Node = tr.GetProperty("node").GetInt32()
                    };
                    track.Times = tr.GetProperty("times_s").EnumerateArray().Select(t => t.GetDouble()).ToArray();
                    // Frames tracks carry no values; each key's value is its index, so times
                    // [0,1,2] become [[0],[1],[2]].
                    if (track.Type == "frames")
                    {
                        track.Values = track.Times.Select((_, i) => new double[] { i }).ToArray();
                    }
                    else
                    {
                        string key = track.Type switch
                        {
                            "rotation_y" => "angles_deg",
                            "morph_weight" => "weights",
                            _ => "values"
                        };
                        // A scalar value is wrapped in a one-element array, so every track stores
                        // double[] keys whatever its width.
                        track.Values = tr.GetProperty(key).EnumerateArray()
                            .Select(v => v.ValueKind == JsonValueKind.Array
                                ? v.EnumerateArray().Select(x => x.GetDouble()).ToArray()
                                : new[] { v.GetDouble() })
                            .ToArray();
                    }
                    anim.Tracks.Add(track);
                    // Duration is the latest final key time across all tracks; a track with no
                    // times adds 0.
                    anim.Duration = Math.Max(anim.Duration, track.Times.LastOrDefault());
                }
                Animations.Add(anim);
            }
        }

        // Tracks that point past the node list are skipped here.
        foreach (var anim in Animations)
            foreach (var track in anim.Tracks)
                if (track.Node < _nodes.Count)
                    _nodes[track.Node].Animated = true;

        for (int k = 0; k < _nodes.Count; k++)
        {
            var node = _nodes[k];
            var types = Animations.SelectMany(a => a.Tracks).Where(t => t.Node == k).Select(t => t.Type).Distinct().ToList();
            // XY counts as fixed when there is no morph target, or when the target has the same
            // vertex count and matches Base on X and Y at every vertex.
            bool xyFixed = node.Target == null
                || (node.Target.Length == node.Base.Length
                    && node.Base.Zip(node.Target).All(p => p.First.X == p.Second.X && p.First.Y == p.Second.Y));
            // A node is Z-only only if it is animated and every track type on it is frames, or
            // morph_weight with fixed XY; any other type, such as rotation_y, rules it out.
            node.ZOnly = node.Animated && types.All(t => t == "frames" || (t == "morph_weight" && xyFixed));
        }

        AfterLoad();
        OnTacticalSceneLoaded(scene, minZ, maxZ);
        UpdateCamera();

        // Rounds before clamping, so 0.5 maps to 128 and values outside 0..1 saturate at 0 or 255.
        static byte ToByte(double v) => (byte)Math.Clamp(Math.Round(v * 255), 0, 255);
    }

    /// <summary>
    /// Terrain colours are remapped into a muted band; for example r=1 gives 217, clamped to 165,
    /// and r=0 gives 22, raised to 42. Roads get a fixed grey. Alpha always comes from a.
    /// </summary>
    private static Color TuneTacticalNodeColor(string name, double r, double g, double b, double a)
    {
        byte alpha = (byte)Math.Clamp(Math.Round(a * 255), 0, 255);
        if (name.Contains("地形", StringComparison.Ordinal))
            return Color.FromArgb(alpha,
                (byte)Math.Clamp(r * 195 + 22, 42, 165),
                (byte)Math.Clamp(g * 205 + 28, 58, 178),
                (byte)Math.Clamp(b * 180 + 18, 40, 145));
        if (name.Contains("道路", StringComparison.Ordinal))
            return Color.FromArgb(alpha, 54, 62, 71);
        return Color.FromArgb(alpha,
            (byte)Math.Clamp(r * 255, 0, 255),
            (byte)Math.Clamp(g * 255, 0, 255),
            (byte)Math.Clamp(b * 255, 0, 255));
    }

    /// <summary>
    /// Picks a 1, 2, 5 or 10 multiple of a power of ten near range/target. For range 730 and target
    /// 5, raw is 146, the magnitude is 100 and norm is 1.46, so the step is 100. A range of zero or
    /// less gives 1.
    /// </summary>
    private static double NiceStep(double range, int target)
    {
        if (range <= 0) return 1;
        double raw = range / target;
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double norm = raw / magnitude;
        return (norm < 1.5 ? 1 : norm < 3 ? 2 : norm < 7 ? 5 : 10) * magnitude;
    }

    private static MeshGeometry3D NewMesh() =>
        new MeshGeometry3D { Positions = new Point3DCollection(), TriangleIndices = new Int32Collection() };

    /// <summary>
    /// Adds four new vertices and two triangles, (a,b,c) and (a,c,d), so the winding follows the
    /// order a→b→c→d; vertices are never shared with earlier shapes.
    /// </summary>
    private static void Quad(MeshGeometry3D m, Point3D a, Point3D b, Point3D c, Point3D d)
    {
        int i = m.Positions.Count;
        m.Positions.Add(a);
        m.Positions.Add(b);
        m.Positions.Add(c);
        m.Positions.Add(d);
        m.TriangleIndices.Add(i);
        m.TriangleIndices.Add(i + 1);
        m.TriangleIndices.Add(i + 2);
        m.TriangleIndices.Add(i);
        m.TriangleIndices.Add(i + 2);
        m.TriangleIndices.Add(i + 3);
    }

    private static void Tri(MeshGeometry3D m, Point3D a, Point3D b, Point3D c)
    {
        int i = m.Positions.Count;
        m.Positions.Add(a);
        m.Positions.Add(b);
        m.Positions.Add(c);
        m.TriangleIndices.Add(i);
        m.TriangleIndices.Add(i + 1);
        m.TriangleIndices.Add(i + 2);
    }

    /// <summary>
    /// Returns cumulative depths below the surface for each stratum. A single point gives a
    /// constant depth. Several points are blended by inverse distance with weight 1/(d²+1), so
    /// points at distance 0 and 3 with depths 2 and 6 give (2+0.6)/1.1 ≈ 2.36.
    /// </summary>
    private double?[] StratumDepthsAt(double wx, double wy)
    {
        var depths = new double?[_strata.Count];
        double running = 0;
        for (int s = 0; s < _strata.Count; s++)
        {
            var points = _strata[s].Points;
            if (points.Length == 0)
            {
                depths[s] = null;
            }
            else if (points.Length == 1)
            {
                running = Math.Max(running, Math.Max(0, points[0].Item3));
                depths[s] = running;
            }
            else
            {
                double weightSum = 0, valueSum = 0;
                foreach (var (px, py, pd) in points)
                {
                    double dist2 = (wx - px) * (wx - px) + (wy - py) * (wy - py);
                    double w = 1 / (dist2 + 1);
                    weightSum += w;
                    valueSum += w * Math.Max(0, pd);
                }
                // The running maximum keeps depths from decreasing as s rises. A stratum without
                // points gets null and leaves running unchanged.
                running = Math.Max(running, weightSum > 0 ? valueSum / weightSum : running);
                depths[s] = running;
            }
        }
        return depths;
    }

    /// <summary>
    /// Cuts the vertical wall between surface points pa and pb into one slab per stratum, each
    /// running from the previous bottom down to the surface Z minus its depth, clamped to [zb,
    /// top]. A null depth falls straight to zb. Ends thinner than 0.0001 turn the slab into a
    /// triangle. The return value counts the shapes added. layerMeshes needs one mesh per stratum.
    /// </summary>
    internal int SliceWallToStrata(MeshGeometry3D[] layerMeshes, Point3D pa, Point3D pb, double wxA, double wyA, double wxB, double wyB, double zb)
    {
        var depthsA = StratumDepthsAt(wxA, wyA);
        var depthsB = StratumDepthsAt(wxB, wyB);
        double topA = pa.Z, topB = pb.Z;
        int count = 0;
        int layers = _strata.Count;
        for (int s = 0; s < layers; s++)
        {
            double bottomA = depthsA[s] is double da ? Math.Clamp(pa.Z - da, zb, topA) : Math.Min(zb, topA);
            double bottomB = depthsB[s] is double db ? Math.Clamp(pb.Z - db, zb, topB) : Math.Min(zb, topB);
            double heightA = topA - bottomA;
            double heightB = topB - bottomB;
            if (heightA > 0.0001 && heightB > 0.0001)
            {
                Quad(layerMeshes[s], new Point3D(pa.X, pa.Y, topA), new Point3D(pb.X, pb.Y, topB), new Point3D(pb.X, pb.Y, bottomB), new Point3D(pa.X, pa.Y, bottomA));
                count++;
            }
            else if (heightA > 0.0001)
            {
                Tri(layerMeshes[s], new Point3D(pa.X, pa.Y, topA), new Point3D(pb.X, pb.Y, topB), new Point3D(pa.X, pa.Y, bottomA));
                count++;
            }
            else if (heightB > 0.0001)
            {
                Tri(layerMeshes[s], new Point3D(pa.X, pa.Y, topA), new Point3D(pb.X, pb.Y, topB), new Point3D(pb.X, pb.Y, bottomB));
                count++;
            }
            // The next layer starts where this one ended, so layers stack without gaps or overlap.
            topA = bottomA;
            topB = bottomB;
        }
        return count;
    }

    /// <summary>
    /// One diffuse material serves both front and back faces.
    /// </summary>
    private static GeometryModel3D Model(MeshGeometry3D m, Color c)
    {
        var material = new DiffuseMaterial(new SolidColorBrush(c));
        return new GeometryModel3D(m, material) { BackMaterial = material };
    }
}
