/*
 * Handles a set of MainWindow actions: running native benchmark verification and opening its
 * report folder, turning selected photos into a Markdown location table, committing parameter
 * expressions, applying reference-value presets to one field or a whole soil group, and the
 * preflight "radar" scan of the editor text. EnsureRadarInitialized builds the radar once: the
 * capsule button, the drawer overlay, a 250 ms debounce timer fed by editor edits, and the run
 * hooks. Each scan tries the native preflight check first and falls back to a local scan.
 * ApplyRadarScanOutput then stores the result in _currentRadarDiags and _currentRadarWorkload and
 * redraws the badge and the drawer. Before a run, the guard rescans and shows a Yes/No dialog when
 * errors remain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using HydroStudio;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Async void event handler: the native verification runs on a pool thread, and every outcome,
    /// including failure, is reported through SetStatus rather than thrown.
    /// </summary>
    private async void OnVerifyBenchmarksReport(object sender, RoutedEventArgs e)
    {
        // With no saved project the report goes under My Documents; GetDirectoryName returns null
        // for a root path, which leaves projectDir empty and outDir as the relative "benchmarks".
        string projectDir = string.IsNullOrWhiteSpace(_projectPath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(_projectPath) ?? "";
        string outDir = Path.Combine(projectDir, "benchmarks");
        // Nothing runs unless the user confirms with OK; Cancel or closing the box leaves the
        // status untouched.
        if (UiMessageBox.Show(
                this,
                BenchmarkPhotoText.BenchmarkPrompt(outDir),
                BenchmarkPhotoText.BenchmarkCaption,
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return;
        }

        SetStatus(BenchmarkPhotoText.BenchmarkRunning, Theme.Warning);
        string json;
        try
        {
            // Task.Run keeps the native call off the UI thread; an exception it throws comes back
            // through the await into the catch below.
            json = await Task.Run(() => Native.VerifyBenchmarksJson(outDir, false));
        }
        catch (Exception ex)
        {
            SetStatus(BenchmarkPhotoText.BenchmarkFailed(OsErrorText.Describe(ex)), Theme.Danger);
            return;
        }

        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // Success needs "ok" to be the JSON literal true; a missing "ok", false, or any other type
        // takes the failure path, with "error" text or an empty string.
        if (!root.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True)
        {
            string err = root.TryGetProperty("error", out JsonElement errEl)
                ? errEl.GetString() ?? ""
                : "";
            SetStatus(BenchmarkPhotoText.BenchmarkFailed(err), Theme.Danger);
            return;
        }

        // On success the reply must carry all_passed and a summary with four integer counts;
        // GetProperty throws if any of them is absent.
        JsonElement summary = root.GetProperty("summary");
        bool allOk = root.GetProperty("all_passed").GetBoolean();
        SetStatus(
            BenchmarkPhotoText.BenchmarkDone(
                summary.GetProperty("total").GetInt32(),
                summary.GetProperty("passed").GetInt32(),
                summary.GetProperty("failed").GetInt32(),
                summary.GetProperty("errors").GetInt32(),
                outDir),
            allOk ? Theme.Success : Theme.Danger);

        try
        {
            // UseShellExecute lets the shell open the directory in the file browser instead of
            // trying to start it as a program.
            Process.Start(new ProcessStartInfo(outDir) { UseShellExecute = true });
        }
        catch
        {
            // Opening the report folder is best-effort.
        }
    }

    private void OnPhotoTable(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = BenchmarkPhotoText.PhotoFilter,
            Multiselect = true,
            Title = BenchmarkPhotoText.PhotoDialogTitle,
        };
        // Returns silently when the dialog is cancelled or no file was picked.
        if (UiFileDialogs.Show(dialog, this) != true || dialog.FileNames.Length == 0)
        {
            return;
        }

        // The native side receives a JSON array of full paths, e.g. ["C:\\a.jpg","C:\\b.jpg"].
        string request =
            JsonSerializer.Serialize(dialog.FileNames);
        JsonDocument doc;
        try
        {
            // Unlike the benchmark handler, this runs synchronously on the UI thread; parsing sits
            // inside the try, so an unparsable reply is reported the same way as a native
            // exception.
            doc = JsonDocument.Parse(Native.PhotoTableJson(request));
        }
        catch (Exception ex)
        {
            SetStatus(BenchmarkPhotoText.PhotoReadFailed(OsErrorText.Describe(ex)), Theme.Danger);
            return;
        }

        // The using block takes over disposal of the document parsed in the try, so it lives until
        // the text is built.
        using (doc)
        {
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True)
            {
                string err = root.TryGetProperty("error", out JsonElement errEl)
                    ? errEl.GetString() ?? ""
                    : "";
                SetStatus(BenchmarkPhotoText.PhotoReadFailed(err), Theme.Danger);
                return;
            }

            var sb = new StringBuilder();
            sb.Append("## 現勘照片定位表\n\n");
            sb.Append(root.GetProperty("markdown").GetString());

            JsonElement groups = root.GetProperty("groups");
            JsonElement rows = root.GetProperty("rows");
            // Each group is an array of zero-based row indices. They are shown as 1-based numbers
            // with the file name taken from rows, e.g. group [0,2] prints "編號 1（a.jpg） → 編號
            // 3（c.jpg）".
            if (groups.GetArrayLength() > 0)
            {
                sb.Append("\n### 同一拍攝點位之照片\n\n");
                sb.Append("平面距離 5 m 內且拍攝方位差 15° 內者歸為一組，依拍攝時間排序；");
                sb.Append("為依定位資料之機械式歸組，須人工覆核。\n\n");
                foreach (JsonElement group in groups.EnumerateArray())
                {
                    string[] members = group.EnumerateArray()
                        .Select(i => $"編號 {i.GetInt32() + 1}（{Path.GetFileName(rows[i.GetInt32()].GetProperty("file").GetString())}）")
                        .ToArray();
                    sb.Append("- ").Append(string.Join(" → ", members)).Append('\n');
                }
            }

            // Each skipped entry must have a "file" and an "error" string; only the file name part
            // of the path is shown.
            JsonElement skipped = root.GetProperty("skipped");
            if (skipped.GetArrayLength() > 0)
            {
                sb.Append("\n### 未能讀取之檔案\n\n");
                foreach (JsonElement item in skipped.EnumerateArray())
                {
                    sb.Append("- ")
                        .Append(Path.GetFileName(item.GetProperty("file").GetString()))
                        .Append("：")
                        .Append(item.GetProperty("error").GetString())
                        .Append("\n");
                }
            }

            // A row counts as located only when gps.lat_deg is a JSON number. For example, 3 rows
            // with one lat_deg null give located = 2, and the status uses the warning colour only
            // when no row is located.
            int located = rows.EnumerateArray()
                .Count(x => x.GetProperty("gps").GetProperty("lat_deg").ValueKind == JsonValueKind.Number);
            SetStatus(
                BenchmarkPhotoText.PhotoDone(rows.GetArrayLength(), located, skipped.GetArrayLength()),
                located > 0 ? Theme.Success : Theme.Warning);
            ShowTextWindow(this, BenchmarkPhotoText.PhotoWindowTitle, sb.ToString(), "photos.md");
        }
    }

    /// <summary>
    /// Commits the typed expression when the box loses focus; the changed-text indicator refreshes
    /// only when CommitExpression returns true.
    /// </summary>
    private void OnParamNumberLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb || tb.DataContext is not ParamItem item)
        {
            return;
        }

        if (item.CommitExpression())
        {
            UpdateChangedText();
        }
    }

    private void OnParamNumberKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox tb || tb.DataContext is not ParamItem item)
        {
            return;
        }

        // Pushes the box text into the bound ParamItem now, before committing, rather than waiting
        // for the binding's own update trigger; otherwise CommitExpression could see stale text.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (item.CommitExpression())
        {
            // The caret is placed at the end of the text so the user can keep typing after the
            // commit.
            tb.CaretIndex = tb.Text.Length;
            UpdateChangedText();
            if (!item.HasInputError && item.Number is { } value)
            {
                // Read from Number (canonical SI) rather than Text: Text keeps the raw user
                // expression and can carry a unit suffix (e.g. "0.05 m" in a typed table).
                double displayed = UiUnits.FromSi(value, item.Unit, false);
                // Status reports the value converted from SI back into the field's display unit,
                // with DisplayUnit as its label.
                string unit = item.DisplayUnit;
                SetStatus(QuickRefText.ExpressionApplied(item.LabelNoUnit, displayed, unit), Theme.Success);
            }
        }

        // Every Enter on a parameter box is marked handled, even when the commit fails, so the key
        // does not travel further up the tree.
        e.Handled = true;
    }

    // ----- Reference-value menu: tool-constrained presets with their source -----

    private void OnQuickRefClick(object sender, RoutedEventArgs e)
    {
        // Opens a context menu of reference values for the clicked field; fields with no matching
        // QuickRefCatalog category get no menu.
        if (sender is not FrameworkElement element || element.DataContext is not ParamItem item)
        {
            return;
        }

        var category = QuickRefCatalog.Resolve(item.Path, item.Unit, item.IsInteger);
        if (category == null)
        {
            return;
        }

        var menu = new ContextMenu { PlacementTarget = element, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // The disabled first entry works only as a caption and cannot be clicked.
        var header = new MenuItem
        {
            // The source line only: the bar's label already names this field, so repeating
            // it would just eat horizontal room the long citations need.
            Header = "📖 " + category.Title + " — " + category.SourceCitation,
            IsEnabled = false,
            FontWeight = FontWeights.SemiBold,
        };
        menu.Items.Add(header);
        menu.Items.Add(new Separator());

        // Group application is offered only for soil-preset categories and only when at least two
        // sibling fields are found; with fewer, each option applies to this field alone.
        var soilGroup = category.IsSoilPreset ? FindSoilGroupSiblings(item) : null;
        bool canApplyGroup = soilGroup is { Count: >= 2 };

        for (int i = 0; i < category.Options.Count; i++)
        {
            // The for-loop variable is a single variable shared by every iteration, so each click
            // lambda captures its own copy in idx.
            int idx = i;
            QuickRefOption option = category.Options[i];
            double display = UiUnits.FromSi(option.Value, item.Unit, false);
            string unit = item.DisplayUnit;
            // Option values are converted to display units and printed invariantly with at most
            // four decimals, e.g. 0.123456 → "0.1235" and 18.5 → "18.5".
            string valueText = display.ToString("0.####", CultureInfo.InvariantCulture)
                               + (unit.Length > 0 ? " " + unit : "");
            var menuItem = new MenuItem
            {
                Header = option.Label + "  →  " + valueText,
                ToolTip = QuickRefText.OptionTip(option.Note, category.SourceCitation),
            };
            // In group mode the option becomes a submenu with the whole-group entry first and the
            // single-field entry second; the parent item has no click handler of its own.
            if (canApplyGroup)
            {
                var singleItem = new MenuItem { Header = QuickRefText.ApplyThisFieldOnly(item.LabelNoUnit, valueText) };
                singleItem.Click += (_, _) => ApplyQuickRef(item, idx);
                var groupItem = new MenuItem
                {
                    Header = QuickRefText.ApplyWholeSoilGroup(soilGroup.Count),
                    FontWeight = FontWeights.SemiBold,
                };
                groupItem.Click += (_, _) => ApplyQuickRef(item, idx, applyGroup: true);
                menuItem.Items.Add(groupItem);
                menuItem.Items.Add(singleItem);
            }
            else
            {
                menuItem.Click += (_, _) => ApplyQuickRef(item, idx);
            }
            menu.Items.Add(menuItem);
        }

        menu.IsOpen = true;
    }

    // PURE (no dialog): applies one reference option to this field, with one undo step.
    // When applyGroup is set and the row belongs to a soil preset, the sibling
    // c/phi/gamma fields are stamped from the same option as well. Returns false when
    // the path is unknown or the index is out of range.
    internal bool ApplyQuickRef(ParamItem item, int optionIndex, bool applyGroup = false)
    {
        // Resolves the category again from the item, so optionIndex indexes the same option list
        // the menu was built from.
        var category = QuickRefCatalog.Resolve(item.Path, item.Unit, item.IsInteger);
        if (category == null || optionIndex < 0 || optionIndex >= category.Options.Count)
        {
            return false;
        }

        QuickRefOption option = category.Options[optionIndex];
        // Every Number assignment stays inside one BatchEdit, so a whole-group change undoes as
        // one step.
        using (BatchEdit(QuickRefText.UndoLabel(option.Label)))
        {
            // Group mode needs option.SoilGroup; without it the option falls back to setting this
            // field alone. In group mode the clicked field changes only if it is itself one of the
            // siblings with a key in SoilGroup.
            if (applyGroup && category.IsSoilPreset && option.SoilGroup != null)
            {
                // Re-discover siblings here so a stale snapshot can never disagree with
                // what the user is looking at.
                foreach ((string param, ParamItem sibling) in FindSoilGroupSiblings(item))
                {
                    // Siblings whose key is missing from SoilGroup keep their value. Several
                    // fields mapped to the same key (e.g. gamma and b_gamma) all receive that
                    // key's value.
                    if (option.SoilGroup.TryGetValue(param, out double groupValue))
                    {
                        sibling.Number = groupValue;
                    }
                }
            }
            else
            {
                item.Number = option.Value;
            }
        }
        UpdateChangedText();

        // The status always shows option.Value in display units, even when a group was stamped.
        double display = UiUnits.FromSi(option.Value, item.Unit, false);
        string unit = item.DisplayUnit;
        SetStatus(
            QuickRefText.Applied(
                option.Label,
                applyGroup && category.IsSoilPreset,
                display,
                unit,
                category.SourceCitation),
            Theme.Success);
        return true;
    }

    /// <summary>
    /// Same category within the same TOML table (excluding list items such as layers.0).
    /// </summary>
    private List<(string Param, ParamItem Item)> FindSoilGroupSiblings(ParamItem seed)
    {
        // Siblings share the seed's table prefix. A seed "soil.phi" gives the prefix "soil.",
        // which matches "soil.c" but not "soil.layers.0.c", because that leaf still contains a
        // dot. The seed itself is included when its name matches.
        var result = new List<(string, ParamItem)>();
        int dot = seed.Path.LastIndexOf('.');
        // A path with no dot, or one whose only dot is at the start, has no table and yields an
        // empty list.
        if (dot <= 0)
        {
            return result;
        }

        string prefix = seed.Path[..(dot + 1)];
        foreach (ParamItem candidate in _allParams)
        {
            if (candidate.Kind != ParamKind.Number || !candidate.Path.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            string leaf = candidate.Path[prefix.Length..];
            if (leaf.Contains('.'))
            {
                continue;
            }

            // Leaf names are compared in lower case and folded into the four keys that option
            // SoilGroup maps use: gamma, gamma_sat, c and phi. Numeric fields with any other leaf
            // name are ignored.
            string name = leaf.ToLowerInvariant();
            if (name is "gamma" or "gamma_t" or "gamma_soil" or "backfill_gamma" or "b_gamma" or "passive_gamma")
            {
                result.Add(("gamma", candidate));
            }
            else if (name is "gamma_sat" or "gsat")
            {
                result.Add(("gamma_sat", candidate));
            }
            else if (name is "c" or "c_kpa" or "b_c_kpa" or "cohesion" or "c_eff" or "cs")
            {
                result.Add(("c", candidate));
            }
            else if (name is "phi" or "phi_deg" or "phi_eff" or "b_phi_deg" or "passive_phi"
                     or "friction_angle" or "phis" or "backfill_phi")
            {
                result.Add(("phi", candidate));
            }
        }

        return result;
    }

    // ----- Radar methods -----

    private List<PreflightDiagDto> _currentRadarDiags = new();
    private PreflightWorkloadDto _currentRadarWorkload = new();
    /// <summary>The UI language the radar texts were last drawn in.</summary>
    private string _radarUiLanguage = "";

    public IReadOnlyList<PreflightDiagDto> CurrentRadarDiagnostics => _currentRadarDiags;
    public PreflightWorkloadDto CurrentRadarWorkload => _currentRadarWorkload;

    /// <summary>
    /// Shows a stored envelope without scanning. Blank input and invalid JSON are ignored, and
    /// missing diagnostics or workload become empty objects. Unlike the native scan path, the
    /// envelope's Ok flag is not checked here.
    /// </summary>
    public void LoadRadarFromEnvelopeJson(string? envelopeJson)
    {
        if (string.IsNullOrWhiteSpace(envelopeJson))
        {
            return;
        }
        EnsureRadarInitialized();
        try
        {
            var env = JsonSerializer.Deserialize<PreflightEnvelopeDto>(envelopeJson);
            if (env == null) return;
            ApplyRadarScanOutput(
                env.Diagnostics ?? new List<PreflightDiagDto>(),
                env.Workload ?? new PreflightWorkloadDto());
        }
        catch (JsonException)
        {
            // ignore invalid envelope
        }
    }

    internal void EnsureRadarInitializedAndScheduleScan()
    {
        EnsureRadarInitialized();
        ScheduleRadarScan();
    }

    /// <summary>
    /// Runs its body at most once. If RadarBadgeHost or PageHost is still null it returns without
    /// setting the flag, so a later call can finish the setup.
    /// </summary>
    private void EnsureRadarInitialized()
    {
        if (_radarInitialized || RadarBadgeHost == null || PageHost == null) return;
        _radarInitialized = true;

        _radarCapsuleButton = new Button
        {
            Content = RadarText.CapsuleIdle,
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
            ToolTip = RadarText.CapsuleTip
        };
        _radarCapsuleButton.Click += (_, _) => ToggleRadarDrawer();
        _radarUiLanguage = UiI18n.CurrentLanguage;
        // Detects a UI language switch by comparing the stored language on each layout pass of the
        // button; the texts are redrawn only when the language actually differs.
        _radarCapsuleButton.LayoutUpdated += (_, _) =>
        {
            if (string.Equals(_radarUiLanguage, UiI18n.CurrentLanguage, StringComparison.Ordinal))
            {
                return;
            }
            _radarUiLanguage = UiI18n.CurrentLanguage;
            RefreshRadarLanguage();
        };

        SetRadarBadge(_radarCapsuleButton);

        // The drawer starts hidden and covers rows 0–1 and columns 0–2 of PageHost; a ZIndex of 90
        // lays it over the page content.
        _radarDrawer = new RadarPanelControl
        {
            Visibility = Visibility.Collapsed
        };
        _radarDrawer.NavigateRequested += d => NavigateToRadarDiagnostic(d);
        _radarDrawer.QuickFixRequested += d => ExecuteRadarQuickFix(d);
        _radarDrawer.RescanRequested += () => RunRadarScanNow();
        _radarDrawer.CloseRequested += () => _radarDrawer.Visibility = Visibility.Collapsed;
        Grid.SetRow(_radarDrawer, 0);
        Grid.SetRowSpan(_radarDrawer, 2);
        Grid.SetColumn(_radarDrawer, 0);
        Grid.SetColumnSpan(_radarDrawer, 3);
        Panel.SetZIndex(_radarDrawer, 90);
        PageHost.Children.Add(_radarDrawer);

        // Debounce: each ScheduleRadarScan restarts the timer, so a scan runs 250 ms after the
        // last edit. The Tick handler stops the timer first so it fires only once per burst.
        _radarDebounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _radarDebounceTimer.Tick += (_, _) =>
        {
            _radarDebounceTimer.Stop();
            RunRadarScanNow();
        };
        if (Editor != null)
        {
            Editor.TextChanged += (_, _) => ScheduleRadarScan();
        }

        // Both run hooks are attached only here, during the one-time setup.
        CommandManager.AddPreviewExecutedHandler(this, OnPreviewRunCommandForRadar);
        if (RunButton != null)
        {
            RunButton.PreviewMouseLeftButtonDown += OnRunButtonPreviewClickForRadar;
        }
    }

    public void ToggleRadarDrawer(bool? forceOpen = null)
    {
        EnsureRadarInitialized();
        if (_radarDrawer == null) return;

        // A null forceOpen toggles the drawer, while true or false forces the state; opening
        // always rescans first, so the drawer never shows stale results.
        bool open = forceOpen ?? _radarDrawer.Visibility != Visibility.Visible;
        if (open)
        {
            RunRadarScanNow();
        }
        _radarDrawer.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ScheduleRadarScan()
    {
        // Does nothing before initialization. Stop followed by Start restarts the full 250 ms
        // interval.
        if (!_radarInitialized || _radarDebounceTimer == null) return;
        _radarDebounceTimer.Stop();
        _radarDebounceTimer.Start();
    }

    internal void RunRadarScanNow()
    {
        EnsureRadarInitialized();
        // An empty editor clears the stored results and hides the whole badge host instead of
        // showing an all-clear badge.
        if (Editor == null || string.IsNullOrWhiteSpace(Editor.Text))
        {
            ApplyRadarScanOutput(new List<PreflightDiagDto>(), new PreflightWorkloadDto());
            if (RadarBadgeHost != null) RadarBadgeHost.Visibility = Visibility.Collapsed;
            return;
        }

        string text = WorkingText();
        // Prefers the native preflight result; any native failure falls through to the local scan
        // of the effective JSON.
        if (TryRunNativeRadarScan(text, ProjectDir, out var nativeDiags, out var nativeWorkload))
        {
            ApplyRadarScanOutput(nativeDiags, nativeWorkload);
            return;
        }

        JsonNode json = EffectiveJson();
        var fallback = ScanProjectRadarLocally(json, ProjectDir, text);
        var diags = fallback.diags;
        var perfSummary = fallback.workload;

        ApplyRadarScanOutput(diags, perfSummary);
    }

    /// <summary>
    /// Returns false for any exception, a blank reply, a null envelope or Ok false; in those cases
    /// both out values are left as fresh empty objects.
    /// </summary>
    private static bool TryRunNativeRadarScan(string tomlText, string baseDir, out List<PreflightDiagDto> diags, out PreflightWorkloadDto workload)
    {
        diags = new List<PreflightDiagDto>();
        workload = new PreflightWorkloadDto();
        try
        {
            string resultJson = Native.PreflightCheck(tomlText, baseDir);
            if (string.IsNullOrWhiteSpace(resultJson))
            {
                return false;
            }
            var env = JsonSerializer.Deserialize<PreflightEnvelopeDto>(resultJson);
            if (env == null || !env.Ok)
            {
                return false;
            }
            diags = env.Diagnostics ?? new List<PreflightDiagDto>();
            workload = env.Workload ?? new PreflightWorkloadDto();
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    public void SetRadarBadge(int errorCount, int warningCount)
    {
        EnsureRadarInitialized();
        if (_radarCapsuleButton == null) return;

        // The counts are cached so RefreshRadarLanguage can redraw the badge text in a new
        // language without rescanning.
        _radarBadgeCounts = (errorCount, warningCount);
        ApplyRadarBadgeContent(errorCount, warningCount);
        SetRadarBadge(_radarCapsuleButton);
    }

    internal void RefreshRadarLanguage()
    {
        if (_radarCapsuleButton == null) return;
        _radarCapsuleButton.ToolTip = RadarText.CapsuleTip;
        // With no counts cached yet, the idle capsule text is restored instead.
        if (_radarBadgeCounts is (var e, var w))
        {
            ApplyRadarBadgeContent(e, w);
        }
        else
        {
            _radarCapsuleButton.Content = RadarText.CapsuleIdle;
        }
        _radarDrawer?.ApplyLanguage();
        ScheduleRadarScan();
    }

    /// <summary>
    /// Chooses one of three badge states: errors, with or without warnings; warnings only; or all
    /// clear. For example, 2 errors and 3 warnings show BadgeErrorsAndWarnings(2, 3) in the error
    /// colours.
    /// </summary>
    private void ApplyRadarBadgeContent(int errorCount, int warningCount)
    {
        if (_radarCapsuleButton == null) return;
        if (errorCount > 0)
        {
            _radarCapsuleButton.Content = warningCount > 0
                ? RadarText.BadgeErrorsAndWarnings(errorCount, warningCount)
                : RadarText.BadgeErrors(errorCount);
            _radarCapsuleButton.Background = new SolidColorBrush(Color.FromRgb(198, 40, 40));
            _radarCapsuleButton.Foreground = Brushes.White;
            _radarCapsuleButton.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 138, 128));
        }
        else if (warningCount > 0)
        {
            _radarCapsuleButton.Content = RadarText.BadgeWarnings(warningCount);
            _radarCapsuleButton.Background = new SolidColorBrush(Color.FromRgb(239, 108, 0));
            _radarCapsuleButton.Foreground = Brushes.White;
            _radarCapsuleButton.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 209, 128));
        }
        else
        {
            _radarCapsuleButton.Content = RadarText.BadgeAllClear;
            _radarCapsuleButton.Background = new SolidColorBrush(Color.FromArgb(56, 105, 240, 174));
            _radarCapsuleButton.Foreground = Brushes.White;
            _radarCapsuleButton.BorderBrush = new SolidColorBrush(Color.FromArgb(140, 185, 246, 202));
        }
    }

    private void ApplyRadarScanOutput(List<PreflightDiagDto> diags, PreflightWorkloadDto workload)
    {
        _currentRadarDiags = diags;
        _currentRadarWorkload = workload;

        // The drawer is bound even when the capsule button does not exist yet.
        _radarDrawer?.BindResult(_currentRadarDiags, _currentRadarWorkload);

        if (_radarCapsuleButton == null) return;
        if (string.IsNullOrWhiteSpace(Editor?.Text))
        {
            SetRadarBadge(null);
            return;
        }

        int errorCount = _currentRadarDiags.Count(d => d.IsError);
        // Every diagnostic that is not an error counts as a warning, e.g. 5 diagnostics with 2
        // errors give 3 warnings.
        int warningCount = _currentRadarDiags.Count - errorCount;

        SetRadarBadge(errorCount, warningCount);
    }

    private bool ShouldInterceptBeforeRun()
    {
        // The guard is skipped for one bypassed run, while a run is in progress, and whenever a
        // self-test, UX-test or snapshot directory is set.
        if (_bypassRadarRunGuardOnce || _running) return false;
        if (_selftestDir != null || _uxTestDir != null || _snapshotDir != null) return false;
        return EvaluateRadarRunGuard();
    }

    internal bool EvaluateRadarRunGuard()
    {
        if (string.IsNullOrWhiteSpace(Editor?.Text)) return false;
        // Always rescans first, so the decision never rests on a debounced scan that has not fired
        // yet.
        RunRadarScanNow();
        var errors = _currentRadarDiags.Where(d => d.IsError).ToList();
        if (errors.Count == 0) return false;

        // Before asking, the drawer is opened and the view moved to the first error, so the dialog
        // appears with that error in sight.
        ToggleRadarDrawer(true);
        var firstError = errors.First();
        NavigateToRadarDiagnostic(firstError);

        // At most four errors are listed, followed by a count of the rest; 6 errors list 4 lines
        // plus GuardMore(2).
        string errorLines = string.Join("\n", errors.Where(d => d.IsError).Take(4).Select(d => RadarText.GuardLine(d.DisplayTitle, d.DisplayMessage)));
        string more = errors.Count > 4 ? RadarText.GuardMore(errors.Count - 4) : string.Empty;

        var answer = UiMessageBox.Show(
            this,
            RadarText.GuardMessage(errors.Count, errorLines, more),
            RadarText.GuardTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Returns true only when errors exist and the user answers Yes; blank text, no errors, or
        // No all give false.
        return answer == MessageBoxResult.Yes;
    }
}
