/*
 * Turns the map's right-click menu into context-sensitive sections and shows flood-probe time
 * series for a clicked point. InitEnhancedMapContextMenu rebuilds the existing menu once. Its
 * ContextMenuOpening handler hit-tests the clicked world point `_ctxWorld` and decides which
 * sections are visible. It stores the hit element in captured locals, and the item click handlers
 * read those locals later. The flood-probe path runs from ShowFloodProbeAt, which samples Map and
 * stores the result in `_activeFloodProbe`, to the profile panel's flood mode and
 * PopulateFloodProbeChart. The optional dialog and the CSV export reuse the same probe object, and
 * every clipboard write goes through CopyTextSafe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

public partial class MainWindow
{
    // ─── 地圖右鍵選單 ───
    private void InitEnhancedMapContextMenu()
    {
        // Everything below depends on a menu already attached to Map; with none, no items are
        // built and the opening handler is never hooked up.
        var menu = Map.ContextMenu;
        if (menu == null) return;

        // 原選單中停用的那一列是座標標題；精靈項目優先沿用，否則取第一個可用項目
        MenuItem? coordHeader = menu.Items.OfType<MenuItem>().FirstOrDefault(m => !m.IsEnabled);
        // Both items are captured here, before the menu is cleared further down, so they can be
        // put back into the rebuilt menu.
        MenuItem? wizardItem = _refWizardMenuItem != null && menu.Items.Contains(_refWizardMenuItem)
            ? _refWizardMenuItem
            : menu.Items.OfType<MenuItem>().FirstOrDefault(m => m.IsEnabled && m != coordHeader);

        // These two locals are written by the opening handler and read by the click handlers. A
        // click therefore acts on the element that was under the cursor when the menu opened; a
        // null prefix turns every element action into a no-op.
        string? ctxHitPrefix = null;
        string ctxHitLabel = "";

        // ── 元素區 ──
        var elHeader = new MenuItem { IsEnabled = false, FontWeight = FontWeights.SemiBold };

        var miEditProp = new MenuItem { Header = MapToolText.CtxEditProps };
        miEditProp.Click += (_, _) =>
        {
            if (ctxHitPrefix == null) return;
            // The inspector is switched on only when it is off, so that SelectPrefix's result
            // shows up in the property panel.
            if (InspectorToggle != null && InspectorToggle.IsChecked != true)
                InspectorToggle.IsChecked = true;
            SelectPrefix(ctxHitPrefix, ctxHitLabel, TryBuildMapHighlightForPrefix(ctxHitPrefix), "地圖選取");
        };

        var miOpenTable = new MenuItem { Header = MapToolText.CtxOpenTable };
        miOpenTable.Click += (_, _) =>
        {
            if (ctxHitPrefix == null) return;
            // Only an Element-kind entry can open a table. A negative ElementIndex passes null
            // instead of a one-row array, so the table opens without a preselected row.
            var item = _allParams.FirstOrDefault(p => p.Path == ctxHitPrefix && p.Kind == ParamKind.Element);
            if (item != null)
                OpenElementTable(item.ArrayPath, item.ElementIndex >= 0 ? new[] { item.ElementIndex } : null);
        };

        var miCopyEl = new MenuItem { Header = MapToolText.CtxCopy };
        miCopyEl.Click += (_, _) =>
        {
            if (ctxHitPrefix == null) return;
            // After copying, the edit shapes and snap targets are rebuilt so the new element is
            // drawn and can be snapped to right away.
            var item = _allParams.FirstOrDefault(p => p.Path == ctxHitPrefix && p.CanCopy);
            if (item != null)
            {
                OnItemAction(item, "copy");
                RefreshEditShapes();
                RefreshSnapTargets();
            }
        };

        var miReverseDir = new MenuItem { Header = MapToolText.CtxReverse };
        miReverseDir.Click += (_, _) =>
        {
            if (ctxHitPrefix != null) ReverseElementDirection(ctxHitPrefix);
        };

        var miZoomEl = new MenuItem { Header = MapToolText.CtxZoom };
        miZoomEl.Click += (_, _) =>
        {
            if (ctxHitPrefix != null) LocateElement(ctxHitPrefix);
        };

        var miDeleteEl = new MenuItem { Header = MapToolText.CtxDelete };
        miDeleteEl.Click += (_, _) =>
        {
            if (ctxHitPrefix == null) return;
            // This uses the same predicate as canDelete in the opening handler, so the visible
            // Delete item and this lookup agree on what can be deleted.
            var item = _allParams.FirstOrDefault(p => p.Path == ctxHitPrefix && (p.Kind == ParamKind.Element || p.Deletable));
            if (item == null) return;
            // The selection is cleared first when it points at the element being deleted, so it is
            // not left on the removed prefix.
            if (_selPrefix == ctxHitPrefix) ClearSelection();
            OnItemAction(item, "delete");
            RefreshEditShapes();
            RefreshSnapTargets();
        };

        var sepElEnd = new Separator();

        // ── 多選區 ──
        var miBatchTable = new MenuItem { Header = MapToolText.CtxBatchTable };
        // The batch headers are registered as extra refresh actions. The language refresh delegate
        // runs these last and resets the items to their count-free text.
        _refreshMapContextMenuExtra.Add(() => miBatchTable.Header = MapToolText.CtxBatchTable);
        miBatchTable.Click += (_, _) => OpenBatchTableForMultiSelection();

        var miBatchDel = new MenuItem { Header = MapToolText.CtxBatchDelete };
        _refreshMapContextMenuExtra.Add(() => miBatchDel.Header = MapToolText.CtxBatchDelete);
        miBatchDel.Click += (_, _) => DeleteMultiSelectedElements();

        var sepMultiEnd = new Separator();

        // ── 空白處 ──
        var miAddNodeHere = new MenuItem { Header = MapToolText.CtxAddNode };
        miAddNodeHere.Click += (_, _) =>
        {
            // The point comes from `_ctxWorld`, the world position recorded for this menu opening,
            // with each axis passed through R2.
            var pt = new Point(R2(_ctxWorld.X), R2(_ctxWorld.Y));
            // When the parameter list has a List entry for the network nodes array, the point goes
            // straight into that array as an "at" field. Otherwise it falls back to the generic
            // point-drawing path that miAddPointAny uses.
            if (_allParams.Any(p => p.Kind == ParamKind.List && p.ArrayPath == "flood2d.network.nodes"))
            {
                AddDrawnElement("flood2d.network.nodes", new Dictionary<string, JsonNode> { ["at"] = Pt(pt.X, pt.Y) }, null);
                return;
            }
            // The snap array has one default slot to match the single point.
            ApplyDrawn(MapView.Tool.DrawPoint, new[] { pt }, new MapView.SnapTarget[1]);
        };

        var miAddPointAny = new MenuItem { Header = MapToolText.CtxAddPoint };
        miAddPointAny.Click += (_, _) =>
        {
            var pt = new Point(R2(_ctxWorld.X), R2(_ctxWorld.Y));
            ApplyDrawn(MapView.Tool.DrawPoint, new[] { pt }, new MapView.SnapTarget[1]);
        };

        var miDrawLine = new MenuItem { Header = MapToolText.CtxDrawLine };
        // These items only switch the active tool; the drawing itself happens through that tool.
        // Because the menu opens only under Pan, Select or Edit, picking one also keeps this menu
        // from appearing until the tool changes back.
        miDrawLine.Click += (_, _) => SetMapTool(MapView.Tool.DrawLine);

        var miDrawPoly = new MenuItem { Header = MapToolText.CtxDrawPolygon };
        miDrawPoly.Click += (_, _) => SetMapTool(MapView.Tool.DrawPolygon);

        var miDrawProfile = new MenuItem { Header = MapToolText.CtxDrawProfile };
        miDrawProfile.Click += (_, _) => SetMapTool(MapView.Tool.Profile);

        var sepBlankEnd = new Separator();

        // ── 淹水探針與通用項目 ──
        var miFloodProbe = new MenuItem { Header = MapToolText.CtxFloodProbe, ToolTip = MapToolText.CtxFloodProbeTip };
        // Passing true also opens the separate probe window, on top of filling the profile panel.
        miFloodProbe.Click += (_, _) => ShowFloodProbeAt(_ctxWorld, true);

        var sepTail = new Separator();

        var miFitAll = new MenuItem { Header = MapToolText.CtxFitAll };
        miFitAll.Click += (_, _) => OnMapFit(this, new RoutedEventArgs());

        var miCopyCoord = new MenuItem { Header = MapToolText.CtxCopyCoord };
        // The copied text uses two decimals: a point at (305123.456, 2771234.5) copies as
        // "305123.46, 2771234.50". The status names "TWD97 TM2" when IsTwd97 is set and the
        // projection code otherwise.
        miCopyCoord.Click += (_, _) =>
            CopyTextSafe($"{_ctxWorld.X:0.00}, {_ctxWorld.Y:0.00}",
                MapToolText.CoordCopied(MapProjection.IsTwd97 ? "TWD97 TM2" : MapProjection.Code, _ctxWorld.X, _ctxWorld.Y));

        // Grouping the controls lets the opening handler show or hide a whole section in one loop.
        var elementItems = new Control[] { elHeader, miEditProp, miOpenTable, miCopyEl, miReverseDir, miZoomEl, miDeleteEl, sepElEnd };
        var multiItems = new Control[] { miBatchTable, miBatchDel, sepMultiEnd };
        var blankItems = new Control[] { miAddNodeHere, miAddPointAny, miDrawLine, miDrawPoly, miDrawProfile, sepBlankEnd };

        // The resulting order is: coordinate header, separator, element, multi-select and
        // blank-area sections, flood probe, the wizard item, then fit-all and copy-coordinate.
        menu.Items.Clear();
        if (coordHeader != null) menu.Items.Add(coordHeader);
        menu.Items.Add(new Separator());
        foreach (var item in elementItems) menu.Items.Add(item);
        foreach (var item in multiItems) menu.Items.Add(item);
        foreach (var item in blankItems) menu.Items.Add(item);
        menu.Items.Add(miFloodProbe);
        if (wizardItem != null) menu.Items.Add(wizardItem);
        menu.Items.Add(sepTail);
        menu.Items.Add(miFitAll);
        menu.Items.Add(miCopyCoord);

        // 切換語系時重設標題
        _refreshMapContextMenuHeaders = () =>
        {
            miEditProp.Header = MapToolText.CtxEditProps;
            miOpenTable.Header = MapToolText.CtxOpenTable;
            miCopyEl.Header = MapToolText.CtxCopy;
            miReverseDir.Header = MapToolText.CtxReverse;
            miZoomEl.Header = MapToolText.CtxZoom;
            miDeleteEl.Header = MapToolText.CtxDelete;
            miAddNodeHere.Header = MapToolText.CtxAddNode;
            miAddPointAny.Header = MapToolText.CtxAddPoint;
            miDrawLine.Header = MapToolText.CtxDrawLine;
            miDrawPoly.Header = MapToolText.CtxDrawPolygon;
            miDrawProfile.Header = MapToolText.CtxDrawProfile;
            miFloodProbe.ToolTip = MapToolText.CtxFloodProbeTip;
            miFloodProbe.Header = MapToolText.CtxFloodProbe;
            miFitAll.Header = MapToolText.CtxFitAll;
            miCopyCoord.Header = MapToolText.CtxCopyCoord;
            // The extras run after the fixed headers, so the batch items also return to their base
            // text.
            foreach (var refresh in _refreshMapContextMenuExtra) refresh();
        };

        Map.ContextMenuOpening += (_, e) =>
        {
            // In WPF, marking ContextMenuOpening as handled stops the menu from opening. The menu
            // is therefore suppressed while any drawing or profile tool is active.
            if (Map.ActiveTool is not (MapView.Tool.Pan or MapView.Tool.Select or MapView.Tool.Edit))
            {
                e.Handled = true;
                return;
            }
            // The flag is reset explicitly on every allowed open, independent of what an earlier
            // suppressed open set.
            e.Handled = false;

            // Headers are reassigned on every open, so they always show the current MapToolText
            // values. The flood-probe header is set separately at the end of the handler.
            miEditProp.Header = MapToolText.CtxEditProps;
            miOpenTable.Header = MapToolText.CtxOpenTable;
            miCopyEl.Header = MapToolText.CtxCopy;
            miReverseDir.Header = MapToolText.CtxReverse;
            miZoomEl.Header = MapToolText.CtxZoom;
            miDeleteEl.Header = MapToolText.CtxDelete;
            miAddNodeHere.Header = MapToolText.CtxAddNode;
            miAddPointAny.Header = MapToolText.CtxAddPoint;
            miDrawLine.Header = MapToolText.CtxDrawLine;
            miDrawPoly.Header = MapToolText.CtxDrawPolygon;
            miDrawProfile.Header = MapToolText.CtxDrawProfile;
            miFloodProbe.ToolTip = MapToolText.CtxFloodProbeTip;
            miFitAll.Header = MapToolText.CtxFitAll;
            miCopyCoord.Header = MapToolText.CtxCopyCoord;

            // DemAt returns null off the terrain grid; the ground suffix is then empty.
            double? dem = Map.DemAt(_ctxWorld);
            string ground = dem.HasValue ? MapToolText.CtxGround(dem.Value) : "";
            if (coordHeader != null)
            {
                string readout = MapProjection.Readout(_ctxWorld.X, _ctxWorld.Y);
                coordHeader.Header = $"📍 E {_ctxWorld.X:0.0}\u3000N {_ctxWorld.Y:0.0}{ground}"
                    + (!string.IsNullOrEmpty(readout) ? "｜" + readout : "");
            }

            // The world point is converted back to screen coordinates because ProbeElementAtMap
            // hit-tests in screen space.
            Point screen = Map.WorldToScreen(_ctxWorld);
            var hit = ProbeElementAtMap(screen);
            if (hit is { } h)
            {
                var (hp, label, highlight) = h;
                ctxHitPrefix = hp;
                ctxHitLabel = label;
                // The hit element is auto-selected only when at most one prefix is multi-selected,
                // so an existing multi-selection survives a right-click. An element that is
                // already selected is not selected again.
                if (_multiSelectedPrefixes.Count <= 1 && _selPrefix != hp)
                    SelectPrefix(hp, label, highlight, "地圖選取");

                var elItem = _allParams.FirstOrDefault(p => p.Path == hp);
                // Open-table requires an Element entry and some parameter on the same ArrayPath
                // that allows a table.
                bool canTable = elItem != null && elItem.Kind == ParamKind.Element
                                && _allParams.Any(lp => lp.ArrayPath == elItem.ArrayPath && lp.CanOpenTable);
                bool canCopy = elItem != null && elItem.CanCopy;
                bool canReverse = CanReverseElementDirection(hp);
                bool canDelete = elItem != null && (elItem.Kind == ParamKind.Element || elItem.Deletable);

                // For a hit, the header, Edit, Zoom and the separator are always shown. The other
                // element items depend on their flags, and the blank-area section is hidden.
                elHeader.Header = MapToolText.CtxElementHeader(label);
                elHeader.Visibility = Visibility.Visible;
                miEditProp.Visibility = Visibility.Visible;
                miOpenTable.Visibility = canTable ? Visibility.Visible : Visibility.Collapsed;
                miCopyEl.Visibility = canCopy ? Visibility.Visible : Visibility.Collapsed;
                miReverseDir.Visibility = canReverse ? Visibility.Visible : Visibility.Collapsed;
                miZoomEl.Visibility = Visibility.Visible;
                miDeleteEl.Visibility = canDelete ? Visibility.Visible : Visibility.Collapsed;
                sepElEnd.Visibility = Visibility.Visible;
                foreach (var item in blankItems) item.Visibility = Visibility.Collapsed;
            }
            else
            {
                // With no hit, the prefix is cleared so the element handlers do nothing, and only
                // the blank-area section is visible.
                ctxHitPrefix = null;
                ctxHitLabel = "";
                foreach (var item in elementItems) item.Visibility = Visibility.Collapsed;
                foreach (var item in blankItems) item.Visibility = Visibility.Visible;
            }

            // The batch section depends only on the selection count, not on the hit. With 3
            // prefixes selected and an element under the cursor, both the element and batch
            // sections show, and the headers carry the count 3.
            bool multi = _multiSelectedPrefixes.Count > 1;
            miBatchTable.Header = MapToolText.CtxBatchTableN(_multiSelectedPrefixes.Count);
            miBatchDel.Header = MapToolText.CtxBatchDeleteN(_multiSelectedPrefixes.Count);
            var multiVis = multi ? Visibility.Visible : Visibility.Collapsed;
            sepMultiEnd.Visibility = multiVis;
            miBatchDel.Visibility = multiVis;
            miBatchTable.Visibility = multiVis;

            // Without flood results the probe item is disabled and shows its disabled text
            // instead.
            miFloodProbe.IsEnabled = Map.HasFlood;
            miFloodProbe.Header = Map.HasFlood ? MapToolText.CtxFloodProbe : MapToolText.CtxFloodProbeDisabled;
        };
    }

    // 剪貼簿可能被其他程式佔用，短暫重試幾次
    private void CopyTextSafe(string text, string okStatus)
    {
        // There are up to four attempts, with a 20 ms sleep after each failure. If all fail, the
        // UI thread blocks for about 80 ms in total before the warning status is set.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                SetStatus(okStatus, Theme.Success);
                return;
            }
            catch (Exception)
            {
                // Any exception from SetText counts as a failed attempt; none escapes this method.
                Thread.Sleep(20);
            }
        }
        SetStatus(MapToolText.ClipboardFailed, Theme.Warning);
    }

    // ─── 剖面面板：淹水探針模式 ───
    private void SetProfilePanelFloodMode(bool floodMode)
    {
        // The section button is hidden in flood mode, and the probe action buttons take its place.
        if (ProfileToSectionButton != null)
            ProfileToSectionButton.Visibility = floodMode ? Visibility.Collapsed : Visibility.Visible;

        // The action panel is built once, lazily, and only when the section button sits in a
        // DockPanel. Otherwise no panel exists and the visibility toggle at the end is skipped.
        if (_floodProbeActionsPanel == null && ProfileToSectionButton?.Parent is DockPanel dock)
        {
            _floodProbeActionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 6, 0),
            };

            var popout = new Button
            {
                Content = MapToolText.ProbePopout,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = MapToolText.ProbePopoutTip,
            };
            popout.Click += (_, _) =>
            {
                // Both buttons read `_activeFloodProbe` at click time, so they follow the most
                // recent probe rather than the one present when the panel was built.
                if (_activeFloodProbe != null) OpenFloodProbeDialog(_activeFloodProbe);
            };

            var copyCsv = new Button
            {
                Content = MapToolText.ProbeCopyCsv,
                Padding = new Thickness(8, 0, 8, 0),
                ToolTip = MapToolText.ProbeCopyCsvTip,
            };
            copyCsv.Click += (_, _) =>
            {
                if (_activeFloodProbe != null)
                    CopyTextSafe(BuildFloodProbeCsv(_activeFloodProbe),
                        MapToolText.ProbeCsvCopied(_activeFloodProbe.World.X, _activeFloodProbe.World.Y));
            };

            _floodProbeActionsPanel.Children.Add(popout);
            _floodProbeActionsPanel.Children.Add(copyCsv);
            DockPanel.SetDock(_floodProbeActionsPanel, Dock.Right);
            // The panel is docked right and inserted at the button's index. Math.Max turns a -1
            // from IndexOf into 0.
            int index = dock.Children.IndexOf(ProfileToSectionButton);
            dock.Children.Insert(Math.Max(0, index), _floodProbeActionsPanel);
        }

        if (_floodProbeActionsPanel != null)
            _floodProbeActionsPanel.Visibility = floodMode ? Visibility.Visible : Visibility.Collapsed;
    }

    // ─── 淹水探針：取樣該點各案例的時序並顯示於剖面面板 ───
    internal bool ShowFloodProbeAt(Point world, bool openWindow = false)
    {
        // With no flood results loaded, the method sets a warning and returns false before any
        // sampling.
        if (!Map.HasFlood)
        {
            SetStatus(MapToolText.NoFloodResults, Theme.Warning);
            return false;
        }
        // A failed sample, a null result or a result with zero cases all count as a point outside
        // the results; in that case neither the panel nor the probe state changes.
        if (!Map.TrySampleFloodSeries(world, out MapView.FloodProbeResult probe) || probe == null || probe.Cases.Count == 0)
        {
            SetStatus(MapToolText.ProbeOutsideStatus(world.X, world.Y), Theme.Warning);
            MapHover.Text = MapToolText.ProbeOutsideHover(world.X, world.Y);
            return false;
        }

        // The probe is stored before anything is drawn, so the panel's popout and CSV buttons use
        // this point.
        _activeFloodProbe = probe;
        // ActiveCaseIndex is clamped to a valid case: 5 with three cases becomes 2, and -1 becomes
        // 0.
        int caseIndex = Math.Clamp(probe.ActiveCaseIndex, 0, probe.Cases.Count - 1);
        MapView.FloodProbeCaseSeries series = probe.Cases[caseIndex];
        Map.SetFloodProbeMarker(probe.World, $"hmax={series.MaxDepthM:0.00}m｜vmax={series.MaxVelocityMps:0.00}m/s");
        SetProfilePanelFloodMode(true);
        PopulateFloodProbeChart(MapProfileChart, probe, caseIndex);

        // A non-finite ground elevation is shown as "—". A non-finite arrival time is passed on as
        // null, meaning the water never arrived.
        string ground = double.IsFinite(probe.GroundElevM) ? $"{probe.GroundElevM:0.00} m" : "—";
        double? arrival = double.IsFinite(series.ArrivalTimeMin) ? series.ArrivalTimeMin : null;
        MapProfileInfo.Text = MapToolText.ProbeInfo(probe.World.X, probe.World.Y, probe.GridIndex, ground, arrival,
            series.MaxDepthM, series.PeakDepthTimeMin, series.MaxVelocityMps, series.PeakVelocityTimeMin,
            series.DurationMin, series.MaxHazardHv);
        MapProfilePanel.Visibility = Visibility.Visible;
        MapHover.Text = MapToolText.ProbeHover(probe.World.X, probe.World.Y, series.MaxDepthM, series.PeakDepthTimeMin, series.MaxVelocityMps);

        // The window is opened after the panel is filled; the return value reports only whether
        // sampling succeeded.
        if (openWindow) OpenFloodProbeDialog(probe);
        return true;
    }
    /// <summary>Depth on the left axis and velocity on the right, for one case; arrival as a mark.</summary>
    private static void PopulateFloodProbeChart(ChartView chart, MapView.FloodProbeResult probe, int caseIndex)
    {
        // caseIndex must be a valid index into probe.Cases; both callers clamp it or take it from
        // the case list.
        var series = probe.Cases[caseIndex];
        // Extras and data are cleared first, so a redraw replaces the previous case instead of
        // stacking on it.
        chart.ClearExtras();
        chart.Data.Clear();
        // The depth series is filled as an area, with its peak label placed at (peak depth time,
        // max depth).
        chart.Data.Add(new ChartView.Series(MapToolText.SeriesDepth(series.Name), series.TimeMin, series.DepthM, System.Windows.Media.Color.FromRgb(21, 101, 192), Area: true,
            PeakLabel: $"hmax {series.MaxDepthM:0.00} m", PeakAt: (series.PeakDepthTimeMin, series.MaxDepthM)));
        // Velocity goes on the secondary axis as a dashed line, so its m/s scale does not squash
        // the depth curve.
        chart.Data.Add(new ChartView.Series(MapToolText.SeriesVelocity(series.Name), series.TimeMin, series.VelocityMps, System.Windows.Media.Color.FromRgb(230, 81, 0), Secondary: true, Dashed: true));
        // No arrival (NaN) means the water never reached the onset depth: no mark.
        if (double.IsFinite(series.ArrivalTimeMin))
            chart.VMarks.Add((series.ArrivalTimeMin, MapToolText.ArrivalMark(series.ArrivalTimeMin), System.Windows.Media.Color.FromRgb(198, 40, 40)));
        chart.Title = MapToolText.ProbeChartTitle(probe.World.X, probe.World.Y, series.Name);
        chart.XTitle = MapToolText.ProbeXTitle;
        chart.YTitle = MapToolText.ProbeYTitle;
        chart.Y2Title = MapToolText.ProbeY2Title;
        chart.YFromZero = true;
        // Refresh comes after all titles and flags are set, so the chart draws once with the final
        // settings.
        chart.Refresh();
    }

    /// <summary>One row per case and output step: case, time (min), depth (m), velocity (m/s); a commented header names the point.</summary>
    internal static string BuildFloodProbeCsv(MapView.FloodProbeResult probe)
    {
        // Invariant culture keeps the ground value's decimal point fixed whatever the system
        // locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var ground = double.IsFinite(probe.GroundElevM) ? probe.GroundElevM.ToString("0.00", inv) + " m" : "—";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(MapToolText.CsvHeaderComment(probe.World.X, probe.World.Y, probe.GridIndex, ground));
        sb.AppendLine("case,time_min,depth_m,velocity_mps");
        // Rows come case by case, in probe order. A case with two time steps but one depth value
        // writes a second row with an empty depth cell.
        foreach (var c in probe.Cases)
        {
            // Steps are paired by index; a shorter depth or velocity array leaves the cell empty.
            for (int i = 0; i < c.TimeMin.Length; i++)
                sb.AppendLine(string.Join(",", ChartView.CsvCell(c.Name), ChartView.Num(c.TimeMin[i]),
                    i < c.DepthM.Length ? ChartView.Num(c.DepthM[i]) : "", i < c.VelocityMps.Length ? ChartView.Num(c.VelocityMps[i]) : ""));
        }
        return sb.ToString();
    }

    /// <summary>Separate window: location, case picker, KPI cards, the hydrograph and a CSV copy button.</summary>
    private void OpenFloodProbeDialog(MapView.FloodProbeResult probe)
    {
        // The window is modeless, owned by the main window and centered on it; several can be open
        // at once.
        var win = new Window
        {
            Title = MapToolText.ProbeWindowTitle(probe.World.X, probe.World.Y), Owner = this,
            Width = 900, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var root = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(new TextBlock { Text = MapToolText.ProbeLocation(probe.World.X, probe.World.Y, probe.GridIndex, probe.CellSizeM), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) });
        top.Children.Add(new TextBlock { Text = MapToolText.CaseLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        // The case names are listed in probe order, so the combo box's SelectedIndex indexes
        // probe.Cases directly.
        var cases = new ComboBox { MinWidth = 160, ItemsSource = probe.Cases.Select(c => c.Name).ToList() };
        top.Children.Add(cases);
        var copy = new Button { Content = MapToolText.ProbeCopyTimeSeriesCsv, Margin = new Thickness(16, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0) };
        // The copy button captures this dialog's probe, not `_activeFloodProbe`, so it exports
        // what the window shows even after a newer probe.
        copy.Click += (_, _) => CopyTextSafe(BuildFloodProbeCsv(probe), MapToolText.ProbeTimeSeriesCopied);
        top.Children.Add(copy);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var kpis = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(kpis, Dock.Top);
        root.Children.Add(kpis);
        var chart = new ChartView();
        // The chart is the last child of the DockPanel, which by default fills the last child, so
        // the chart takes the space left below the top row and the cards.
        root.Children.Add(chart);
        win.Content = root;

        // Each call appends one card to the shared kpis panel; the order of the calls is the order
        // on screen.
        void Card(string head, string value, string note)
        {
            var card = new StackPanel { Margin = new Thickness(0, 0, 14, 0), MinWidth = 150 };
            card.Children.Add(new TextBlock { Text = head, Foreground = Theme.Muted });
            card.Children.Add(new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeights.SemiBold });
            card.Children.Add(new TextBlock { Text = note, Foreground = Theme.Muted });
            kpis.Children.Add(card);
        }
        // Show clears and rebuilds every card, then redraws the chart, so switching cases never
        // leaves stale values.
        void Show(int i)
        {
            var c = probe.Cases[i];
            kpis.Children.Clear();
            // Thresholds follow the card texts: 30 cm flooding, 1 cm onset, h·v 0.5 and 0.2 m²/s for hazard.
            Card(MapToolText.KpiGround, double.IsFinite(probe.GroundElevM) ? $"{probe.GroundElevM:0.00} m" : "—",
                double.IsFinite(probe.GroundElevM) ? MapToolText.KpiMaxWaterLevel(probe.GroundElevM + c.MaxDepthM) : MapToolText.KpiNoTerrain);
            // For example, a max depth of 0.12 m falls between the two thresholds and gets the
            // shallow note, while 0.005 m gets the no-flooding note.
            Card(MapToolText.KpiMaxDepth, $"{c.MaxDepthM:0.000} m",
                c.MaxDepthM >= 0.30 ? MapToolText.KpiDepthFlood30 : c.MaxDepthM >= 0.01 ? MapToolText.KpiDepthShallow : MapToolText.KpiDepthNone);
            Card(MapToolText.KpiPeakTime, $"{c.PeakDepthTimeMin:0.0} min",
                double.IsFinite(c.ArrivalTimeMin) ? MapToolText.KpiArrival(c.ArrivalTimeMin) : MapToolText.KpiNoArrival);
            Card(MapToolText.KpiMaxVelocity, $"{c.MaxVelocityMps:0.00} m/s", MapToolText.KpiVelocityPeak(c.PeakVelocityTimeMin));
            Card(MapToolText.KpiDuration, $"{c.DurationMin:0.0} min", MapToolText.KpiOutputSteps(c.TimeMin.Length));
            // For example, a max h·v of 0.3 m²/s lies between 0.2 and 0.5 and gets the caution
            // note.
            Card(MapToolText.KpiHazard, $"{c.MaxHazardHv:0.000} m²/s",
                c.MaxHazardHv >= 0.5 ? MapToolText.KpiHazardHigh : c.MaxHazardHv >= 0.2 ? MapToolText.KpiHazardCaution : MapToolText.KpiHazardLow);
            PopulateFloodProbeChart(chart, probe, i);
        }
        // The handler is attached before SelectedIndex is set, so the assignment below triggers
        // the first Show. An index of -1 is ignored.
        cases.SelectionChanged += (_, _) => { if (cases.SelectedIndex >= 0) Show(cases.SelectedIndex); };
        // This uses the same clamp as the panel, so the dialog opens on the case the panel shows.
        cases.SelectedIndex = Math.Clamp(probe.ActiveCaseIndex, 0, probe.Cases.Count - 1);
        win.Show();
    }
}
