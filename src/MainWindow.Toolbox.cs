/*
 * Runs the selected toolbox calculation through EngineService.RunTool and renders its output as a
 * stack of cards in the tool result panel. ToolCompute gathers SI inputs, records the input JSON,
 * and sends any failure to ShowToolError, which clears the cached output and disables Copy and
 * Apply. On success it caches the output DTO, the raw output and the plain text, updates the
 * sketch, and hands off to AfterToolComputeForWall. It then builds the status line, a results or
 * checks card with a verdict badge, extra tables, the calculation steps, and notes with their
 * basis. CopyToolText later reads the cached plain text that this run stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using HydroStudio.Contracts;
using HydroStudio.Services;

namespace HydroStudio;

public partial class MainWindow
{
    internal void ToolCompute()
    {
        // Returns silently if no tool is selected or the result and status controls are missing,
        // so nothing is cleared or rendered.
        if (_tool == null || _toolResult == null || _toolStatus == null) return;
        // The timer is stopped before any early return below, so it is halted even when the inputs
        // turn out to be invalid.
        _toolTimer?.Stop();

        // Field hints are refreshed for every input before validation, so a bad field shows its
        // hint even when the run stops at uiError.
        foreach (string key in _toolInputs.Keys) UpdateToolFieldHint(key);

        // Returns the SI value map that the sketch uses and fills inputObj for the engine; a
        // non-null uiError means the inputs cannot be sent.
        var inputs = CollectCurrentSiInputs(out JsonObject inputObj, out string uiError);
        // Recorded before the error checks, so even a rejected input set becomes the last
        // calculated input.
        _toolLastCalcInputJson = inputObj.ToJsonString();
        SyncToolMarketControls();

        // Old cards are removed first; both the error path and the success path then append fresh
        // content.
        _toolResult.Children.Clear();
        if (uiError != null)
        {
            ShowToolError(uiError);
            // The sketch is still redrawn from the inputs alone, with no output, so it follows
            // what the user typed.
            _toolSketch?.UpdateSketch(_tool.Name, _tool.Title, inputs);
            return;
        }

        JsonElement? output;
        ToolRunEnvelope env;
        try
        {
            (env, output) = EngineService.RunTool(_tool.Name, inputObj.ToJsonString());
        }
        catch (Exception ex)
        {
            ShowToolError(ToolboxText.EngineError(ex.Message));
            _toolSketch?.UpdateSketch(_tool.Name, _tool.Title, inputs); return;
        }
        // Covers both an engine-reported failure and a success envelope that carries no output
        // DTO.
        if (!env.Ok || env.Output == null)
        {
            ShowToolError(env.FormatError(UiI18n.Pick("無法計算", "Calculation failed", "計算できません")));
            _toolSketch?.UpdateSketch(_tool.Name, _tool.Title, inputs);
            return;
        }

        _toolError = null;
        var t = env.Output;
        _toolOutputDto = t;
        _toolOut = output;
        _toolPlain = env.Plain ?? "";
        _toolSketch?.UpdateSketch(_tool.Name, _tool.Title, inputs, output);
        // Applied after UpdateSketch, so a scene object from the engine is layered on top of the
        // default sketch; any non-object value is ignored.
        if (env.Sketch is JsonElement sc && sc.ValueKind == JsonValueKind.Object)
            _toolSketch?.UpdateFromSceneJson(sc);
        AfterToolComputeForWall(inputObj.ToJsonString(), t, env.Sketch, inputs);

        var checks = t.Checks;
        // Condition-type checks carry no pass or fail verdict, so they are left out of the counts.
        // For example, three checks that are all conditions leave convertible empty, which makes
        // anyPass true and gives a "◆" status in Ink.
        var convertible = checks.Where(c => !c.IsCondition).ToList();
        int fail = convertible.Count(c => c.IsFail), undet = convertible.Count(c => c.IsUndetermined);
        bool anyPass = checks.Count > 0 && convertible.Count == 0;
        string summary = ToolSummaryText(t, convertible);
        // Status icons and colours: no checks gives "✓ complete"; every check a condition gives
        // "◆"/Ink; no fails and no undetermined gives "✓"/Success; any fail gives "▲"/Danger;
        // otherwise "◇"/Warning. For example, fail=0 and undet=2 yields "◇" in Warning.
        _toolStatus.Text = checks.Count == 0 ? UiI18n.Pick("✓ 計算完成", "✓ Calculation complete", "✓ 計算完了")
            : anyPass ? "◆ " + summary
            : (fail == 0 && undet == 0 ? "✓ " : fail > 0 ? "▲ " : "◇ ") + summary;
        _toolStatus.Foreground = anyPass ? Theme.Ink
            : fail == 0 && undet == 0 ? Theme.Success : fail > 0 ? Theme.Danger : Theme.Warning;
        _toolCopy.IsEnabled = true;
        bool didApply = t.Apply.Count > 0;
        bool canElement = CanCreateProjectElement(_tool.Name, out string outName, out _);
        bool hasProject = !string.IsNullOrWhiteSpace(Editor?.Text);
        // Apply needs non-blank editor text plus either apply entries in the output or a project
        // element this tool can create.
        _toolApply.IsEnabled = hasProject && (didApply || canElement);
        // Tooltip precedence: missing project first, then element creation, then overwriting
        // existing values, then nothing to apply.
        _toolApply.ToolTip = !hasProject ? ToolboxText.ApplyTipNoProject
            : canElement ? ToolboxText.ApplyTipCreate(outName)
            : didApply ? ToolboxText.ApplyTipOverwrite : ToolboxText.ApplyTipNone;

        var vals = t.Values;
        // The verdict badge sits in the header of the first card: the results grid when there are
        // values, otherwise the checks table. When there are neither, it is not shown at all.
        Border hero = BuildVerdictBadge(t);
        if (vals.Count > 0)
        {
            var heroGrid = new Grid();
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 104 });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 118 });
            int hr = 0;
            foreach (var v in vals)
            {
                heroGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Every row except the last gets a bottom rule. With three values, rows 0 and 1
                // are ruled and row 2 is not.
                var rowBg = new Border { BorderThickness = new Thickness(0, 0, 0, hr < vals.Count - 1 ? 1 : 0),
                    Padding = new Thickness(4, 5, 4, 5) };
                // Odd rows get the alternate surface brush, which bands the table.
                if (hr % 2 == 1) rowBg.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
                rowBg.SetResourceReference(Border.BorderBrushProperty, "Line");
                // The background border spans both columns and is added before the texts, so the
                // label and value draw on top of it.
                Grid.SetRow(rowBg, hr); Grid.SetColumnSpan(rowBg, 2); heroGrid.Children.Add(rowBg);

                var lab = new TextBlock { Text = v.Label, Margin = new Thickness(4, 5, 12, 5),
                    VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                // The unit is appended with a space only when present, so "12.5" with "kN" becomes
                // "12.5 kN" and a unitless value stays bare.
                string valueText = v.Value + (string.IsNullOrEmpty(v.Unit) ? "" : " " + v.Unit);
                var val = new TextBlock { Text = valueText,
                    FontFamily = (FontFamily)FindResource("MonoFont"), FontWeight = FontWeights.SemiBold, FontSize = 13.5,
                    Margin = new Thickness(6, 5, 4, 5), VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = TextAlignment.Right,
                    TextWrapping = TextWrapping.NoWrap, ToolTip = v.Label + "：" + valueText };
                Grid.SetRow(lab, hr); Grid.SetColumn(lab, 0);
                Grid.SetRow(val, hr); Grid.SetColumn(val, 1);
                heroGrid.Children.Add(lab); heroGrid.Children.Add(val);
                hr++;
            }
            AddToolCard(UiI18n.Pick("計算結果", "Results", "計算結果"), heroGrid, hero);
        }
        else if (checks.Count > 0)
        {
            AddToolCard(UiI18n.Pick("規範檢核明細", "Code Checks", "基準照査明細"),
                ToolGrid(ToolboxText.CheckTableHeaders, checks.Select(CheckRowCells).ToList(), isCheckTable: true),
                hero);
        }

        // When values took the first card, the checks appear as a second card without the badge.
        // This avoids showing the checks table twice when there are no values.
        if (checks.Count > 0 && vals.Count > 0)
        {
            AddToolCard(UiI18n.Pick("規範檢核明細", "Code Checks", "基準照査明細"),
                ToolGrid(ToolboxText.CheckTableHeaders, checks.Select(CheckRowCells).ToList(), isCheckTable: true));
        }

        // Engine tables go through the generic path (isCheckTable false), so column alignment is
        // guessed from cell contents.
        foreach (var tb in t.Tables)
            AddToolCard(tb.Title, ToolGrid(tb.Columns.ToArray(), tb.Rows.Select(row => row.ToArray()).ToList(), false));

        if (t.Text.Count > 0)
        {
            var steps = new TextBox
            {
                Text = string.Join(Environment.NewLine, t.Text),
                IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 12.5,
                BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(2)
            };
            AddToolCard(UiI18n.Pick("計算式展開", "Calculation Steps", "計算式の展開"), steps);
        }
        // The notes card is always added, because the basis line is appended even when there are
        // no notes.
        var notes = new StackPanel();
        foreach (string n in t.Notes)
            notes.Children.Add(new TextBlock { Text = "・" + n, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
        notes.Children.Add(new TextBlock { Text = ToolboxText.BasisLine(t.Basis), Style = (Style)FindResource("Caption"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, notes.Children.Count > 0 ? 6 : 0, 0, 0) });
        AddToolCard(UiI18n.Pick("註記與依據", "Notes & Basis", "注記・根拠基準"), notes);
    }

    /// <summary>
    /// Clears every cached output field, so CopyToolText has nothing to copy and later code sees no
    /// DTO. The message is shown both in the status line and as an inline banner.
    /// </summary>
    private void ShowToolError(string msg)
    {
        _toolError = msg;
        _toolOut = null;
        _toolOutputDto = null;
        _toolPlain = "";
        string prefix = UiI18n.Pick("無法計算：", "Calculation failed: ", "計算できません：");
        _toolStatus.Text = prefix + msg;
        _toolStatus.Foreground = Theme.Danger;
        _toolCopy.IsEnabled = false; _toolApply.IsEnabled = false;
        var inline = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), BorderBrush = Theme.Danger,
            Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 12),
            Child = new TextBlock { Text = "⚠ " + prefix + msg, Foreground = Theme.Danger, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }
        };
        inline.SetResourceReference(Border.BackgroundProperty, "DangerSoft");
        // The banner is skipped if the result panel is null, while the status line above is
        // written regardless.
        _toolResult?.Children.Add(inline);
    }

    /// <summary>
    /// Wraps content in a titled card and appends it to the result panel, so cards appear in the
    /// order they are added.
    /// </summary>
    private void AddToolCard(string title, UIElement content, UIElement headerRightBadge = null)
    {
        var sp = new StackPanel();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (headerRightBadge != null)
        {
            // The badge is docked right and added before the title, so the title, added last,
            // fills the remaining width of the DockPanel.
            DockPanel.SetDock(headerRightBadge, Dock.Right);
            header.Children.Add(headerRightBadge);
        }
        header.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("H2"), VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(header);
        sp.Children.Add(content);
        _toolResult.Children.Add(new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(14, 12, 14, 14), Margin = new Thickness(0, 0, 0, 12), Child = sp });
    }

    /// <summary>
    /// Each row is a string array bound by index path "[i]". Rows shorter than the header simply
    /// leave those cells empty through the binding.
    /// </summary>
    private static DataGrid ToolGrid(string[] header, List<string[]> rows, bool isCheckTable)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column,
            CanUserAddRows = false, CanUserDeleteRows = false, CanUserResizeRows = false,
            RowHeight = double.NaN,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = rows.Count > 12 ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
            ItemsSource = rows,
            BorderThickness = new Thickness(0),
        };
        // Past 12 rows, the grid scrolls vertically inside a 290-pixel cap; shorter grids show
        // every row and have vertical scrolling disabled.
        if (rows.Count > 12) grid.MaxHeight = 290;
        // Wheel events on the grid are handed to WheelGuard so the surrounding panel can still
        // scroll.
        WheelGuard.AttachDataGridWheelPassThrough(grid);
        var cellSetters = new Style(typeof(TextBlock));
        cellSetters.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        cellSetters.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        cellSetters.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(6, 4, 6, 4)));
        // numCellStyle is based on cellSetters, so it keeps wrapping, centring and margins and
        // adds right alignment and semi-bold weight.
        var numCellStyle = new Style(typeof(TextBlock), cellSetters);
        numCellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        numCellStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));

        for (int i = 0; i < header.Length; i++)
        {
            string h = header[i];
            var col = new DataGridTextColumn { Header = h, Binding = new System.Windows.Data.Binding($"[{i}]") };
            // A five-column check table gets fixed star widths. Column 3, the verdict, is
            // auto-sized with a 74 minimum and coloured; columns 1 and 2 use the numeric style.
            if (isCheckTable && header.Length == 5)
            {
                col.Width = i switch { 0 => new DataGridLength(1.35, DataGridLengthUnitType.Star), 1 => new DataGridLength(1.05, DataGridLengthUnitType.Star), 2 => new DataGridLength(1.05, DataGridLengthUnitType.Star), 3 => DataGridLength.Auto, _ => new DataGridLength(1.4, DataGridLengthUnitType.Star) };
                if (i == 3)
                {
                    col.MinWidth = 74;
                    var valueStyle = new Style(typeof(TextBlock), cellSetters);
                    valueStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
                    valueStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                    valueStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, (System.Windows.Media.Brush)Theme.Ink));
                    // The triggers match the cell text exactly against the ToolboxText verdict
                    // strings; any other text keeps the default Ink foreground.
                    var pass = new DataTrigger { Binding = new System.Windows.Data.Binding($"[{i}]"), Value = ToolboxText.VerdictPass };
                    pass.Setters.Add(new Setter(TextBlock.ForegroundProperty, (System.Windows.Media.Brush)Theme.Success));
                    valueStyle.Triggers.Add(pass);
                    var fail = new DataTrigger { Binding = new System.Windows.Data.Binding($"[{i}]"), Value = ToolboxText.VerdictFail };
                    fail.Setters.Add(new Setter(TextBlock.ForegroundProperty, (System.Windows.Media.Brush)Theme.Danger));
                    valueStyle.Triggers.Add(fail);
                    var notReady = new DataTrigger { Binding = new System.Windows.Data.Binding($"[{i}]"), Value = ToolboxText.VerdictUndetermined };
                    notReady.Setters.Add(new Setter(TextBlock.ForegroundProperty, (System.Windows.Media.Brush)Theme.Warning));
                    valueStyle.Triggers.Add(notReady);
                    col.ElementStyle = valueStyle;
                }
                else col.ElementStyle = i is 1 or 2 ? numCellStyle : cellSetters;
            }
            else
            {
                // A column is right-aligned only if each of its first six rows has that cell and
                // the cell is empty or starts with a digit, '+', '-', '≤' or '≥'. For example,
                // "12.3", "" and "-4" qualify, but one "≈5" cell turns the whole column
                // left-aligned.
                bool rightAlign = rows.Count > 0 && rows.Take(6).All(r => i < r.Length
                    && (r[i].Length == 0 || char.IsDigit(r[i][0]) || r[i][0] is '+' or '-' or '≤' or '≥'));
                // The first column is widened to 1.35 star only when there are more than two
                // columns; column 0 is never given the numeric style.
                col.Width = i == 0 && header.Length > 2
                    ? new DataGridLength(1.35, DataGridLengthUnitType.Star)
                    : new DataGridLength(1, DataGridLengthUnitType.Star);
                col.ElementStyle = rightAlign && i > 0 ? numCellStyle : cellSetters;
            }
            grid.Columns.Add(col);
        }
        return grid;
    }

    /// <summary>After a run: the modular rebar tools refill their trial bar from the output; the
    /// wall tool keeps the inputs and default scene for its sketch variants.</summary>
    private void AfterToolComputeForWall(string inputJson, ToolOutputDto? dto, JsonElement? defaultScene,
        IReadOnlyDictionary<string, string> siMap)
    {
        if (_tool == null) return;
        // Modular rebar tools handle their own follow-up and return here, so the wall-specific
        // state below is not touched for them.
        if (RebarTrialModules.Resolve(_tool.Name) is { } modSpec)
        {
            AfterToolComputeModularRebar(modSpec, inputJson, dto, defaultScene, siMap);
            return;
        }
        if (_tool.Name != "wall") return;
        _toolLastInputJson = inputJson;
        // Clone makes the scene independent of the JsonDocument it came from, so it remains usable
        // after this call returns.
        _toolDefaultScene = defaultScene?.Clone();
        if (_wallTrialBar != null)
            _wallTrialBar.Visibility = dto != null ? Visibility.Visible : Visibility.Collapsed;
        ApplyToolSketchVariant();
    }

    private void CopyToolText()
    {
        // After an error ShowToolError has emptied _toolPlain, so copying does nothing.
        if (string.IsNullOrEmpty(_toolPlain)) return;
        // Clipboard exceptions are caught and reported in the status line rather than propagated.
        try { Clipboard.SetText(_toolPlain); _toolStatus.Text = ToolboxText.FormulaCopied; _toolStatus.Foreground = Theme.Success; }
        catch (Exception ex) { _toolStatus.Text = ToolboxText.ClipboardFailed(ex.Message); _toolStatus.Foreground = Theme.Danger; }
    }

    /// <summary>Project-element target lookup. Matches the exact path segment
    /// (or a trailing ".{key}"); never substring-matches, so a key like "N"
    /// cannot hit bZ_nominal, bS_nominal….</summary>
    internal List<ParamItem> ToolApplyTargets(string key)
        => _allParams.Where(p => p.Kind == ParamKind.Number
            && (p.Path == key || p.Path.EndsWith("." + key, StringComparison.Ordinal))).ToList();

    // ---------- language-aware helpers ----------

    /// <summary>Picks the zh/en/ja variant of a per-project ref name for the
    /// current project language.</summary>
    private static string PT(string zh, string en, string ja)
        => RefNames.PickFor(_toolProjLang, zh, en, ja);

    /// <summary>Flattens line breaks and swaps '=' and round brackets for
    /// placeholder-safe characters.</summary>
    private static string CleanPlaceholderValue(string s)
        => s.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("=", "：", StringComparison.Ordinal)
            .Replace("（", "[", StringComparison.Ordinal)
            .Replace("）", "]", StringComparison.Ordinal)
            .Replace("(", "[", StringComparison.Ordinal)
            .Replace(")", "]", StringComparison.Ordinal)
            .Trim();

    /// <summary>
    /// Works like CleanPlaceholderValue but keeps '=' and maps both kinds of round bracket to 〔〕,
    /// so "a (b)\n" becomes "a 〔b〕".
    /// </summary>
    private static string CleanPlaceholderReason(string s)
        => s.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("（", "〔", StringComparison.Ordinal)
            .Replace("）", "〕", StringComparison.Ordinal)
            .Replace("(", "〔", StringComparison.Ordinal)
            .Replace(")", "〕", StringComparison.Ordinal)
            .Trim();
}
