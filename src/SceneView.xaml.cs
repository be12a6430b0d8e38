/*
 * Sets up the scene view's tactical HUD and its camera moves, and reports the graphics tier and
 * frame rate. The graphics tier comes from the WPF render tier and whether WebView2 is detected. A
 * one-second frame-count probe can then replace the frame rate and lower the tier, and both paths
 * send tier and rate to PrivacyTelemetryManager. BuildTacticalHudOverlays creates the overlay
 * controls and stores them in fields. RebuildTacticalTreeDrawer and SetReviewerLargeFontMode only
 * touch those fields when they are non-null, so they do nothing until the HUD is built. Every
 * camera move goes through SmoothFlyTo, which owns the one _flyAnimTimer and writes _azimuth,
 * _elevation, _distance and _target before calling UpdateCamera.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Text.Json;

namespace HydroStudio;

public sealed partial class SceneView
{
    /// <summary>
    /// Works out ActiveHardwareTier and a baseline MeasuredAverageFps, then pushes both to the
    /// given telemetry manager, or to the shared one when none is passed.
    /// </summary>
    internal void RefreshHardwareTierAndSyncTelemetry(PrivacyTelemetryManager? telemetryTarget = null)
    {
        // WPF RenderCapability.Tier 的高 16 位 (>> 16) 是渲染层级 Tier (0 = 软件渲染, 1 = 部分硬件加速, 2 = 完全硬件加速)。
        int wpfRenderVersion = RenderCapability.Tier >> 16;
        // Picks the first match in order: tier 2 with WebView2 gives UltraSandbox, tier 2 alone
        // gives StandardIntegrated, tier 1 gives MobilePowerSave, and anything else gives
        // NativeFallback.
        ActiveHardwareTier = (wpfRenderVersion >= 2 && IsWebView2RuntimeDetected) ? SandboxGraphicsTierKind.UltraSandbox :
                                   (wpfRenderVersion >= 2) ? SandboxGraphicsTierKind.StandardIntegrated :
                                   (wpfRenderVersion == 1) ? SandboxGraphicsTierKind.MobilePowerSave :
                                   SandboxGraphicsTierKind.NativeFallback;

        // 仅当帧率探针尚未运行且 FPS=0 时，按硬件显卡等级赋予保底帧率
        if (!_fpsProbeActive && MeasuredAverageFps <= 0)
        {
            // Baseline rates per tier: 60, 56, 35, otherwise 28. For example, render tier 2
            // without WebView2 gives StandardIntegrated and 56 fps.
            MeasuredAverageFps = (ActiveHardwareTier == SandboxGraphicsTierKind.UltraSandbox) ? 60.0 :
                                 (ActiveHardwareTier == SandboxGraphicsTierKind.StandardIntegrated) ? 56.0 :
                                 (ActiveHardwareTier == SandboxGraphicsTierKind.MobilePowerSave) ? 35.0 : 28.0;
        }
        // 已有真实采样或上下文恢复事件时保留采样值
        else if (ContextLostRecoveryCount == 0 && _fpsProbeFrames == 0)
        {
            // This branch runs when a probe is running or the rate is already positive. The same
            // baseline still overwrites the rate as long as no context-loss recovery is recorded
            // and no probe frame has been counted yet.
            MeasuredAverageFps = (ActiveHardwareTier == SandboxGraphicsTierKind.UltraSandbox) ? 60.0 :
                                 (ActiveHardwareTier == SandboxGraphicsTierKind.StandardIntegrated) ? 56.0 :
                                 (ActiveHardwareTier == SandboxGraphicsTierKind.MobilePowerSave) ? 35.0 : 28.0;
        }

        (telemetryTarget ?? PrivacyTelemetryManager.Shared).UpdateSandboxGraphicsMetrics(ActiveHardwareTier, MeasuredAverageFps);
    }

    /// <summary>
    /// Starts a single measurement by hooking the per-frame Rendering event. The guard prevents a
    /// second subscription while one probe is running, and no probe starts while the control is
    /// hidden.
    /// </summary>
    private void StartOneShotFpsProbeIfVisible()
    {
        if (_fpsProbeActive || !IsVisible)
        {
            return;
        }
        // The flag and the frame counter are reset before subscribing, because
        // RefreshHardwareTierAndSyncTelemetry reads both to decide whether to keep a measured
        // rate.
        _fpsProbeActive = true;
        _fpsProbeFrames = 0;
        _fpsProbeStartUtc = DateTime.UtcNow;
        CompositionTarget.Rendering += OnOneShotFpsProbeRendering;
    }

    /// <summary>
    /// Called once per rendered frame. It counts frames until at least one second has passed, then
    /// turns the count into a rate and unsubscribes, so each probe reports exactly once.
    /// </summary>
    private void OnOneShotFpsProbeRendering(object? sender, EventArgs e)
    {
        _fpsProbeFrames++;
        var elapsed = (DateTime.UtcNow - _fpsProbeStartUtc).TotalSeconds;
        if (elapsed < 1.0)
        {
            return;
        }
        _fpsProbeActive = false;
        CompositionTarget.Rendering -= OnOneShotFpsProbeRendering;
        // The rate is frames divided by seconds, clamped to 5–120. For example, 48 frames in 1.2 s
        // gives 40 fps, and 200 frames in 1.0 s is clamped to 120.
        var fps = Math.Clamp(_fpsProbeFrames / Math.Max(0.2, elapsed), 5, 120);
        MeasuredAverageFps = fps;
        // A measured rate below 25 lifts a tier whose enum value is below MobilePowerSave up to
        // MobilePowerSave. Higher tiers are left as they are.
        if (fps < 25 && ActiveHardwareTier < SandboxGraphicsTierKind.MobilePowerSave)
        {
            ActiveHardwareTier = SandboxGraphicsTierKind.MobilePowerSave;
        }
        PrivacyTelemetryManager.Shared.UpdateSandboxGraphicsMetrics(ActiveHardwareTier, MeasuredAverageFps);
    }

    /// <summary>
    /// Treats the runtime as present when the EdgeWebView Application folder exists under Program
    /// Files (x86). Any exception from the path lookup or the directory check gives false.
    /// </summary>
    private static bool DetectSystemWebView2Runtime()
    {
        try
        {
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return Directory.Exists(Path.Combine(pf, "Microsoft", "EdgeWebView", "Application"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds every HUD element and adds each one directly to rootGrid: top toolbar, tree drawer,
    /// navigation-habit pill, summary card and reviewer remote bar. Engine HUD setup runs last.
    /// </summary>
    private void BuildTacticalHudOverlays(Grid rootGrid)
    {
        var topBar = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(18, 8, 18, 0)
        };

        var btnTree = _treeToggleBtn = MakeTacticalButton(SceneViewText.TreeToggle, SceneViewText.TreeToggleTip);
        // The drawer field is read when the button is clicked, not when the handler is created.
        // The drawer is only assigned further down in this method, hence the null check.
        btnTree.Click += (_, _) => { if (_treeDrawerBorder != null) _treeDrawerBorder.Visibility = _treeDrawerBorder.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; };
        topBar.Children.Add(btnTree);

        // The width depends on UiI18n.IsZh, so each language gets its own combo width.
        _overlayModeCombo = new ComboBox
        {
            Width = UiI18n.IsZh ? 215 : 245,
            Height = 26,
            FontSize = 11.5,
            Margin = new Thickness(4, 0, 4, 0),
            ToolTip = SceneViewText.OverlayModeTip
        };
        foreach (var name in SceneViewText.OverlayModeNames())
        {
            _overlayModeCombo.Items.Add(name);
        }
        // The index is set before the handler is attached, so this initial selection does not
        // write TacticalOverlayModeIndex.
        _overlayModeCombo.SelectedIndex = 0;
        _overlayModeCombo.SelectionChanged += (s, _) =>
        {
            // While this flag is set, selection changes are ignored. Code can then move the combo
            // without the change flowing back into TacticalOverlayModeIndex.
            if (_suppressOverlayComboSync)
            {
                return;
            }
            if (s is ComboBox cb && cb.SelectedIndex >= 0)
            {
                TacticalOverlayModeIndex = cb.SelectedIndex;
            }
        };
        topBar.Children.Add(_overlayModeCombo);

        _reviewerModeBtn = MakeTacticalButton(SceneViewText.ReviewerMode, SceneViewText.ReviewerModeTip);
        _reviewerModeBtn.Click += (_, _) => SetReviewerLargeFontMode(!_reviewerLargeFontMode);
        topBar.Children.Add(_reviewerModeBtn);

        _homeBtn = MakeTacticalButton(SceneViewText.HomeView, SceneViewText.HomeViewTip);
        _homeBtn.Click += (_, _) => SmoothFlyToHome();
        topBar.Children.Add(_homeBtn);

        _focusBtn = MakeTacticalButton(SceneViewText.FocusPicked, SceneViewText.FocusPickedTip);
        _focusBtn.Click += (_, _) => FocusPickedElement();
        topBar.Children.Add(_focusBtn);

        AddOrthoToolbarButton(topBar);
        rootGrid.Children.Add(topBar);

        _treeItemsHost = new StackPanel();
        _treeDrawerBorder = new Border
        {
            Width = 268,
            MaxHeight = 420,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 42, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(228, 11, 21, 32)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(140, 41, 182, 246)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Visibility = Visibility.Collapsed,
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _treeItemsHost }
        };
        rootGrid.Children.Add(_treeDrawerBorder);

        _navHabitPillBtn = MakeTacticalButton(GetNavigationHabitLabel(_navHabit), SceneViewText.NavHabitTip);
        _navHabitPillBtn.HorizontalAlignment = HorizontalAlignment.Left;
        _navHabitPillBtn.VerticalAlignment = VerticalAlignment.Bottom;
        _navHabitPillBtn.Margin = new Thickness(14, 0, 0, 12);
        _navHabitPillBtn.Click += (_, _) =>
        {
            // Steps through the four navigation modes and wraps around. For example, mode 3
            // becomes (3 + 1) % 4 = 0.
            var n = ((int)_navHabit + 1) % 4;
            NavigationHabit = (NavigationHabitMode)n;
        };
        rootGrid.Children.Add(_navHabitPillBtn);

        _summaryCardText = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(224, 247, 250)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 310
        };
        _summaryCardBorder = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 116, 14),
            Background = new SolidColorBrush(Color.FromArgb(230, 13, 27, 42)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255)),
            BorderThickness = new Thickness(1.2),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 7, 10, 7),
            Visibility = Visibility.Collapsed,
            Child = _summaryCardText
        };
        rootGrid.Children.Add(_summaryCardBorder);

        var remoteBar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // Labels are stored as getters rather than strings. Each getter is kept with its button in
        // _remoteButtons, so the text can be read again later.
        var remoteConfigs = new (Func<string> zh, Action act)[]
        {
            (() => SceneViewText.RemoteBookmarks, CycleBookmarkPresets),
            (() => SceneViewText.RemoteSection, () => SetClip(_clipAxis == ClipAxis.None ? ClipAxis.X : ClipAxis.None)),
            (() => SceneViewText.RemoteMeasure, ShowQuickMeasureSummaryInCard),
            (() => SceneViewText.RemotePin, ShowQuickPinPromptInCard)
        };
        // The foreach variable is a fresh copy on each pass, so each button's Click calls its own
        // action.
        foreach (var (zh, act) in remoteConfigs)
        {
            var btn = MakeTacticalButton(zh(), SceneViewText.RemoteTip);
            _remoteButtons.Add((btn, zh));
            btn.FontSize = 17;
            btn.FontWeight = FontWeights.Bold;
            btn.Padding = new Thickness(14, 8, 14, 8);
            btn.Margin = new Thickness(5, 2, 5, 2);
            btn.Click += (_, _) => act();
            remoteBar.Children.Add(btn);
        }
        // The remote bar starts collapsed and is only shown by SetReviewerLargeFontMode(true).
        _reviewerRemoteBar = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 16, 46),
            Background = new SolidColorBrush(Color.FromArgb(238, 9, 19, 30)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 202, 40)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 6, 8, 6),
            Visibility = Visibility.Collapsed,
            Child = remoteBar
        };
        rootGrid.Children.Add(_reviewerRemoteBar);

        InitEngine3dHud(rootGrid);
    }

    /// <summary>
    /// Each call creates new brushes, so styling one button never changes the others.
    /// </summary>
    private static Button MakeTacticalButton(string text, string tooltip) => new()
    {
        Content = text,
        ToolTip = tooltip,
        FontSize = 11.5,
        Padding = new Thickness(9, 3, 9, 3),
        Margin = new Thickness(2, 0, 2, 0),
        Foreground = new SolidColorBrush(Color.FromRgb(226, 241, 248)),
        Background = new SolidColorBrush(Color.FromArgb(205, 16, 33, 49)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(140, 56, 189, 248)),
        BorderThickness = new Thickness(1),
        Cursor = Cursors.Hand
    };

    private static string GetNavigationHabitLabel(NavigationHabitMode mode) => SceneViewText.NavHabit(mode);

    /// <summary>
    /// The backdrop is always updated. Each HUD control is changed only if BuildTacticalHudOverlays
    /// has already created it.
    /// </summary>
    public void SetReviewerLargeFontMode(bool enabled)
    {
        _reviewerLargeFontMode = enabled;
        _tacticalBackdrop.LargeFontMode = enabled;
        _tacticalBackdrop.InvalidateVisual();
        if (_reviewerRemoteBar != null)
        {
            _reviewerRemoteBar.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        }
        if (_summaryCardText != null)
        {
            _summaryCardText.FontSize = enabled ? 17.5 : 12;
        }
        if (_reviewerModeBtn != null)
        {
            _reviewerModeBtn.FontSize = enabled ? 16 : 11.5;
            _reviewerModeBtn.FontWeight = enabled ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    /// <summary>
    /// The index is advanced before the switch, so starting from 0 the first call flies to preset
    /// 1. The index stays within 0–3, and every preset keeps the current _target.
    /// </summary>
    public void CycleBookmarkPresets()
    {
        _bookmarkCycleIdx = (_bookmarkCycleIdx + 1) % 4;
        switch (_bookmarkCycleIdx)
        {
            case 0: SmoothFlyTo(-55, 32, _radius * 5.8, _target, 380); break;
            case 1: SmoothFlyTo(-45, 35.264, _radius * 5.8, _target, 380); break;
            case 2: SmoothFlyTo(-90, 88.5, _radius * 6.0, _target, 380); break;
            case 3: SmoothFlyTo(-22, 15, _radius * 2.8, _target, 380); break;
        }
    }

    public void SmoothFlyToHome(int durationMs = 400)
    {
        // The home target is placed a third of the way up the scene's height span. A span of 90
        // puts it at z = 30.
        var home = new Point3D(0, 0, _sceneHeightSpan / 3.0);
        SmoothFlyTo(-55, 32, _radius * 5.8, home, durationMs);
    }

    public void FocusPickedElement()
    {
        // With nothing picked, the first node is focused. The method returns when there are no
        // nodes or the chosen node has no base points.
        var focusNode = _picked ?? _nodes.FirstOrDefault();
        if (focusNode == null || focusNode.Base.Length == 0)
        {
            return;
        }
        var m = focusNode.Model.Transform.Value;
        // The focus point is the mean of the node's base points after its model transform, one
        // axis at a time.
        var cx = focusNode.Base.Average(p => m.Transform(p).X);
        var cy = focusNode.Base.Average(p => m.Transform(p).Y);
        var cz = focusNode.Base.Average(p => m.Transform(p).Z);
        var center = new Point3D(cx, cy, cz);
        // Keeps the current azimuth, raises elevation to at least 22, and sets distance to 2.6 ×
        // _radius with a floor of 18. For example, a _radius of 5 gives 13, which becomes 18.
        SmoothFlyTo(_azimuth, Math.Max(22, _elevation), Math.Max(18, _radius * 2.6), center, 360);
    }

    private void SmoothFlyTo(double toAz, double toEl, double toDist, Point3D toTarget, int durationMs)
    {
        // Stops any running fly so that only one timer drives the camera. A new fly therefore
        // starts from wherever the previous one had reached.
        _flyAnimTimer?.Stop();
        // A duration of one 16 ms tick or less jumps straight to the destination.
        if (durationMs <= 16)
        {
            _azimuth = toAz; _elevation = toEl; _distance = toDist; _target = toTarget;
            UpdateCamera();
            return;
        }
        // The start pose is captured once, and every tick interpolates from it by elapsed wall
        // time, so late ticks do not slow the move down.
        var az0 = _azimuth; var el0 = _elevation; var dist0 = _distance; var t0 = _target;
        var start = DateTime.UtcNow;
        _flyAnimTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _flyAnimTimer.Tick += (_, _) =>
        {
            var elapsed = (DateTime.UtcNow - start).TotalMilliseconds;
            var t = Math.Clamp(elapsed / durationMs, 0, 1.0);
            // Ease-out cubic: at half the duration, t = 0.5 gives 1 − 0.5³ = 0.875 of the way.
            // Clamping t to 1 makes the last tick land exactly on the target.
            var easedT = 1.0 - Math.Pow(1.0 - t, 3.0);
            _azimuth = az0 + (toAz - az0) * easedT;
            _elevation = el0 + (toEl - el0) * easedT;
            _distance = dist0 + (toDist - dist0) * easedT;
            _target = new Point3D(
                t0.X + (toTarget.X - t0.X) * easedT,
                t0.Y + (toTarget.Y - t0.Y) * easedT,
                t0.Z + (toTarget.Z - t0.Z) * easedT
            );
            UpdateCamera();
            if (t >= 1.0)
            {
                _flyAnimTimer.Stop();
            }
        };
        _flyAnimTimer.Start();
    }

    /// <summary>
    /// Space flies home and F focuses the picked node. Marking these keys handled stops further
    /// routing, and other keys pass through untouched.
    /// </summary>
    private void OnTacticalKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            SmoothFlyToHome();
            e.Handled = true;
        }
        else if (e.Key == Key.F)
        {
            FocusPickedElement();
            e.Handled = true;
        }
    }

    internal void OnTacticalSceneLoaded(JsonElement scene, double zMin, double zMax)
    {
        _tacticalBackdrop.MinElevM = zMin;
        _tacticalBackdrop.MaxElevM = zMax;
        _tacticalBackdrop.InvalidateVisual();
        // The node count is recorded before imported BIM is refreshed into the view. The BIM
        // meshes are gathered after that refresh, and the binary package is then built from the
        // scene plus those meshes.
        _coreNodeCount = _nodes.Count;
        _bimVisuals.Clear();
        RefreshImportedBimInView();
        var bimMeshes = _importedBimModels.SelectMany(b => b.TacticalMeshes).ToList();
        CachedBinaryPackage = TacticalBinarySceneCodec.BuildFromEnvelopeScene(scene, bimMeshes);
        LoadEngine3dSceneData(scene);
        // The tree, diff highlights and ortho state are reapplied after the scene data loads. The
        // frame-rate probe starts last, once the new scene exists.
        RebuildTacticalTreeDrawer();
        ApplyIntrinsicDiffHighlights();
        ReapplyOrthoAfterLoad();
        StartOneShotFpsProbeIfVisible();
    }

    /// <summary>
    /// Does nothing until the HUD has created the drawer host. The four collections are cleared so
    /// that repeated scene loads do not pile up rows or stale references.
    /// </summary>
    private void RebuildTacticalTreeDrawer()
    {
        if (_treeItemsHost == null)
        {
            return;
        }
        _treeItemsHost.Children.Clear();
        _treeHeaders.Clear();
        _treeHotSwapItems.Clear();
        _treeNodeButtons.Clear();
        foreach (var (code, _) in TacticalBinarySceneCodec.StandardTreeFolders)
        {
            // Nodes are grouped by the folder code their name classifies to. A folder with no
            // matching nodes still gets a header showing a count of 0.
            var links = _nodes.Where(n => TacticalBinarySceneCodec.ClassifyNode(n.Name, 1.0).NodeCode == code).ToList();
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 2) };
            var isolateBtn = MakeTacticalButton("◎", SceneViewText.IsolateTip);
            isolateBtn.Padding = new Thickness(5, 1, 5, 1);
            isolateBtn.Click += (_, _) => ToggleIsolateFolder(code);
            // The isolate button is docked right and added before the header, so the header fills
            // the remaining width of the row.
            DockPanel.SetDock(isolateBtn, Dock.Right);
            row.Children.Add(isolateBtn);
            var header = new TextBlock
            {
                Text = $"{SceneViewText.FolderTitle(code)} ({links.Count})",
                Foreground = new SolidColorBrush(Color.FromRgb(125, 211, 252)),
                FontWeight = FontWeights.SemiBold,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(header);
            _treeHeaders.Add((header, isolateBtn, code, links.Count));
            _treeItemsHost.Children.Add(row);
            foreach (var nd in links)
            {
                var nodeRow = new DockPanel { Margin = new Thickness(8, 1, 0, 1) };

                // The slider's minimum of 0.08 means that a node can never be made fully
                // transparent from the tree.
                var slider = new Slider { Width = 54, Minimum = 0.08, Maximum = 1, Value = 1, VerticalAlignment = VerticalAlignment.Center };
                slider.ValueChanged += (_, ev) => SetNodeOpacity(nd, ev.NewValue);
                DockPanel.SetDock(slider, Dock.Right);
                nodeRow.Children.Add(slider);

                var btn = new Button
                {
                    Content = SceneData.NodeLabel(nd.Name, null),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    FontSize = 11.5,
                    Cursor = Cursors.Hand
                };
                // Clicking a node highlights it, flies the camera to it, then raises Picked with
                // the node's name.
                btn.Click += (_, _) =>
                {
                    Highlight(nd);
                    FocusPickedElement();
                    Picked?.Invoke(nd.Name);
                };
                _treeNodeButtons.Add((btn, nd.Name));

                // The hot-swap menu is only attached under folder "07", and only when at least one
                // BIM model was imported at rebuild time.
                if (code == "07" && _importedBimModels.Count > 0)
                {
                    var cm = new ContextMenu();
                    var swapHeader = new MenuItem { Header = SceneViewText.HotSwapMenu };
                    _treeHotSwapItems.Add(swapHeader);
                    swapHeader.Click += (_, _) =>
                    {
                        // The last imported model's record id is looked up when the item is
                        // clicked, so it uses the newest import at that moment.
                        PromptHotSwapBimDialog(_importedBimModels[^1].Lock.RecordId);
                    };
                    cm.Items.Add(swapHeader);
                    btn.ContextMenu = cm;
                }
                nodeRow.Children.Add(btn);
                _treeItemsHost.Children.Add(nodeRow);
            }
        }
    }

    public void ToggleIsolateFolder(string folderCode)
    {
        // Passing the folder that is already isolated clears isolation, and passing any other
        // folder switches to it.
        _isolatedFolderOrName = _isolatedFolderOrName == folderCode ? null : folderCode;
        foreach (var nd in _nodes)
        {
            var (fold, _, _, _, _, _) = TacticalBinarySceneCodec.ClassifyNode(nd.Name, 1.0);
            var isApiMatch = _isolatedFolderOrName == null || fold == _isolatedFolderOrName;
            // Nodes in the isolated folder are set to full opacity and all others to 0.14. When
            // isolation is cleared, every node goes back to 1.0.
            var targetOp = isApiMatch ? 1.0 : 0.14;
            SetNodeOpacity(nd, targetOp);
        }
    }
}
