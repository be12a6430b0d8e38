/*
 * Controls interface zoom as one scale factor, applied as a LayoutTransform to the main layout
 * grid and to the floating window's root. A menu, the status bar slider and buttons, Ctrl+wheel
 * and stepping all pick a target scale from ZoomPresets. SetUiZoom then clamps it, caps it by
 * window width, applies it, refreshes the status controls through SyncStatusZoom and saves it. The
 * pending-change check, a test override for confirmations and input-change bookkeeping also live
 * here.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow
{
    internal double UiZoomScale => _uiZoomScale;

    /// <summary>
    /// Builds a new menu on each click, placed above the status label or below the toolbar button
    /// depending on the sender. A preset is checked when it is within 0.01 of the current scale.
    /// </summary>
    private void OnZoomMenuClick(object sender, RoutedEventArgs e)
    {
        var fromStatus = ReferenceEquals(sender, StatusZoomPct);
        var menu = new ContextMenu
        {
            PlacementTarget = (UIElement)(fromStatus ? StatusZoomPct : ZoomButton),
            Placement = fromStatus ? PlacementMode.Top : PlacementMode.Bottom
        };
        foreach (var preset in ZoomPresets)
        {
            var captured = preset;
            var pct = (int)Math.Round(captured * 100);
            var item = new MenuItem
            {
                Header = pct == 100 ? ViewExtrasText.ZoomDefault : $"{pct}%",
                IsCheckable = true,
                IsChecked = Math.Abs(_uiZoomScale - captured) < 0.01
            };
            item.Click += (_, _) => SetUiZoom(captured);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var hint = new MenuItem { Header = ViewExtrasText.ZoomShortcutHint, IsEnabled = false };
        menu.Items.Add(hint);
        menu.IsOpen = true;
    }

    /// <summary>
    /// A delta of 0 resets to 100%. Otherwise the step starts from the nearest preset and moves one
    /// index, stopping at either end. On equal distances the lower index wins, because only a
    /// strictly smaller distance replaces best.
    /// </summary>
    internal void StepUiZoom(int delta)
    {
        if (delta == 0)
        {
            SetUiZoom(1.0);
            return;
        }
        var current = 0;
        var best = double.MaxValue;
        for (var i = 0; i < ZoomPresets.Length; i++)
        {
            var dist = Math.Abs(ZoomPresets[i] - _uiZoomScale);
            if (dist < best)
            {
                best = dist;
                current = i;
            }
        }
        var next = Math.Clamp(current + (delta > 0 ? 1 : -1), 0, ZoomPresets.Length - 1);
        SetUiZoom(ZoomPresets[next]);
    }

    /// <summary>Cap UI zoom so <see cref="MinLayoutWidthForZoom"/> stays fully usable on small screens (1.6–2.0×).</summary>
    internal static double ZoomCapForWidth(double windowWidth)
    {
        // The !(x > 0) test also sends NaN to the 1.6 default. The cap is floored to hundredths,
        // so a width 1.757 times MinLayoutWidthForZoom gives 1.75.
        if (!(windowWidth > 0)) return 1.6;
        return Math.Clamp(Math.Floor(windowWidth / MinLayoutWidthForZoom * 100.0) / 100.0,
            1.6, 2.0);
    }

    internal void SetUiZoom(double scale, bool save = true)
    {
        // Rounds to two decimals and limits the scale to 0.85–2.0, then applies the width cap. A
        // warning appears only when the cap lowered the request and save is true. For example, a
        // 2.0 request under a 1.6 cap reports 200 limited to 160.
        scale = Math.Clamp(Math.Round(scale, 2), 0.85, 2.0);
        var requested = scale;
        scale = Math.Min(scale, ZoomCapForWidth(ActualWidth));
        if (scale < requested - 1e-9 && save)
            SetStatus(ViewExtrasText.ZoomLimited(
                (int)Math.Round(requested * 100),
                MinLayoutWidthForZoom,
                (int)Math.Round(scale * 100)),
                Theme.Warning);
        _uiZoomScale = scale;
        // At 1.0 the identity transform is used instead of a scale transform.
        var transform = Math.Abs(scale - 1.0) < 0.0001
            ? Transform.Identity
            : new ScaleTransform(scale, scale);
        if (RootLayoutGrid is not null)
            RootLayoutGrid.LayoutTransform = transform;
        if (_detachedWin?.Content is FrameworkElement detachedRoot)
            detachedRoot.LayoutTransform = transform;
        if (ZoomButton is not null)
            ZoomButton.Content = $"{(int)Math.Round(scale * 100)}% ▾";
        SyncStatusZoom();
        if (save)
            SaveSetting("ui_zoom", scale.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Slider positions are preset indices, and the slider shows the preset nearest the current
    /// scale. The guard flag keeps OnStatusZoomSliderChanged from reacting. Zoom-in is disabled at
    /// the last preset or at the width cap.
    /// </summary>
    private void SyncStatusZoom()
    {
        if (StatusZoomSlider is null || StatusZoomPct is null) return;
        var idx = 0;
        var best = double.MaxValue;
        for (var i = 0; i < ZoomPresets.Length; i++)
        {
            var dist = Math.Abs(ZoomPresets[i] - _uiZoomScale);
            if (dist < best)
            {
                best = dist;
                idx = i;
            }
        }
        _syncingStatusZoom = true;
        try
        {
            StatusZoomSlider.Maximum = ZoomPresets.Length - 1;
            StatusZoomSlider.Value = idx;
        }
        finally
        {
            _syncingStatusZoom = false;
        }
        StatusZoomPct.Content = $"{(int)Math.Round(_uiZoomScale * 100)}%";
        StatusZoomOut.IsEnabled = _uiZoomScale > ZoomPresets[0] + 1e-9;
        StatusZoomIn.IsEnabled = _uiZoomScale < Math.Min(ZoomPresets[^1], ZoomCapForWidth(ActualWidth)) - 1e-9;
    }

    private void OnStatusZoomSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores slider changes made under the guard flag and any made before the window has
        // loaded.
        if (_syncingStatusZoom || !IsLoaded) return;
        var idx = Math.Clamp((int)Math.Round(e.NewValue), 0, ZoomPresets.Length - 1);
        // When the slider lands on the preset already in use, only the controls are resynced,
        // which snaps the slider to its index.
        if (Math.Abs(ZoomPresets[idx] - _uiZoomScale) > 1e-9)
            SetUiZoom(ZoomPresets[idx]);
        else
            SyncStatusZoom();
    }

    private void OnStatusZoomOut(object sender, RoutedEventArgs e) => StepUiZoom(-1);

    private void OnStatusZoomIn(object sender, RoutedEventArgs e) => StepUiZoom(1);

    /// <summary>
    /// Reacts only to Ctrl without Alt and steps once per wheel event, however large Delta is.
    /// Handled stops the wheel from also scrolling.
    /// </summary>
    private void OnWindowPreviewMouseWheelZoom(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) return;
        if (e.Delta == 0) return;
        StepUiZoom(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    /// <summary>
    /// Changes are pending when the editor text differs from the saved text, operations are queued,
    /// or any parameter is changed or has an input error.
    /// </summary>
    private bool HasPendingChanges =>
        Editor.Text != _savedText ||
        _ops.Count > 0 ||
        _allParams.Any(p => p.IsChanged || p.HasInputError);

    /// <summary>Integration-test override so confirmation logic can run with closed test-control windows.</summary>
    internal bool ForceInteractiveConfirmsForTest { get; set; }

    /// <summary>
    /// Prompts appear only when none of the snapshot, self-test or UX test directories is set,
    /// unless the test override forces them.
    /// </summary>
    private bool ShouldAskUser => (_snapshotDir is null && _selftestDir is null && _uxTestDir is null)
        || ForceInteractiveConfirmsForTest;

    /// <summary>
    /// While _syncingInputs is set, the revision bump and failure reset are skipped, but the
    /// workspace is still refreshed.
    /// </summary>
    private void MarkInputsChanged()
    {
        if (!_syncingInputs)
        {
            _inputRevision++;
            _lastRunFailed = false;
        }
        RefreshWorkspace();
    }
}
