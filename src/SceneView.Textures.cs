/*
 * Turns scene geometry into textures and overlays: contour lines drawn onto a terrain texture,
 * per-point colour sampling and UV checks for surface image layers, water-depth materials, and
 * crease-edge prisms. The water pass classifies nodes by name, gathers solid triangles in world
 * space and swaps each water surface's first diffuse material for a depth-coloured one. It records
 * the swap in _waterLayers so RemoveWaterLayers can put the original back on the next rebuild.
 * Crease edges are cached per node in _edgeCache by RebuildCreaseEdges and turned into thin prism
 * meshes by BuildEdgePrisms, whose width follows the current camera distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace HydroStudio;

/// <summary>
/// 管理3D场景的显示、相机控制和纹理管理
/// 负责渲染地形、水面、建筑物等各种场景元素
/// </summary>
public sealed partial class SceneView : Border
{
    /// <summary>
    /// 在纹理上绘制节点的等高线。
    /// 每隔 <see cref="ContourIndexEvery"/> 条为加粗的计曲线，其余为细的首曲线。
    /// </summary>
    void DrawContours(DrawingContext dc, NodeRt nd, Point3D[] world, double iv, double x0, double y1, double sx, double sy, int tw)
    {
        // Triangles whose index k is a multiple of ContourIndexEvery go into `repeat`, which is
        // drawn later with double width and higher opacity; all other crossings go into `major`.
        var idx = nd.Mesh.TriangleIndices; var major = new StreamGeometry(); var repeat = new StreamGeometry();
        using (var mg = major.Open()) using (var rg = repeat.Open())
        for (int a = 0; a + 2 < idx.Count; a += 3)
        {
            var p0 = world[idx[a]]; var p1 = world[idx[a + 1]]; var p2 = world[idx[a + 2]];
            double zmin = Math.Min(p0.Z, Math.Min(p1.Z, p2.Z)), zmax = Math.Max(p0.Z, Math.Max(p1.Z, p2.Z));
            // Only levels inside the triangle's Z span are visited: zmin 3.2, zmax 7.9, iv 2 gives
            // k = 2 and 3, so lines at z = 4 and z = 6.
            for (long k = (long)Math.Ceiling(zmin / iv); k * iv <= zmax; k++)   // 等高线恒在 z = k·interval
            {
                double z = k * iv; var pts = new List<Point>(3);
                // Adds a crossing when the edge strictly straddles z, or when its start vertex
                // lies exactly on z and its end does not. This way a vertex on the level is
                // counted once, through the edge that starts at it. X is offset by x0 and Y is
                // flipped against y1, so north ends up at the top of the texture.
                void E(Point3D a2, Point3D b2)
                { if ((a2.Z - z) * (b2.Z - z) < 0 || (a2.Z == z && b2.Z != z)) { double t = (z - a2.Z) / (b2.Z - a2.Z); pts.Add(new Point((a2.X + (b2.X - a2.X) * t - x0) * sx, (y1 - (a2.Y + (b2.Y - a2.Y) * t)) * sy)); } }
                E(p0, p1); E(p1, p2); E(p2, p0);
                // Only the first two crossings form a segment; a triangle touching the level at
                // one point adds nothing.
                if (pts.Count >= 2) { var selected = k % ContourIndexEvery == 0 ? rg : mg; selected.BeginFigure(pts[0], false, false); selected.LineTo(pts[1], true, false); }
            }
        }
        // The stroke width scales with texture width but never drops below 1 pixel: tw 2800 gives
        // 2 px for thin lines and 4 px for thick ones.
        var line = Math.Max(1d, tw / 1400d); var c = Color.FromRgb(0x21, 0x17, 0x0D);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(128, c.R, c.G, c.B)), line) { LineJoin = PenLineJoin.Round }, major);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(224, c.R, c.G, c.B)), line * 2) { LineJoin = PenLineJoin.Round }, repeat);
    }

    /// <summary>
    /// 采样指定地理坐标处的表面纹理颜色。
    /// 将世界坐标转换为纹理坐标并返回对应颜色。
    /// </summary>
    /// <param name="easting">东方坐标（米）</param>
    /// <param name="northing">北方坐标（米）</param>
    /// <returns>如果坐标位于纹理范围内返回颜色值，否则返回null</returns>
    internal Color? SampleSurfaceTexture(double easting, double northing)
    {
        // The first layer whose bounds contain the point wins, so overlapping layers resolve by
        // enumeration order of _surfaceLayers.
        foreach (var (_, layer) in _surfaceLayers)
        {
            var uv = layer.Bounds;
            if (easting < uv.MinX || easting > uv.MaxX || northing < uv.MinY || northing > uv.MaxY)
                continue;
            // The clamps keep a point exactly on MaxX or MinY inside the last column or row. For
            // bounds 0..100 and 200 pixels, easting 25 maps to column 50.
            int x = (int)Math.Clamp((easting - uv.MinX) / (uv.MaxX - uv.MinX) * layer.Texture.PixelWidth, 0, layer.Texture.PixelWidth - 1);
            // Rows count down from MaxY, matching the north-up layout used for texture
            // coordinates.
            int y = (int)Math.Clamp((uv.MaxY - northing) / (uv.MaxY - uv.MinY) * layer.Texture.PixelHeight, 0, layer.Texture.PixelHeight - 1);
            var pixel = new byte[4];
            layer.Texture.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
            // The four bytes are read as blue, green, red, alpha, which assumes a 32-bit BGRA
            // pixel layout.
            return Color.FromArgb(pixel[3], pixel[2], pixel[1], pixel[0]);
        }
        return null;
    }

    /// <summary>
    /// 计算纹理UV坐标与网格投影坐标之间的最大误差
    /// 用于验证纹理贴图的精度是否在可接受范围内
    /// </summary>
    /// <returns>
    /// 返回UV误差的最大值，若某节点缺少纹理顶点则为NaN
    /// </returns>
    internal double SurfaceUvMaxError()
    {
        // With no layers the result stays 0.
        double maximum = 0;
        foreach (var (node, layer) in _surfaceLayers)
        {
            // Mesh points are stored relative to _center, so the model transform is applied first
            // and _center is added back. The result is compared with the same bounds-to-UV mapping
            // that SampleSurfaceTexture uses.
            var transform = node.Model.Transform.Value;
            var texcoords = node.Mesh.TextureCoordinates;
            // A node without one UV per point makes the whole result NaN at once, even if other
            // nodes were fine.
            if (texcoords == null || texcoords.Count != node.Cur.Length)
                return double.NaN;
            var uv = layer.Bounds;
            for (int i = 0; i < node.Cur.Length; i++)
            {
                var projected = transform.Transform(node.Cur[i]);
                maximum = Math.Max(maximum, Math.Abs(texcoords[i].X - (projected.X + _center.X - uv.MinX) / (uv.MaxX - uv.MinX)));
                maximum = Math.Max(maximum, Math.Abs(texcoords[i].Y - (uv.MaxY - (projected.Y + _center.Y)) / (uv.MaxY - uv.MinY)));
            }
        }
        return maximum;
    }

    /// <summary>
    /// 表面图层的数量
    /// 表示当前场景中已加载的纹理图层总数
    /// </summary>
    internal int SurfaceLayerCount => _surfaceLayers.Count;

    /// <summary>
    /// 水面深度图层的数量
    /// 表示当前场景中已加载的深度纹理图层总数
    /// </summary>
    internal int WaterDepthLayerCount => _waterLayers.Count;

    /// <summary>
    /// 水面深度的取值范围
    /// 包含水面的最浅点深度和最深点深度（单位：米）
    /// </summary>
    internal (double Minimum, double Maximum) WaterDepthRange { get; private set; }

    /// <summary>
    /// 移除所有水面图层并恢复原始材质
    /// 将动态生成的深度材质替换回初始的纯色材质
    /// </summary>
    private void RemoveWaterLayers()
    {
        foreach (var (_, layer) in _waterLayers)
        {
            // The original is inserted back at its recorded index, clamped to the current child
            // count in case the group shrank in the meantime.
            layer.Group.Children.Remove(layer.Replacement);
            if (!layer.Group.Children.Contains(layer.Original))
                layer.Group.Children.Insert(Math.Min(layer.Index, layer.Group.Children.Count), layer.Original);
        }
        _waterLayers.Clear();
    }

    /// <summary>
    /// 重建水面深度纹理
    /// 根据纹理图数据或动态计算模式生成水体的深度着色材质
    /// </summary>
    internal void RebuildWaterDepthTextures()
    {
        // Earlier replacements are undone first, so calling this again never stacks materials.
        RemoveWaterLayers();
        var support = new List<(Point3D A, Point3D B, Point3D C)>();
        // When no node classifies as a water surface the method returns early and WaterDepthRange
        // keeps its previous value.
        var surfaces = _nodes.Where(n => TacticalBinarySceneCodec.ClassifyNode(n.Name, 1, false).KindCode == TacticalBinarySceneCodec.TacticalMaterialKind.WaterSurface).ToList();
        if (surfaces.Count == 0) return;
        foreach (var node in _nodes.Except(surfaces))
        {
            var kind = TacticalBinarySceneCodec.ClassifyNode(node.Name, 1, false);
            if (kind.KindCode == TacticalBinarySceneCodec.TacticalMaterialKind.BimCurtainGlass)
                continue;  // 幕墙玻璃半透明，支撑面只收固体
            var world = node.Model.Transform.Value; var indices = node.Mesh.TriangleIndices;
            // Each support triangle is stored in world coordinates, so rays from any water surface
            // can test it directly.
            for (int i = 0; i + 2 < indices.Count; i += 3) support.Add((world.Transform(node.Cur[indices[i]]), world.Transform(node.Cur[indices[i + 1]]), world.Transform(node.Cur[indices[i + 2]])));
        }
        var range = (Minimum: double.MaxValue, Maximum: double.MinValue);
        foreach (var surface in surfaces)
        {
            var world = surface.Model.Transform.Value; var points = surface.Cur.Select(p => world.Transform(p)).ToArray();
            // 对所有 water_surface 节点生成水深纹理——有标量场用精确网格深度，
            // 否则对场景支撑面做逐三角面 Z 射线投射，表面 z 高、下方无支撑的区域（坑/凹/井）画深。
            if (SceneData.Fields.TryGetValue(surface.Name, out var scalar) && scalar.Mode == "flood_depth" && scalar.Values.Length == points.Length)
            {
                // The 1e-6 floor avoids dividing by zero when every depth is zero.
                double maximum = Math.Max(1e-6, scalar.MaxV);
                var stops = new GradientStopCollection();
                // Nine stops span depth 0 to the maximum. Deeper water lowers r and g, so its
                // opacity rises toward 0.96 and its colour darkens.
                for (int i = 0; i <= 8; i++)
                {
                    double depth = maximum * i / 8;
                    double r = Math.Exp(-.24 * depth * 1.6);
                    double g = Math.Exp(-.13 * depth * 1.6);
                    double alpha = Lerp(.015, .24, r) * Lerp(1, .85, g);
                    double red = Lerp(.09, .7, r);
                    double blue = Lerp(.27, .72, r) * Lerp(1, 1.05, g);
                    stops.Add(new GradientStop(Color.FromArgb((byte)(Lerp(.96, .36, r) * 255), (byte)Math.Clamp(alpha * 255, 0, 255), (byte)Math.Clamp(red * 255, 0, 255), (byte)Math.Clamp(blue * 255, 0, 255)), i / 8.0));
                }
                var texcoords = new PointCollection(points.Length);
                foreach (var value in scalar.Values)
                    texcoords.Add(new Point(float.IsFinite(value) ? Math.Clamp(value / maximum, 0, 1) : 0, .5));
                surface.Mesh.TextureCoordinates = texcoords;
                // Texture coordinates have already been replaced at this point; without a diffuse
                // material the surface keeps its old look and does not add to the depth range.
                if (surface.Mat.Children.OfType<DiffuseMaterial>().FirstOrDefault() is not { } original) continue;
                // Absolute mapping from (0,.5) to (1,.5) lines the gradient up with the 0..1 u
                // values written above.
                var gradient = new LinearGradientBrush(stops, new Point(0, .5), new Point(1, .5)) { MappingMode = BrushMappingMode.Absolute };
                var replacement = new DiffuseMaterial(gradient);
                int index = surface.Mat.Children.IndexOf(original);
                surface.Mat.Children.Remove(original);
                surface.Mat.Children.Insert(index, replacement);
                _waterLayers[surface] = (surface.Mat, original, index, replacement);
                range = (Math.Min(range.Minimum, scalar.MinV), Math.Max(range.Maximum, scalar.MaxV));
                continue;
            }
            // 无标量场：场景支撑面 Z 射线投射得到逐点深度
            var x0 = points.Min(p => p.X); var x1 = points.Max(p => p.X);
            var y0 = points.Min(p => p.Y); var y1 = points.Max(p => p.Y);
            var zTop = points.Max(p => p.Z);
            // A surface that is flat in X or Y has no area to rasterise and is skipped.
            if (!(x1 > x0 && y1 > y0)) continue;
            // 凹槽裁剪：剔除最低点不低于水面最高点的支撑三角形（槽口外缘/井沿），
            // 否则井沿会被当成水下支撑，把本该画深的坑错判为地面高程。
            var cull = support.Where(s => Math.Max(s.A.X, Math.Max(s.B.X, s.C.X)) >= x0 && Math.Min(s.A.X, Math.Min(s.B.X, s.C.X)) <= x1 &&
                Math.Max(s.A.Y, Math.Max(s.B.Y, s.C.Y)) >= y0 && Math.Min(s.A.Y, Math.Min(s.B.Y, s.C.Y)) <= y1 &&
                Math.Min(s.A.Z, Math.Min(s.B.Z, s.C.Z)) < zTop).ToList();
            // 分辨率自适应：使支撑三角形数 × 像素数不超过 4e7
            int budget = (long)cull.Count * 128 * 128 > 40_000_000 ? Math.Max(16, (int)Math.Sqrt(4e7 / Math.Max(1, cull.Count))) : 128;
            // The longer side gets the full budget and the shorter side keeps the aspect ratio,
            // clamped to at least 8: a 200 × 50 m extent at budget 128 gives 128 × 32 pixels.
            int width = (int)Math.Clamp(Math.Round((x1 - x0) / Math.Max(x1 - x0, y1 - y0) * budget), 8, budget);
            int height = (int)Math.Clamp(Math.Round((y1 - y0) / Math.Max(x1 - x0, y1 - y0) * budget), 8, budget);
            var pixels = new byte[width * height * 4];
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    // Rays go through pixel centres, and row 0 is the northern edge y1.
                    double x = x0 + (column + .5) / width * (x1 - x0);
                    double y = y1 - (row + .5) / height * (y1 - y0);
                    double floor = double.NegativeInfinity;
                    foreach (var (a, b, c) in cull)
                    {
                        // The highest support hit that lies below the water top becomes the floor.
                        // The 1e-4 margin skips surfaces flush with the water.
                        if (VerticalHit(a, b, c, x, y, out double z) && z < zTop - .0001 && z > floor) floor = z;
                    }
                    // 射线投射不到（无支撑面）视为 12m 深坑
                    double depth = double.IsNegativeInfinity(floor) ? 12 : zTop - floor;
                    range = (Math.Min(range.Minimum, depth), Math.Max(range.Maximum, depth));

                    double scaled = depth * 1.6;
                    // Depth is scaled by 1.6 before the exponential falloff: depth 5 gives r ≈
                    // 0.147 and opacity ≈ 0.87, while depth 0 gives opacity 0.36.
                    double r = Math.Exp(-.24 * scaled), g = Math.Exp(-.13 * scaled);
                    double alpha = Lerp(.015, .24, r) * Lerp(1, .85, g);
                    double red = Lerp(.09, .7, r);
                    double blue = Lerp(.27, .72, r) * Lerp(1, 1.05, g);

                    // 浅水（depth<0.3）向浅色过渡并保持较高不透明度
                    double u = 1 - SmoothStep(0, .3, depth);
                    alpha = Lerp(alpha, .93, u * .85);
                    red = Lerp(red, .97, u * .85);
                    blue = Lerp(blue, 1, u * .85);
                    double opacity = Math.Max(Lerp(.96, .36, r), u * .92);
                    int p = (row * width + column) * 4;
                    // Colour bytes are multiplied by opacity because Pbgra32 expects premultiplied
                    // alpha. The byte order is B, G, R, A, the same channel order the gradient
                    // path uses through Color.FromArgb.
                    pixels[p] = (byte)Math.Clamp(blue * 255 * opacity, 0, 255);
                    pixels[p + 1] = (byte)Math.Clamp(red * 255 * opacity, 0, 255);
                    pixels[p + 2] = (byte)Math.Clamp(alpha * 255 * opacity, 0, 255);
                    pixels[p + 3] = (byte)Math.Clamp(opacity * 255, 0, 255);
                }
            }
            var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
            image.Freeze();
            var uv = new PointCollection(points.Length);
            // These UVs use the same north-up 0..1 mapping as the pixel loop, so each vertex lines
            // up with the pixel above its floor.
            foreach (var point in points) uv.Add(new Point((point.X - x0) / (x1 - x0), (y1 - point.Y) / (y1 - y0)));
            surface.Mesh.TextureCoordinates = uv;
            if (surface.Mat.Children.OfType<DiffuseMaterial>().FirstOrDefault() is not { } originalDepth) continue;
            // An absolute unit viewport with Fill stretches the image exactly over the 0..1
            // texture coordinates.
            var material = new DiffuseMaterial(new ImageBrush(image) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1), TileMode = TileMode.None, Stretch = Stretch.Fill });
            int depthIndex = surface.Mat.Children.IndexOf(originalDepth);
            surface.Mat.Children.Remove(originalDepth);
            surface.Mat.Children.Insert(depthIndex, material);
            _waterLayers[surface] = (surface.Mat, originalDepth, depthIndex, material);
        }
        // If no surface added to the range, min stays above max and the range becomes NaN.
        WaterDepthRange = range.Minimum <= range.Maximum ? (range.Minimum, range.Maximum) : (double.NaN, double.NaN);
    }
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
    /// <summary>
    /// This is the cubic Hermite smoothstep: 0 below e0, 1 above e1, with zero slope at both ends.
    /// </summary>
    private static double SmoothStep(double e0, double e1, double x) { double v = Math.Clamp((x - e0) / (e1 - e0), 0, 1); return v * v * (3 - 2 * v); }

    /// <summary>
    /// 判断竖直射线是否与三角形相交
    /// 用于水面支撑投射——求出射线与支撑三角形的交点高度。
    /// </summary>
    private static bool VerticalHit(Point3D a, Point3D b, Point3D c, double x, double y, out double z)
    {
        z = 0;
        // This is the barycentric determinant in the XY plane. It is zero for triangles that are
        // vertical or degenerate in plan view, so those can never be hit.
        var denom = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
        if (Math.Abs(denom) < 1e-12) return false;
        double u = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / denom;
        double v = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / denom;
        double w = 1 - u - v;
        // The small negative tolerance lets rays that fall exactly on a shared edge hit either
        // neighbour.
        if (u < -1e-9 || v < -1e-9 || w < -1e-9) return false;
        z = u * a.Z + v * b.Z + w * c.Z;
        return true;
    }

    /// <summary>
    /// 0 turns edges off, 1 draws dark blue-grey edges about 1.1 px wide, and 2 draws black edges
    /// about 1.7 px wide. Setting it rebuilds the edges straight away.
    /// </summary>
    internal int EdgeMode
    {
        get => _edgeMode;
        set { _edgeMode = Math.Clamp(value, 0, 2); RebuildCreaseEdges(); }
    }

    internal int CreaseEdgeCount { get; private set; }

    /// <summary>
    /// Mode 0 still clears the cache and calls BuildEdgePrisms, which empties the edge visual.
    /// </summary>
    internal void RebuildCreaseEdges()
    { _edgeCache.Clear(); CreaseEdgeCount = 0; if (_edgeMode == 0) { BuildEdgePrisms(); return; }
        // The cosine of 35° (about 0.819) is the angle threshold passed to FeatureEdges.
        double cos = Math.Cos(35 * Math.PI / 180);
        foreach (var node in _nodes)
        {
            var kind = TacticalBinarySceneCodec.ClassifyNode(node.Name, 1, false).KindCode;
            // Terrain, slopes, water, curtain glass and rock strata never receive crease edges.
            if (kind is TacticalBinarySceneCodec.TacticalMaterialKind.NativeTerrain or TacticalBinarySceneCodec.TacticalMaterialKind.GradedSlope or TacticalBinarySceneCodec.TacticalMaterialKind.WaterSurface or TacticalBinarySceneCodec.TacticalMaterialKind.BimCurtainGlass or TacticalBinarySceneCodec.TacticalMaterialKind.StratumRock) continue;
            // The running total is capped at MaxCreaseEdges; once it is reached, later nodes take
            // zero edges and are left out of the cache.
            var edges = FeatureEdges(node.Cur, node.Mesh.TriangleIndices, cos).Take(Math.Max(0, MaxCreaseEdges - CreaseEdgeCount)).ToList();
            CreaseEdgeCount += edges.Count;
            if (edges.Count > 0) _edgeCache.Add((node, edges));
        }
        BuildEdgePrisms(); }

    // 按当前相机距离与视场换算，使边线在屏幕上约 1.1/1.7 像素宽。
    private double WantedEdgeWidth()
    {
        // World units per screen pixel: the span 2·d·tan(FOV/2) at the camera distance, divided by
        // the control height (540 before layout). At d = 100, FOV 45° and 828 px this is about
        // 0.1, so mode 1 gives about 0.11.
        double world = 2 * _distance * Math.Tan(_cam.FieldOfView * Math.PI / 360) / Math.Max(1, ActualHeight > 0 ? ActualHeight : 540);
        return Math.Max(0.002, world * (_edgeMode == 2 ? 1.7 : 1.1));
    }

    private void BuildEdgePrisms()
    {
        _edgeVisual.Content = null;
        // The edge visual is re-attached only while no clip axis is active.
        if (!_root.Children.Contains(_edgeVisual) && _clipAxis == 0) _root.Children.Add(_edgeVisual);
        if (_edgeMode == 0 || _edgeCache.Count == 0) return;
        // The width is fixed when the meshes are built, so edges keep this size until the next
        // rebuild.
        _edgeWidth = WantedEdgeWidth();
        var mat = new DiffuseMaterial(new SolidColorBrush(_edgeMode == 2 ? Color.FromRgb(0, 0, 0) : Color.FromRgb(0x10, 0x16, 0x1C)));
        mat.Freeze();
        var group = new Model3DGroup();
        foreach (var (node, edges) in _edgeCache)
        {
            var mesh = new MeshGeometry3D();
            foreach (var (p, q) in edges) AddPrism(mesh, p, q, _edgeWidth);
            mesh.Freeze();
            // Each node gets its own mesh sharing the node's transform, so edges built from local
            // points follow the model. Setting BackMaterial keeps prisms visible from inside.
            group.Children.Add(new GeometryModel3D(mesh, mat) { BackMaterial = mat, Transform = node.Model.Transform });
        }
        _edgeVisual.Content = group;
    }
}
