/*
 * Sniffs a dropped vector file, then turns it into a scratch TOML draft. A shapefile is read
 * through Native.ShpJson and any other file as GeoJSON text, and the sniff yields a geometry kind,
 * a feature count, a flag for Taiwan-range WGS84 coordinates and capped coordinate samples
 * reprojected to TWD97 TM2. For GeoJSON, ExtractGeoJsonSamples, ParseGeoJsonGeometry and
 * CollectCoordsRecursive share the ref kind, the WGS84 flag and the two sample lists.
 * PromptVectorDropRole and BuildVectorDropToml both take that sniff result: the dialog suggests a
 * role from the kind, and the builder lays the chosen role's sections over the samples' padded
 * bounding box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio
{
    /// <summary>「免建專案」情境草稿工作區（直接修改 UI 狀態機）。</summary>
    public static partial class ScratchpadManager
    {
        /// <summary>只掃描向量檔頭做格式偵測（counts/bbox/WGS84 判斷），不跑完整解析。</summary>
        public static VectorSniffInfo SniffVectorFile(string filePath)
        {
            // The extension is lower-cased so ".SHP" also takes the shapefile branch; every other
            // extension, whatever it is, is parsed as JSON text.
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            var polygon = new List<double[]>();
            var points = new List<double[]>();
            // These defaults are what the caller gets when nothing can be read: kind "polygon",
            // count 0, not WGS84, and empty sample lists.
            string kind = "polygon";
            int count = 0;
            bool isWgs84 = false;

            try
            {
                if (ext == ".shp")
                {
                    // An empty or whitespace result skips parsing entirely, so the defaults above
                    // are returned.
                    string json = Native.ShpJson(filePath);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Array)
                        {
                            // The count covers every feature, but only the first feature's first
                            // part is sampled below.
                            count = features.GetArrayLength();
                            if (count > 0)
                            {
                                var first = features[0];
                                // The kind comes from the first feature's "t" text. "point" is
                                // tested first, so any text containing it wins; "line" or "arc"
                                // gives polyline; anything else, including a missing "t", stays
                                // polygon.
                                string type = first.TryGetProperty("t", out var tProp) ? (tProp.GetString() ?? "").ToLowerInvariant() : "";
                                kind = type.Contains("point") ? "point" : (type.Contains("line") || type.Contains("arc")) ? "polyline" : "polygon";
                                if (first.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array && parts.GetArrayLength() > 0)
                                {
                                    var part0 = parts[0];
                                    if (part0.ValueKind == JsonValueKind.Array)
                                    {
                                        foreach (var coord in part0.EnumerateArray())
                                        {
                                            if (coord.ValueKind == JsonValueKind.Array && coord.GetArrayLength() >= 2)
                                            {
                                                double x = coord[0].GetDouble();
                                                double y = coord[1].GetDouble();
                                                // A coordinate with only x and y gets z = 15.0, so
                                                // every point sample has three values.
                                                double z = coord.GetArrayLength() >= 3 ? coord[2].GetDouble() : 15.0;
                                                // The test runs per coordinate, and one matching
                                                // coordinate is enough to mark the whole file WGS84.
                                                // Matching coordinates are replaced by their
                                                // projected values before sampling.
                                                if (LooksLikeWgs84Taiwan(x, y))
                                                {
                                                    isWgs84 = true;
                                                    var proj = Wgs84ToTwd97Tm2(x, y);
                                                    x = proj.Item1; y = proj.Item2;
                                                }
                                                // The loop still walks the whole first part, but it
                                                // stops adding once 120 outline vertices and 500
                                                // points are held. The GeoJSON path uses larger caps
                                                // of 160 and 600.
                                                if (polygon.Count < 120) polygon.Add(new double[] { x, y });
                                                if (points.Count < 500) points.Add(new double[] { x, y, z });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The whole file is read into memory before parsing.
                    var json = File.ReadAllText(filePath);
                    using var doc = JsonDocument.Parse(json);
                    ExtractGeoJsonSamples(doc.RootElement, ref kind, ref count, ref isWgs84, polygon, points);
                }
            }
            catch { }

            // Because of the empty catch, any exception (missing file, invalid JSON, a coordinate
            // that is not a number) returns whatever kind, count and samples were gathered up to
            // that point.
            return new VectorSniffInfo(kind, count, isWgs84, polygon, points);
        }

        /// <summary>
        /// Works out which of three GeoJSON shapes the root is: a FeatureCollection, a single
        /// Feature, or a bare geometry. It sets the count for each, and hands geometries to
        /// ParseGeoJsonGeometry.
        /// </summary>
        private static void ExtractGeoJsonSamples(JsonElement el, ref string geomKind, ref int count, ref bool isWgs84,
            List<double[]> samplePoly, List<double[]> samplePts)
        {
            // An array or scalar root leaves every value at its default.
            if (el.ValueKind != JsonValueKind.Object) return;
            string type = el.TryGetProperty("type", out var tProp) ? (tProp.GetString() ?? "") : "";
            // The type name is matched case-insensitively. A FeatureCollection without a
            // "features" array is not counted here and falls through to the "coordinates" check
            // below.
            if (string.Equals(type, "FeatureCollection", StringComparison.OrdinalIgnoreCase)
                && el.TryGetProperty("features", out var feats) && feats.ValueKind == JsonValueKind.Array)
            {
                count = feats.GetArrayLength();
                foreach (var feat in feats.EnumerateArray())
                {
                    if (feat.TryGetProperty("geometry", out var geom) && geom.ValueKind == JsonValueKind.Object)
                        ParseGeoJsonGeometry(geom, ref geomKind, ref isWgs84, samplePoly, samplePts);
                    // The cap is checked only between features, so one large feature can still
                    // push the samples up to CollectCoordsRecursive's limit of 600.
                    if (samplePts.Count >= 500) break;
                }
            }
            else if (string.Equals(type, "Feature", StringComparison.OrdinalIgnoreCase) && el.TryGetProperty("geometry", out var geom) && geom.ValueKind == JsonValueKind.Object)
            {
                // A single Feature always counts as one, whatever its geometry holds.
                count = 1;
                ParseGeoJsonGeometry(geom, ref geomKind, ref isWgs84, samplePoly, samplePts);
            }
            else if (el.TryGetProperty("coordinates", out _))
            {
                count = 1;
                ParseGeoJsonGeometry(el, ref geomKind, ref isWgs84, samplePoly, samplePts);
            }
        }

        /// <summary>
        /// Classifies one geometry by substring, then collects its coordinates. Across a collection
        /// the kind is overwritten feature by feature, so the last match decides it.
        /// </summary>
        private static void ParseGeoJsonGeometry(JsonElement geom, ref string geomKind, ref bool isWgs84,
            List<double[]> samplePoly, List<double[]> samplePts)
        {
            // A geometry without "coordinates" (for example a GeometryCollection) returns before
            // the kind is touched.
            string gType = geom.TryGetProperty("type", out var gtProp) ? (gtProp.GetString() ?? "") : "";
            if (!geom.TryGetProperty("coordinates", out var coords)) return;
            // "Point" is tested first, so MultiPoint also counts as point. A line never replaces
            // an earlier polygon: Polygon then LineString stays polygon, but Polygon then Point
            // becomes point.
            if (gType.Contains("Point", StringComparison.OrdinalIgnoreCase)) { geomKind = "point"; CollectCoordsRecursive(coords, ref isWgs84, samplePoly, samplePts); }
            else if (gType.Contains("Line", StringComparison.OrdinalIgnoreCase)) { if (geomKind != "polygon") geomKind = "polyline"; CollectCoordsRecursive(coords, ref isWgs84, samplePoly, samplePts); }
            else if (gType.Contains("Polygon", StringComparison.OrdinalIgnoreCase)) { geomKind = "polygon"; CollectCoordsRecursive(coords, ref isWgs84, samplePoly, samplePts); }
        }

        /// <summary>
        /// Walks nested coordinate arrays to any depth, from a single Point position down to
        /// MultiPolygon rings. Every position it reaches is appended to the same flat lists, so
        /// separate rings and features end up joined together.
        /// </summary>
        private static void CollectCoordsRecursive(JsonElement node, ref bool isWgs84, List<double[]> samplePoly, List<double[]> samplePts)
        {
            // Empty arrays and non-array nodes add nothing.
            if (node.ValueKind != JsonValueKind.Array || node.GetArrayLength() == 0) return;
            // An array is treated as a position when its first element is a number and it has at
            // least two elements. Any other array is walked as a container of children.
            if (node[0].ValueKind == JsonValueKind.Number && node.GetArrayLength() >= 2)
            {
                double x = node[0].GetDouble(), y = node[1].GetDouble();
                // A z is used only when a third element exists and is numeric; otherwise 15.0 is
                // used, as in the shapefile branch.
                double z = node.GetArrayLength() >= 3 && node[2].ValueKind == JsonValueKind.Number ? node[2].GetDouble() : 15.0;
                if (LooksLikeWgs84Taiwan(x, y))
                {
                    isWgs84 = true;
                    var proj = Wgs84ToTwd97Tm2(x, y);
                    x = proj.Item1; y = proj.Item2;
                }
                // These caps are 160 and 600, larger than the shapefile branch's 120 and 500.
                if (samplePoly.Count < 160) samplePoly.Add(new double[] { x, y });
                if (samplePts.Count < 600) samplePts.Add(new double[] { x, y, z });
                return;
            }
            foreach (var child in node.EnumerateArray())
            {
                CollectCoordsRecursive(child, ref isWgs84, samplePoly, samplePts);
                // Recursion stops once the point list is full, even if the outline list filled
                // earlier.
                if (samplePts.Count >= 600) break;
            }
        }

        /// <summary>
        /// 免建專案情境下向量圖層拖放時，以對話框讓使用者指定圖資用途：
        /// 使用者選定用途時回傳該用途；取消則回傳 null。
        /// </summary>
        public static VectorDropRole? PromptVectorDropRole(Window? owner, string filePath, VectorSniffInfo sniff)
        {
            // Any kind other than point or polyline, including unexpected text, gets the polygon
            // label.
            string geomLabel = sniff.GeometryKind switch
            {
                "point" => ScratchpadManagerText.GeomPoint,
                "polyline" => ScratchpadManagerText.GeomPolyline,
                _ => ScratchpadManagerText.GeomPolygon,
            };
            // The suggested role follows the kind: points suggest terrain points, polylines
            // suggest a pipe network, and everything else suggests a site boundary.
            var recommended = sniff.GeometryKind switch
            {
                "point" => VectorDropRole.TerrainPoints,
                "polyline" => VectorDropRole.PipeNetwork,
                _ => VectorDropRole.SiteBoundary,
            };

            // All seven roles are offered whatever the geometry, in this fixed order; the
            // suggestion only changes how its button looks.
            var options = new List<(VectorDropRole Role, string Label, string Desc)>
            {
                (VectorDropRole.SiteBoundary, ScratchpadManagerText.RoleSiteBoundary, ScratchpadManagerText.RoleSiteBoundaryDesc),
                (VectorDropRole.Buildings, ScratchpadManagerText.RoleBuildings, ScratchpadManagerText.RoleBuildingsDesc),
                (VectorDropRole.SurfaceZone, ScratchpadManagerText.RoleSurfaceZone, ScratchpadManagerText.RoleSurfaceZoneDesc),
                (VectorDropRole.PipeNetwork, ScratchpadManagerText.RolePipeNetwork, ScratchpadManagerText.RolePipeNetworkDesc),
                (VectorDropRole.TerrainPoints, ScratchpadManagerText.RoleTerrainPoints, ScratchpadManagerText.RoleTerrainPointsDesc),
                (VectorDropRole.Breakline, ScratchpadManagerText.RoleBreakline, ScratchpadManagerText.RoleBreaklineDesc),
                (VectorDropRole.OverlayOnly, ScratchpadManagerText.RoleOverlayOnly, ScratchpadManagerText.RoleOverlayOnlyDesc),
            };

            // The width is fixed and the height follows the content. The dialog centres on its
            // owner when one is given and on the screen otherwise.
            var dlg = new Window
            {
                Title = ScratchpadManagerText.VectorDialogTitle,
                Width = 500,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                Background = (System.Windows.Media.Brush)Application.Current.FindResource("Surface")
            };

            // Set by a role button's click handler and read only after the dialog closes.
            VectorDropRole? chosen = null;
            var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
            panel.Children.Add(new TextBlock
            {
                Text = ScratchpadManagerText.VectorDetected(Path.GetFileName(filePath)),
                TextWrapping = TextWrapping.Wrap, FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Ink")
            });
            // The count is raised to at least 1 for display, so a sniff that found nothing still
            // reads as one feature.
            panel.Children.Add(new TextBlock
            {
                Text = ScratchpadManagerText.GeometrySummary(geomLabel, Math.Max(1, sniff.FeatureCount),
                    sniff.IsGeographicWgs84),
                FontSize = 12, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Muted"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12),
            });

            foreach (var opt in options)
            {
                // The suggested button gets a thicker border, its own brush, and a label passed
                // through Recommended().
                bool isRecommended = opt.Role == recommended;
                var btn = new Button
                {
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 6),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(isRecommended ? 1.8 : 1),
                    BorderBrush = isRecommended
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6))
                        : (System.Windows.Media.Brush)Application.Current.FindResource("Line")
                };
                var content = new StackPanel();
                content.Children.Add(new TextBlock
                {
                    Text = isRecommended ? ScratchpadManagerText.Recommended(opt.Label) : opt.Label,
                    TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, FontSize = 13
                });
                content.Children.Add(new TextBlock
                {
                    Text = opt.Desc, FontSize = 11.5,
                    Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Muted"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
                });
                btn.Content = content;
                // The handler captures this per-button role. Setting DialogResult to true closes
                // the modal dialog and makes ShowDialog return true.
                var role = opt.Role;
                btn.Click += (_, _) => { chosen = role; dlg.DialogResult = true; };
                panel.Children.Add(btn);
            }

            var buttonRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            // IsCancel lets Esc or this button close the dialog with a false result.
            var cancelBtn = new Button
            {
                Content = ScratchpadManagerText.Cancel,
                IsCancel = true, MinWidth = 84, HorizontalAlignment = HorizontalAlignment.Right
            };
            DockPanel.SetDock(cancelBtn, Dock.Right);
            buttonRow.Children.Add(cancelBtn);
            panel.Children.Add(buttonRow);

            dlg.Content = panel;
            bool? ok = dlg.ShowDialog();
            // Cancel, Esc and the title-bar close all give a non-true result, so a role is
            // returned only after a role button was clicked.
            return ok == true ? chosen : null;
        }

        /// <summary>依確定的拆解用途組出免建專案 TOML 草稿（空白模板 + 使用者圖資）。</summary>
        public static string BuildVectorDropToml(string filePath, VectorSniffInfo sniff, VectorDropRole role,
            out string title, out int targetPage)
        {
            // The absolute path goes into a header comment and into every *_shp / shp key.
            string full = Path.GetFullPath(filePath);
            bool isShp = Path.GetExtension(full).ToLowerInvariant() == ".shp";
            string baseName = Path.GetFileNameWithoutExtension(full);

            title = ScratchpadManagerText.VectorTitle(Path.GetFileName(full));
            // Page 2 is the default; only the overlay branch replaces it with the value from
            // BuildCardToml.
            targetPage = 2;

            var (x0, y0, x1, y1) = ComputeBoundingBox(sniff.SamplePoints);
            // Each side of the box is at least 20 and is padded by 15% of its size, but by no less
            // than 20. Example: samples spanning 1000 × 400 give padX 150 and padY 60, so the
            // padded box spans 1300 × 520.
            double w = Math.Max(20.0, x1 - x0);
            double h = Math.Max(20.0, y1 - y0);
            double padX = Math.Max(20.0, w * 0.15);
            double padY = Math.Max(20.0, h * 0.15);
            double tx0 = Math.Round(x0 - padX, 2);
            double ty0 = Math.Round(y0 - padY, 2);
            double tx1 = Math.Round(x1 + padX, 2);
            double ty1 = Math.Round(y1 + padY, 2);
            double tSpan = Math.Max(tx1 - tx0, ty1 - ty0);
            // The cell size is the longer padded span over 35, rounded to one decimal and clamped
            // to 2 to 25. The 1300 span above gives 37.1, which clamps to 25; a 140 span gives
            // 4.0.
            double suggestedCell = Math.Clamp(Math.Round(tSpan / 35.0, 1), 2.0, 25.0);

            // A stand-alone terrain section is built from the four padded corners with fixed
            // elevations; every role except TerrainPoints and the overlay branch uses it.
            string terrainPoints = FmtInv($"[terrain]\npoints = [\n  [{tx0:F2}, {ty0:F2}, 15.0],\n  [{tx1:F2}, {ty0:F2}, 15.2],\n  [{tx1:F2}, {ty1:F2}, 16.5],\n  [{tx0:F2}, {ty1:F2}, 16.3],\n]\ncell_size_m = {suggestedCell:F1}\ncontour_interval_m = 0.5");
            // site3 comes from the sampled outline. When the samples are unusable,
            // EnsureClosedRingOrDefault is given a rectangle inset by half a padding from the
            // padded box to use instead.
            string site3 = FormatPoint2DArray(EnsureClosedRingOrDefault(sniff.SamplePolygon, tx0 + padX * 0.5, ty0 + padY * 0.5, tx1 - padX * 0.5, ty1 - padY * 0.5));
            // site4 is a four-corner rectangle inset by 0.4 of the padding, written without
            // repeating the first corner.
            string site4 = FmtInv($"[[{tx0 + padX * 0.4:F2}, {ty0 + padY * 0.4:F2}], [{tx1 - padX * 0.4:F2}, {ty0 + padY * 0.4:F2}], [{tx1 - padX * 0.4:F2}, {ty1 - padY * 0.4:F2}], [{tx0 + padX * 0.4:F2}, {ty1 - padY * 0.4:F2}]]");

            var sb = new StringBuilder();
            // The role name and the source path are written only as TOML comments.
            sb.AppendLine($"# ⚡ 免建案試作草稿：向量圖資直接拖放（用途：{role}）");
            sb.AppendLine($"# 原始圖資：{full}");
            sb.AppendLine();
            sb.AppendLine("[project]");
            sb.AppendLine($"name = {TomlLiteralPath("試作：" + baseName)}");
            sb.AppendLine("note = \"免建專案試作草稿（按 Ctrl+S 另存為正式專案時將自動收攏外部 Shapefile 與 .shx/.dbf/.prj 附屬檔）\"");
            sb.AppendLine();

            // Each role links the file directly only when it is a shapefile not flagged as WGS84.
            // Otherwise the reprojected samples are inlined, so GeoJSON input and geographic
            // shapefiles get TWD97 coordinates in the draft.
            switch (role)
            {
                // This role writes only a terrain section, with no flood2d block.
                case VectorDropRole.TerrainPoints:
                    sb.AppendLine("[terrain]");
                    sb.AppendLine(isShp && !sniff.IsGeographicWgs84 ? $"points_shp = {TomlLiteralPath(full)}" : $"points = {FormatPoint3DArray(sniff.SamplePoints)}");
                    sb.AppendLine(FmtInv($"cell_size_m = {suggestedCell:F1}"));
                    sb.AppendLine("contour_interval_m = 0.5");
                    sb.AppendLine("slope_analysis = { cell_m = 5.0, scheme = \"swc\" }");
                    break;
                // Only this role uses the dropped outline itself as the site; the other flood
                // roles use the site4 rectangle.
                case VectorDropRole.SiteBoundary:
                    sb.AppendLine(terrainPoints);
                    sb.AppendLine();
                    sb.AppendLine("[flood2d]");
                    if (isShp && !sniff.IsGeographicWgs84) sb.AppendLine($"site_shp = {TomlLiteralPath(full)}");
                    else sb.AppendLine($"site_polygon = {site3}");
                    sb.AppendLine("pre = { cn = 72.0, manning_n = 0.038 }");
                    sb.AppendLine("post = { cn = 90.0, manning_n = 0.018 }");
                    sb.AppendLine("rain_mm_hr = [40.0, 85.0, 60.0]");
                    sb.AppendLine("rain_dt_min = 10.0");
                    sb.AppendLine("start_hr = 0.0");
                    sb.AppendLine("duration_hr = 0.8");
                    break;
                // site3 is wrapped in an outer array here, so the whole sampled outline becomes a
                // single building polygon.
                case VectorDropRole.Buildings:
                    sb.AppendLine(terrainPoints);
                    sb.AppendLine();
                    sb.AppendLine("[flood2d]");
                    sb.AppendLine($"site_polygon = {site4}");
                    sb.AppendLine("pre = { cn = 74.0, manning_n = 0.035 }");
                    sb.AppendLine("post = { cn = 91.0, manning_n = 0.016 }");
                    sb.AppendLine("rain_mm_hr = [45.0, 90.0, 55.0]");
                    sb.AppendLine("rain_dt_min = 10.0");
                    sb.AppendLine("start_hr = 0.0");
                    sb.AppendLine("duration_hr = 0.8");
                    sb.AppendLine();
                    sb.AppendLine("[flood2d.buildings]");
                    if (isShp && !sniff.IsGeographicWgs84) sb.AppendLine($"shp = {TomlLiteralPath(full)}");
                    else sb.AppendLine($"polygons = [{site3}]");
                    break;
                // A single zone named after the file's base name is written, with fixed cn and
                // manning_n values.
                case VectorDropRole.SurfaceZone:
                    sb.AppendLine(terrainPoints);
                    sb.AppendLine();
                    sb.AppendLine("[flood2d]");
                    sb.AppendLine($"site_polygon = {site4}");
                    sb.AppendLine("pre = { cn = 72.0, manning_n = 0.038 }");
                    sb.AppendLine("post = { cn = 88.0, manning_n = 0.020 }");
                    sb.AppendLine("rain_mm_hr = [40.0, 80.0, 50.0]");
                    sb.AppendLine("rain_dt_min = 10.0");
                    sb.AppendLine("start_hr = 0.0");
                    sb.AppendLine("duration_hr = 0.8");
                    sb.AppendLine();
                    sb.AppendLine("[[flood2d.zones]]");
                    sb.AppendLine($"name = {TomlLiteralPath(baseName)}");
                    if (isShp && !sniff.IsGeographicWgs84) sb.AppendLine($"shp = {TomlLiteralPath(full)}");
                    else sb.AppendLine($"polygon = {site3}");
                    sb.AppendLine("cn = 85.0");
                    sb.AppendLine("manning_n = 0.030");
                    break;
                // The doubled braces in the interpolated strings produce literal TOML inline-table
                // braces.
                case VectorDropRole.PipeNetwork:
                    sb.AppendLine(terrainPoints);
                    sb.AppendLine();
                    sb.AppendLine("[flood2d]");
                    sb.AppendLine($"site_polygon = {site4}");
                    sb.AppendLine("pre = { cn = 74.0, manning_n = 0.035 }");
                    sb.AppendLine("post = { cn = 92.0, manning_n = 0.015 }");
                    sb.AppendLine("rain_mm_hr = [45.0, 90.0, 55.0]");
                    sb.AppendLine("rain_dt_min = 10.0");
                    sb.AppendLine("start_hr = 0.0");
                    sb.AppendLine("duration_hr = 0.8");
                    sb.AppendLine();
                    sb.AppendLine("[flood2d.network]");
                    if (isShp && !sniff.IsGeographicWgs84)
                    {
                        // Point layers are imported as nodes; polyline and polygon layers are
                        // imported as links.
                        string nodesKey = sniff.GeometryKind == "point" ? "nodes_shp" : "links_shp";
                        sb.AppendLine($"import = {{ {nodesKey} = {TomlLiteralPath(full)} }}");
                    }
                    else
                    {
                        // The inlined network is one junction at the first sample and one outfall
                        // at the last, joined by a single link. With exactly one sample, the
                        // outfall falls back to the box's centre line.
                        var first = sniff.SamplePoints.Count > 0 ? sniff.SamplePoints[0] : new double[] { (tx0 + tx1) * 0.5, ty1 - padY, 15 };
                        var last = sniff.SamplePoints.Count > 1 ? sniff.SamplePoints[^1] : new double[] { (tx0 + tx1) * 0.5, ty0 + padY, 15 };
                        sb.AppendLine(FmtInv($"nodes = [ {{ id = \"N1\", at = [{first[0]:F2}, {first[1]:F2}], kind = \"junction\", depth_m = 1.8 }}, {{ id = \"OUT1\", at = [{last[0]:F2}, {last[1]:F2}], kind = \"outfall\", depth_m = 2.0 }} ]"));
                        sb.AppendLine("links = [ { id = \"L1\", from = \"N1\", to = \"OUT1\", shape = \"circular\", diameter_m = 0.60, n = 0.013 } ]");
                    }
                    break;
                // Unlike the other roles, this branch never links the shapefile; its path is
                // always written inline.
                case VectorDropRole.Breakline:
                    sb.AppendLine(terrainPoints);
                    sb.AppendLine();
                    sb.AppendLine("[flood2d]");
                    sb.AppendLine($"site_polygon = {site4}");
                    sb.AppendLine("pre = { cn = 74.0, manning_n = 0.035 }");
                    sb.AppendLine("post = { cn = 90.0, manning_n = 0.018 }");
                    sb.AppendLine("rain_mm_hr = [45.0, 85.0, 50.0]");
                    sb.AppendLine("rain_dt_min = 10.0");
                    sb.AppendLine("start_hr = 0.0");
                    sb.AppendLine("duration_hr = 0.8");
                    sb.AppendLine();
                    sb.AppendLine("[[flood2d.breaklines]]");
                    sb.AppendLine($"name = {TomlLiteralPath(baseName)}");
                    // With fewer than two outline samples, the path is a horizontal line across
                    // the box's middle, inset by one padding at each end.
                    sb.AppendLine($"path = {FormatPoint2DArray(sniff.SamplePolygon.Count < 2 ? new List<double[]> { new double[] { tx0 + padX, (ty0 + ty1) * 0.5 }, new double[] { tx1 - padX, (ty0 + ty1) * 0.5 } } : sniff.SamplePolygon)}");
                    sb.AppendLine("height_m = 1.2");
                    break;
                // OverlayOnly, and any role not listed above, discard the built header and return
                // the blank terrain-flood card instead.
                default:
                {
                    string t;
                    // The card's own title is discarded and replaced by the overlay title, while
                    // its target page is kept.
                    string tomlStr = BuildCardToml(ScratchpadCardKind.BlankTerrainFlood, out t, out targetPage);
                    title = ScratchpadManagerText.OverlayTitle(Path.GetFileName(full));
                    return tomlStr;
                }
            }
            return sb.ToString();
        }
    }
}
