using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace HydroStudio;

using M = MapView;

partial class MainWindow
{
	// Fim de um desenho no mapa: medir, perfil, consultas ou geometria para os parâmetros.
	private void OnSketchFinished(M.Tool tool, System.Collections.Generic.IReadOnlyList<System.Windows.Point> pts, System.Collections.Generic.IReadOnlyList<M.SnapTarget> snaps)
	{
		switch (tool)
		{
			case M.Tool.Distance:
			case M.Tool.Area:
				MapHover.Text = MapToolText.MeasureDone(M.ToolName(tool), Map.MeasureText);
				return;
			case M.Tool.Profile:
				ShowTerrainProfile(pts);
				return;
			case M.Tool.RefQuery:
				{
					var at = pts[0];
					// Deferred to Background priority so the map finishes handling the sketch
					// event before the query runs.
					Dispatcher.BeginInvoke(new Action(() => ShowRefQueryAt(at)), DispatcherPriority.Background);
					return;
				}
			case M.Tool.FloodProbe:
				{
					var at = pts[0];
					// The sketch is cancelled before the probe so the map no longer holds the
					// click sketch while the probe marker is shown.
					Map.SketchCancel();
					ShowFloodProbeAt(at, false);
					return;
				}
			default:
				// When a hook is installed it takes over the finished sketch entirely, and no
				// apply dialog is shown.
				if (DrawHook != null)
				{
					DrawHook(tool, pts, snaps);
					return;
				}
				// Deferred for the same reason: ApplyDrawn opens a modal dialog, which should not
				// start inside the map's sketch event.
				Dispatcher.BeginInvoke(new Action(() => ApplyDrawn(tool, pts, snaps)), DispatcherPriority.Background);
				return;
		}
	}

	// O gráfico do perfil do terreno fica no próprio mapa.
	// Gráfico interativo (ChartView, cruz de leitura).
	internal void ShowTerrainProfile(System.Collections.Generic.IReadOnlyList<Point> pts)
	{
		if (!Map.HasDem) { SetStatus(MapToolText.ProfileNeedsDemStatus, Theme.Warning); MapHover.Text = MapToolText.ProfileNeedsDemHover; return; }
		var (dist, zg) = Map.Profile(pts);
		// Drawing a profile clears any flood-probe anchor, so the panel shows only the terrain
		// profile.
		_lastProfile = (dist, zg); _activeFloodProbe = null; Map.SetFloodProbeMarker(null);
		SetProfilePanelFloodMode(false);
		// Vértices desenhados: cota amostrada em cada um (nó fora do DEM sai sem valor).
		var len = new System.Collections.Generic.List<double>{0};
		// Cumulative planar length along the drawn vertices; for points (0,0), (3,4) and (3,10)
		// this gives 0, 5 and 11.
		for (int i = 1; i < pts.Count; i++) len.Add(len[^1] + (pts[i] - pts[i - 1]).Length);
		var vx = new System.Collections.Generic.List<double>();
		var vy = new System.Collections.Generic.List<double>();
		for (int i = 0; i < pts.Count; i++)
		{
			// Each vertex adds two samples, its elevation followed by NaN, so the series draws
			// isolated vertex marks instead of a joined line; a vertex outside the DEM gives NaN.
			vx.Add(len[i]); vx.Add(len[i]);
			vy.Add(Map.DemAt(pts[i]) ?? double.NaN); vy.Add(double.NaN);
		}
		MapProfileChart.ClearExtras();
		MapProfileChart.Data.Clear();
		MapProfileChart.Data.Add(new ChartView.Series(MapToolText.SeriesGround, dist, zg, Color.FromRgb(109, 76, 46)));
		MapProfileChart.Data.Add(new ChartView.Series(MapToolText.SeriesVertices, vx.ToArray(), vy.ToArray(), Color.FromRgb(142, 36, 170), false, false, true));
		MapProfileChart.Title = MapToolText.ProfileTitle(pts.Count, len[^1]);
		MapProfileChart.XTitle = MapToolText.ProfileXTitle;
		MapProfileChart.YTitle = MapToolText.ProfileYTitle;
		MapProfileChart.Y2Title = ""; MapProfileChart.YFromZero = false;
		MapProfileChart.Refresh();
		var valid = zg.Where(v => !double.IsNaN(v)).ToList();
		// A célula usada na amostragem e, se diferente, a célula cheia do DEM.
		var cellText = Map.DemFullCell is double m && Math.Abs(m - Map.DemCell) > 1e-6
			? MapToolText.DemCellAveraged(Map.DemCell, m) : MapToolText.DemCell(Map.DemCell);
		// If every sample falls outside the DEM, only the outside-DEM message is shown, since Max
		// and Min would throw on an empty list.
		MapProfileInfo.Text = valid.Count == 0 ? MapToolText.ProfileOutsideDem
			: MapToolText.ProfileInfo(cellText, valid.Max(), valid.Min(), vy[0], vy[vy.Count - 2], zg.Any(double.IsNaN));
		MapProfilePanel.Visibility = Visibility.Visible;
		MapHover.Text = MapToolText.ProfileHover(len[^1]);
	}
	private void OnCloseProfile(object sender, RoutedEventArgs e)
	{
		MapProfilePanel.Visibility = Visibility.Collapsed;
		// Limpa a âncora do teste de cheia, se houver.
		if (_activeFloodProbe != null) { _activeFloodProbe = null; Map.SetFloodProbeMarker(null); }
	}

	// A caixinha de camadas reserva no mapa o espaço que ocupa.
	private void OnLayerHudSize(object? sender, SizeChangedEventArgs e)
	{
		// The 8 adds a gap below the layer box; a hidden box reserves nothing.
		Map.ReservedTop = LayerHud.IsVisible ? LayerHud.Margin.Top + LayerHud.ActualHeight + 8 : 0;
		Map.ReservedLeft = LayerHud.IsVisible ? LayerHud.Margin.Left + LayerHud.ActualWidth : 0;
	}

	// Liga ou desliga os rótulos do mapa.
	private void OnLabelsToggle(object sender, RoutedEventArgs e) => Map.ShowCallouts = LyrLabels.IsChecked == true;

	private void OnLayerHudToggle(object? sender, RoutedEventArgs e)
	{
		var open = LayerHudBody.Visibility != Visibility.Visible;
		LayerHudBody.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
		LayerHudToggle.Content = open ? MapToolText.LayersExpanded : MapToolText.LayersCollapsed;
	}

	// Tabelas que podem receber o perfil do terreno: terreno de taludes e pontos de seções do canal receptor.
	internal System.Collections.Generic.List<ParamItem> ProfileTargets() =>
		_allParams.Where(p => p.Kind == ParamKind.Table && p.Columns == 2
			&& (p.Path.StartsWith("swc.slopes.") && p.Path.EndsWith(".model.ground")
				|| p.Path.StartsWith("outflow.receiving_channel.sections.") && p.Path.EndsWith(".section.points")))
			.ToList();

	private void OnProfileToSection(object sender, RoutedEventArgs e)
	{
		// This needs a profile drawn earlier; without one the button does nothing.
		if (_lastProfile is not ({ } dist, { } z)) return;
		var targets = ProfileTargets();
		if (targets.Count == 0) { SetStatus(MapToolText.NoProfileTargets, Theme.Warning); return; }
		var dlg = new ProfileToSectionDialog(targets, dist, z) { Owner = this };
		if (dlg.ShowDialog() != true || dlg.Target == null) return;
		WriteProfileTo(dlg.Target.Path, dlg.Points);
	}

	internal void WriteProfileTo(string path, System.Collections.Generic.List<Point> pts)
	{
		var title = _allParams.FirstOrDefault(p => p.Path == path)?.Label ?? path;
		// The whole table replacement is one undo step.
		using (BatchEdit(MapToolText.UndoProfileWrite(title)))
		{
			ReplaceTable(path, pts);
		}
		SetStatus(MapToolText.ProfileWritten(pts.Count, title), Theme.Success);
	}

	// O desenho terminado vira pedidos de edição de geometria, aplicados depois do diálogo.
	private void ApplyDrawn(M.Tool tool, System.Collections.Generic.IReadOnlyList<System.Windows.Point> pts, System.Collections.Generic.IReadOnlyList<M.SnapTarget> snaps)
	{
		var targets = DrawTargets(tool, pts, snaps);
		var dlg = new GeometryApplyDialog(MapToolText.ApplyDrawnTitle(tool), DrawSummary(tool, pts, snaps), targets)
		{
			Owner = this
		};
		if (dlg.ShowDialog() == true)
			ApplyTargets(dlg.Chosen, MapToolText.UndoMapTool(tool));
		// The sketch is cancelled whether the dialog is accepted or dismissed.
		Map.SketchCancel();
		RefreshSnapTargets();
	}

	// Tabelas antes de estruturas: as mudanças estruturais são aplicadas por último.
	internal void ApplyTargets(System.Collections.Generic.IReadOnlyList<GeoTarget> chosen, string label)
	{
		// An empty choice opens no batch, so no empty undo entry is created.
		if (chosen.Count == 0) return;
		using (BatchEdit(label))
		{
			// Structural changes run last so the table edits still address the rows and paths they
			// were built for; the sort key is 0 for tables and 1 for structures, and OrderBy keeps
			// the chosen order within each group.
			foreach (var t in chosen.OrderBy(t => t.Structural ? 1 : 0))
				t.Apply();
		}
		RefreshEditShapes();
		RefreshSnapTargets();
		// Ações simples avisam no rodapé.
		if (!chosen.Any(t => t.Structural))
			SetStatus(MapToolText.Applied(string.Join(MapToolText.ListSep, chosen.Select(c => c.Title))), Theme.Success);
	}

	// O que aparece na janelinha ao encerrar um desenho — tipo, tamanho e, em linha/ponto, de onde prende.
	private string DrawSummary(M.Tool tool, System.Collections.Generic.IReadOnlyList<System.Windows.Point> pts, System.Collections.Generic.IReadOnlyList<M.SnapTarget?> snaps)
	{
		// A missing snap gives an empty note.
		string SnapNote(int i) => snaps[i] is { } s ? MapToolText.SnapNote(s.Label) : "";
		switch (tool)
		{
			case M.Tool.DrawPoint:
				return MapToolText.SummaryPoint(pts[0].X, pts[0].Y, Map.DemAt(pts[0]), SnapNote(0));
			case M.Tool.DrawLine:
				{
					var len = M.PathLength(pts);
					return MapToolText.SummaryLine(pts.Count, len, SnapNote(0), SnapNote(pts.Count - 1), Map.DemAt(pts[0]), Map.DemAt(pts[^1]), Map.DemCell);
				}
			default:
				{
					var area = M.PolygonArea(pts);
					return MapToolText.SummaryPolygon(pts.Count, area, M.Perimeter(pts), M.SelfIntersects(pts));
				}
		}
	}

	// Quais campos do que estiver em edição recebem o desenho — só os compatíveis com o formato do desenho.
	internal System.Collections.Generic.List<GeoTarget> DrawTargets(M.Tool tool, System.Collections.Generic.IReadOnlyList<System.Windows.Point> raw, System.Collections.Generic.IReadOnlyList<M.SnapTarget?> snaps)
	{
		// The actions built below capture json and text and reassign them after each add, so a
		// later action in the same batch sees the element count left by the earlier one.
		var json = WorkingJson(); var text = WorkingText();
		// Coordenadas arredondadas ao centímetro.
		var pts = raw.Select(q => new System.Windows.Point(R2(q.X), R2(q.Y))).ToList();
		var targets = new System.Collections.Generic.List<GeoTarget>();
		// One entry per array path: several list parameters can share an ArrayPath, and without
		// the grouping the same "add element" action would be offered more than once.
		var lists = _allParams.Where(p => p.Kind == ParamKind.List).GroupBy(p => p.ArrayPath).Select(g => g.First()).ToList();
		var fieldCache = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<(string key, string kind)>>();
		var tablesLists = lists.Where(l => l.ElementKind == "table").ToList();
		switch (tool)
		{
			case M.Tool.DrawPoint:
				{
					var p = pts[0];
					// Adicionar um item da lista (poço, trecho, entrada lateral…)
					foreach (var l in tablesLists.Where(_isEditableList))
					{
						var ap = l.ArrayPath;
						targets.Add(new GeoTarget(MapToolText.GroupAddElement, MapToolText.AddHereTitle(l.ElementName), MapToolText.AddHereDetail(l.ElementName, p.X, p.Y),
							() => AddListItemFromDraw(ap, json, text, p), true, ap));
					}
					// Mover um elemento existente: os mais próximos do ponto clicado
					foreach (var s in BuildShapes(json).Shapes.Where(s => s.IsPoint).OrderBy(s => s.Dist(p)).Take(8))
					{
						var key = s.Key;
						targets.Add(new GeoTarget(MapToolText.GroupMoveExisting, MapToolText.MoveHereTitle(ShapeName(s)), MapToolText.MoveHereDetail(s.Pts[0].X, s.Pts[0].Y, (s.Pts[0] - p).Length),
							() => MovePointShape(key, p, json), false, key));
					}
					break;
				}
			case M.Tool.DrawLine:
				{
					var len = M.PathLength(pts);
					// The endpoint node ids come from snapping, and they are null when an end did
					// not snap to a node.
					var from = snaps[0]?.NodeId; var to = snaps[^1]?.NodeId;
					targets.AddRange(FluxDrawTargets(pts));
					foreach (var l in tablesLists)
					{
						var ap = l.ArrayPath;
						if (ap == "flood2d.flux_lines") continue; // tratado antes
						var fields = FieldsOfArray(ap, fieldCache);
						var fk = fields.FirstOrDefault(x => x.key == "from").kind; var tk = fields.FirstOrDefault(x => x.key == "to").kind;
						// A link needs more than two vertices, so its drawn path is stored as
						// soil.path; ditches are left out.
						var link = pts.Count > 2 && ap.StartsWith("flood2d.network.") && LinkArrays.Contains(Last(ap)) && Last(ap) != "ditches";
						if (fk == "point" && tk == "point")
						{
							var a = pts[0]; var b = pts[^1];
							targets.Add(new GeoTarget(MapToolText.GroupAddElement, MapToolText.AddFromToTitle(l.ElementName), MapToolText.AddFromToDetail(a.X, a.Y, b.X, b.Y, len), () =>
							{
								var v = CreateListElement(ap, Math.Round(len, 2));
								v.json["from"] = pts[0].X; v.json["from_y"] = pts[0].Y; v.json["from_z"] = (double?)Map.DemAt(pts[0]);
								v.json["to"] = pts[^1].X; v.json["to_y"] = pts[^1].Y; v.json["to_z"] = (double?)Map.DemAt(pts[^1]);
								FinishChannelJson(ap, v.json);
								json = WorkingJson(); text = v.text; SelectElement(ap, ListCount(json, ap) - 1);
							}, true, ap));
						}
						else if (fk != null && tk != null)
						{
							// A node-to-node link needs both ends snapped to two different nodes.
							if (from == null || to == null || from == to) continue;
							const double w = 6.0;
							JsonObject? soil = link ? new JsonObject { ["path"] = LineVertices(pts) } : null;
							targets.Add(new GeoTarget(MapToolText.GroupAddElement, MapToolText.AddLinkTitle(l.ElementName, from, to), MapToolText.AddLinkDetail(link ? pts.Count : (int?)null, len), () =>
							{
								var v = CreateListElement(ap, Math.Round(len, 2)); v.json["from"] = from; v.json["to"] = to;
								// Canais de ORIGEM (braço morto / saída de rede): quem define a geometria é o broken_path —
								// gravar referencia_dem/lado aqui seria chave que o leitor ignora.
								if (!ap.StartsWith("flood2d.network.ReceivingChannels."))
								{
									// If the working json has no "dem" value, an empty reference
									// is written.
									if (fields.Any(x => x.key == "referencia_dem")) v.json["referencia_dem"] = json["dem"]?.GetValue<string>() ?? "";
									if (fields.Any(x => x.key == "lado")) v.json["lado"] = "direito";
									foreach (var k in new[] { "largura_m", "cota_fundo_m" }) if (fields.Any(x => x.key == k)) v.json[k] = w;
									if (fields.Any(x => x.key == "n_manning")) v.json["n_manning"] = 0.015;
								}
								if (link)
								{
									v.json["kind"] = "vegetated"; v.json["width"] = w; v.json["el"] = 4.0; v.json["cd"] = 0.35;
									v.json["soil"] = soil!; v.json["road"] = new JsonObject();
									if (fields.Any(x => x.key == "segments")) { v.json["path"] = LineVertices(pts); v.json["segments"] = new JsonObject(); }
								}
								FinishChannelJson(ap, v.json);
								json = WorkingJson(); text = v.text; SelectElement(ap, ListCount(json, ap) - 1);
							}, true, ap));
						}
						else if (FieldsOfArray(ap, fieldCache).Any(x => x.key == "path" && x.kind == "points"))
						{
							var rpre = new Dictionary<string, JsonNode?> { ["path"] = LineVertices(pts) };
							// "to" is filled in only when the end snapped to a node and the array
							// has a "to" field.
							var hasTo = to != null && FieldsOfArray(ap, fieldCache).Any(x => x.key == "to");
							if (hasTo) rpre["to"] = to;
							targets.Add(new GeoTarget(MapToolText.GroupAddElement, MapToolText.AddAlongTitle(l.ElementName), MapToolText.AddAlongDetail(pts.Count, len, hasTo ? to : null),
								() => AddListItem(ap, rpre), true, ap));
						}
					}
					// O trajeto desenhado como caminho de drenagem de um canal de superfície.
					foreach (var l in _allParams.Where(p => p.Kind == ParamKind.Table && p.Columns == 2 && Last(p.Path) == "path"))
					{
						var path = l.Path;
						targets.Add(new GeoTarget(MapToolText.GroupReplaceGeometry, MapToolText.ReplacePathTitle(l.Label), MapToolText.ReplaceDetail(l.Rows.Count, pts.Count, l.Path.StartsWith("flood2d.network.")),
							() => ReplacePathFromDraw(path, pts.ToList()), false, path));
					}
					// Comprimento desenhado e a inclinação entre as cotas do terreno nas pontas.
					double length = M.PathLength(pts.ToList());
					var za = Map.DemAt(pts[0]); var zb = Map.DemAt(pts[pts.Count - 1]);
					// Slope = |za - zb| / length. With ends at 12 m and 10 m over 200 m the slope
					// is 0.01. It is null when either end is outside the DEM or the length is
					// zero.
					double? slope = za != null && zb != null && length > 0 ? Math.Abs(za.Value - zb.Value) / length : null;
					targets.AddRange(LengthSlopeTargets(length, slope, MapToolText.WhatDrawnFlowPath));
					// Structural targets come first, then TargetOrder, then the original index;
					// the index keeps the build order for ties, because OrderBy alone is only
					// stable by accident of the implementation.
					targets = targets.Select((t, i) => (t, i))
						.OrderBy(x => x.t.Structural ? 0 : 1)
						.ThenBy(x => TargetOrder(x.t))
						.ThenBy(x => x.i)
						.Select(x => x.t)
						.ToList();
					break;
				}
			default:
				{
					var area = M.PolygonArea(pts);
					targets.AddRange(AreaTargets(area, MapToolText.WhatDrawnPolygon));
					foreach (var l in _allParams.Where(p => p.Kind == ParamKind.Table && p.Columns == 2 && IsPolygonTable(p.Path)))
					{
						var path = l.Path;
						targets.Add(new GeoTarget(MapToolText.GroupReplaceGeometry, MapToolText.ReplacePolygonTitle(l.Label), MapToolText.ReplaceDetail(l.Rows.Count, pts.Count, false),
							() => ReplaceTable(path, pts.ToList()), false, path));
					}
					foreach (var l in lists)
					{
						var ap = l.ArrayPath;
						if (l.ElementKind != "table" && PolygonLists.Contains(Last(ap)))
							targets.Add(new GeoTarget(MapToolText.GroupAddElement, MapToolText.AddPolygonTitle(l.ElementName), MapToolText.AddPolygonDetail(pts.Count, area),
								() =>
								{
									var v = CreateListElement(ap);
									v.json["polygon"] = LineVertices(pts, closeIfClosed: true);
									Map.CreateCalloutAt(area, json, text, ap, v.json, v.text);
									json = WorkingJson(); text = v.text; SelectElement(ap, ListCount(json, ap) - 1);
								}, true, ap));
						else if (l.ElementKind == "table")
						{
							var f = FieldsOfArray(ap, fieldCache);
							var key = new[] { "polygon", "outer" }.FirstOrDefault(k => f.Any(x => x.key == k && x.kind == "points"));
							if (key != null) targets.Add(new GeoTarget(MapToolText.GroupAddElement, MapToolText.AddPolygonTitle(l.ElementName), MapToolText.AddPolygonDialogDetail(l.ElementName, key, pts.Count),
								() =>
								{
									var v = CreateListElement(ap);
									v.json[key] = LineVertices(pts, closeIfClosed: true);
									if (f.Any(x => x.key == "label")) v.json["label"] = l.ElementName;
									// The new element is written at the list's count before the add,
									// which places it after the existing elements, before the
									// callout is created.
									ReplaceElement(ap, v.json, ListCount(json, ap));
									Map.CreateCalloutAt(area, json, text, ap, v.json, v.text);
									json = WorkingJson(); text = v.text; SelectElement(ap, ListCount(json, ap) - 1);
								}, true, ap));
						}
					}
					break;
				}
		}
		return targets;
	}

	// Tabela de polígono: chave de polígono no fim do caminho, ou item numerado de uma lista de polígonos.
	private static bool IsPolygonTable(string path)
	{
		var parts = path.Split('.');
		// Examples: "a.b.polygon" matches when "polygon" is in PolygonKeys, and "x.zones.3"
		// matches when "zones" is in PolygonLists; a path with a single part can only match by its
		// last key.
		return PolygonKeys.Contains(parts[^1]) || parts.Length > 1 && int.TryParse(parts[^1], out _) && PolygonLists.Contains(parts[^2]);
	}

	// O polígono desenhado pode ser usado para alterar áreas da bacia.
	private System.Collections.Generic.List<GeoTarget> AreaTargets(double areaM2, string what)
	{
		var targets = new System.Collections.Generic.List<GeoTarget>();
		foreach (var p in _allParams.Where(p => p.Kind == ParamKind.Number && Last(p.Path) is "area_ha" or "area_m2"))
		{
			var ha = Last(p.Path) == "area_ha";
			// The area is converted for hectare targets; for example, 25,000 m² gives 2.5 ha. m²
			// targets keep one decimal place.
			var v = ha ? Math.Round(areaM2 / 10000, 4) : Math.Round(areaM2, 1);
			// Captura do próprio caminho do parâmetro.
			string pth = p.Path;
			targets.Add(new GeoTarget(MapToolText.GroupArea, MapToolText.AreaTargetTitle(p.Group, p.Label, v, ha ? "ha" : "m²"), MapToolText.AreaTargetDetail(what, p.Path, p.HasNumber ? p.Number!.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : null),
				() => SetNumber(pth, v), false, pth));
		}
		return targets;
	}
	// ---- Drawn geometry → list elements ----

	/// <summary>Element count of the list at ap (0 when the path is not a list).</summary>
	private static int ListCount(JsonNode? root, string ap) => (NodeAt(root, ap) as JsonArray)?.Count ?? 0;

	/// <summary>(key, kind) of the fields a new element of the list has, asked once per list.</summary>
	private System.Collections.Generic.List<(string key, string kind)> FieldsOfArray(string ap, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<(string key, string kind)>>? cache)
	{
		if (cache != null && cache.TryGetValue(ap, out var list)) return list;
		list = new();
		var (env, doc) = Services.EngineService.GetNewElementDoc(WorkingText(), ap);
		using (doc)
		{
			// A failed reply gives no fields.
			if (env.Ok && doc.RootElement.TryGetProperty("fields", out var fields))
				foreach (var f in fields.EnumerateArray())
					list.Add((f.GetProperty("key").GetString() ?? "", f.GetProperty("kind").GetString() ?? ""));
		}
		if (cache != null) cache[ap] = list;
		return list;
	}

	/// <summary>A list takes a drawn point when its new-element fields declare "at" as a point, or an existing element has "at".</summary>
	private bool _isEditableList(ParamItem l)
		=> FieldsOfArray(l.ArrayPath, null).Any(f => f.key == "at" && f.kind == "point")
			|| (NodeAt(WorkingJson(), l.ArrayPath) as JsonArray)?.OfType<JsonObject>().Any(o => o.ContainsKey("at")) == true;

	/// <summary>Drawn vertices as [[x, y], …]; closeIfClosed repeats the first vertex at the end of a ring.</summary>
	private static JsonArray LineVertices(System.Collections.Generic.IReadOnlyList<Point> pts, bool closeIfClosed = false)
	{
		var ring = pts.ToList();
		if (closeIfClosed && ring.Count >= 3 && ring[0] != ring[^1]) ring.Add(ring[0]);
		return PointsToJson(ring);
	}

	/// <summary>
	/// Appends a new element to the list at ap as a pending op and returns it; later edits to the returned
	/// object change that op. The id follows the list's last id (conduit26 → conduit27); the length goes
	/// into length_m or length when the list has such a field.
	/// </summary>
	private (JsonObject json, string text) CreateListElement(string ap, double? length = null)
	{
		var arr = NodeAt(WorkingJson(), ap) as JsonArray;
		var used = new HashSet<string>((arr?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
			.Select(o => o["id"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").Where(s => s.Length > 0));
		var el = new JsonObject { ["id"] = UniqueName(used.LastOrDefault() ?? Last(ap).TrimEnd('s') + "0", used) };
		if (length is double len)
		{
			var fields = FieldsOfArray(ap, null);
			var key = new[] { "length_m", "length" }.FirstOrDefault(k => fields.Any(f => f.key == k));
			if (key != null) el[key] = len;
		}
		_ops.Add(new JsonObject { ["op"] = "append", ["path"] = ap, ["value"] = el });
		return (el, WorkingText());
	}

	/// <summary>Drops the values that came out empty (an end outside the DEM has no z) and reports the add.</summary>
	private void FinishChannelJson(string ap, JsonObject el)
	{
		foreach (var k in el.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList()) el.Remove(k);
		SetStatus(MapToolText.ElementAdded(ParamBuilder.ElementNameText(ap)), Theme.Success);
	}

	/// <summary>Writes el as element index of the list at ap (a set op on a copy; the node may already sit in an append op).</summary>
	private void ReplaceElement(string ap, JsonObject el, int index)
		=> _ops.Add(new JsonObject { ["op"] = "set", ["path"] = $"{ap}.{index}", ["value"] = el.DeepClone() });

	/// <summary>Rebuilds the parameters with the pending adds and selects element index of the list at ap.</summary>
	private void SelectElement(string ap, int index)
	{
		RebuildParams();
		var prefix = $"{ap}.{index}";
		var item = _allParams.FirstOrDefault(p => p.Path == prefix);
		SelectPrefix(prefix, item?.Label ?? prefix, TryBuildMapHighlightForPrefix(prefix), "地圖選取");
	}

	/// <summary>Adds an element along the drawn line through the new-element dialog, prefilled with pre.</summary>
	private void AddListItem(string ap, Dictionary<string, JsonNode?> pre)
		=> AddDrawnElement(ap, pre.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value!), null);

	/// <summary>Adds an element at the drawn point through the new-element dialog.</summary>
	private void AddListItemFromDraw(string ap, JsonNode? json, string text, Point p)
		=> AddDrawnElement(ap, new Dictionary<string, JsonNode> { ["at"] = Pt(p.X, p.Y) }, null);

	/// <summary>Moves an existing point element to the drawn point.</summary>
	private void MovePointShape(string key, Point p, JsonNode? json) => MovePointParam(key, p);

	/// <summary>Replaces a drawn path table with the drawn vertices.</summary>
	private void ReplacePathFromDraw(string path, System.Collections.Generic.List<Point> pts) => ReplaceTable(path, pts);

	/// <summary>Among the edits of one group: geometry first, then length and slope, then the rest.</summary>
	private static int TargetOrder(GeoTarget t)
		=> t.Group == MapToolText.GroupReplaceGeometry ? 0 : t.Group == MapToolText.GroupLengthSlope ? 1 : 2;

	/// <summary>The reference query tool opens the nearby-reference wizard at the clicked point.</summary>
	private void ShowRefQueryAt(Point at)
	{
		OpenRefWizard(at);
		Map.SketchCancel();
	}
}
