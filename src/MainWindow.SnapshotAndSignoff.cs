using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>Take one screenshot per page into the snapshot directory, then close the window.</summary>
    private async Task SnapshotAsync()
    {
        // The snapshot directory is created up front so every Shoot call below can write without
        // checking for it.
        Directory.CreateDirectory(_snapshotDir);

        // Step 1 — params.png : open one section and raise one value so the changed-value indicator shows.
        if (_allParams.Count > 0)
        {
            ShowPage(0);
            // The "swc" section is preferred whenever any parameter lives under it, and "outflow"
            // is the fallback. The section must be set before _params is read, since _params holds
            // only the rows of that section.
            SetParamSection(_allParams.Any(p => p.Path.StartsWith("swc.")) ? "swc" : "outflow");
            // The anchor row is the first list parameter ending in ".ditches", or else the first
            // visible row. It stays null only when the section has no rows at all.
            var footer = _params.FirstOrDefault(p => p.Kind == ParamKind.List && p.Path.EndsWith(".ditches"))
                         ?? _params.FirstOrDefault();
            // The first number at or below the footer entry is raised by 10 %.
            var sampleParam = _params.SkipWhile(p => p != footer).FirstOrDefault(p => p.Kind == ParamKind.Number && p.HasNumber);
            // The value is multiplied by 1.1 so it differs from OriginalNumber and the
            // changed-value indicator shows. For example, 20 becomes 22.
            if (sampleParam is { Number: { } originalValue })
                sampleParam.Number = originalValue * 1.1;
            await SettleAsync();
            if (footer is not null)
            {
                // The list scrolls to the very end first, then back to the footer. Coming from
                // below, ScrollIntoView leaves the footer near the top edge of the list instead of
                // the bottom.
                ParamList.ScrollIntoView(_params.Last());
                await SettleAsync();
                ParamList.ScrollIntoView(footer);
            }
            await SettleAsync();
            Shoot("params.png");
            // The value is put back to OriginalNumber so the screenshot leaves no edit in the
            // project.
            if (sampleParam is not null) { sampleParam.Number = sampleParam.OriginalNumber; }
            // The filter and section are cleared so the later pages and the real session see the
            // full parameter list.
            ParamFilter.Text = "";
            SetParamSection("");
            await SettleAsync();
        }

        // Step 2 — every page; the map page gets one PNG per flood mode, the 3-D page one PNG per animation.
        string[] names = ["overview", "chart", "map", "section", "3d", "checks", "scenarios", "report", "editor", "files"];

        // The index i is passed to ShowPage, so the order of names must match the page order.
        for (var i = 0; i < names.Length; i++)
        {
            ShowPage(i);
            await SettleAsync();
            switch (names[i])
            {
                // This case runs only when the map has cases; otherwise the default branch takes a
                // single plain screenshot.
                case "map" when Map.CaseNames.Count > 0: // order: max -> mid-route -> diff -> back, one PNG per map mode
                    FloodModeBox.SelectedIndex = 0; // max
                    await SettleAsync();
                    Shoot("map_max.png");
                    FloodModeBox.SelectedIndex = 1; // at time
                    // The time slider is set to half its maximum so the at-time frame is mid-run.
                    // For example, a maximum of 120 gives 60.
                    MapTimeSlider.Value = MapTimeSlider.Maximum * 0.5;
                    await SettleAsync();
                    Shoot("map_frame.png");
                    FloodModeBox.SelectedIndex = 2; // diff
                    await SettleAsync();
                    Shoot("map_diff.png");
                    // The flood mode is set back to max so the map page is left in its default
                    // mode after the snapshots.
                    FloodModeBox.SelectedIndex = 0;
                    await SettleAsync();
                    break;
                case "3d" when Scene.Animations.Count > 0:
                    // The exaggeration is fixed at 2 so the 3-D shots are comparable between runs.
                    ExagSlider.Value = 2;
                    for (var k = 0; k < Scene.Animations.Count; k++)
                    {
                        AnimBox.SelectedIndex = k;
                        var clip = Scene.Animations[k];
                        // By default the slider is set to the clip's full duration. Clips with the
                        // fixed name prefix use half of it instead.
                        var midDur = clip.Duration;
                        if (clip.Name.StartsWith("二維淹水")) { midDur = clip.Duration * 0.5; }
                        else if (clip.RealHoursPerSecond is { } rhps && _results is { } r2 && Has(r2, "outflow", out var oe))
                        {
                            var case60 = oe.GetProperty("routed").EnumerateArray()
                                .FirstOrDefault(rt => rt.GetProperty("return_period").GetInt32() == ToolsPage);
                            if (case60.ValueKind == JsonValueKind.Object)
                            {
                                var peakMin = case60.GetProperty("result").GetProperty("time_of_peak_outflow_min");
                                // The peak time in minutes is converted to hours, then to
                                // animation seconds. For example, a peak at 180 min with 0.5 real
                                // hours per second gives 3 h / 0.5 = 6 s.
                                midDur = peakMin.GetDouble() / 60.0 / rhps;
                            }
                        }
                        // The slider value is in animation seconds, which matches the midDur
                        // computed above.
                        TimeSlider.Value = midDur;
                        await SettleAsync();
                        // The first clip keeps the plain name "3d.png". Later clips get their
                        // index as a suffix, such as 3d_1.png.
                        Shoot(k == 0 ? "3d.png" : $"3d_{k}.png");
                    }
                    break;
                default:
                    Shoot(names[i] + ".png");
                    break;
            }
        }

        // Closing the window ends snapshot mode once every page has been captured.
        Close();
    }


    /// <summary>Re-point widget-owned text after an app-local language switch. Restores only fixed,
    /// known translations; user-authored names and files are deliberately untouched.</summary>
    internal void RefreshLocalizedRuntimeTexts()
    {
        if (_ffiMissing) { VersionText.Text = MwProjectText.FfiMissing; }
        if (_sliceInfoIsDefault) { SliceInfo.Text = MwResultText.SliceInfoDefault; }
        // The name is replaced only while it still shows the old placeholder. The stored
        // placeholder is updated too, so the next language switch can still recognise it.
        if (_projectNamePlaceholder is not null && ProjectName.Text == _projectNamePlaceholder)
        {
            ProjectName.Text = _projectNamePlaceholder = MwProjectText.NotYetComputed;
        }
        // The button label follows the timer state, so a running animation keeps showing "Pause"
        // in the new language.
        MapPlayButton.Content = _mapTimer.IsEnabled ? MwResultText.Pause : MwResultText.Play;
        PlayButton.Content = _timer.IsEnabled ? MwResultText.Pause : MwResultText.Play;
        MapHover.Text = Map.EditMode ? MwResultText.EditGeometryHint(Map.EditShapes.Count) : MwResultText.MapHoverDefault;
        // An empty TimeText means no animation time has been shown yet, and it stays empty.
        if (TimeText.Text.Length > 0) { TimeText.Text = AnimTimeText(TimeSlider.Value); }
        UpdateMapTime();
        // A full rebuild is skipped during a run or when there is a schema error. In those cases
        // only the filter is reapplied.
        if (!_running && _schemaError is null &&
            _allParams.Any(p => p.Kind == ParamKind.Action && p.ActionTag == "shp"))
        {
            RebuildParams(); // reseat embedded shapefile file-summary ActionParams to the current language
        }
        else { ApplyFilter(); }
        OnCheckFilter(this, new RoutedEventArgs()); // keep the checkbox label synchronized with display mode
        AnimBox.Items.Refresh();
        if (CurrentAnim is { } anim) { AnimDesc.Text = anim.DisplayDescription; }
        if (_results is { } rr && _envelope is not null)
        {
            // Result-driven panes are refilled only when both results and the envelope exist,
            // because their labels are generated text.
            BuildOverview(rr);
            FillChartChoices(rr);
            FillScenarios(rr);
            if (!Section.IsDraft) { FillSlopes(rr); }   // keep a re-drawn draft profile in its in-memory language
            if (_envelope.RootElement.TryGetProperty("files", out var rfiles) &&
                rfiles.ValueKind == JsonValueKind.Array)
            { FillFiles(rfiles); }
        }
        else
        {
            // A failed run keeps its failure headline instead of the empty-overview text.
            if (_overviewShowsFailure) { OverviewTitle.Text = MwRunText.NotCompletedTitle; OverviewSub.Text = MwRunText.NotCompletedSub; }
            else { ShowEmptyOverview(); }
            // Without model results, pending draft sections are redrawn from the draft preview.
            if (HasAnyDraftSection) { RefreshDraftSlopes(); }
        }
    }

    private void OnReportPaperModeChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during XAML loading, before these named elements exist, so the
        // handler returns early.
        if (ReportPage is null || ReportPaperLightCheck is null) { return; }
        var pl = ReportPaperLightCheck.IsChecked == true;
        MarkdownView.ApplyPaperLightOverride(ReportPage, pl);
        UpdateReportPaperToggleLabel();
    }

    private void UpdateReportPaperToggleLabel()
    {
        if (ReportPaperLightCheck is null || ReportPage is null) { return; }
        var pl = ReportPaperLightCheck.IsChecked == true;
        MarkdownView.ApplyPaperLightOverride(ReportPage, pl);
        // In the light theme both branches show the same "White Paper View" label. Only the dark
        // theme offers the dark-reading label.
        ReportPaperLightCheck.Content = pl
            ? UiI18n.Pick("模擬白紙檢視", "White Paper View", "白紙表示")
            : (DarkTheme ? UiI18n.Pick("護眼深色閱讀（點選切白紙）", "Dark Reading (Toggle Paper)", "ダークモード表示") : UiI18n.Pick("模擬白紙檢視", "White Paper View", "白紙表示"));
    }

    /// <summary>Mark every row named by a failing ("NG") check as failed; other rows stay unchanged.</summary>
    internal static List<SignoffRow> MarkFailed(IReadOnlyList<SignoffRow> rows, IEnumerable<CheckRow> checks)
    {
        // Only "NG" checks that name at least one path can mark rows.
        var failing = checks.Where(c => c.Verdict == "NG" && c.Paths.Count > 0).ToList();
        // The rows are always returned as a new list, even when nothing changes.
        if (failing.Count == 0) { return rows.ToList(); }
        var marker = new SignoffFailureMarker { rows = rows };
        marker.usable = failing.Select(marker.UsablePaths).Where(x => x.Item2.Count > 0).ToList();
        // Rows are records, so `with` copies each failing row with its failed-check labels and
        // leaves the input list unmodified.
        return rows.Select(marker.Mark).ToList();
    }

    /// <summary>Overlay plausibility warnings onto signoff rows. <paramref name="warnings"/> maps the exact
    /// sign-off path to its warning text. Rows without a matching warning keep their state unchanged.</summary>
    internal static List<SignoffRow> MarkLibWarnings(IReadOnlyList<SignoffRow> rows,
        IReadOnlyDictionary<string, string> warnings)
    {
        // When there are no warnings, an unchanged copy is returned so callers always get a fresh
        // list.
        if (warnings.Count == 0) { return rows.ToList(); }
        return rows.Select(r =>
            warnings.TryGetValue(r.Path, out var src) ? r with { Warning = src } : r).ToList();
    }

    /// <summary>Rows visible in the current project perspective; all rows when filtering is off or the
    /// perspective is the full expert one.</summary>
    internal static List<SignoffRow> FilterSignoffRowsByPerspective(IReadOnlyList<SignoffRow> allRows,
        bool filterByPerspective)
    {
        if (!filterByPerspective || ProjectPerspectiveManager.CurrentKind == ProjectPerspectiveKind.FullExpert)
        {
            return allRows.ToList();
        }
        return allRows.Where(r => ProjectPerspectiveManager.ShouldShowPath(r.Path, false)).ToList();
    }

    /// <summary>True for cost and price paths.</summary>
    private static bool IsSensitiveSignoffPath(string path) =>
        path.Contains("unit_price", StringComparison.OrdinalIgnoreCase)
        || path.Contains("markups", StringComparison.OrdinalIgnoreCase)
        || path.Contains("price_index", StringComparison.OrdinalIgnoreCase)
        || path.Contains(".costs.", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith("_per_m3", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith("_per_m2", StringComparison.OrdinalIgnoreCase)
        || (path.Contains("cost", StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith("quantity", StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith("unit", StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith("name", StringComparison.OrdinalIgnoreCase));

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is immutable, so it can be shared from a static field and used across
        // threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>Caption label of a top-level section key in the honeycomb grid.</summary>
    private static string SectionLabel(string key) => key switch
    {
        "swc" => SignoffText.SectionSwc,
        "outflow" => SignoffText.SectionOutflow,
        "geotech" => SignoffText.SectionGeotech,
        "terrain" => SignoffText.SectionTerrain,
        "flood2d" => SignoffText.SectionFlood2d,
        "carbon" => SignoffText.SectionCarbon,
        "scenarios" => SignoffText.SectionScenarios,
        "sweeps" => SignoffText.SectionSweeps,
        "regs_override" => SignoffText.SectionOverrides,
        "vars" => SignoffText.SectionVars,
        "jurisdiction" => SignoffText.SectionJurisdiction,
        "earthwork_balance" => SignoffText.SectionEarthwork,
        "site_water" => SignoffText.SectionSiteWater,
        _ => ParamBuilder.KeyLabel(key)
    };

    /// <summary>
    /// This is local time with its UTC offset written as ±hh:mm.
    /// </summary>
    private static string NowIso() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

    /// <summary>Pure parser of the engine-written sign-off report: parameter rows + QC entries + summary.</summary>
    internal static (List<SignoffRow> Rows, List<QcRow> Issues, JsonElement Summary) ParseSignoffReport(
        JsonElement report)
    {
        var rows = new List<SignoffRow>();
        foreach (var p in report.GetProperty("params").EnumerateArray())
        {
            // Missing required properties throw. Only a JSON null string falls back to "".
            rows.Add(new SignoffRow(p.GetProperty("path").GetString() ?? "",
                p.GetProperty("value").GetString() ?? "", p.GetProperty("state").GetString() ?? "",
                p.GetProperty("basis").GetString() ?? "", p.GetProperty("by").GetString() ?? "",
                p.GetProperty("at").GetString() ?? "", p.GetProperty("locked").GetBoolean())
            { Origin = p.TryGetProperty("origin", out var o) && o.ValueKind == JsonValueKind.String
                ? o.GetString() ?? "" : "" });
        }
        var issues = new List<QcRow>();
        foreach (var q in report.GetProperty("qc").EnumerateArray())
        {
            issues.Add(new QcRow(q.GetProperty("id").GetString() ?? "",
                q.GetProperty("target").GetString() ?? "", q.GetProperty("author").GetString() ?? "",
                q.GetProperty("role").GetString() ?? "", q.GetProperty("text").GetString() ?? "",
                q.TryGetProperty("reply", out var re) && re.ValueKind == JsonValueKind.String
                    ? re.GetString() ?? ""
                    : "", q.GetProperty("status").GetString() ?? ""));
        }
        // The summary is cloned so it stays valid after the JsonDocument that owns the report is
        // disposed.
        return (rows, issues, report.GetProperty("summary").Clone());
    }
    /// <summary>Run one sign-off op and return the resulting document, or null.
    /// The caller takes ownership of the document and must dispose it.</summary>
    internal JsonDocument? SignoffOp(JsonObject op, out string error)
    {
        error = "";
        JsonDocument doc;
        // Failures in the native call or in parsing become an error text instead of an exception.
        try { doc = JsonDocument.Parse(Native.SignoffJson(WorkingText(), op.ToJsonString())); }
        catch (Exception ex) { error = OsErrorText.Describe(ex); return null; }
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            error = root.TryGetProperty("error", out var e) ? e.GetString() ?? QualityText.UnknownError : QualityText.UnknownError;
            // The document is disposed on this path because no caller receives it.
            doc.Dispose();
            return null;
        }
        if (root.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String
            && t.GetString() is { } newText && newText != Editor.Text) // set_input / import_case (no-op = unchanged)
        {
            // The whole replacement is one undo step. Pending ops are cleared before the text
            // changes so they cannot apply to the new input.
            using var batch = BatchEdit(SignoffText.UndoStep);
            _ops.Clear(); Editor.Text = newText; RebuildParams();
        }
        return doc;
    }

    /// <summary>Honeycomb grid: one block of hexagons per top-level section, alternate rows staggered by
    /// half a width. The hexagon size starts at 16 px and shrinks in 0.5 px steps (down to 3.5 px) until
    /// all blocks fit the height. Every cell carries a tooltip with path/value/state/basis and calls
    /// <paramref name="onClick"/> on a left-click. Returns the count of cells drawn.</summary>
    internal static int DrawHoneycomb(Canvas canvas, IReadOnlyList<SignoffRow> rows, double width, double height,
        Action<SignoffRow> onClick)
    {
        canvas.Children.Clear();
        // Areas smaller than 40 px on either side draw nothing, and the canvas is left empty.
        if (rows.Count == 0 || width < 40 || height < 40) { return 0; }
        // Rows are grouped by the first path segment, such as "swc" for "swc.ditches", in
        // first-seen order.
        var groups = rows.GroupBy(r => r.Path.Split('.')[0]).ToList();
        (double x, double y) metricsFor(double d) => (x: d * 1.732, y: d * 1.5); // honeycomb metrics
        var d = 16.0;
        // If even 3.5 px does not fit, the loop exits with d at 3.0. The canvas height then grows
        // at the end to hold the blocks.
        for (; d >= 3.5; d -= 0.5)
        {
            var (w, y) = metricsFor(d);
            // At d = 16 the cell pitch is 27.7 px, so a width of 300 gives (300 − 16) / 27.7 = 10
            // cells per row. At least one cell per row is always used.
            int perRow = Math.Max(1, (int)((width - d) / w));
            var need = d + 2;
            // Each block adds its rows × 1.5 d plus 16 px for the heading. For example, 25 cells
            // at 10 per row give 3 × 24 + 16 = 88 px.
            foreach (var g in groups) { need += Math.Ceiling(g.Count() / (double)perRow) * y + 16; }
            if (need <= height) { break; }
        }
        var (dw, dy) = metricsFor(d);
        int pw = Math.Max(1, (int)((width - d) / dw));
        var top = 2.0;
        var drawn = 0;
        foreach (var g in groups)
        {
            var banner = new TextBlock
            {
                Text = SignoffText.GroupHeading(SectionLabel(g.Key), g.Count()),
                FontSize = 11, FontWeight = FontWeights.SemiBold
            };
            banner.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            Canvas.SetLeft(banner, 2);
            Canvas.SetTop(banner, top);
            canvas.Children.Add(banner);
            // This skips the 15 px heading line before the block's cells.
            top += 15;
            var idx = 0;
            foreach (var r in g)
            {
                int col = idx % pw, row = idx / pw;
                // row % 2 (not alternating index): alternate rows stagger by half a width
                double cx = d + col * dw + (row % 2 == 1 ? dw / 2 : 0), cy = top + d + row * dy;
                var bg = new Polygon
                {
                    Fill = r.Fill, Stroke = r.Stroke,
                    StrokeThickness = r.Warning.Length > 0 ? Math.Max(2, d * 0.28) : d > 6 ? 1 : 0.5,
                    Cursor = Cursors.Hand, Tag = r
                };
                for (var i = 0; i < 6; i++) // flat-top hexagon vertices
                {
                    var a = Math.PI / 180.0 * (60 * i - 30);
                    bg.Points.Add(new Point(cx + (d - 0.6) * Math.Cos(a), cy + (d - 0.6) * Math.Sin(a)));
                }
                bg.ToolTip = SignoffText.TipHead(r.Path, SignoffText.ValueShown(r.Value), r.StateLabel)
                             + (r.Basis.Length > 0 ? SignoffText.TipBasis(r.Basis, r.By, r.At) : "")
                             + (r.Origin.Length > 0 ? SignoffText.TipOrigin(r.Origin) : "")
                             + (r.Warning.Length > 0 ? "\n⚠ " + r.Warning : "")
                             + (r.Failed.Count > 0
                                 ? $"{SignoffText.TipFailedHead}\n・{string.Join("\n・", r.Failed.Take(6))}" +
                                   (r.Failed.Count > 6 ? SignoffText.TipMore(r.Failed.Count - 6) : "")
                                 : "");
                // The row is copied into a local so each click handler keeps its own row.
                var captured = r;
                bg.MouseLeftButtonUp += (_, _) => onClick(captured);
                canvas.Children.Add(bg);
                idx++; drawn++;
            }
            // The next block starts below this block's rows plus a 1 px gap.
            top += Math.Ceiling(g.Count() / (double)pw) * dy + 1;
        }
        // The canvas is never shorter than the given height, and it grows when the blocks
        // overflow.
        canvas.Height = Math.Max(height, top + d);
        return drawn;
    }
}
