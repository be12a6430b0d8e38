/*
 * Undoes presentation masking across the main window, its detached and floating windows and any
 * other open application windows, and manages pop-out windows that each host one page element.
 * Masking keeps a text block's or run's first unmasked text in attached properties, and restoring
 * walks visual trees and flow documents to put that text back, unhide elements flagged as hidden
 * and remove badge borders. Floating windows are tracked in _floatingSlots by page index: opening
 * one takes the page element out of PageHost and closing puts it back. Window placement is saved
 * as an invariant-culture comma string under a per-slot settings key, then parsed and clamped onto
 * a monitor that still exists when the window is opened again.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Threading;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// Only direct Run children of the paragraph are examined, so runs nested inside spans or
    /// hyperlinks are not masked here; the inline list is snapshotted with ToList before any text
    /// is changed.
    /// </summary>
    private void MaskParagraphInlines(Paragraph para)
    {
        foreach (var run in para.Inlines.OfType<Run>().ToList())
        {
            // A null Text is treated as empty so ShouldMaskTextContent always receives a string.
            var t = run.Text ?? "";
            if (ShouldMaskTextContent(t, out var masked))
            {
                // The original is stored before the text is replaced, and the restore walks later
                // read it back from OriginalMaskTextProperty.
                SaveOriginalStringOnce(run, t);
                run.Text = masked;
            }
        }
    }

    /// <summary>
    /// Once HasOriginalMaskProperty is set, later calls leave the stored text alone: masking "Pump
    /// A" and then masking the already-masked run again still keeps "Pump A", not the mask token.
    /// The restore walks clear both properties, which lets the next masking pass store afresh.
    /// </summary>
    private static void SaveOriginalStringOnce(DependencyObject obj, string current)
    {
        if (!(bool)obj.GetValue(HasOriginalMaskProperty))
        {
            obj.SetValue(OriginalMaskTextProperty, current);
            obj.SetValue(HasOriginalMaskProperty, true);
        }
    }

    private void RestoreAllPresentationMasks()
    {
        // The flag stays raised for the whole pass and is lowered in finally, so an exception
        // partway through cannot leave it set.
        _applyingPresentationMask = true;
        try
        {
            // The editor is made visible again only if the mask itself hid it, as recorded by
            // HiddenForMaskProperty; an editor hidden for any other reason stays hidden.
            if (Editor != null
                && (bool)Editor.GetValue(HiddenForMaskProperty))
            {
                Editor.ClearValue(HiddenForMaskProperty);
                Editor.Visibility = Visibility.Visible;
            }
            if (_editorMaskOverlay != null)
            {
                _editorMaskOverlay.Visibility = Visibility.Collapsed;
            }
            // Both the displayed report document and the parked one are restored, because a parked
            // document is not in any visual tree and the window walks below would not reach it.
            if (ReportView?.Document != null)
            {
                RestoreFlowDocumentMasks(ReportView.Document);
            }
            if (_parkedReportDoc != null)
            {
                RestoreFlowDocumentMasks(_parkedReportDoc);
            }
            // The main window's walk also covers every element inside it, including viewers whose
            // flow documents are restored through RestoreFlowDocumentMasks.
            RestoreVisualSubtreeMasks(this);
            if (_detachedWin != null)
            {
                RestoreVisualSubtreeMasks(_detachedWin);
            }
            foreach (var slot in _floatingSlots.Values)
            {
                RestoreVisualSubtreeMasks(slot.Window);
            }
            if (Application.Current != null)
            {
                // Windows already walked above are skipped, so every open window is restored
                // exactly once.
                foreach (Window w in Application.Current.Windows)
                {
                    if (w == this || w == _detachedWin || _floatingSlots.Values.Any(s => s.Window == w))
                    {
                        continue;
                    }
                    RestoreVisualSubtreeMasks(w);
                }
            }
        }
        finally
        {
            _applyingPresentationMask = false;
        }
    }

    /// <summary>
    /// Breadth-first walk of the visual tree using a queue. Each node is checked against every case
    /// independently: a panel can lose badges and also be unhidden, for example. A null root
    /// returns at once.
    /// </summary>
    private static void RestoreVisualSubtreeMasks(DependencyObject root)
    {
        if (root == null)
        {
            return;
        }
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            if (node is Panel panel)
            {
                // Badges are recognised only by this Tag string. They are collected with ToList
                // first because removing from Children while enumerating it would invalidate the
                // enumerator.
                foreach (var badge in panel.Children.OfType<Border>()
                             .Where(b => Equals(b.Tag, "__PresentationMaskBadge"))
                             .ToList())
                {
                    panel.Children.Remove(badge);
                }
            }
            // DataGrid columns are not visuals, so the walk cannot reach them as children; they
            // are restored through grid.Columns instead.
            if (node is DataGrid grid)
            {
                foreach (var column in grid.Columns)
                {
                    if ((bool)column.GetValue(HiddenForMaskProperty))
                    {
                        column.ClearValue(HiddenForMaskProperty);
                        column.Visibility = Visibility.Visible;
                    }
                }
            }
            // As with the editor, only elements hidden by the mask, marked with
            // HiddenForMaskProperty, are made visible.
            if (node is UIElement uiEl && (bool)uiEl.GetValue(HiddenForMaskProperty))
            {
                uiEl.ClearValue(HiddenForMaskProperty);
                uiEl.Visibility = Visibility.Visible;
            }
            // A TextBlock may have been masked as a whole through its Text or run by run, so both
            // forms are checked.
            if (node is TextBlock tb)
            {
                if ((bool)tb.GetValue(HasOriginalMaskProperty))
                {
                    // A null stored value is restored as an empty string, and both attached
                    // properties are cleared so a later mask can store new text.
                    tb.Text = (string?)tb.GetValue(OriginalMaskTextProperty) ?? "";
                    tb.ClearValue(OriginalMaskTextProperty);
                    tb.ClearValue(HasOriginalMaskProperty);
                }
                foreach (var run in tb.Inlines.OfType<Run>().ToList())
                {
                    if ((bool)run.GetValue(HasOriginalMaskProperty))
                    {
                        run.Text = (string?)run.GetValue(OriginalMaskTextProperty) ?? "";
                        run.ClearValue(OriginalMaskTextProperty);
                        run.ClearValue(HasOriginalMaskProperty);
                    }
                }
            }
            else if (node is FlowDocumentScrollViewer fdv && fdv.Document != null)
            {
                RestoreFlowDocumentMasks(fdv.Document);
            }
            // VisualTreeHelper only accepts Visual or Visual3D nodes, so children are enqueued
            // only for those.
            if (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(node);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(node, i);
                    if (child != null)
                    {
                        queue.Enqueue(child);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Descends recursively through sections, list items and table row groups, rows and cells, down
    /// to paragraphs. In each paragraph only direct Run children are restored, matching what
    /// MaskParagraphInlines masks. Any other block kind falls through the switch untouched.
    /// </summary>
    private static void RestoreFlowDocumentMasks(FlowDocument doc)
    {
        foreach (var block in doc.Blocks.ToList())
        {
            WalkBlock(block);
        }
        void WalkBlock(Block block)
        {
            switch (block)
            {
                case Paragraph para:
                    foreach (var run in para.Inlines.OfType<Run>().ToList())
                    {
                        if ((bool)run.GetValue(HasOriginalMaskProperty))
                        {
                            run.Text = (string?)run.GetValue(OriginalMaskTextProperty) ?? "";
                            run.ClearValue(OriginalMaskTextProperty);
                            run.ClearValue(HasOriginalMaskProperty);
                        }
                    }
                    break;
                case Section section:
                    foreach (var child in section.Blocks.ToList())
                    {
                        WalkBlock(child);
                    }
                    break;
                case System.Windows.Documents.List list:
                    foreach (var item in list.ListItems.ToList())
                    {
                        foreach (var child in item.Blocks.ToList())
                        {
                            WalkBlock(child);
                        }
                    }
                    break;
                case Table table:
                    foreach (var rg in table.RowGroups.ToList())
                    {
                        foreach (var row in rg.Rows.ToList())
                        {
                            foreach (var cell in row.Cells.ToList())
                            {
                                foreach (var child in cell.Blocks.ToList())
                                {
                                    WalkBlock(child);
                                }
                            }
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>Keep a restored window's saved size, but move it onto a
    /// connected monitor when its old location is no longer reachable.
    /// This prevents powered-off displays from stranding the UI.</summary>
    public static Rect EnsureWindowBoundsOnConnectedScreens(Rect savedBounds, Size? fallbackSize = null)
    {
        // The primary work area is the fallback region; if it reports less than 320x240, a fixed
        // 1440x900 area is used in its place.
        var virtualWorkArea = SystemParameters.WorkArea;
        if (virtualWorkArea.Width < 320 || virtualWorkArea.Height < 240)
        {
            virtualWorkArea = new Rect(0, 0, 1440, 900);
        }
        var fallbackWidth = fallbackSize?.Width ?? 1080;
        var fallbackHeight = fallbackSize?.Height ?? 760;
        // A width that is not finite or under 420 is replaced by the fallback, and the same
        // applies to heights under 320. For example, a saved width of 300 with no fallbackSize
        // becomes 1080.
        var requestedWidth = double.IsFinite(savedBounds.Width) && savedBounds.Width >= 420 ? savedBounds.Width : fallbackWidth;
        var requestedHeight = double.IsFinite(savedBounds.Height) && savedBounds.Height >= 320 ? savedBounds.Height : fallbackHeight;

        // The saved location is trusted only when it is finite and the saved size is at least
        // 320x240. A saved width between 320 and 419 still passes this check, even though
        // requestedWidth has already switched to the fallback width.
        if (double.IsFinite(savedBounds.Left)
            && double.IsFinite(savedBounds.Top)
            && savedBounds.Width >= 320
            && savedBounds.Height >= 240)
        {
            // The virtual screen spans all monitors, and each dimension is made at least as large
            // as the work area.
            var virtualScreen = new Rect(
                SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                System.Math.Max(virtualWorkArea.Width, SystemParameters.VirtualScreenWidth),
                System.Math.Max(virtualWorkArea.Height, SystemParameters.VirtualScreenHeight));
            // The probe sits near the title bar, at most 240 to the right of the left edge and 24
            // below the top. With left 100 and requested width 1000, the probe is at x = 100 +
            // min(500, 240) = 340.
            var probe = new Point(savedBounds.Left + System.Math.Min(requestedWidth * 0.5, 240), savedBounds.Top + 24);
            if (virtualScreen.Contains(probe) && IsPointOnAnyConnectedMonitor(probe, out var monitorArea))
            {
                // Keep the deliberate size, but only nudge the origin enough to
                // keep the window inside the connected monitor's work area.
                var boundedWidth = System.Math.Min(requestedWidth, System.Math.Max(420, monitorArea.Width));
                var boundedHeight = System.Math.Min(requestedHeight, System.Math.Max(320, monitorArea.Height));
                // The upper clamp bound is never below the monitor's left edge, so a window wider
                // than the monitor is pinned to that edge. With work area 0–1920, width 1000 and
                // saved left 1500, the bound is 920, so left becomes 920.
                var boundedLeft = System.Math.Clamp(savedBounds.Left, monitorArea.Left, System.Math.Max(monitorArea.Left, monitorArea.Right - boundedWidth));
                var boundedTop = System.Math.Clamp(savedBounds.Top, monitorArea.Top, System.Math.Max(monitorArea.Top, monitorArea.Bottom - boundedHeight));
                return new Rect(System.Math.Round(boundedLeft), System.Math.Round(boundedTop), System.Math.Round(boundedWidth), System.Math.Round(boundedHeight));
            }
        }

        // Device-independent fallback: do not restore an unreachable location.
        var width = System.Math.Min(requestedWidth, System.Math.Max(420, virtualWorkArea.Width * 0.92));
        var height = System.Math.Min(requestedHeight, System.Math.Max(320, virtualWorkArea.Height * 0.90));
        // The window is centred in the work area, capped at 92% of its width and 90% of its
        // height. With a 1920x1040 area at 0,0 and a request of 1080x760: width = 1080, left =
        // (1920-1080)/2 = 420, top = (1040-760)/2 = 140.
        var left = virtualWorkArea.Left + (virtualWorkArea.Width - width) / 2;
        var top = virtualWorkArea.Top + (virtualWorkArea.Height - height) / 2;
        // Every edge is rounded to whole DIPs, matching the rounding in the monitor branch above.
        return new Rect(System.Math.Round(left), System.Math.Round(top), System.Math.Round(width), System.Math.Round(height));
    }

    /// <summary>
    /// Converts the DIP point to device pixels using the main window's DPI scale, asks Win32 for
    /// the monitor under it, and converts that monitor's work area back to DIPs. workAreaDip starts
    /// as the primary work area so it holds a value on every false return.
    /// </summary>
    private static bool IsPointOnAnyConnectedMonitor(Point dipPoint, out Rect workAreaDip)
    {
        workAreaDip = SystemParameters.WorkArea;
        try
        {
            // MONITOR_DEFAULTTONULL makes MonitorFromPoint return a null handle when no monitor
            // contains the point, rather than the nearest monitor.
            const uint monitorDefaultToNull = 0;
            var scaleX = 1.0;
            var scaleY = 1.0;
            if (Application.Current?.MainWindow is Visual host)
            {
                var dpi = VisualTreeHelper.GetDpi(host);
                // A scale that is zero or negative is ignored, leaving 1.0.
                if (dpi.DpiScaleX > 0) scaleX = dpi.DpiScaleX;
                if (dpi.DpiScaleY > 0) scaleY = dpi.DpiScaleY;
            }
            var point = new Win32Point { X = (int)System.Math.Round(dipPoint.X * scaleX), Y = (int)System.Math.Round(dipPoint.Y * scaleY) };
            var monitor = MonitorFromPoint(point, monitorDefaultToNull);
            if (monitor == IntPtr.Zero) return false;
            // GetMonitorInfo requires cbSize to be set to the structure's size before the call.
            var info = new MonitorInfoNative { cbSize = Marshal.SizeOf<MonitorInfoNative>() };
            if (!GetMonitorInfo(monitor, ref info)) return false;
            // Pixels are divided back into DIPs, so at scale 1.5 a work area 2880 pixels wide
            // becomes 1920 DIPs. The result is floored at 320x240.
            workAreaDip = new Rect(
                info.rcWork.Left / scaleX,
                info.rcWork.Top / scaleY,
                System.Math.Max(320, (info.rcWork.Right - info.rcWork.Left) / scaleX),
                System.Math.Max(240, (info.rcWork.Bottom - info.rcWork.Top) / scaleY));
            return true;
        }
        catch
        {
            // If any of the native work above throws, the answer is whether the primary work area
            // contains the point, and workAreaDip stays as the primary work area.
            return SystemParameters.WorkArea.Contains(dipPoint);
        }
    }

    /// <summary>
    /// Pin layout and drawing to device pixels so thin plan lines and outlines
    /// stay crisp on high-DPI monitors. On a DPI change (e.g. the window moved
    /// to another monitor) the window re-measures and refreshes its canvas
    /// theme and tool sketches.
    /// </summary>
    internal static void EnablePerMonitorCrispRendering(Window win)
    {
        win.UseLayoutRounding = true;            // snap layout to device px
        win.SnapsToDevicePixels = true;          // snap drawing to device px
        TextOptions.SetTextFormattingMode(win, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(win, TextRenderingMode.ClearType);
        RenderOptions.SetBitmapScalingMode(win, BitmapScalingMode.HighQuality);
        // The handler captures win, so every DPI change re-measures and re-themes that same window
        // and its tool sketches.
        win.DpiChanged += (_, __) =>
        {
            win.InvalidateMeasure();
            CanvasThemePalette.RefreshElementTheme(win);
            RefreshToolSketchesInSubtree(win);
        };
    }

    /// <summary>Page index mapped to the floating window's slot key.</summary>
    private static string SlotKeyForPage(int pageIdx) => pageIdx switch
    {
        7 => "float_report",
        3 => "float_section",
        4 => "float_scene3d",
        _ => "float_page_" + pageIdx
    };

    /// <summary>Persist the floating window's logical screen Rect (Left/Top/Width/Height)
    /// so the next launch restores the same placement. Called on Closed and on every
    /// move/resize.</summary>
    internal void SaveWindowBoundsSetting(string slotKey, Window win)
    {
        // Nothing is written while a snapshot, self-test or UX-test directory is set, so those
        // runs leave the saved placement untouched.
        if (win == null || _snapshotDir != null || _selftestDir != null || _uxTestDir != null)
        {
            return;
        }
        // A maximized or minimized window stores its RestoreBounds, which is its normal-state
        // rectangle rather than the full-screen one.
        var rect = win.WindowState == WindowState.Normal
            ? new Rect(win.Left, win.Top, win.Width, win.Height)
            : win.RestoreBounds;
        // Rectangles that are not finite or smaller than 320x240 are dropped, the same floor
        // EnsureWindowBoundsOnConnectedScreens uses to trust a location.
        if (!double.IsFinite(rect.Left) || !double.IsFinite(rect.Top) || rect.Width < 320 || rect.Height < 240)
        {
            return;
        }
        // The format gives at most one decimal place in invariant culture, so a payload looks like
        // "12.5,40,1080,760" whatever the user's locale.
        var payload = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{rect.Left:0.#},{rect.Top:0.#},{rect.Width:0.#},{rect.Height:0.#}");
        SaveSetting("win_bounds_" + slotKey, payload);
    }

    /// <summary>
    /// Reads the "left,top,width,height" payload written by SaveWindowBoundsSetting. Extra fields
    /// after the fourth are ignored, and bounds stays Rect.Empty on every false return.
    /// </summary>
    internal static bool TryParseBoundsPayload(string? payload, out Rect bounds)
    {
        bounds = Rect.Empty;
        if (string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }
        var parts = payload.Split(',');
        if (parts.Length < 4)
        {
            return false;
        }
        if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var left)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var top)
            && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
            && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
        {
            bounds = new Rect(left, top, width, height);
            return true;
        }
        return false;
    }

    /// <summary>Apply a persisted Rect to the floating window and clamp it onto a
    /// connected monitor so a removed display does not strand the window
    /// off-screen. Falls back to a safe DIP centred default.</summary>
    internal void RestoreOrClampWindowBounds(string slotKey, Window win, Size fallbackSize)
    {
        var settings = LoadSettings();
        string? raw = null;
        // Only a JSON string value under this key is used. A missing key or any other node kind
        // leaves raw null and leads to the centred default below.
        if (settings["win_bounds_" + slotKey] is System.Text.Json.Nodes.JsonValue jv) raw = jv.TryGetValue<string>(out var s) ? s : null;
        if (TryParseBoundsPayload(raw, out var parsed))
        {
            var restored = EnsureWindowBoundsOnConnectedScreens(parsed, fallbackSize);
            // Manual startup location is needed so the Left and Top assigned here take effect.
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = restored.Left;
            win.Top = restored.Top;
            win.Width = restored.Width;
            win.Height = restored.Height;
            return;
        }
        // The NaN left and top fail the finiteness check in EnsureWindowBoundsOnConnectedScreens,
        // which forces its centred fallback at fallbackSize.
        var defaultRect = EnsureWindowBoundsOnConnectedScreens(new Rect(double.NaN, double.NaN, fallbackSize.Width, fallbackSize.Height), fallbackSize);
        win.WindowStartupLocation = WindowStartupLocation.Manual;
        win.Left = defaultRect.Left;
        win.Top = defaultRect.Top;
        win.Width = defaultRect.Width;
        win.Height = defaultRect.Height;
    }

    /// <summary>
    /// Move a page out of the main window (Section/3D/Report) into its own native window so the
    /// engineer can leave it open while keeping pan/zoom/interaction in the main plan window. Each
    /// page supports one floating window; re-clicking the same page does not stack a duplicate.
    /// The page resumes its in-place home when the floating window closes; if the same page is
    /// also being shown as the detachable secondary view that slot is docked back rather than
    /// allowing two live views of the one WPF element.
    /// </summary>
    public Window? OpenDedicatedFloatingPage(int pageIdx)
    {
        var pages = Pages;
        if (pageIdx < 0 || pageIdx >= pages.Length)
        {
            return null;
        }

        // A page that already floats is brought to the front and its existing window returned, so
        // no second window is opened.
        if (_floatingSlots.TryGetValue(pageIdx, out var existing))
        {
            existing.Window.Activate();
            return existing.Window;
        }

        // Only one primary surface can own an element. Returning the pane to
        // its in-place home avoids a WPF InvalidOperationException from adding
        // one Page/FlowDocument element to two parents.
        if (_detachedWin != null && _detachedPageIdx == pageIdx)
        {
            DockBackDetachedWindow(showInPrimary: false);
        }

        // A page shown as the split view's secondary pane is released by turning the split off; a
        // page that is the primary page is released by switching the primary to another page.
        if (IsSplitViewActive && _splitSecondaryPage == pageIdx)
        {
            SetSplitView(false);
        }
        else if (_primaryPage == pageIdx)
        {
            // Move the static primary surface out of the host. Prefer a free tab;
            // otherwise Model is the neutral host for non-Model pages.
            var moveTo = Enumerable.Range(0, pages.Length)
                .FirstOrDefault(i => i != pageIdx
                    && !_floatingSlots.ContainsKey(i)
                    && !IsPageDetached(i));
            // When no index qualifies, FirstOrDefault yields 0, the default int.
            ShowPage(moveTo);
        }
        var frameworkElement = pages[pageIdx];
        // The element is removed from PageHost before it becomes the ContentControl's content,
        // because a WPF element can have only one parent.
        if (((Panel)PageHost).Children.Contains(frameworkElement))
        {
            ((Panel)PageHost).Children.Remove(frameworkElement);
        }
        frameworkElement.Visibility = Visibility.Visible;
        // Page-specific preparation runs before hosting: the tools page is built, the section
        // page's draft slopes are refreshed when there are no results, and the report page gets
        // its parked document back.
        if (pageIdx == ToolsPage)
        {
            EnsureToolsPage();
        }
        if (pageIdx == 3 && !_results.HasValue)
        {
            RefreshDraftSlopes();
        }
        if (pageIdx == 7)
        {
            RestoreParkedReportDocument();
        }

        var slotKey = SlotKeyForPage(pageIdx);
        var titleKey = FloatingPageLabel(pageIdx);

        var dock = new DockPanel();
        dock.SetResourceReference(DockPanel.BackgroundProperty, "Bg");
        // Preserve the main window's active UI zoom in the floating view. The
        // content remains inside the same ScaleTransform-owned zoom boundary.
        if (System.Math.Abs(_uiZoomScale - 1) > 0.0001)
        {
            dock.LayoutTransform = new ScaleTransform(_uiZoomScale, _uiZoomScale);
        }

        var bar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 6, 12, 6)
        };
        bar.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
        bar.SetResourceReference(Border.BorderBrushProperty, "Line");
        var barPanel = new DockPanel { LastChildFill = false };
        var barTitle = new TextBlock
        {
            Text = PresentationText.FloatingBarTitle(titleKey),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        var runBtn = new Button
        {
            Content = PresentationText.FloatingRun,
            Style = (Style)FindResource("SmallButton"),
            Margin = new Thickness(4, 0, 0, 0)
        };
        // The Run button calls the main window's run handler with the main window as sender, just
        // as F5 does below.
        runBtn.Click += (_, _) => OnRun(this, new RoutedEventArgs());
        var dockBtn = new Button
        {
            Content = PresentationText.DockToMain,
            Style = (Style)FindResource("PrimaryButton"),
            Padding = new Thickness(12, 4, 12, 4)
        };
        DockPanel.SetDock(dockBtn, Dock.Right);
        // Docking from the bar closes the slot and then shows the page in the main window.
        dockBtn.Click += (_, _) => CloseDedicatedFloatingPage(pageIdx, showInPrimary: true);
        // The bar shows the current project name, or a fixed literal when ProjectName is null.
        var barProject = new TextBlock
        {
            Text = ProjectName?.Text ?? "DalleRen",
            Foreground = Theme.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        barPanel.Children.Add(barTitle);
        barPanel.Children.Add(runBtn);
        barPanel.Children.Add(dockBtn);
        barPanel.Children.Add(barProject);
        bar.Child = barPanel;
        DockPanel.SetDock(bar, Dock.Top);

        var host = new ContentControl
        {
            Content = frameworkElement,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        dock.Children.Add(bar);
        dock.Children.Add(host);

        var win = new Window
        {
            Title = PresentationText.FloatingWindowTitle(titleKey),
            MinWidth = 600,
            MinHeight = 440,
            FontFamily = FontFamily,
            FontSize = FontSize,
            Content = dock
        };
        win.SetResourceReference(Control.BackgroundProperty, "Bg");
        win.SetResourceReference(Control.ForegroundProperty, "Ink");
        EnablePerMonitorCrispRendering(win);

        // Restore the engineer's last window placement for this Section/3D/Report slot,
        // moved onto a connected monitor if its old one is gone. Falls back to a centred
        // default sized to match the slot.
        RestoreOrClampWindowBounds(slotKey, win, new Size(1080, 780));

        // Keep the slot before Show(): WPF can synchronously activate/size a
        // ContentControl while its content is being installed, and the native
        // window itself must be present before that first layout pass.
        var slot = new MultiMonitorFloatingSlot
        {
            PageIndex = pageIdx,
            SlotKey = slotKey,
            Window = win,
            Host = host,
            TitleInfo = barProject,
            BarTitle = barTitle,
            RunButton = runBtn,
            DockButton = dockBtn
        };
        _floatingSlots[pageIdx] = slot;
        win.PreviewKeyDown += (_, ke) =>
        {
            if (ke.Key == Key.F5)
            {
                OnRun(this, new RoutedEventArgs());
                ke.Handled = true;
            }
        };
        // Placement is saved on every move and resize, as well as on close.
        win.LocationChanged += (_, __) => SaveWindowBoundsSetting(slotKey, win);
        win.SizeChanged += (_, __) => SaveWindowBoundsSetting(slotKey, win);
        // A close started by the user reaches CloseDedicatedFloatingPage here. A close started by
        // CloseDedicatedFloatingPage itself has ClosingInternally set, and the slot has already
        // been removed, so it is not handled twice.
        win.Closed += (_, __) =>
        {
            SaveWindowBoundsSetting(slotKey, win);
            if (!slot.ClosingInternally)
            {
                CloseDedicatedFloatingPage(pageIdx, showInPrimary: false);
            }
        };
        win.Show();
        // The new window did not exist during the last masking pass, so it is masked here when
        // presentation mode is on.
        if (_isPresentationMode)
        {
            MaskVisualSubtree(win);
        }
        SetStatus(PresentationText.FloatingOpened(titleKey), Theme.Success);
        return win;
    }

    /// <summary>
    /// The report, section and scene pages have fixed labels; other indexes use SplitPageLabels
    /// when they are in range, or a generic label otherwise.
    /// </summary>
    private static string FloatingPageLabel(int pageIdx) => pageIdx switch
    {
        7 => PresentationText.PageReport,
        3 => PresentationText.PageSection,
        4 => PresentationText.PageScene,
        _ => pageIdx < SplitPageLabels.Length ? SplitPageLabels[pageIdx] : PresentationText.PageGeneric(pageIdx)
    };

    /// <summary>Refresh floating Pop-out windows after a language change.</summary>
    private void RefreshFloatingSlotsLanguage()
    {
        // Only open slots are updated; windows opened later get current text when they are built.
        foreach (var item in _floatingSlots.Values)
        {
            var label = FloatingPageLabel(item.PageIndex);
            item.Window.Title = PresentationText.FloatingWindowTitle(label);
            if (item.BarTitle != null) item.BarTitle.Text = PresentationText.FloatingBarTitle(label);
            if (item.RunButton != null) item.RunButton.Content = PresentationText.FloatingRun;
            if (item.DockButton != null) item.DockButton.Content = PresentationText.DockToMain;
        }
        // The editor mask overlay's notice is also re-rendered in the new language.
        if (_editorMaskOverlay?.Child is TextBlock tb)
        {
            tb.Text = PresentationText.EditorMaskNotice(PresentationMaskToken);
        }
    }

    public void CloseDedicatedFloatingPage(int pageIdx, bool showInPrimary = false)
    {
        // Closing a page that has no slot does nothing, so repeated calls are harmless.
        if (!_floatingSlots.TryGetValue(pageIdx, out var slot))
        {
            return;
        }
        // The slot is removed and marked as closing internally before Close runs, so the Closed
        // handler cannot start a second close.
        _floatingSlots.Remove(pageIdx);
        slot.ClosingInternally = true;
        try
        {
            SaveWindowBoundsSetting(slot.SlotKey, slot.Window);
            // Clearing the host's content releases the element from the floating window before it
            // is re-parented into PageHost.
            slot.Host.Content = null;
            if (pageIdx >= 0 && pageIdx < Pages.Length)
            {
                var frameworkElement = Pages[pageIdx];
                if (!((Panel)PageHost).Children.Contains(frameworkElement))
                {
                    ((Panel)PageHost).Children.Add(frameworkElement);
                }
                // The element takes cell 0,0 spanning two rows in PageHost, and is shown only if
                // it is the current primary page; otherwise it stays collapsed.
                Grid.SetColumn(frameworkElement, 0);
                Grid.SetRow(frameworkElement, 0);
                Grid.SetRowSpan(frameworkElement, 2);
                frameworkElement.Visibility = pageIdx == _primaryPage
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            // Close is called only while the window is loaded.
            if (slot.Window.IsLoaded)
            {
                slot.Window.Close();
            }
        }
        finally
        {
            // The flag is reset in finally so an exception during cleanup cannot leave the slot
            // marked as closing internally.
            slot.ClosingInternally = false;
        }
        // The report navigation width is recomputed after the page has returned to the main
        // window.
        AdjustReportNavWidth();
        if (showInPrimary && pageIdx >= 0 && pageIdx < Pages.Length)
        {
            ShowPage(pageIdx);
        }
    }

    /// <summary>Shutdown helper: close every still-open floating page so its
    /// element returns to the in-place host before the window closes.</summary>
    public void DockAllFloatingWindows()
    {
        // The keys are copied first because each close removes its entry from _floatingSlots.
        foreach (var pageIdx in _floatingSlots.Keys.ToList())
        {
            CloseDedicatedFloatingPage(pageIdx, showInPrimary: false);
        }
        // The detached secondary window is docked back as well, so every page element is back in
        // its in-place host.
        if (IsDetachedWindowOpen)
        {
            DockBackDetachedWindow(showInPrimary: false);
        }
    }
}
