/*
 * Builds and runs the calculation tools page. Tool definitions are loaded from the engine once,
 * sorted by category and shown in a list where each category gets a header row that cannot be
 * selected. The list can be filtered by search text. A null `_tools` means the page has not loaded
 * yet, so `FilterToolList` and `SelectTool` call `EnsureToolsPage` first. Switching tools saves
 * the outgoing tool's edited inputs as a draft (only values that differ from the defaults, stored
 * as SI values), then rebuilds the form and recomputes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using HydroStudio.Contracts;
using HydroStudio.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace HydroStudio;

/// <summary>
/// 設計計算小工具頁：工具清單（依類別分組）、搜尋過濾、選取工具與輸入記憶。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// On the first call this loads and lists the tools. On later calls it only refreshes the
    /// window chrome, header and layout. It also rebuilds the open tool's form and recomputes when
    /// the UI language differs from the one recorded at the last list rebuild.
    /// </summary>
    private void EnsureToolsPage()
    {
        EnsureToolsLayoutHooks();
        if (_tools != null)
        {
            // `_toolListLang` is set by `RebuildToolListItems`, so this detects a language switch
            // made after the list was built.
            var listLangChanged = !string.Equals(_toolListLang, UiI18n.CurrentLanguage, StringComparison.Ordinal);
            SyncToolsStandaloneChrome();
            UpdateToolHeaderBar();
            if (listLangChanged && _tool != null && ToolBody != null)
            {
                BuildToolForm(true);
                ToolCompute();
            }
            UpdateToolsResponsiveLayout();
            return;
        }

        // Drafts are loaded before any tool is selected below, so the remembered inputs are in
        // memory when the first form is built.
        EnsureToolDraftsLoaded();
        // `_tools` is assigned before the load is tried. A failed load therefore leaves an empty,
        // non-null list, and later calls take the early-return path above instead of trying again.
        _tools = new List<ToolDef>();
        try
        {
            var env = EngineService.GetTools();
            // On failure the error text goes into the tool body and the list stays unbuilt.
            if (env.Ok == false)
            {
                ToolBody.Children.Add(new TextBlock
                {
                    Text = ToolboxText.ToolDefsLoadFailed(env.FormatError("")),
                    Foreground = Theme.Danger,
                    TextWrapping = TextWrapping.Wrap,
                });
                return;
            }
            // 依類別分組：再 OrderBy 一次以確保同類連續列出。
            // ThenBy(組內順序)：靠 idx 還原後端定義順序。
            foreach (var (tool, _) in env.Tools
                         .Select((dto, idx) => (dto: MapTool(dto), idx))
                         .OrderBy(x => GetCategorySortRank(x.dto.Category))
                         .ThenBy(x => x.dto.Category, StringComparer.Ordinal)
                         .ThenBy(x => x.idx))
                _tools.Add(tool);
            // Extra rebar tools are kept out of `_tools`, so they get no list row. `SelectTool`
            // can still find them by name.
            _extraRebarTools = RebarTrialModules.BuildExtraRebarToolDtos().Select(MapTool).ToList();
        }
        catch (Exception ex)
        {
            ToolBody.Children.Add(new TextBlock
            {
                Text = ToolboxText.ToolDefsLoadFailed(ex.Message),
                Foreground = Theme.Danger,
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }
        UpdateToolSearchPlaceholderText();
        RebuildToolListItems();
        // Selects the first tool in sorted order, which is the first tool of the lowest-ranked
        // category.
        if (_tools.Count > 0) SelectTool(_tools[0].Name);
        SyncToolsStandaloneChrome();
        UpdateToolsResponsiveLayout();
    }

    /// <summary>
    /// Inserts a header row whenever the category changes from the previous tool. This relies on
    /// `_tools` being grouped by category so that each category gets exactly one header. For
    /// example, categories A, A, B produce: header A, tool, tool, header B, tool.
    /// </summary>
    private void RebuildToolListItems()
    {
        if (_tools == null || ToolList == null)
            return;

        // Records the language the row texts were built in; `EnsureToolsPage` compares against
        // this.
        _toolListLang = UiI18n.CurrentLanguage;
        ToolList.Items.Clear();
        string? cur = null;
        foreach (var t in _tools)
        {
            if (t.Category != cur)
            {
                cur = t.Category;
                var headTb = new TextBlock
                {
                    Text = "▸ " + ToolCatalogText.Category(cur),
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.NoWrap,
                };
                // A resource reference rather than a fixed brush, so the header colour follows
                // later changes to the "Primary" resource.
                headTb.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
                var headItem = new ListBoxItem
                {
                    Content = headTb,
                    Tag = null, // 分類列不可選取（Tag==null 即 SelectedItem 略過）
                    DataContext = cur, // FilterToolList 依類別隱藏用
                    IsEnabled = false,
                    Focusable = false,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(10, 9, 8, 3),
                };
                ToolList.Items.Add(headItem);
            }

            // `Tag` holds the tool name used for selection lookups. `DataContext` holds the
            // `ToolDef` that `FilterToolList` matches against.
            ToolList.Items.Add(new ListBoxItem
            {
                Content = new TextBlock
                {
                    Text = ToolTitleText(t),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 18,
                },
                Tag = t.Name,
                DataContext = t,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ToolTip = ToolboxText.WithBasis(ToolSummaryText(t), ToolBasisText(t)),
                Padding = new Thickness(16, 6, 8, 6),
            });
        }

        // 重建清單時依當前選取反白（語言切換後同名工具重建項目）
        if (_tool != null)
        {
            // Rows are new objects after a rebuild, so the current tool's row is found again by
            // name.
            var pick = ToolList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == _tool.Name);
            if (pick != null)
                ToolList.SelectedItem = pick;
        }

        // 重建後若曾有過濾字串，依目前語言重新篩選（清單文字已換語言）
        var q = ToolSearchBox?.Text ?? "";
        // A query made only of whitespace leaves every row as built.
        if (q.Trim().Length > 0)
            FilterToolList(q);
    }

    /// <summary>
    /// Converts an engine DTO into a `ToolDef`. A null unit, help text or group becomes an empty
    /// string, and null choices become an empty list. A missing `When` becomes a null key with an
    /// empty value array. `Clone` gives each default a `JsonElement` that does not depend on the
    /// source JSON document.
    /// </summary>
    private static ToolDef MapTool(ToolInfoDto t)
    {
        var fields = new List<ToolField>(t.Fields.Count);
        foreach (var f in t.Fields)
        {
            var choices = f.Choices?
                    .Select(o => new ToolChoice(o.Value, o.Label))
                    .ToList()
                ?? new List<ToolChoice>();
            fields.Add(new ToolField(
                f.Key, f.Label, f.Unit ?? "", f.Kind, f.Default.Clone(),
                choices,
                f.When?.Key, f.When?.Values.ToArray() ?? Array.Empty<string>(),
                f.Help ?? "", f.Group ?? "", f.Advanced));
        }
        return new ToolDef(t.Name, t.Category, t.Title, t.Summary, t.Basis, fields, t.Groups);
    }

    /// <summary>工具清單過濾：搜尋字串改變。</summary>
    private void OnToolSearchChanged(object sender, TextChangedEventArgs e)
    {
        FilterToolList(ToolSearchBox?.Text ?? "");
    }

    /// <summary>工具清單過濾-清除鈕：清空搜尋字串並把焦點還給搜尋框。</summary>
    private void OnClearToolSearch(object sender, RoutedEventArgs e)
    {
        if (ToolSearchBox == null) return;
        // Changing `Text` raises `TextChanged`, so the filter is cleared through the normal search
        // path.
        ToolSearchBox.Text = "";
        ToolSearchBox.Focus();
    }

    /// <summary>外部帶入搜尋字串。</summary>
    internal void SetToolSearch(string query)
    {
        EnsureToolsPage();
        // Without a search box there is no `TextChanged` path, so the filter is applied directly.
        if (ToolSearchBox != null) ToolSearchBox.Text = query ?? "";
        else FilterToolList(query ?? "");
    }

    /// <summary>
    /// Works in two passes over the rows. The first pass shows or hides tool rows and notes which
    /// categories still have a visible tool. The second pass shows a header only if its category is
    /// in that set. Matching is a case-insensitive substring test against raw and localized names,
    /// categories, titles, summaries, basis texts, field labels and field keys.
    /// </summary>
    private void FilterToolList(string query)
    {
        if (_tools == null) EnsureToolsPage();
        var q = (query ?? "").Trim();
        if (ToolSearchPlaceholder != null)
        {
            UpdateToolSearchPlaceholderText();
            // The placeholder is visible only while the trimmed query is empty.
            ToolSearchPlaceholder.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        var visibleCategories = new HashSet<string>(StringComparer.Ordinal);
        var visibleTools = 0;
        foreach (var item in ToolList.Items.OfType<ListBoxItem>())
        {
            // 分類列（Tag==null）：下一個 pass 依該類別有無命中決定顯示
            if (item.DataContext is not ToolDef td)
                continue;
            var show = q.Length == 0
                       || td.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                       || td.Category.Contains(q, StringComparison.OrdinalIgnoreCase)
                       || ToolCatalogText.Category(td.Category).Contains(q, StringComparison.OrdinalIgnoreCase)
                       || td.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                       || ToolTitleText(td).Contains(q, StringComparison.OrdinalIgnoreCase)
                       || td.Summary.Contains(q, StringComparison.OrdinalIgnoreCase)
                       || ToolSummaryText(td).Contains(q, StringComparison.OrdinalIgnoreCase)
                       || td.Basis.Contains(q, StringComparison.OrdinalIgnoreCase)
                       || ToolBasisText(td).Contains(q, StringComparison.OrdinalIgnoreCase)
                       || td.Fields.Any(f => f.Label.Contains(q, StringComparison.OrdinalIgnoreCase)
                           || ToolFieldLabelText(td, f).Contains(q, StringComparison.OrdinalIgnoreCase)
                           || f.Key.Contains(q, StringComparison.OrdinalIgnoreCase));
            item.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
            {
                visibleCategories.Add(td.Category);
                visibleTools++;
            }
        }

        // 類別列可見性：須在工具列之後跑（依各類別有無命中的工具決定）
        foreach (var item in ToolList.Items.OfType<ListBoxItem>())
        {
            // Header rows are the only rows with a null `Tag`; tool rows carry the tool name.
            if (item.Tag != null) continue;
            if (item.DataContext is string cat)
                item.Visibility = visibleCategories.Contains(cat) ? Visibility.Visible : Visibility.Collapsed;
        }

        // The empty-state message shows whenever no tool row matched, including when the list has
        // no tools at all.
        if (ToolSearchEmpty != null)
            ToolSearchEmpty.Visibility = visibleTools == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnToolSelected(object sender, SelectionChangedEventArgs e)
    {
        // Header rows have no string `Tag` and are skipped.
        if (_tools == null || ToolList.SelectedItem is not ListBoxItem li
                           || li.Tag is not string name)
            return;
        // Skipping a reselection of the current tool also stops a repeat run when `SelectTool`
        // sets `SelectedItem` itself.
        if (_tool?.Name == name)
            return;
        SelectTool(name);
    }

    /// <summary>依工具名選取工具並重建輸入表單。</summary>
    internal void SelectTool(string name)
    {
        if (_tools == null)
            EnsureToolsPage();

        // 切換前先存下目前輸入
        if (_tool != null && _tool.Name != name)
            SaveCurrentToolDraft();

        // `_tool` is replaced only after the outgoing tool's draft has been saved under that
        // tool's own name. A name found in neither list throws.
        _tool = _tools.FirstOrDefault(t => t.Name == name)
                ?? _extraRebarTools?.FirstOrDefault(t => t.Name == name)
                ?? throw new InvalidOperationException(ToolboxText.UnknownTool(name));

        // Extra rebar tools have no row, so for them the list selection is cleared instead of
        // being left on the previous tool.
        var item = ToolList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == name);
        if (item != null && !ReferenceEquals(ToolList.SelectedItem, item))
            ToolList.SelectedItem = item;
        else if (item == null)
            ToolList.SelectedItem = null;

        UpdateToolHeaderBar();

        BuildToolForm(true);
        ToolCompute();   // 預設參數即刻套用
    }

    /// <summary>清掉目前工具的「記住上次填寫」並恢復完整預設參數（明確操作才清記憶）。</summary>
    internal void ResetActiveToolInputs()
    {
        if (_tool == null)
            return;
        // The draft is removed and the file is rewritten before the rebuild, so the new form
        // cannot pick up the old remembered values.
        _toolDrafts.Remove(_tool.Name);
        PersistToolDraftsToDisk();
        BuildToolForm(false);
        ToolCompute();
    }

    /// <summary>整數語意欄位：後端欄位類型為 int／integer。</summary>
    private static bool IsIntField(ToolField f)
    {
        return f.Kind is "int" or "integer";
    }

    /// <summary>欄位預設值顯示文字：選項欄位顯示預設值（非字串時留空），數值預設值依單位格式化顯示；
    /// 單位類工具則原始數值直顯。</summary>
    private static string DefaultFieldText(ToolDef t, ToolField f)
    {
        // For a number default of 2.5, the "units" tool shows "2.5" in invariant "G" format. Other
        // tools pass the value through `UiUnits.FormatDisplayNumber` with the field's unit and
        // integer flag. A non-number default on a field that is neither a choice nor a bool shows
        // as empty.
        var raw = t.Name == "units"; // 單位類工具：原始數值直顯
        var isInt = IsIntField(f);
        return f.Kind switch
        {
            "choice" => f.Default.ValueKind == JsonValueKind.String ? f.Default.GetString() ?? "" : "",
            "bool" => f.Default.ValueKind == JsonValueKind.True ? "true" : "false",
            _ => f.Default.ValueKind == JsonValueKind.Number
                ? raw
                    ? f.Default.GetDouble().ToString("G", CultureInfo.InvariantCulture)
                    : UiUnits.FormatDisplayNumber(f.Default.GetDouble(), f.Unit, isInt)
                : "",
        };
    }

    /// <summary>切換工具前記住目前輸入（只記與預設值不同的值）。</summary>
    private void SaveCurrentToolDraft()
    {
        // Returns without touching stored drafts while the form is being built or has no inputs,
        // so a half-built form cannot overwrite a saved draft.
        if (_buildingToolForm || _tool == null || _toolInputs.Count == 0)
            return;
        var tool = _tool;
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in tool.Fields)
        {
            if (!_toolInputs.TryGetValue(f.Key, out var ent))
                continue;
            var isInt = IsIntField(f);

            if (f.Kind == "choice" && ent.Input is ComboBox cb)
            {
                if (cb.SelectedValue is not string sv) continue;
                // A choice is compared with its default only when the default is a JSON string;
                // otherwise any selected value counts as changed.
                var defSv = f.Default.ValueKind == JsonValueKind.String ? f.Default.GetString() ?? "" : "";
                if (sv != defSv)
                    d[f.Key] = sv; // 一律存內部值（SelectedValue 是 .Value）
                continue;
            }

            if (f.Kind == "bool" && ent.Input is CheckBox cbox)
            {
                var v = cbox.IsChecked == true ? "true" : "false";
                var defB = f.Default.ValueKind == JsonValueKind.True ? "true" : "false";
                if (v != defB)
                    d[f.Key] = v;
                continue;
            }

            if (ent.Input is not TextBox tb)
                continue;
            var text = tb.Text.Trim();
            // A cleared numeric field is stored as "" so it reopens empty. A cleared field with a
            // non-numeric default is not stored at all.
            if (text.Length == 0)
            {
                // 留空：數值欄位視為被清過，記為空字串（重開時留空而非舊值）
                if (f.Default.ValueKind == JsonValueKind.Number)
                    d[f.Key] = "";
                continue;
            }

            // 草稿存 SI 內部量，不存使用者輸入的單位字串。
            if (!TryGetToolNativeValue(ent, text, null, out var native, out _))
                continue;
            // The comparison is made in native units with a 1e-11 tolerance. A default of 0.3 with
            // an input parsing back to 0.3 is not stored.
            if (f.Default.ValueKind == JsonValueKind.Number && Math.Abs(native - f.Default.GetDouble()) <= 1e-11)
                continue;
            // Integer fields are rounded before storing, so a native value of 12.6 is saved as
            // "13".
            d[f.Key] = isInt
                ? Math.Round(native).ToString("0", CultureInfo.InvariantCulture)
                : FormatSiForJson(native);
        }

        // When nothing differs from the defaults, the entry is removed, so the badge falls back to
        // its default-parameters text.
        if (d.Count > 0)
            _toolDrafts[tool.Name] = d;
        else
            _toolDrafts.Remove(tool.Name);

        UpdateToolDraftBadge();
        PersistToolDraftsToDisk();
    }

    /// <summary>更新輸入記憶徽章的文字與顏色。</summary>
    private void UpdateToolDraftBadge()
    {
        if (_toolDraftBadge == null || _tool == null)
            return;
        // A draft counts as remembered only if it has at least one entry.
        var has = _toolDrafts.TryGetValue(_tool.Name, out var d) && d.Count > 0;
        _toolDraftBadge.Text = has
            ? UiI18n.Pick("💾 已記憶上次輸入（切換工具不遺失）", "💾 Inputs remembered across tools", "💾 前回の入力値を記憶中")
            : UiI18n.Pick("預設參數（修改即自動記憶）", "Default parameters (auto-remembered on edit)", "初期値（変更時に自動記憶）");
        _toolDraftBadge.Foreground = has ? Theme.Primary : Theme.Muted;
    }

    /// <summary>
    /// Builds in code an item template for choice lists that shows each `ToolChoice.Label` as
    /// wrapping, vertically centred text, so long labels do not get cut off.
    /// </summary>
    private static DataTemplate CreateWrappingChoiceTemplate()
    {
        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetBinding(TextBlock.TextProperty, new Binding(nameof(ToolChoice.Label)));
        textFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        textFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var t = new DataTemplate(typeof(ToolChoice)) { VisualTree = textFactory };
        return t;
    }
}
