/*
 * Keeps the main window, the legacy detached window and floating slot windows on connected
 * screens. It restores saved bounds from settings only when no snapshot, self-test or UX-test
 * directory is set, and saves bounds again on every move or resize. It also drives a stepped HGL
 * timeline, where the slider and a 140 ms dispatcher timer move _hglStep and each change redraws
 * the chart for _hglKey through ChartProfile. AddProfileSources lists the chartable profile keys
 * (hgl, sewer, road, rlong, xs, ditch), and SectionShape turns a cross-section description into
 * outline coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow
{
    internal void InitPresentationAndMultiMonitorSupport()
    {
        EnablePerMonitorCrispRendering(this);

        // SystemEvents is static, so the handler is removed on Closed; otherwise the static event
        // would keep referencing this window after it closes.
        SystemEvents.DisplaySettingsChanged += OnSystemDisplaySettingsChanged;
        Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= OnSystemDisplaySettingsChanged;

        // In snapshot, self-test and UX-test runs the window keeps its XAML default bounds.
        if (_snapshotDir is null && _selftestDir is null && _uxTestDir is null)
        {
            var settings = LoadSettings();
            // Only a JSON string value is accepted here; a missing key or any other value kind
            // leaves payload null.
            string? payload = settings["win_bounds_main"] is JsonValue v && v.TryGetValue<string>(out var p) ? p : null;
            if (TryParseBoundsPayload(payload, out var storedBounds))
            {
                var clamp = EnsureWindowBoundsOnConnectedScreens(storedBounds, new Size(Width, Height));
                Left = clamp.Left;
                Top = clamp.Top;
                Width = clamp.Width;
                Height = clamp.Height;
            }
        }

        // These handlers are attached after the restore above, so assigning the restored
        // Left/Top/Width/Height does not immediately write the same bounds back.
        LocationChanged += (_, _) => SaveWindowBoundsSetting("main", this);
        SizeChanged += (_, _) => SaveWindowBoundsSetting("main", this);
    }

    private void OnSystemDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // The event can arrive off the UI thread, so clamping of all open windows is queued onto
        // this window's dispatcher.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            ClampLiveWindowToConnectedScreens(this);
            if (_detachedWin is not null)
                ClampLiveWindowToConnectedScreens(_detachedWin);
            foreach (var slot in _floatingSlots.Values)
                ClampLiveWindowToConnectedScreens(slot.Window);
        }));
    }

    internal static void ClampLiveWindowToConnectedScreens(Window win)
    {
        // Windows that are not loaded yet are skipped.
        if (win is null || !win.IsLoaded)
            return;
        // ActualWidth/ActualHeight are 0 before layout has run, so the requested Width/Height are
        // used in that case.
        var actual = new Rect(win.Left, win.Top,
            win.ActualWidth > 0 ? win.ActualWidth : win.Width,
            win.ActualHeight > 0 ? win.ActualHeight : win.Height);
        var clamped = EnsureWindowBoundsOnConnectedScreens(actual, new Size(actual.Width, actual.Height));
        // Bounds are rewritten only when the clamped position differs by more than one unit, which
        // ignores rounding jitter; a size-only change alone does not trigger an update.
        if (Math.Abs(win.Left - clamped.Left) > 1 || Math.Abs(win.Top - clamped.Top) > 1)
        {
            // A maximized window is restored to normal first so the new position and size take
            // effect.
            if (win.WindowState == WindowState.Maximized)
                win.WindowState = WindowState.Normal;
            win.Left = clamped.Left;
            win.Top = clamped.Top;
            win.Width = clamped.Width;
            win.Height = clamped.Height;
        }
    }

    internal void EnhanceLegacyDetachedWindowIfNeeded()
    {
        // The reference check makes the enhancement run once per detached window instance; a newly
        // created detached window is enhanced again.
        if (_detachedWin is null || ReferenceEquals(_enhancedDetachedWinRef, _detachedWin))
            return;
        _enhancedDetachedWinRef = _detachedWin;

        var win = _detachedWin;
        EnablePerMonitorCrispRendering(win);

        void ApplySavedBounds()
        {
            if (_snapshotDir is not null || _selftestDir is not null || _uxTestDir is not null)
                return;
            var settings = LoadSettings();
            string? payload = settings["win_bounds_detached_legacy"] is JsonValue v && v.TryGetValue<string>(out var p) ? p : null;
            if (!TryParseBoundsPayload(payload, out var bounds))
                return;
            // 1040×760 is passed as the size argument for the detached window instead of its
            // current size.
            var clamp = EnsureWindowBoundsOnConnectedScreens(bounds, new Size(1040, 760));
            win.Left = clamp.Left;
            win.Top = clamp.Top;
            win.Width = clamp.Width;
            win.Height = clamp.Height;
        }

        ApplySavedBounds();

        // The captured win is used, not _detachedWin, so saves keep targeting this instance even
        // if the field later changes.
        win.LocationChanged += (_, _) => SaveWindowBoundsSetting("detached_legacy", win);
        win.SizeChanged += (_, _) => SaveWindowBoundsSetting("detached_legacy", win);

        if (_isPresentationMode)
            MaskVisualSubtree(win);
    }

    // ---- HGL timeline ----
    internal int HglStepCount => _hglStepCount;

    internal int HglStep => _hglStep;

    /// <summary>
    /// Ignored when there are no steps; otherwise the step is clamped, e.g. step 12 with 10 steps
    /// becomes 9 and −3 becomes 0.
    /// </summary>
    internal void SetHglStep(int step)
    {
        if (_hglStepCount <= 0) return;
        _hglStep = Math.Clamp(step, 0, _hglStepCount - 1);
        if (HglTimeSlider is not null)
        {
            // The flag stops OnHglTimeChanged from handling this programmatic slider change as a
            // user move.
            _hglUpdatingSlider = true;
            HglTimeSlider.Value = _hglStep;
            _hglUpdatingSlider = false;
        }
        RefreshCurrentHglFrame();
    }

    private void StopHglPlayback()
    {
        _hglTimer?.Stop();
        if (HglPlayButton is not null)
            HglPlayButton.Content = ProfileChartText.Play;
    }

    /// <summary>
    /// Clearing the key and step count turns later SetHglStep and RefreshCurrentHglFrame calls into
    /// no-ops.
    /// </summary>
    private void HideHglTimeline()
    {
        StopHglPlayback();
        _hglKey = null;
        _hglStepCount = 0;
        if (HglTimelineBar is not null)
            HglTimelineBar.Visibility = Visibility.Collapsed;
    }

    private void OnHglPlay(object sender, RoutedEventArgs e)
    {
        if (_hglStepCount <= 1) return;
        // The timer is created once and reused. Each tick stops playback if the chart page or
        // timeline bar is no longer visible; otherwise it advances and wraps from the last step
        // back to 0.
        _hglTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(140), DispatcherPriority.Render,
            (_, _) =>
            {
                if (_hglStepCount <= 1 || !PageChart.IsVisible || HglTimelineBar.Visibility != Visibility.Visible)
                {
                    StopHglPlayback();
                    return;
                }
                var next = _hglStep + 1;
                if (next >= _hglStepCount) next = 0;
                SetHglStep(next);
            }, Dispatcher);
        // The same button toggles, so a press while running pauses.
        if (_hglTimer.IsEnabled)
        {
            StopHglPlayback();
            return;
        }
        // Starting from the last step rewinds first, e.g. with 5 steps at step 4 playback restarts
        // at 0.
        if (_hglStep >= _hglStepCount - 1)
            SetHglStep(0);
        _hglTimer.Start();
        HglPlayButton.Content = ProfileChartText.Pause;
    }

    private void OnHglTimeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_hglUpdatingSlider || _hglStepCount <= 0) return;
        // Slider values are rounded to a step index, e.g. 3.6 becomes 4, then clamped to the valid
        // range.
        int target = Math.Clamp((int)Math.Round(e.NewValue), 0, _hglStepCount - 1);
        if (target == _hglStep) return;
        _hglStep = target;
        RefreshCurrentHglFrame();
    }

    private void RefreshCurrentHglFrame()
    {
        if (_hglKey is null || _results is null) return;
        var results = _results.Value;
        Chart.Data.Clear();
        var info = new List<string>();
        // The chart is redrawn and its info line replaced only when ChartProfile reports success;
        // info parts are joined with a full-width space.
        if (ChartProfile(_hglKey, results, info))
        {
            ChartInfo.Text = string.Join("　", info);
            Chart.InvalidateVisual();
        }
    }

    /// <summary>
    /// Follows the first link leaving each node and returns link indices. For nodes [A,B,C] and
    /// links [A→B, B→C], starting at 0 gives [0,1]. The seen set stops cycles, and a "to" id not
    /// found among nodes gives −1, which ends the walk.
    /// </summary>
    private static List<int> NetworkPath(JsonElement net, int start)
    {
        var nodes = net.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("id").GetString() ?? "").ToList();
        var links = net.GetProperty("links").EnumerateArray().ToList();
        var path = new List<int>();
        var seen = new HashSet<int>();
        int cur = start;
        while (cur >= 0 && seen.Add(cur))
        {
            int j = links.FindIndex(l => l.GetProperty("from").GetString() == nodes[cur]);
            if (j < 0) break;
            path.Add(j);
            cur = nodes.IndexOf(links[j].GetProperty("to").GetString() ?? "");
        }
        return path;
    }

    private void AddProfileSources(JsonElement results, List<(string Key, string Text)> sources)
    {
        // OnGen2Wave3ResultsUpdated is queued at Input priority, so it runs after the current work
        // completes rather than inline.
        Dispatcher.BeginInvoke(new Action(OnGen2Wave3ResultsUpdated), DispatcherPriority.Input);
        var work = WorkingJson();
        if (Has(results, "flood2d", out var f) && f.TryGetProperty("cases", out var fc))
        {
            // Only the first flood2d case with an object-valued network is used.
            var caseWithNetwork = fc.EnumerateArray().FirstOrDefault(c =>
                c.TryGetProperty("network", out var nw) && nw.ValueKind == JsonValueKind.Object);
            if (caseWithNetwork.ValueKind == JsonValueKind.Object)
            {
                var net = caseWithNetwork.GetProperty("network");
                var nodes = net.GetProperty("nodes").EnumerateArray().ToList();
                var links = net.GetProperty("links").EnumerateArray().ToList();
                var targets = links.Select(l => l.GetProperty("to").GetString()).ToHashSet();
                for (int i = 0; i < nodes.Count; i++)
                {
                    var id = nodes[i].GetProperty("id").GetString();
                    // A node that is the target of some link is not an upstream start, so only
                    // head nodes become hgl sources.
                    if (targets.Contains(id)) continue;      // not an upstream source
                    var path = NetworkPath(net, i);
                    if (path.Count == 0) continue;            // no links = not chartable
                    // The label names the start id, the final downstream node of the walked path
                    // and the number of links in it.
                    var down = links[path[^1]].GetProperty("to").GetString();
                    sources.Add(($"hgl:{i}", ProfileChartText.SourceHgl(id ?? "", down ?? "", path.Count)));
                }
            }
        }
        if (NodeAt(work, "swc.sewer_profiles") is JsonArray sp)
            for (int i = 0; i < sp.Count; i++)
                if (sp[i] is JsonObject tr)
                {
                    int bends = (tr["manholes"] as JsonArray)?.Count ?? 0;
                    int nodes = (tr["nodes"] as JsonArray)?.Count ?? 0;
                    // A sewer trunk needs at least two manholes or at least two nodes to form a
                    // profile.
                    if (bends < 2 && nodes < 2) continue;
                    var name = ReadJsonStr(tr["name"], ProfileChartText.TrunkDefault(i + 1));
                    sources.Add(($"sewer:{i}", ProfileChartText.SourceSewer(name)));
                }
        if (NodeAt(work, "swc.roads") is JsonArray rs)
            for (int i = 0; i < rs.Count; i++)
                if (rs[i] is JsonObject rd && (rd["pvis"] as JsonArray)?.Count >= 2)
                {
                    var name = ReadJsonStr(rd["name"], ProfileChartText.RoadDefault(i + 1));
                    sources.Add(($"road:{i}", ProfileChartText.SourceRoad(name)));
                }
        if (Has(results, "outflow", out var o) && o.TryGetProperty("receiving", out var recv) && recv.GetArrayLength() > 0)
        {
            sources.Add(("rlong", ProfileChartText.SourceReceivingLong));
            int ri = 0;
            // One "rlong" entry is added, plus one "xs:n" entry per row of the first receiving
            // water's profile, numbered in row order.
            foreach (var row in recv[0].GetProperty("profile").GetProperty("rows").EnumerateArray())
                sources.Add(($"xs:{ri++}", ProfileChartText.SourceReceivingSection(row.GetProperty("id").GetString() ?? "")));
        }
        if (Has(results, "swc", out var s) && s.TryGetProperty("ditches", out var ds))
        {
            int di = 0;
            foreach (var d in ds.EnumerateArray())
                sources.Add(($"ditch:{di++}", ProfileChartText.SourceDitch(d[0].GetProperty("name").GetString() ?? "")));
        }
    }

    // `irregular` carries its own station / elevation table.
    private static (double[] X, double[] Z)? SectionShape(JsonNode? sec, double invert, double height)
    {
        if (sec is not JsonObject s) return null;
        var shape = s["shape"]?.GetValue<string>() ?? "";
        // A missing or non-numeric dimension reads as 0.
        double fpk(string k) => s[k] is JsonValue jv && jv.TryGetValue<double>(out var v) ? v : 0;
        switch (shape)
        {
            case "rectangular":
                {
                    double w = fpk("width");
                    // An open U from the top-left down to the invert and back up, centred on x =
                    // 0; width 2, invert 10, height 3 gives X [−1,−1,1,1], Z [13,10,10,13].
                    return (new[] { -w / 2, -w / 2, w / 2, w / 2 }, new[] { invert + height, invert, invert, invert + height });
                }
            case "trapezoidal":
                {
                    double b = fpk("bottom_width");
                    double zl = fpk("side_slope_left");
                    double zr = fpk("side_slope_right");
                    // The top corners spread outward by slope × height; bottom 2, left slope 1.5,
                    // height 2 gives a top-left x of −1 − 3 = −4.
                    return (new[] { -b / 2 - zl * height, -b / 2, b / 2, b / 2 + zr * height },
                            new[] { invert + height, invert, invert, invert + height });
                }
            case "circular":
                {
                    double d = fpk("diameter");
                    // 73 angles span 0 to 2π in 72 steps, so the last point repeats the first and
                    // closes the ring; height is not used, and the centre sits at invert + d/2.
                    var th = Enumerable.Range(0, 73).Select(i => i * 2 * Math.PI / 72).ToList();
                    return (th.Select(t => d / 2 * Math.Cos(t)).ToArray(),
                            th.Select(t => invert + d / 2 + d / 2 * Math.Sin(t)).ToArray());
                }
            case "irregular":
                {
                    if (s["points"] is not JsonArray pts) break;
                    // Entries that are not arrays are skipped; fewer than two points, like an
                    // unknown shape, yield null.
                    var p = pts.OfType<JsonArray>().Select(q => (X: q[0].GetValue<double>(), Z: q[1].GetValue<double>())).ToList();
                    if (p.Count >= 2) return (p.Select(q => q.X).ToArray(), p.Select(q => q.Z).ToArray());
                    break;
                }
        }
        return null;
    }
}
