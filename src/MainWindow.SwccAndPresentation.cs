/*
 * Keeps the soil-water characteristic curve card, the slip-surface filter card and presentation
 * mode in step with the parameter list. RefreshSwccChartFromParams reads one FEM layer's van
 * Genuchten or Gardner values, selects the matching catalog texture in the combo and feeds the
 * chart. OnSwccTextureComboChanged and ApplySelectedUsdaTextureToParams carry a combo pick back
 * into the chart and the parameters. The _syncingSwccCard and _syncingFilterCard flags stop
 * handlers from reacting to changes the code makes itself. SetPresentationMode saves the theme and
 * report paper state on entry and restores them on exit, while rescaling, masking and redrawing
 * every canvas.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Threading;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// A negative slopeIdx is treated as slope 0. The layer index comes from changedPath first,
    /// then from _selPrefix, and is 0 when neither names a layer.
    /// </summary>
    private void RefreshSwccChartFromParams(int slopeIdx, string? changedPath)
    {
        // Returns without doing anything until the card's controls exist.
        if (_swccChart == null || _swccTextureCombo == null || _swccParamSummaryTxt == null)
            return;

        string baseSlope = $"swc.slopes.{Math.Max(0, slopeIdx)}";
        int layerIdx = 0;
        if (!string.IsNullOrEmpty(changedPath))
        {
            // For example, "swc.slopes.0.model.seepage_fem.layers.2.vg_n" gives layer 2. The
            // pattern needs a dot after the digits, so a path that stops at the layer element
            // itself leaves the index at 0.
            var m = Regex.Match(changedPath, @"\.seepage_fem\.layers\.(\d+)\.");
            if (m.Success && int.TryParse(m.Groups[1].Value, out int l)) layerIdx = l;
        }
        else if (!string.IsNullOrEmpty(_selPrefix))
        {
            // No trailing dot is needed here, so a selection prefix that ends on the layer element
            // still yields its index.
            var m = Regex.Match(_selPrefix, @"\.seepage_fem\.layers\.(\d+)");
            if (m.Success && int.TryParse(m.Groups[1].Value, out int l)) layerIdx = l;
        }

        // The ".model." form is preferred. The form without "model" is used only if it actually
        // has parameters. If neither exists, every pick below returns null and catalog defaults
        // fill in.
        string femLayerPrefix = $"{baseSlope}.model.seepage_fem.layers.{layerIdx}";
        if (!_allParams.Any(p => p.Path.StartsWith(femLayerPrefix, StringComparison.Ordinal)))
        {
            string altPrefix = $"{baseSlope}.seepage_fem.layers.{layerIdx}";
            if (_allParams.Any(p => p.Path.StartsWith(altPrefix, StringComparison.Ordinal)))
                femLayerPrefix = altPrefix;
        }

        // Matches the exact path prefix + "." + key, so only parameters directly under this layer
        // are found.
        ParamItem? PickFemLayerParam(string key) =>
            _allParams.FirstOrDefault(p => p.Path == femLayerPrefix + "." + key);

        ParamItem? pTex = PickFemLayerParam("texture");
        ParamItem? pLayer = _allParams.FirstOrDefault(p => p.Path == femLayerPrefix);
        string? texKey = null;
        // A non-blank texture text parameter wins. Otherwise the selected choice value on the
        // layer element itself is used.
        if (pTex is { Kind: ParamKind.Text, Text: var t } && !string.IsNullOrWhiteSpace(t))
            texKey = t.Trim();
        else if (pLayer is { Kind: ParamKind.Choice, Selected: var s } && s?.Value is { Length: > 0 } v)
            texKey = v;

        var soil = UsdaSoilCatalog.Lookup(texKey);
        // If the layer names no catalog texture, the texture already shown in the combo is used,
        // unless that is the custom entry.
        if (soil == null)
        {
            if (_swccTextureCombo.SelectedItem is ComboBoxItem cbi && cbi.Tag is string st && st != "__custom__")
                soil = UsdaSoilCatalog.Lookup(st);
        }

        var pThR = PickFemLayerParam("theta_r");
        var pThS = PickFemLayerParam("theta_s");
        var pAlpha = PickFemLayerParam("alpha_per_m");
        var pVgN = PickFemLayerParam("vg_n");
        var pModel = PickFemLayerParam("unsat_model");
        // longForm is true when any of the four curve parameters holds a number. It later decides
        // whether an unmatched layer shows as custom.
        bool longForm = pThR?.HasNumber == true || pThS?.HasNumber == true || pAlpha?.HasNumber == true || pVgN?.HasNumber == true;
        // With no soil resolved, the fourth catalog entry supplies the defaults.
        var def = soil ?? UsdaSoilCatalog.All[3];
        // Each curve value is taken from its layer parameter when one exists, and from the catalog
        // soil otherwise.
        double thR = pThR?.Number ?? def.ThetaR;
        double thS = pThS?.Number ?? def.ThetaS;
        double alpha = pAlpha?.Number ?? def.AlphaPerM;
        double vgN = pVgN?.Number ?? def.VgN;
        // Gardner applies only when unsat_model is a choice whose selected value is exactly
        // "gardner". Anything else draws van Genuchten.
        bool gardner = pModel is { Kind: ParamKind.Choice, Selected: var ms } && ms?.Value == "gardner";

        // The first catalog soil whose four values satisfy SoilMatches becomes the display match.
        // It is chosen by values, not by the texture key.
        var match = UsdaSoilCatalog.All.FirstOrDefault(x => SoilMatches(x, thR, thS, alpha, vgN));
        // Setting SelectedIndex below raises OnSwccTextureComboChanged. The flag makes that
        // handler return at once. The finally block clears the flag even if selection throws.
        _syncingSwccCard = true;
        try
        {
            // Uses the matched key if there is one. Otherwise "__custom__" when the layer has its
            // own numbers and no catalog texture key; for example, theta values that match no soil
            // with a blank texture give custom. Otherwise the default soil's key. If no item
            // carries the wanted tag, the selection stays as it was.
            string wantKey = match?.Key ?? (longForm && UsdaSoilCatalog.Lookup(texKey) == null ? "__custom__" : def.Key);
            for (int i = 0; i < _swccTextureCombo.Items.Count; i++)
            {
                if (_swccTextureCombo.Items[i] is ComboBoxItem cbi && cbi.Tag as string == wantKey)
                {
                    _swccTextureCombo.SelectedIndex = i;
                    break;
                }
            }
        }
        finally
        {
            _syncingSwccCard = false;
        }

        // The Ks figure is appended to the summary only for a catalog match, because custom values
        // carry no Ks.
        string modelTag = gardner ? ParamOpsText.GardnerModel : $"vG n={vgN:0.00}";
        string displayName = match != null
            ? ParamOpsText.SoilName(match)
            : gardner ? ParamOpsText.GardnerCustom : ParamOpsText.VgCustom;

        _swccParamSummaryTxt.Text = $"θr = {thR:0.000} ｜ θs = {thS:0.000} ｜ α = {alpha:0.##} m⁻¹ ｜ {modelTag}" +
            (match != null ? $" ｜ Ks = {match.KsCmPerHr:0.##} cm/hr" : "");

        // The chart always gets the resolved values, even when nothing in the catalog matches.
        _swccChart.SetParameters(thR, thS, alpha, vgN, gardner, displayName);
    }

    /// <summary>
    /// Handles a user pick of a catalog texture. It previews that soil on the chart and updates
    /// only the slope's infiltration texture choice. The FEM layer values are written only by
    /// ApplySelectedUsdaTextureToParams.
    /// </summary>
    private void OnSwccTextureComboChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSwccCard) return;
        if (_swccTextureCombo?.SelectedItem is not ComboBoxItem cbi || cbi.Tag is not string key || key == "__custom__")
            return;
        var tex = UsdaSoilCatalog.Lookup(key);
        if (tex == null || _swccChart == null || _swccParamSummaryTxt == null) return;

        _swccParamSummaryTxt.Text = $"θr = {tex.ThetaR:0.000} ｜ θs = {tex.ThetaS:0.000} ｜ α = {tex.AlphaPerM:0.##} m⁻¹ ｜ vG n = {tex.VgN:0.00} ｜ Ks = {tex.KsCmPerHr:0.##} cm/hr";
        _swccChart.SetParameters(tex.ThetaR, tex.ThetaS, tex.AlphaPerM, tex.VgN, false, ParamOpsText.SoilName(tex));

        // With no active slope widget (negative index), slope 0 is targeted.
        int slopeIdx = _activeSlopeWidgetIndex >= 0 ? _activeSlopeWidgetIndex : 0;
        string baseSlope = $"swc.slopes.{slopeIdx}.";
        // Only the first infiltration texture parameter under the slope that is in the file or
        // already changed gets updated. If no choice carries the texture key, the parameter is
        // left as is.
        var infPar = _allParams.FirstOrDefault(p =>
            p.Path.StartsWith(baseSlope, StringComparison.Ordinal) &&
            p.Path.EndsWith(".infiltration.texture", StringComparison.Ordinal) &&
            (p.InFile || p.IsChanged));
        if (infPar is { Kind: ParamKind.Choice })
        {
            var ch = infPar.Choices.FirstOrDefault(c => c.Value == tex.Key);
            if (ch != null)
                infPar.Selected = ch;
        }
    }

    /// <summary>
    /// Writes the chosen catalog texture into FEM layer 0 and the infiltration texture of the
    /// active slope, as a single BatchEdit undo step. Only layer 0 is written, whichever layer the
    /// chart is showing. n counts how many parameters actually received a value.
    /// </summary>
    private void ApplySelectedUsdaTextureToParams()
    {
        if (_swccTextureCombo?.SelectedItem is not ComboBoxItem cbi || cbi.Tag is not string key || key == "__custom__")
            return;
        var tex = UsdaSoilCatalog.Lookup(key);
        if (tex == null) return;
        int slopeIdx = _activeSlopeWidgetIndex >= 0 ? _activeSlopeWidgetIndex : 0;
        string baseSlope = $"swc.slopes.{slopeIdx}.";
        int n = 0;
        _syncingSwccCard = true;
        try
        {
            // The undo label uses the Chinese display name when the UI is in Chinese, and the
            // localized soil name otherwise.
            using (BatchEdit(ParamOpsText.ApplyTextureUndo(UiI18n.IsZh ? tex.DisplayZh : ParamOpsText.SoilName(tex))))
            {
                // ToList iterates over a fixed snapshot of the matching parameters, so writes that
                // alter _allParams cannot disturb the loop.
                foreach (var p in _allParams.Where(x => x.Path.StartsWith(baseSlope, StringComparison.Ordinal)).ToList())
                {
                    // Each target is recognised by path suffix and kind. A parameter with the
                    // right suffix but a different kind is skipped and not counted.
                    if (p.Path.EndsWith(".seepage_fem.layers.0.texture", StringComparison.Ordinal) && p.Kind == ParamKind.Text)
                    {
                        p.Text = tex.Key;
                        n++;
                    }
                    else if (p.Path.EndsWith(".seepage_fem.layers.0.ks_m_s", StringComparison.Ordinal) && p.Kind == ParamKind.Number)
                    {
                        // Rounded to 8 decimal places; for example, 1.2345678e-6 m/s is stored as
                        // 1.23e-6.
                        p.Number = Math.Round(tex.KsMPerS, 8);
                        n++;
                    }
                    else if (p.Path.EndsWith(".seepage_fem.layers.0.theta_r", StringComparison.Ordinal) && p.Kind == ParamKind.Number)
                    {
                        p.Number = tex.ThetaR;
                        n++;
                    }
                    else if (p.Path.EndsWith(".seepage_fem.layers.0.theta_s", StringComparison.Ordinal) && p.Kind == ParamKind.Number)
                    {
                        p.Number = tex.ThetaS;
                        n++;
                    }
                    else if (p.Path.EndsWith(".seepage_fem.layers.0.alpha_per_m", StringComparison.Ordinal) && p.Kind == ParamKind.Number)
                    {
                        p.Number = tex.AlphaPerM;
                        n++;
                    }
                    else if (p.Path.EndsWith(".seepage_fem.layers.0.vg_n", StringComparison.Ordinal) && p.Kind == ParamKind.Number)
                    {
                        p.Number = tex.VgN;
                        n++;
                    }
                    else if (p.Path.EndsWith(".infiltration.texture", StringComparison.Ordinal) && p.Kind == ParamKind.Choice)
                    {
                        var ch = p.Choices.FirstOrDefault(c => c.Value == tex.Key);
                        // Counted only when the infiltration choice list contains the texture key.
                        if (ch != null) { p.Selected = ch; n++; }
                    }
                }
            }
        }
        finally
        {
            _syncingSwccCard = false;
        }

        // The success status shows the soil, the 1-based slope number and the count. When nothing
        // matched, a muted status says no layer was found.
        if (n > 0)
        {
            UpdateChangedText();
            SetStatus(ParamOpsText.TextureApplied(ParamOpsText.SoilName(tex), slopeIdx + 1, n), Theme.Success);
        }
        else
            SetStatus(ParamOpsText.TextureNoLayers(ParamOpsText.SoilName(tex)), Theme.Muted);
    }

    /// <summary>
    /// Refreshers run in registration order each time RefreshParamOpsLanguage is called.
    /// </summary>
    private void RegisterParamOpsLanguageRefresh(Action refresh)
        => _paramOpsLanguageRefreshers.Add(refresh);

    private void RefreshParamOpsLanguage()
    {
        foreach (var refresh in _paramOpsLanguageRefreshers)
            refresh();
    }

    /// <summary>
    /// Any action other than the four named ones gets the delete tip.
    /// </summary>
    private static string ModelTreeMiniButtonTip(string action) => action switch
    {
        "focus" => ParamOpsText.TreeFocusTip,
        "add" => ParamOpsText.TreeAddTip,
        "table" => ParamOpsText.TreeTableTip,
        "copy" => ParamOpsText.TreeCopyTip,
        _ => ParamOpsText.TreeDeleteTip,
    };

    /// <summary>
    /// Resource key under which the tip for an action is stored in application resources.
    /// </summary>
    private static string ModelTreeTipKey(string action) => "i18n.ModelTree.Tip." + action;

    /// <summary>
    /// An element item shows as "group › label", any other item shows its own label, and the
    /// fallback is used when no parameter has exactly this path.
    /// </summary>
    private string ElementDisplayLabel(string prefix, string fallback)
    {
        var item = _allParams.FirstOrDefault(p => p.Path == prefix);
        if (item != null)
            return item.Kind == ParamKind.Element ? item.DisplayGroup + " › " + item.DisplayLabel : item.DisplayLabel;
        return fallback;
    }

    // ══════════════════════════════════════════════════════════════
    //  滑動面篩選（最小深度／最小體積）：滑桿↔數值框同步 → 寫回參數 → Section 刷新
    // ══════════════════════════════════════════════════════════════
    private void OnSlopeFilterDepthSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Rounds the depth to 2 decimals and mirrors it into the text box. It writes the value to
        // the active slope's minimum-depth parameter, then redraws the section band with the
        // current volume. The flag stops the text-box path from feeding back into this handler.
        if (_syncingFilterCard || _minDepthBox == null) return;
        double v = Math.Round(e.NewValue, 2);
        _syncingFilterCard = true;
        try
        {
            // The box is not rewritten while it has keyboard focus, so text the user is typing is
            // not replaced.
            if (!_minDepthBox.IsKeyboardFocusWithin)
                _minDepthBox.Text = v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            if (_activeSlopeWidgetIndex >= 0)
            {
                var p = FindSlopeMinDepthItem(_activeSlopeWidgetIndex);
                if (p != null) p.Number = v;
            }
        }
        finally { _syncingFilterCard = false; }
        // The band update runs after the flag is cleared. The volume is 0 when no volume slider
        // exists.
        double vol = _minVolumeSlider?.Value ?? 0.0;
        Section?.SetSlipFilterBand(v, vol);
    }

    /// <summary>
    /// Commits typed depth text. Unparsable or infinite text is ignored and left in the box. The
    /// value is clamped to 0–20, e.g. "25" becomes 20.00. Setting the slider value runs the slider
    /// handler, which writes the parameter.
    /// </summary>
    private void CommitMinDepthTextBox()
    {
        if (_minDepthBox == null || _minDepthSlider == null) return;
        if (!double.TryParse(_minDepthBox.Text.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v)) return;
        if (!double.IsFinite(v)) return;
        v = Math.Clamp(v, 0.0, 20.0);
        // The slider maximum is raised first, to the ceiling of the value, because a RangeBase
        // clamps Value to Maximum. For example, 12.3 with a maximum of 10 raises the maximum to 13
        // before 12.3 is set.
        if (v > _minDepthSlider.Maximum)
            _minDepthSlider.Maximum = Math.Ceiling(v);
        _minDepthSlider.Value = v;
        _minDepthBox.Text = v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same flow as the depth handler, but rounded to 1 decimal. The value is also stored in
    /// _slopeMinVolumeCache under the active slope index.
    /// </summary>
    private void OnSlopeFilterVolumeSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingFilterCard || _minVolumeBox == null) return;
        double v = Math.Round(e.NewValue, 1);
        _syncingFilterCard = true;
        try
        {
            if (!_minVolumeBox.IsKeyboardFocusWithin)
                _minVolumeBox.Text = v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            if (_activeSlopeWidgetIndex >= 0)
            {
                // The cache is written only for a real slope index. Index -1 writes neither the
                // cache nor a parameter.
                _slopeMinVolumeCache[_activeSlopeWidgetIndex] = v;
                var p = FindSlopeMinVolumeItem(_activeSlopeWidgetIndex);
                if (p != null) p.Number = v;
            }
        }
        finally { _syncingFilterCard = false; }
        double dep = _minDepthSlider?.Value ?? 0.0;
        Section?.SetSlipFilterBand(dep, v);
    }

    private void CommitMinVolumeTextBox()
    {
        if (_minVolumeBox == null || _minVolumeSlider == null) return;
        if (!double.TryParse(_minVolumeBox.Text.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v)) return;
        if (!double.IsFinite(v)) return;
        // Volume is clamped to 0–500, and the slider maximum is widened the same way as for depth.
        v = Math.Clamp(v, 0.0, 500.0);
        if (v > _minVolumeSlider.Maximum)
            _minVolumeSlider.Maximum = Math.Ceiling(v);
        _minVolumeSlider.Value = v;
        _minVolumeBox.Text = v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }
    // ══════════════════════════════════════════════════════════════
    //  簡報／答辯模式：參數／文字打碼（可還原）
    // ══════════════════════════════════════════════════════════════
    public static string PresentationMaskToken => PresentationText.MaskToken;

    public bool IsPresentationMode => _isPresentationMode;
    /// <summary>簡報模式下暫停非緊急的「有更新」圓點提示。</summary>
    public bool SuppressNonUrgentUpdateDots => _isPresentationMode;

    /// <summary>
    /// A non-finite value becomes 1.35, and anything else is clamped to 1.15–2.00 (e.g. 2.5 becomes
    /// 2.0). A change under 0.0001 is ignored. Outside presentation mode the value is only stored,
    /// to be applied on the next entry.
    /// </summary>
    public double PresentationScale
    {
        get => _presentationScale;
        set
        {
            double v = double.IsFinite(value) ? Math.Clamp(value, 1.15, 2.00) : 1.35;
            if (Math.Abs(_presentationScale - v) < 0.0001) return;
            _presentationScale = v;
            if (_isPresentationMode)
            {
                CanvasThemePalette.PresentationScale = _presentationScale;
                SyncCanvasPresentationScale();
                RefreshAllSketchesAndCanvases();
            }
        }
    }

    private void OnTogglePresentationMode(object sender, RoutedEventArgs e)
        => SetPresentationMode(!_isPresentationMode);

    /// <summary>
    /// Builds the menu fresh each time the event fires. It holds an enter/exit toggle, four scale
    /// presets and one float entry per page. A dock-all entry appears only while some page is
    /// floating or detached.
    /// </summary>
    private void OnPresentationModeContextMenu(object sender, MouseButtonEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = sender as UIElement ?? PresentationModeButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        var toggle = new MenuItem
        {
            Header = _isPresentationMode ? PresentationText.MenuExit : PresentationText.MenuEnter,
            FontWeight = FontWeights.SemiBold,
        };
        toggle.Click += (_, _) => SetPresentationMode(!_isPresentationMode);
        menu.Items.Add(toggle);
        menu.Items.Add(new Separator());

        // A preset shows as checked when the current scale is within 0.02 of it. 1.35 is labelled
        // as the recommended preset. The percentage label is the rounded scale times 100, e.g.
        // 1.35 gives 135.
        foreach (var pct in new[] { 1.25, 1.35, 1.50, 1.75 })
        {
            double captured = pct;
            var item = new MenuItem
            {
                Header = Math.Abs(captured - 1.35) < 0.01
                    ? PresentationText.MenuScaleRecommended((int)Math.Round(captured * 100))
                    : PresentationText.MenuScale((int)Math.Round(captured * 100)),
                IsCheckable = true,
                IsChecked = Math.Abs(_presentationScale - captured) < 0.02
            };
            // Choosing a scale also turns presentation mode on if it is off.
            item.Click += (_, _) =>
            {
                PresentationScale = captured;
                if (!_isPresentationMode)
                    SetPresentationMode(true);
            };
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(BuildMultiMonitorMenuItem(PageReport, PresentationText.MenuFloatReport));
        menu.Items.Add(BuildMultiMonitorMenuItem(PageSection, PresentationText.MenuFloatSection));
        menu.Items.Add(BuildMultiMonitorMenuItem(PageScene, PresentationText.MenuFloatScene));
        if (_floatingSlots.Count > 0 || IsDetachedWindowOpen)
        {
            var dockAll = new MenuItem { Header = PresentationText.MenuDockAll };
            dockAll.Click += (_, _) => DockAllFloatingWindows();
            menu.Items.Add(dockAll);
        }

        menu.IsOpen = true;
        // Marks the event handled so the mouse event is not processed further.
        e.Handled = true;
    }

    /// <summary>
    /// The item is checked when the page sits in a dedicated floating slot or in the detached
    /// window. A click closes whichever holds the page without showing it in the main window;
    /// otherwise the click opens a dedicated floating page.
    /// </summary>
    private MenuItem BuildMultiMonitorMenuItem(int pageIdx, string title)
    {
        bool opened = _floatingSlots.ContainsKey(pageIdx) ||
                      (_detachedWin != null && _detachedPageIdx == pageIdx);
        var item = new MenuItem
        {
            Header = opened ? PresentationText.MenuOpened(title) : title,
            IsCheckable = true,
            IsChecked = opened,
        };
        item.Click += (_, _) =>
        {
            if (_floatingSlots.ContainsKey(pageIdx))
                CloseDedicatedFloatingPage(pageIdx, showInPrimary: false);
            else if (_detachedWin != null && _detachedPageIdx == pageIdx)
                DockBackDetachedWindow(showInPrimary: false);
            else
                OpenDedicatedFloatingPage(pageIdx);
        };
        return item;
    }

    public void SetPresentationMode(bool enable)
    {
        // Asking for the current state saves nothing again. It only reapplies update-dot
        // suppression and, when enabled, the masks.
        if (_isPresentationMode == enable)
        {
            SetUpdatePresentationSuppressed(enable);
            if (enable)
                RefreshPresentationMaskNow();   // 已在簡報模式時仍確保已遮罩
            return;
        }
        _isPresentationMode = enable;
        EnsurePresentationLayoutHook();

        if (enable)
        {
            // The earlier theme and paper setting are saved here, so they can be restored on exit.
            _wasDarkBeforePresentation = DarkTheme;
            _wasReportLightBeforePresentation = ReportPaperLightCheck?.IsChecked == true;
            SetUpdatePresentationSuppressed(true);
            CanvasThemePalette.IsPresentationMode = true;
            CanvasThemePalette.PresentationScale = _presentationScale;

            // Presentation always runs on the light theme and light report paper. save: false is
            // passed for this switch.
            if (_wasDarkBeforePresentation)
                SetTheme(false, save: false);

            if (ReportPaperLightCheck != null)
            {
                ReportPaperLightCheck.IsChecked = true;
                if (ReportPage != null)
                    MarkdownView.ApplyPaperLightOverride(ReportPage, true);
            }

            SyncCanvasPresentationScale();
            ApplyPresentationDeclutter(declutter: true);

            // If the primary page is 8 or 9, it switches away: to the section page when slopes or
            // draft sections exist, else to page 5 when checks exist, else to page 0.
            if (_primaryPage is >= 8 and <= 9)
            {
                int target = _slopes.Count > 0 || HasAnyDraftSection ? PageSection
                           : _checks.Count > 0 ? 5 : 0;
                ShowPage(target);
            }

            RefreshPresentationMaskNow();
            RefreshAllSketchesAndCanvases();
            UpdatePresentationButtonAppearance();
            _sealedTitleShield?.RefreshShieldVisual();
            SetStatus(PresentationText.Enabled, Theme.Success);
            return;
        }

        // Exit runs in reverse order. The scale goes back to 1.0 before masks are restored and
        // declutter is undone.
        SetUpdatePresentationSuppressed(false);
        CanvasThemePalette.IsPresentationMode = false;
        CanvasThemePalette.PresentationScale = 1.0;
        SyncCanvasPresentationScale();

        RestoreAllPresentationMasks();
        ApplyPresentationDeclutter(declutter: false);

        // The theme is switched back only if it differs from the saved one.
        if (_wasDarkBeforePresentation != DarkTheme)
            SetTheme(_wasDarkBeforePresentation, save: false);

        if (ReportPaperLightCheck != null)
        {
            ReportPaperLightCheck.IsChecked = _wasReportLightBeforePresentation;
            if (ReportPage != null)
                MarkdownView.ApplyPaperLightOverride(ReportPage, _wasReportLightBeforePresentation);
        }

        RefreshAllSketchesAndCanvases();
        UpdatePresentationButtonAppearance();
        _sealedTitleShield?.RefreshShieldVisual();
        SetStatus(PresentationText.Disabled, Theme.Muted);
    }

    private void UpdatePresentationButtonAppearance()
    {
        if (PresentationModeButton == null) return;

        // While active, the button shows fixed amber brushes. When inactive, the local brushes are
        // cleared so the style's colours apply again.
        if (_isPresentationMode)
        {
            PresentationModeButton.Content = UiI18n.Pick("🛡 簡報防洩密中", "🛡 Shield ON", "🛡 投影保護中");
            PresentationModeButton.Background = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09));
            PresentationModeButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24));
            PresentationModeButton.Foreground = Brushes.White;
            PresentationModeButton.FontWeight = FontWeights.Bold;
            return;
        }

        PresentationModeButton.Content = UiI18n.Pick("📽 簡報／答辯", "📽 Present", "📽 発表モード");
        PresentationModeButton.ClearValue(Control.BackgroundProperty);
        PresentationModeButton.ClearValue(Control.BorderBrushProperty);
        PresentationModeButton.Foreground = Brushes.White;
        PresentationModeButton.FontWeight = FontWeights.SemiBold;
    }

    private void SyncCanvasPresentationScale()
    {
        // Canvases get scale 1.0 outside presentation mode. Views that do not exist are skipped.
        double s = _isPresentationMode ? _presentationScale : 1.0;
        if (Section != null) Section.PresentationScale = s;
        if (Chart != null) Chart.PresentationScale = s;
        if (SweepChart != null) SweepChart.PresentationScale = s;
        if (MapProfileChart != null) MapProfileChart.PresentationScale = s;
    }

    /// <summary>淺色簡報強制刷新：ChartView / ToolSketchView。</summary>
    private void RefreshAllSketchesAndCanvases()
    {
        // After the main views, tool sketches are refreshed in the main window, in the detached
        // window and in each floating slot. Those are separate windows, not part of this window's
        // visual tree.
        Chart?.RefreshTheme();
        SweepChart?.RefreshTheme();
        MapProfileChart?.RefreshTheme();
        Map?.RefreshTheme();
        Section?.RefreshTheme();
        Scene?.RefreshTheme();
        RefreshToolSketchesInSubtree(this);
        if (_detachedWin != null)
        {
            CanvasThemePalette.RefreshElementTheme(_detachedWin);
            RefreshToolSketchesInSubtree(_detachedWin);
        }

        foreach (var slot in _floatingSlots.Values)
        {
            CanvasThemePalette.RefreshElementTheme(slot.Window);
            RefreshToolSketchesInSubtree(slot.Window);
        }
    }

    /// <summary>
    /// Walks the tree breadth-first and makes each ToolSketchView measure and draw again. Only
    /// Visual or Visual3D nodes are descended, because VisualTreeHelper accepts only those.
    /// </summary>
    private static void RefreshToolSketchesInSubtree(DependencyObject? root)
    {
        if (root == null) return;
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            if (cur is ToolSketchView tsv)
            {
                tsv.InvalidateMeasure();
                tsv.InvalidateVisual();
            }

            if (cur is not Visual && cur is not System.Windows.Media.Media3D.Visual3D)
                continue;
            int n = VisualTreeHelper.GetChildrenCount(cur);
            for (int i = 0; i < n; i++)
                queue.Enqueue(VisualTreeHelper.GetChild(cur, i));
        }
    }
}
