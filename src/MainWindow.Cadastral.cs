/*
 * Adds and drives the map window's cadastral overlay controls, its survey-cleaner and CAD-overlay
 * entry points, the reference wizard, and the report page-layout controls. The toolbar button and
 * the map's context submenu share the same fields (`_dmapsEnabled`, `_landsectEnabled`, opacity
 * and white transparency). Both menus are rebuilt from those fields each time they open. Toggling
 * a layer calls `SyncCadastralBasemapOverlay`, which wraps the plain basemap in a
 * `CadastralOverlayBasemap`, while style changes only restyle the existing layers. Wizard plans
 * are checked with `TryEdit` before their ops are queued. The report layout is re-parsed only when
 * the working text changes, and `_reportLayoutSyncing` keeps control updates made in code from
 * being written back.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace HydroStudio;

public partial class MainWindow
{
    // Cadastral overlay style, shared by the toolbar menu and the map's context submenu.
    private double _cadastralOpacity = 0.75;
    /// <summary>
    /// This flag and the opacity above are read back each time a cadastral menu is rebuilt to set
    /// its check marks, and both are passed to `SetOverlayStyle` on every existing layer.
    /// </summary>
    private bool _cadastralTransparentWhite = true;

    // The report layout parsed from _reportLayoutText.
    private ReportLayout _reportLayout = ReportLayout.Default;

    /// <summary>
    /// Runs once: the flag is set before anything is inserted, so a later call adds nothing even if
    /// a parent panel was missing. The method also watches `LangButton`'s `Content` and, after a
    /// language switch, queues `RefreshRefWizardUiLanguage` at Background priority so the new text
    /// is already in place.
    /// </summary>
    void EnsureCadastralToolbarAndHudButtons()
    {
        if (_cadastralUiInjected) return;
        _cadastralUiInjected = true;

        // 底圖選單右側:地籍圖按鈕
        if (BasemapBox?.Parent is Panel barPanel)
        {
            // If `BasemapBox` is not in the panel, `IndexOf` gives -1 and the button goes to index
            // 0. `Math.Min` keeps the index within `Count`, so the insert cannot go past the end.
            int bi = barPanel.Children.IndexOf(BasemapBox);
            var cadBtn = new Button
            {
                Content = RefWizardMenuText.CadastralButton,
                Margin = new Thickness(6, 2, 0, 2),
                Padding = new Thickness(8, 2, 8, 2),
                ToolTip = RefWizardMenuText.CadastralButtonTip,
            };
            var cadMenu = BuildCadastralContextMenu();
            cadBtn.ContextMenu = cadMenu;
            // The menu is also set as the button's `ContextMenu`, so right-click opens it too. A
            // left click opens the same menu below the button.
            cadBtn.Click += (_, _) =>
            {
                cadMenu.PlacementTarget = cadBtn;
                cadMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                cadMenu.IsOpen = true;
            };
            _cadastralToolbarBtn = cadBtn;
            barPanel.Children.Insert(Math.Min(barPanel.Children.Count, bi + 1), cadBtn);
        }

        // 疊加圖層按鈕右側:資料清整
        if (OverlayManagerButton?.Parent is Panel igPanel)
        {
            var cleanBtn = new Button
            {
                Content = RefWizardMenuText.CleanButton,
                Margin = new Thickness(0, 2, 6, 2),
                ToolTip = RefWizardMenuText.CleanButtonTip
            };
            // Uses `_ctxWorld`, the world point stored when the map context menu was last opened,
            // rather than a point from the toolbar.
            cleanBtn.Click += (_, _) => OpenSurveyCleanerWizard(_ctxWorld);
            _cleanToolbarBtn = cleanBtn;
            igPanel.Children.Add(cleanBtn);
        }

        // 語言切換時刷新地籍圖與資料清整的文字
        if (LangButton != null)
            System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(System.Windows.Controls.ContentControl.ContentProperty, typeof(System.Windows.Controls.ContentControl))
                ?.AddValueChanged(LangButton, (_, _) =>
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)RefreshRefWizardUiLanguage));
    }

    internal void RefreshRefWizardUiLanguage()
    {
        RefreshRefWizardMenuText();
        // Menu items are created with their text fixed in place, so both cadastral menus are
        // rebuilt to pick up the new language.
        if (_cadastralToolbarBtn?.ContextMenu is { } cm)
            PopulateCadastralMenuItems(cm.Items);
        if (_miCadastralRoot != null)
            PopulateCadastralMenuItems(_miCadastralRoot.Items);
        UpdateCadastralButtonText();
        if (_cadastralToolbarBtn != null)
            _cadastralToolbarBtn.ToolTip = RefWizardMenuText.CadastralButtonTip;
        if (_cleanToolbarBtn != null)
        {
            _cleanToolbarBtn.Content = RefWizardMenuText.CleanButton;
            _cleanToolbarBtn.ToolTip = RefWizardMenuText.CleanButtonTip;
        }
    }

    void RefreshRefWizardMenuText()
    {
        if (_refWizardMenuItem != null)
        {
            _refWizardMenuItem.Header = RefWizardMenuText.MenuNearbyHere;
            _refWizardMenuItem.ToolTip = RefWizardMenuText.MenuNearbyTip;
        }
        if (_miSurveyClean != null)
        {
            _miSurveyClean.Header = RefWizardMenuText.MenuSurveyClean;
            _miSurveyClean.ToolTip = RefWizardMenuText.MenuSurveyCleanTip;
        }
        if (_miDwgOverlay != null)
        {
            _miDwgOverlay.Header = RefWizardMenuText.MenuCadOverlay;
            _miDwgOverlay.ToolTip = RefWizardMenuText.MenuCadOverlayTip;
        }
        if (_miCadastralRoot != null)
        {
            _miCadastralRoot.Header = RefWizardMenuText.MenuCadastral;
            _miCadastralRoot.ToolTip = RefWizardMenuText.MenuCadastralTip;
        }
    }

    void UpdateCadastralButtonText()
    {
        if (_cadastralToolbarBtn == null) return;
        // `n` is the number of enabled layers, from 0 to 2. For example, with both on the label
        // becomes `CadastralButtonActive(2)`, and with none on it falls back to the plain label.
        int n = (_dmapsEnabled ? 1 : 0) + (_landsectEnabled ? 1 : 0);
        _cadastralToolbarBtn.Content = n > 0
            ? RefWizardMenuText.CadastralButtonActive(n)
            : RefWizardMenuText.CadastralButton;
    }

    // 地圖右鍵選單補上:資料清整、CAD 疊圖、地籍圖
    void EnsureCadastralAndCleanerContextMenu()
    {
        // If the map has no context menu yet, the method returns before setting the flag, so a
        // later call can still inject the items.
        if (_cadastralMenuInjected || Map?.ContextMenu is not { } cm) return;
        _cadastralMenuInjected = true;

        _miSurveyClean = new MenuItem
        {
            Header = RefWizardMenuText.MenuSurveyClean,
            ToolTip = RefWizardMenuText.MenuSurveyCleanTip
        };
        _miSurveyClean.Click += (_, _) => OpenSurveyCleanerWizard(_ctxWorld);

        _miDwgOverlay = new MenuItem
        {
            Header = RefWizardMenuText.MenuCadOverlay,
            ToolTip = RefWizardMenuText.MenuCadOverlayTip
        };
        _miDwgOverlay.Click += (_, _) => PickAndLoadCadOverlayWithGuide();

        // 「地籍圖」子選單
        _miCadastralRoot = BuildCadastralSubMenuItem();

        // 放在「附近參考點」項之後;沒有該項就附加到末尾
        int wizIdx = _refWizardMenuItem != null ? cm.Items.IndexOf(_refWizardMenuItem) : -1;
        // When the nearby-reference item sits at index i, the three new items take i+1, i+2 and
        // i+3 in order. Otherwise they are appended after a new separator.
        if (wizIdx >= 0)
        {
            cm.Items.Insert(wizIdx + 1, _miSurveyClean);
            cm.Items.Insert(wizIdx + 2, _miDwgOverlay);
            cm.Items.Insert(wizIdx + 3, _miCadastralRoot);
        }
        else
        {
            cm.Items.Add(new Separator());
            cm.Items.Add(_miSurveyClean);
            cm.Items.Add(_miDwgOverlay);
            cm.Items.Add(_miCadastralRoot);
        }
    }

    /// 工具列地籍圖按鈕的選單
    ContextMenu BuildCadastralContextMenu()
    {
        // The menu is filled now so it has items on first display, and again on every open so its
        // check marks follow changes made through the other cadastral menu.
        var cm = new ContextMenu();
        cm.Opened += (_, _) => PopulateCadastralMenuItems(cm.Items);
        PopulateCadastralMenuItems(cm.Items);
        return cm;
    }

    /// 地圖右鍵選單裡的「地籍圖」子選單
    MenuItem BuildCadastralSubMenuItem()
    {
        var root = new MenuItem
        {
            Header = RefWizardMenuText.MenuCadastral,
            ToolTip = RefWizardMenuText.MenuCadastralTip,
        };
        // `SubmenuOpened` rebuilds the items, so the submenu shows the current field values just
        // as the toolbar menu does.
        root.SubmenuOpened += (_, _) => PopulateCadastralMenuItems(root.Items);
        PopulateCadastralMenuItems(root.Items);
        return root;
    }

    /// 每次展開都重建:勾選狀態取自目前的欄位值。
    void PopulateCadastralMenuItems(ItemCollection items)
    {
        // Clearing first keeps the rebuilt menu from ending up with duplicate items.
        items.Clear();

        var miDmaps = new MenuItem { Header = RefWizardMenuText.MenuDmaps, IsCheckable = true, IsChecked = _dmapsEnabled };
        // A checkable `MenuItem` toggles `IsChecked` before `Click` is raised, so the handler
        // reads the new state.
        miDmaps.Click += (_, _) => { _dmapsEnabled = miDmaps.IsChecked; SyncCadastralBasemapOverlay(); };
        var miLandsect = new MenuItem { Header = RefWizardMenuText.MenuLandsect, IsCheckable = true, IsChecked = _landsectEnabled };
        miLandsect.Click += (_, _) => { _landsectEnabled = miLandsect.IsChecked; SyncCadastralBasemapOverlay(); };
        var miKillWhite = new MenuItem { Header = RefWizardMenuText.MenuKillWhite, IsCheckable = true, IsChecked = _cadastralTransparentWhite };
        // 透白與不透明度只更新既有圖層的樣式
        miKillWhite.Click += (_, _) => { _cadastralTransparentWhite = miKillWhite.IsChecked; UpdateCadastralLayerStyles(); };
        items.Add(miDmaps);
        items.Add(miLandsect);
        items.Add(new Separator());
        items.Add(miKillWhite);
        foreach (var (opacity, header) in new[]
        {
            (0.45, RefWizardMenuText.MenuOpacity45),
            (0.75, RefWizardMenuText.MenuOpacity75),
            (0.95, RefWizardMenuText.MenuOpacity95)
        })
        {
            // An item is checked when the current opacity is within 0.05 of its value, which
            // checks the 0.75 item by default. A click checks only the clicked item, and the other
            // marks are corrected when the menu is rebuilt on the next open.
            var mi = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = Math.Abs(_cadastralOpacity - opacity) < 0.05
            };
            // Gives the click handler this item's own value.
            double captured = opacity;
            mi.Click += (_, _) => { _cadastralOpacity = captured; UpdateCadastralLayerStyles(); };
            items.Add(mi);
        }

        // 有疊加圖層時提供一鍵全部關閉
        if (_dmapsEnabled || _landsectEnabled)
        {
            // The clear-all item appears only while at least one layer is on. It turns both off
            // and restores the plain basemap through `SyncCadastralBasemapOverlay`.
            items.Add(new Separator());
            var miOff = new MenuItem { Header = RefWizardMenuText.MenuClearCadastral };
            miOff.Click += (_, _) => { _dmapsEnabled = false; _landsectEnabled = false; SyncCadastralBasemapOverlay(); };
            items.Add(miOff);
        }
    }

    /// 就地更新兩個圖層的透白/不透明度,不重建圖層。
    void UpdateCadastralLayerStyles()
    {
        // A layer that has never been enabled is still null and is skipped.
        _dmapsLayer?.SetOverlayStyle(_cadastralOpacity, _cadastralTransparentWhite);
        _landsectLayer?.SetOverlayStyle(_cadastralOpacity, _cadastralTransparentWhite);
        Map?.InvalidateVisual();
    }

    /// 底層底圖取自現有的 CadastralOverlayBasemap,避免疊加層重複包裝。
    internal void SyncCadastralBasemapOverlay()
    {
        if (Map == null) return;

        // Unwrapping an existing overlay keeps the stack from nesting. Enabling DMAPS and then
        // LANDSECT wraps the same base twice rather than wrapping the first wrapper.
        ITileBasemap? baseLayer = Map.Basemap is CadastralOverlayBasemap overlay ? overlay.BaseLayer : Map.Basemap;

        UpdateCadastralButtonText();

        // With both layers off, the unwrapped base is put back, but only if the map currently
        // holds a wrapper.
        if (!_dmapsEnabled && !_landsectEnabled)
        {
            if (!ReferenceEquals(Map.Basemap, baseLayer)) Map.Basemap = baseLayer;
            Map.InvalidateVisual();
            return;
        }

        // Layers are created on first use and reused after that (`??=`). The style is reapplied
        // because it may have changed while the layer was out of the stack. The list order is
        // LANDSECT then DMAPS.
        var layers = new List<NlscBasemap>(2);
        if (_landsectEnabled)
        {
            _landsectLayer ??= new NlscBasemap("LANDSECT", TileCacheOverride, _cadastralOpacity, _cadastralTransparentWhite);
            _landsectLayer.SetOverlayStyle(_cadastralOpacity, _cadastralTransparentWhite);
            layers.Add(_landsectLayer);
        }
        if (_dmapsEnabled)
        {
            _dmapsLayer ??= new NlscBasemap("DMAPS", TileCacheOverride, _cadastralOpacity, _cadastralTransparentWhite);
            _dmapsLayer.SetOverlayStyle(_cadastralOpacity, _cadastralTransparentWhite);
            layers.Add(_dmapsLayer);
        }

        var stack = new CadastralOverlayBasemap(baseLayer, layers);
        Map.Basemap = stack;
        Map.InvalidateVisual();

        if (MapHover != null)
        {
            // With both layers on, the label reads LANDSECT's name, then `OverlayJoin`, then
            // DMAPS's name, following the list order above.
            string labels = string.Join(RefWizardMenuText.OverlayJoin,
                layers.Select(o => o.Layer == "DMAPS" ? RefWizardMenuText.OverlayNameDmaps : RefWizardMenuText.OverlayNameLandsect));
            MapHover.Text = RefWizardMenuText.OverlayApplied(labels, stack.AttributionText);
        }
    }

    // w:開窗處的世界座標。
    // initialSurveyFile:開窗後直接檢視的調查檔(由 DWG/DXF 疊圖流程帶入)。
    internal bool OpenSurveyCleanerWizard(Point w, string? initialSurveyFile = null)
    {
        // Moves the map's click marker to `w` and redraws, so the map shows the point the dialog
        // was opened for.
        Map.LastClick = w;
        Map.InvalidateVisual();

        // The dialog constructor reads `WorkingJson()`. JSON errors and the three listed exception
        // types become a status message and a false return, and any other exception propagates.
        RefWizardDialog dlg;
        try
        {
            dlg = new RefWizardDialog(w, WorkingJson()) { Owner = this };
        }
        catch (JsonException ex)
        {
            SetStatus(RefWizardMenuText.CleanerOpenFailed(OsErrorText.Describe(ex)), Theme.Danger);
            return false;
        }
        catch (Exception e) when (e is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            SetStatus(RefWizardMenuText.CleanerOpenFailed(OsErrorText.Describe(e)), Theme.Danger);
            return false;
        }
        // Runs once the dialog is loaded, so it scrolls to the cleaner section. The optional file
        // is inspected only if it still exists on disk.
        dlg.Loaded += (_, _) =>
        {
            dlg.ScrollToSurveyCleaner();
            if (!string.IsNullOrEmpty(initialSurveyFile) && File.Exists(initialSurveyFile))
                dlg.InspectSurveyFile(initialSurveyFile, null, null, out _);
        };
        LastRefWizard = dlg;
        // When `RefWizardHook` is set, it replaces `ShowDialog` and returns the accept decision
        // itself. The plan is applied only if the dialog was accepted and `Result` is not null.
        if ((RefWizardHook != null ? RefWizardHook(dlg) : dlg.ShowDialog() == true) && dlg.Result is { } plan)
            return ApplyRefWizard(plan);
        return false;
    }

    void PickAndLoadCadOverlayWithGuide()
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Title = RefWizardMenuText.CadOverlayOpenTitle,
            InitialDirectory = ProjectDir,
            Filter = RefWizardMenuText.CadOverlayOpenFilter
        };
        // A cancelled file dialog does nothing.
        if (UiFileDialogs.Show(ofd, this) != true) return;
        var info = DwgTransferGuide.InspectFile(ofd.FileName);
        // A DWG or binary DXF needs the external converter. If its path is unset or missing, the
        // file goes to the cleaner wizard's guide instead of being loaded as an overlay.
        if ((info.IsDwg || info.IsBinaryDxf) &&
            (info.OdaExePath == null || !File.Exists(info.OdaExePath)))
        {
            SetStatus(RefWizardMenuText.DwgGuideOpened(info.VersionCode, info.ReleaseName), Theme.Warning);
            OpenSurveyCleanerWizard(_ctxWorld, ofd.FileName);
            return;
        }
        AddOverlay(ofd.FileName);
    }

    /// w:開窗處的世界座標。
    internal bool OpenRefWizard(Point w)
    {
        // Same flow as `OpenSurveyCleanerWizard`, but without the `Loaded` hook and with
        // read-failure status text.
        Map.LastClick = w;
        Map.InvalidateVisual();
        RefWizardDialog dlg;
        try { dlg = new RefWizardDialog(w, WorkingJson()) { Owner = this }; }
        catch (JsonException ex)
        {
            SetStatus(RefWizardMenuText.RefDataReadFailed(OsErrorText.Describe(ex)), Theme.Danger);
            return false;
        }
        catch (Exception e) when (e is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            SetStatus(RefWizardMenuText.RefDataReadFailed(OsErrorText.Describe(e)), Theme.Danger);
            return false;
        }
        LastRefWizard = dlg;
        if ((RefWizardHook != null ? RefWizardHook(dlg) : dlg.ShowDialog() == true) && dlg.Result is { } plan)
            return ApplyRefWizard(plan);
        return false;
    }

    internal bool ApplyRefWizard(RefWizardDialog.Plan plan)
    {
        string text = Editor.Text;
        // Runs the already queued `_ops` plus the plan's ops against the current editor text as a
        // check only, and discards the result. If any op fails, nothing is reset or queued.
        if (!TryEdit(text, OpsArray(_ops.Concat(plan.Ops)), out string? result, out string? invalid))
        {
            SetStatus(RefWizardMenuText.WriteFailed(invalid), Theme.Danger);
            return false;
        }
        // The resets, the queued ops and the rebuild all happen inside one `BatchEdit` scope.
        using (BatchEdit(RefWizardMenuText.UndoStep))
        {
            // A parameter matches when its path equals a plan path or lies beneath it. For
            // example, plan path "a.b" matches "a.b" and "a.b.c" but not "a.bc". `ToList` fixes
            // the set before `Reset` changes `IsChanged`.
            foreach (var p in _allParams.Where(
                p => (p.IsChanged || p.HasInputError) && plan.Paths.Any(x => p.Path == x || p.Path.StartsWith(x + "."))).ToList())
                p.Reset();   // 先重置精靈要改的參數,再把精靈的 ops 排進佇列
            _ops.AddRange(plan.Ops);
            RebuildParams();
        }
        MarkInputsChanged();
        SetStatus(RefWizardMenuText.Applied(plan.Summary), Theme.Success);
        return true;
    }

    // ─── 報告頁面版面設定 ────────────────────────────────────────────────

    internal ReportLayout CurrentReportLayout()
    {
        // Parses only when the text differs by ordinal comparison from the last parsed text, and
        // otherwise returns the cached layout. With no `Editor`, an empty string is parsed. Parse
        // messages are discarded.
        string json = Editor == null ? "" : WorkingText();
        if (!string.Equals(json, _reportLayoutText, StringComparison.Ordinal))
        {
            _reportLayoutText = json;
            _reportLayout = ReportLayout.FromProject(json, out _);
        }
        return _reportLayout;
    }

    void EnsureReportLayoutChoices()
    {
        // Fills the choices once. A non-empty font box means this has already run.
        if (ReportFontBox == null || ReportFontBox.Items.Count > 0) return;
        foreach (var c in ReportFontChoices)
            ReportFontBox.Items.Add(new ComboBoxItem { Content = UiI18n.Pick(c.zh, c.en, c.ja), Tag = c.key });
        foreach (var c in ReportDateStyleChoices)
            ReportDateStyleBox.Items.Add(new ComboBoxItem { Content = UiI18n.Pick(c.zh, c.en, c.ja), Tag = c.key });
    }

    void RefreshReportLayoutChoiceTexts()
    {
        if (ReportFontBox == null || ReportDateStyleBox == null) return;

        // The previous flag value is restored rather than cleared, so a call made while another
        // sync is running does not end that sync's suppression early.
        bool saved = _reportLayoutSyncing;
        _reportLayoutSyncing = true;
        try
        {
            foreach (ComboBoxItem item in ReportFontBox.Items.OfType<ComboBoxItem>())
            {
                // Items are matched by their `Tag` key, so only the display text changes and the
                // current selection stays.
                foreach (var c in ReportFontChoices)
                    if (Equals(item.Tag, c.key))
                        item.Content = UiI18n.Pick(c.zh, c.en, c.ja);
            }
            foreach (ComboBoxItem item in ReportDateStyleBox.Items.OfType<ComboBoxItem>())
            {
                foreach (var c in ReportDateStyleChoices)
                    if (Equals(item.Tag, c.key))
                        item.Content = UiI18n.Pick(c.zh, c.en, c.ja);
            }
        }
        finally { _reportLayoutSyncing = saved; }

        if (Editor != null)
            UpdateReportDatePreview(CurrentReportLayout());
    }

    void SyncReportLayoutControls()
    {
        if (ReportFontBox == null) return;
        EnsureReportLayoutChoices();
        ReportLayout layout = CurrentReportLayout();

        // While the flag is set, `OnReportLayoutChoiceChanged` ignores the `SelectedItem` changes
        // below, so loading values does not write the layout back. A key with no match selects the
        // first item.
        _reportLayoutSyncing = true;
        try
        {
            ReportFontBox.SelectedItem = ReportFontBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == layout.Font) ?? ReportFontBox.Items[0];
            ReportDateStyleBox.SelectedItem = ReportDateStyleBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == layout.DateStyle) ?? ReportDateStyleBox.Items[0];
            ReportDateBox.Text = layout.Date;
            ReportPagePrefixBox.Text = layout.PagePrefix;
            // A missing page start leaves the box empty. Seal sizes use "0.##", so 3 shows as "3"
            // and 1.234 as "1.23".
            ReportPageStartBox.Text = layout.PageStart?.ToString(CultureInfo.InvariantCulture) ?? "";
            ReportSealWBox.Text = layout.SealWidthCm.ToString("0.##", CultureInfo.InvariantCulture);
            ReportSealHBox.Text = layout.SealHeightCm.ToString("0.##", CultureInfo.InvariantCulture);
            UpdateReportDatePreview(layout);
        }
        finally { _reportLayoutSyncing = false; }

        // The report preview is re-rendered only when the layout's font family differs from the
        // document's current one and there is markdown to render.
        if (ReportDocument is { } doc
            && !string.Equals(doc.FontFamily.Source, layout.FontFamily.Source, StringComparison.Ordinal)
            && _rawReportMarkdown.Length > 0)
            RefreshFilteredReportPreview();
    }

    void UpdateReportDatePreview(ReportLayout layout)
    {
        if (ReportDatePreview == null) return;
        // Uses the set date text, or today's date in the layout's format when none is set.
        string gregorian = layout.DateText.Length > 0 ? layout.DateText : layout.FormatDate(DateTime.Today);
        // In the English UI, a date containing Han characters is shown in an English form instead.
        if (UiI18n.IsEn && ContainsHanChar(gregorian))
        {
            ReportDatePreview.Text = EnglishReportDate(layout, out _);
            return;
        }
        ReportDatePreview.Text = layout.DateText.Length > 0
            ? "→ " + layout.DateText
            : ReportLayoutText.DatePreviewToday(gregorian);
    }

    static bool ContainsHanChar(string s)
    {
        // Checks CJK Extension A plus Unified Ideographs (U+3400–U+9FFF) and the Compatibility
        // Ideographs (U+F900–U+FAFF).
        foreach (char ch in s)
            if (ch is >= '\u3400' and <= '\u9fff' or >= '\uf900' and <= '\ufaff')
                return true;
        return false;
    }

    /// 英文介面的日期預覽:以 en-US 格式顯示西曆日期,印出的日期含民國年時附註。
    static string EnglishReportDate(ReportLayout layout, out string gregorian)
    {
        // When a date is set, `layout.Date` must parse as yyyy-MM-dd, otherwise `when` is null.
        // For example, "2024-03-05" later becomes "5 March 2024".
        DateTime? when = layout.DateText.Length > 0
            ? (DateTime.TryParseExact(layout.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var d) ? d : null)
            : DateTime.Today;
        if (when is not { } c)
        {
            gregorian = ReportLayoutText.CustomDateText;   // 無法解析的日期 → 以自訂日期字樣代表
            return layout.DateText.Length > 0
                ? ReportLayoutText.DatePreviewSetGregorian(gregorian, "")
                : ReportLayoutText.DatePreviewTodayGregorian(gregorian, "");
        }
        gregorian = c.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-US"));
        string printed = layout.DateText.Length > 0 ? layout.DateText : layout.FormatDate(c);
        // If the printed date uses the Minguo era, the note gives the year minus 1911. For
        // example, 2024 gives 113.
        string roc = printed.Contains("民國", StringComparison.Ordinal) || printed.Contains("民国", StringComparison.Ordinal)
            ? ReportLayoutText.RocPrintedNote(c.Year - 1911) : "";
        return layout.DateText.Length > 0
            ? ReportLayoutText.DatePreviewSetGregorian(gregorian, roc)
            : ReportLayoutText.DatePreviewTodayGregorian(gregorian, roc);
    }

    void OnReportLayoutChoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made in code during a sync, and changes that arrive before the
        // editor exists.
        if (_reportLayoutSyncing || Editor == null) return;
        ApplyReportLayoutFromControls();
    }

    void OnReportLayoutApply(object sender, RoutedEventArgs e) => ApplyReportLayoutFromControls();

    void OnReportLayoutKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter applies the layout. Marking it handled stops further Enter processing.
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        ApplyReportLayoutFromControls();
    }

    void OnReportDateToday(object sender, RoutedEventArgs e)
    {
        // Writes today's date as yyyy-MM-dd in the invariant culture, the same form
        // `EnglishReportDate` parses, then applies it.
        ReportDateBox.Text = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        ApplyReportLayoutFromControls();
    }
}
