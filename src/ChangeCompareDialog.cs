using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace HydroStudio;

/// <summary>
/// Compares the approved project file with the revised (current) one field by field and judges
/// each difference against Article 19 of the regulations for soil and water conservation plans:
/// facility items added or removed, quantities beyond ±20 %, sections or volumes beyond +20 % / −10 %,
/// development area enlarged or reduced by more than 20 %, other design parameters and, when both
/// runs are at hand, calculated indicators. Verdicts are composed in Chinese and shown through
/// <see cref="ChangeCompareText"/>.
/// </summary>
internal sealed class ChangeCompareDialog : Window
{
    private readonly string _current;
    private readonly JsonElement? _results;
    private readonly TextBox _pathBox;
    private readonly CheckBox _onlyChanged;
    private readonly DataGrid _grid;
    private readonly TextBlock _summary;
    private List<ChangeRow> _rows = new();

    public ChangeCompareDialog(string? approvedPath, string? projectPath, string currentToml, JsonElement? results)
    {
        _current = currentToml ?? "";
        _results = results;
        Title = UiI18n.Pick("變更設計專案檔比對（水土保持計畫審核監督辦法第 19 條）", "Design change comparison (Art. 19 review regulations)", "設計変更プロジェクト比較（審査監督弁法第 19 条）");
        Width = 1180;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Ink");

        var root = new DockPanel { Margin = new Thickness(10) };
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        top.Children.Add(new TextBlock { Text = UiI18n.Pick("原核定版專案檔：", "Approved project file: ", "承認版プロジェクト："), VerticalAlignment = VerticalAlignment.Center });
        var compare = new Button { Content = UiI18n.Pick("比對", "Compare", "比較"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
        compare.Click += async (_, _) => await CompareAsync();
        var browse = new Button { Content = UiI18n.Pick("瀏覽…", "Browse…", "参照…"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
        browse.Click += async (_, _) =>
        {
            var dlg = new OpenFileDialog { Filter = "TOML (*.toml)|*.toml|*.*|*.*", InitialDirectory = Path.GetDirectoryName(projectPath ?? "") ?? "" };
            if (dlg.ShowDialog(this) != true) return;
            _pathBox!.Text = dlg.FileName;
            await CompareAsync();
        };
        DockPanel.SetDock(compare, Dock.Right);
        DockPanel.SetDock(browse, Dock.Right);
        top.Children.Add(compare);
        top.Children.Add(browse);
        _pathBox = new TextBox { Text = approvedPath ?? "", VerticalContentAlignment = VerticalAlignment.Center };
        top.Children.Add(_pathBox);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        _onlyChanged = new CheckBox { Content = UiI18n.Pick("僅列出有變更之欄位", "Show changed fields only", "変更のある項目のみ表示"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        _onlyChanged.Click += (_, _) => ShowRows();
        DockPanel.SetDock(_onlyChanged, Dock.Right);
        bar.Children.Add(_onlyChanged);
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(_summary);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var close = new Button { Content = UiI18n.Pick("關閉", "Close", "閉じる"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        void Col(string header, string path, double width, bool wrap = false)
        {
            var c = new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width };
            if (wrap) c.ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) } };
            _grid.Columns.Add(c);
        }
        Col(UiI18n.Pick("類別", "Category", "区分"), nameof(ChangeRow.CategoryText), 110);
        Col(UiI18n.Pick("設施項目", "Facility", "施設"), nameof(ChangeRow.ItemText), 160, true);
        Col(UiI18n.Pick("欄位", "Field", "項目"), nameof(ChangeRow.FieldText), 170, true);
        Col(UiI18n.Pick("原核定", "Approved", "承認版"), nameof(ChangeRow.ApprovedText), 90);
        Col(UiI18n.Pick("變更後", "Revised", "変更版"), nameof(ChangeRow.RevisedText), 90);
        Col(UiI18n.Pick("增減", "Change", "増減"), nameof(ChangeRow.Change), 70);
        Col(UiI18n.Pick("判定", "Verdict", "判定"), nameof(ChangeRow.VerdictText), 200, true);
        Col(UiI18n.Pick("容許界線", "Limit", "許容範囲"), nameof(ChangeRow.LimitText), 150, true);
        Col(UiI18n.Pick("法規依據", "Basis", "根拠"), nameof(ChangeRow.BasisText), 320, true);
        root.Children.Add(_grid);
        Content = root;

        Loaded += async (_, _) => { if (_pathBox.Text.Length > 0) await CompareAsync(); else _summary.Text = UiI18n.Pick("請選擇原核定版專案檔（report.approved_project 可指定預設路徑）。", "Choose the approved project file (report.approved_project sets a default).", "承認版プロジェクトを選択してください（report.approved_project で既定パスを指定できます）。"); };
    }

    private async Task CompareAsync()
    {
        string path = _pathBox.Text.Trim();
        try
        {
            string approvedToml = await File.ReadAllTextAsync(path);
            var appJson = Native.TomlToJson(approvedToml, out var err1) ?? throw new InvalidDataException(err1);
            var curJson = Native.TomlToJson(_current, out var err2) ?? throw new InvalidDataException(err2);
            // The calculated indicators are compared only when the revised run is at hand; the
            // approved file is then run the same way.
            JsonElement? appResults = null;
            if (_results.HasValue)
            {
                try
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
                    // The run's deliverables go to a folder of its own, removed afterwards.
                    string outDir = Path.Combine(Path.GetTempPath(), "hy_compare_" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        string raw = await Task.Run(() => Native.Run(approvedToml, dir, null, outDir));
                        appResults = JsonDocument.Parse(raw).RootElement.Clone();
                    }
                    finally { if (Directory.Exists(outDir)) Directory.Delete(outDir, true); }
                }
                catch { appResults = null; }
            }
            var result = CompareJsonNodesForTactical3d(JsonNode.Parse(appJson)!, JsonNode.Parse(curJson)!, appResults, _results);
            _rows = result.Rows;
            ShowRows();
        }
        catch (Exception ex)
        {
            _rows = new();
            ShowRows();
            _summary.Text = UiI18n.Pick("無法讀取比對檔案：", "Cannot read the files to compare: ", "比較ファイルを読み込めません：") + ex.Message;
        }
    }

    private void ShowRows()
    {
        var shown = _onlyChanged.IsChecked == true ? _rows.Where(r => !r.Unchanged).ToList() : _rows;
        _grid.ItemsSource = shown;
        int red = _rows.Count(r => r.Verdict.StartsWith("🔴", StringComparison.Ordinal));
        int yellow = _rows.Count(r => r.Verdict.StartsWith("🟡", StringComparison.Ordinal));
        int green = _rows.Count(r => r.Verdict.StartsWith("🟢", StringComparison.Ordinal));
        int other = _rows.Count(r => r.Verdict.StartsWith("🔵", StringComparison.Ordinal) || r.Verdict.StartsWith("🟠", StringComparison.Ordinal));
        _summary.Text = UiI18n.Pick(
            $"比對 {_rows.Count} 個欄位：🔴 應辦變更設計 {red} · 🟡 得免辦／請確認 {yellow} · 🟢 免辦變更 {green} · 🔵🟠 參數／指標調整 {other}",
            $"{_rows.Count} fields compared: 🔴 formal change {red} · 🟡 may be waived / check {yellow} · 🟢 no change needed {green} · 🔵🟠 parameters / indicators {other}",
            $"{_rows.Count} 項目を比較：🔴 設計変更 {red} · 🟡 免除可・要確認 {yellow} · 🟢 変更不要 {green} · 🔵🟠 パラメータ・指標 {other}");
    }

    /// <summary>The comparison itself; see <see cref="ChangeCompareRules.Compare"/>.</summary>
    internal static ChangeCompareResult CompareJsonNodesForTactical3d(JsonNode approved, JsonNode revised, JsonElement? approvedResults, JsonElement? revisedResults)
        => ChangeCompareRules.Compare(approved, revised, approvedResults, revisedResults);
}

/// <summary>One compared field.</summary>
internal sealed record ChangeRow(string Category, string Item, string Field, string Unit,
    string Approved, string Revised, string Change, string Verdict, string Basis, string Limit)
{
    public bool Unchanged => Verdict == "⚪ 無變更";
    // Display texts in the current language.
    public string CategoryText => ChangeCompareText.Tr(Category);
    public string ItemText => ChangeCompareText.Tr(Item);
    public string FieldText => ChangeCompareText.Tr(Field);
    public string UnitText => ChangeCompareText.TrUnit(Unit);
    public string ApprovedText => ChangeCompareText.TrUnit(Approved);
    public string RevisedText => ChangeCompareText.TrUnit(Revised);
    public string VerdictText => ChangeCompareText.Tr(Verdict);
    public string BasisText => ChangeCompareText.Tr(Basis);
    public string LimitText => ChangeCompareText.Tr(Limit);
}

/// <summary>The rows, and the notes of changes that leave the geometry alone (concrete strength,
/// bar spacing, prestress…) keyed by "kind name" for the 3D view's amethyst highlight.</summary>
internal sealed class ChangeCompareResult
{
    public List<ChangeRow> Rows { get; } = new();
    public Dictionary<string, string> IntrinsicAmethystDiffs { get; } = new(StringComparer.Ordinal);
}

/// <summary>The Article 19 rules of the change comparison (no UI, so the tests reach them).</summary>
internal static class ChangeCompareRules
{
    private const string LimitItems = "不得增減設施項目（第19條§1-6）";
    private const string LimitParams = "設計參數／坡度／安全門檻檢核";
    private static string LimitQty => "計量數量 ±20%（第19條§1-3）";
    private static string LimitSection => "斷面／量體 +20% / −10%（第19條§2-6）";
    private static string LimitArea => "面積不擴大、減少 ≤ 20%（第19條§2-1）";

    /// <summary>Array name → (facility kind, category).</summary>
    private static readonly Dictionary<string, (string Kind, string Category)> Domains = new(StringComparer.Ordinal)
    {
        ["ditches"] = ("排水溝", "排水與涵洞"), ["culverts"] = ("涵洞", "排水與涵洞"), ["box_culverts"] = ("涵洞", "排水與涵洞"),
        ["sewer_profiles"] = ("管網管渠", "排水與涵洞"), ["conduits"] = ("管網管渠", "排水與涵洞"),
        ["ponds"] = ("水保滯洪池", "滯洪與沉砂"), ["sediment"] = ("沉砂池", "滯洪與沉砂"), ["tanks"] = ("沉砂池", "滯洪與沉砂"),
        ["outlets"] = ("出水工", "滯洪與沉砂"),
        ["slopes"] = ("邊坡剖面", "邊坡與擋土"), ["walls"] = ("擋土牆", "邊坡與擋土"), ["gabion_walls"] = ("蛇籠擋土牆", "邊坡與擋土"),
        ["mse_walls"] = ("加勁擋土牆", "邊坡與擋土"), ["check_dams"] = ("防砂壩", "邊坡與擋土"),
        ["catchments"] = ("水保集水區", "集水區水文"), ["subareas"] = ("出流分區", "集水區水文"),
    };

    /// <summary>Leaf key → field name (the names the text dictionary translates).</summary>
    private static readonly Dictionary<string, string> FieldNames = new(StringComparer.Ordinal)
    {
        ["length_m"] = "設施長度（計量數量）", ["width"] = "渠底寬／內徑 B", ["ditch_depth_m"] = "設計溝深 H", ["depth_m"] = "池深 H",
        ["height_m"] = "牆高 H", ["base_width_m"] = "底版總寬／底寬 B", ["slope"] = "渠床縱坡 S", ["n"] = "曼寧糙率 n",
        ["design_q_cms"] = "設計流量 Q", ["area_ha"] = "集水面積", ["c"] = "逕流係數 C", ["cn"] = "曲線號碼 CN",
        ["tc_min"] = "集流時間 Tc", ["volume_m3"] = "容量", ["capacity_m3"] = "容量", ["fs_required"] = "規定最小安全係數 FSreq",
        ["kh"] = "水平震度 kh", ["c_kpa"] = "凝聚力 c′", ["phi_deg"] = "內摩擦角 φ′", ["diameter_m"] = "管徑／渠寬",
        ["span_m"] = "涵身跨徑／管徑", ["fc_kgf_cm2"] = "混凝土抗壓強度 f'c", ["spacing_cm"] = "主筋配置間距 s",
        ["prestress_kn"] = "預力地錨設計鎖定力 T0",
    };

    // ===== Comparison core (no UI) =====

    private static string Fmt(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    private static string Pct(double p) => (p >= 0 ? "+" : "") + p.ToString("0.0", CultureInfo.InvariantCulture) + "%";

    private static bool IsQuantity(string key) => key is "length_m" or "length" or "count" or "rows" or "quantity";
    private static bool IsSection(string key) =>
        key.Contains("width") || key.Contains("depth") || key.Contains("height") || key.Contains("diameter") || key.Contains("span")
        || key.Contains("volume") || key.Contains("capacity") || key.Contains("thickness") || key.Contains("area_m2");
    private static bool IsIntrinsic(string key) => key.StartsWith("fc", StringComparison.Ordinal) || key.Contains("spacing") || key.Contains("prestress");

    /// <summary>
    /// Compares two project trees (TOML read as JSON) and, when both are given, two result
    /// envelopes. Element arrays are matched by name (else by position), so a renamed or moved
    /// element shows as one removed and one added item.
    /// </summary>
    internal static ChangeCompareResult Compare(JsonNode approved, JsonNode revised, JsonElement? approvedResults, JsonElement? revisedResults)
    {
        var res = new ChangeCompareResult();
        CompareNode(res, "", approved, revised, null, "", "集水區水文");
        // Fields outside the element tables keep their path unless the field has a known name.
        for (int k = 0; k < res.Rows.Count; k++)
        {
            string key = res.Rows[k].Field[(res.Rows[k].Field.LastIndexOf('.') + 1)..];
            if (res.Rows[k].Item.Length == 0 && FieldNames.TryGetValue(key, out var name))
                res.Rows[k] = res.Rows[k] with { Field = key == "area_ha" ? "申請總面積" : name };
        }
        if (approvedResults is { } ar && revisedResults is { } rr)
            CompareIndicators(res, "", ar, rr);
        return res;
    }

    private static void CompareNode(ChangeCompareResult res, string path, JsonNode? a, JsonNode? b, string? kind, string item, string category)
    {
        if (a is JsonObject oa && b is JsonObject ob)
        {
            foreach (var key in oa.Select(kv => kv.Key).Union(ob.Select(kv => kv.Key)))
            {
                // Presentation and bookkeeping sections are not part of the approved design.
                if (path.Length == 0 && key is "project" or "report" or "view" or "ui" or "signoff") continue;
                CompareNode(res, path.Length == 0 ? key : path + "." + key, oa[key], ob[key], kind, item, category);
            }
            return;
        }
        string leaf = path.Contains('.') ? path[(path.LastIndexOf('.') + 1)..] : path;
        if ((a is JsonArray || b is JsonArray) && Domains.TryGetValue(leaf, out var dom)
            && (a as JsonArray ?? b as JsonArray)!.All(x => x is JsonObject))
        {
            CompareElements(res, path, a as JsonArray ?? new JsonArray(), b as JsonArray ?? new JsonArray(), dom.Kind, dom.Category);
            return;
        }
        if (a is JsonObject || b is JsonObject || a is JsonArray && b is JsonArray && (a as JsonArray)!.Any(x => x is JsonObject))
        {
            // An unknown nested section that one side lacks still reports as one field.
            if (a is JsonArray xa && b is JsonArray xb && xa.ToJsonString() == xb.ToJsonString()) return;
            if (a is null || b is null) { AddFieldPresence(res, path, a, b, kind, item, category); return; }
            if (a is JsonArray || b is JsonArray)
                res.Rows.Add(new ChangeRow(category, item, path, "", "", "", "", "🔵 設計參數調整", "設計參數調整（請同步確認水理通洪與穩定安全係數符合規範）", LimitParams));
            return;
        }
        CompareLeaf(res, path, leaf, a, b, kind, item, category);
    }

    private static void CompareElements(ChangeCompareResult res, string path, JsonArray a, JsonArray b, string kind, string category)
    {
        static string NameOf(JsonNode? n, int i) => (n?["name"] ?? n?["id"])?.ToString() is { Length: > 0 } s ? s : "#" + (i + 1);
        var an = a.Select((n, i) => NameOf(n, i)).ToList();
        var bn = b.Select((n, i) => NameOf(n, i)).ToList();
        for (int i = 0; i < a.Count; i++)
        {
            int j = bn.IndexOf(an[i]);
            string item = kind + "「" + an[i] + "」";
            if (j < 0)
            {
                res.Rows.Add(new ChangeRow(category, item, "水保／水利設施項目存廢", "項", "有設置 (1)", "刪除取消 (0)", "-1",
                    "🔴 應辦變更設計（刪除設施項目）", $"減少{kind}「{an[i]}」：刪減水土保持設施項目，應辦變更設計（第 19 條第 1 項第 6 款）", LimitItems));
                continue;
            }
            int start = res.Rows.Count;
            CompareNode(res, $"{path}.{i}", a[i], b[j], kind, item, category);
            // Fields are named relative to the element; the intrinsic notes gather the changes
            // that leave its shape alone.
            string prefix = $"{path}.{i}.";
            var notes = new List<string>();
            for (int k = start; k < res.Rows.Count; k++)
            {
                var r = res.Rows[k];
                if (!r.Field.StartsWith(prefix, StringComparison.Ordinal)) continue;
                string rel = r.Field[prefix.Length..];
                string key = rel.Contains('.') ? rel[(rel.LastIndexOf('.') + 1)..] : rel;
                string field = FieldNames.TryGetValue(key, out var fname) ? fname : rel;
                res.Rows[k] = r with { Field = field };
                if (!r.Unchanged && (IsIntrinsic(key) || key == "n" && kind == "涵洞"))
                    notes.Add($"{field}：{r.Approved} → {r.Revised}");
            }
            if (notes.Count > 0) res.IntrinsicAmethystDiffs[kind + " " + an[i]] = string.Join("；", notes);
        }
        for (int j = 0; j < b.Count; j++)
        {
            if (an.Contains(bn[j])) continue;
            res.Rows.Add(new ChangeRow(category, kind + "「" + bn[j] + "」", "水保／水利設施項目存廢", "項", "無 (0)", "新增設置 (1)", "+1",
                "🔴 應辦變更設計（新增設施項目）", $"新增{kind}「{bn[j]}」：增設水土保持設施項目，應辦變更設計（第 19 條第 1 項第 6 款；倘屬必要臨時防災措施得依第 2 項第 5 款檢討）", LimitItems));
        }
    }

    private static void AddFieldPresence(ChangeCompareResult res, string path, JsonNode? a, JsonNode? b, string? kind, string item, string category) =>
        res.Rows.Add(new ChangeRow(category, item, path, "", a == null ? "未設定" : Show(a), b == null ? "（已移除）" : Show(b), "",
            "🟡 欄位新增／移除（請人工確認）", "原核定版與變更設計版其一未填寫此欄位。", kind == null ? LimitParams : LimitItems));

    private static string Show(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? Fmt(d) : n is JsonValue s && s.TryGetValue<string>(out var t) ? t : n?.ToJsonString() ?? "（無）";

    private static void CompareLeaf(ChangeCompareResult res, string path, string key, JsonNode? a, JsonNode? b, string? kind, string item, string category)
    {
        string field = path;
        if (a is null || b is null) { AddFieldPresence(res, field, a, b, kind, item, category); return; }
        bool na = a is JsonValue va && va.TryGetValue<double>(out _), nb = b is JsonValue vb && vb.TryGetValue<double>(out _);
        if (!(na && nb))
        {
            string sa = Show(a), sb = Show(b);
            res.Rows.Add(sa == sb
                ? new ChangeRow(category, item, field, "", sa, sb, "", "⚪ 無變更", "原核定與變更設計數值一致。", "未變更")
                : new ChangeRow(category, item, field, "", sa, sb, "", "🔵 設計參數調整", "設計參數調整（請同步確認水理通洪與穩定安全係數符合規範）", LimitParams));
            return;
        }
        double x = a.GetValue<double>(), y = b.GetValue<double>();
        res.Rows.Add(Judge(category, item, field, key, kind == null, x, y));
    }

    /// <summary>Judges one numeric change by the kind of field it is.</summary>
    internal static ChangeRow Judge(string category, string item, string field, string key, bool projectLevel, double x, double y)
    {
        string sx = Fmt(x), sy = Fmt(y);
        if (Math.Abs(x - y) <= 1e-12 * Math.Max(1, Math.Abs(x)))
            return new ChangeRow(category, item, field, "", sx, sy, "0%", "⚪ 無變更", "原核定與變更設計數值一致。", "未變更");
        double pct = x == 0 ? double.NaN : (y - x) / Math.Abs(x) * 100.0;
        string p = double.IsNaN(pct) ? "" : Pct(pct);
        if (projectLevel && key.Contains("area"))
        {
            if (x == 0)
                return new ChangeRow(category, item, field, "", sx, sy, p, "🔴 應辦變更設計（擴大開發面積）", "原核定計畫面積為 0 而變更後新增開發面積：擴大開發面積，應辦變更設計（第 19 條第 1 項第 2 款）", LimitArea);
            if (pct > 0)
                return new ChangeRow(category, item, field, "", sx, sy, p, "🔴 應辦變更設計（擴大開發面積）", $"計畫面積增加 {Pct(pct)}：擴大開發範圍或面積，應辦變更設計（第 19 條第 1 項第 2 款）", LimitArea);
            string down = (-pct).ToString("0.0", CultureInfo.InvariantCulture);
            return -pct > 20
                ? new ChangeRow(category, item, field, "", sx, sy, p, "🔴 應辦變更設計（面積減少逾 20%）", $"計畫面積減少 {down}%（超過 20%）：應辦變更設計（第 19 條第 1 項第 2 款）", LimitArea)
                : new ChangeRow(category, item, field, "", sx, sy, p, "🟢 免辦變更範圍（面積未擴大且減幅 ≤20%）", $"計畫面積減少 {down}%（未超過原計畫面積 20%）：得免辦變更設計（第 19 條第 2 項第 1 款）", LimitArea);
        }
        if (!projectLevel && IsQuantity(key))
        {
            if (x == 0)
                return new ChangeRow(category, item, field, "", sx, sy, p, "🔴 應辦變更設計（數量逾 ±20%）", "原核定數量為 0 而變更後新增數量：應依第 19 條第 1 項第 3、6 款檢討變更設計", LimitQty);
            return Math.Abs(pct) > 20
                ? new ChangeRow(category, item, field, "", sx, sy, p, "🔴 應辦變更設計（數量逾 ±20%）", $"計量數量增減 {Pct(pct)}，超過 ±20%：應辦變更設計（第 19 條第 1 項第 3 款）", LimitQty)
                : new ChangeRow(category, item, field, "", sx, sy, p, "🟢 免辦變更範圍（≤ ±20%）", $"計量數量增減 {Pct(pct)}，未超過 ±20%：免辦變更設計容許範圍內（第 19 條第 1 項第 3 款）", LimitQty);
        }
        if (!projectLevel && IsSection(key))
        {
            if (x == 0)
                return new ChangeRow(category, item, field, "", sx, sy, p, "🔴 應辦變更設計（超出 +20%～-10%）", "原核定斷面／量體為 0 而變更後調整：應辦變更設計（第 19 條第 1 項第 7 款）", LimitSection);
            return pct > 20 || pct < -10
                ? new ChangeRow(category, item, field, "", sx, sy, p, "🔴 應辦變更設計（超出 +20%～-10%）", $"斷面／量體增減 {Pct(pct)}（超出 +20% / −10% 容許界線）：應辦變更設計（第 19 條第 1 項第 7 款）", LimitSection)
                : new ChangeRow(category, item, field, "", sx, sy, p, "🟡 得免辦變更（-10%～+20% 內）", $"斷面／量體增減 {Pct(pct)}（落於 +20% / −10% 界線內）：不影響正常功能且經技師認定安全無虞、主管機關同意者得免辦（第 19 條第 2 項第 6 款）", LimitSection);
        }
        return new ChangeRow(category, item, field, "", sx, sy, p, "🔵 設計參數調整",
            double.IsNaN(pct) ? "設計參數調整（請同步確認水理通洪與穩定安全係數符合規範）" : $"設計參數調整 {Pct(pct)}（請同步確認水理通洪與穩定安全係數符合規範）", LimitParams);
    }

    /// <summary>Numeric result indicators: a lower safety factor or a higher peak flow counts as
    /// less favourable.</summary>
    private static void CompareIndicators(ChangeCompareResult res, string path, JsonElement a, JsonElement b)
    {
        if (a.ValueKind == JsonValueKind.Object && b.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in a.EnumerateObject())
                if (b.TryGetProperty(p.Name, out var q)) CompareIndicators(res, path.Length == 0 ? p.Name : path + "." + p.Name, p.Value, q);
            return;
        }
        if (a.ValueKind == JsonValueKind.Array && b.ValueKind == JsonValueKind.Array)
        {
            int n = Math.Min(a.GetArrayLength(), b.GetArrayLength());
            for (int i = 0; i < n; i++) CompareIndicators(res, path + "." + i, a[i], b[i]);
            return;
        }
        if (a.ValueKind != JsonValueKind.Number || b.ValueKind != JsonValueKind.Number) return;
        string key = path[(path.LastIndexOf('.') + 1)..];
        bool fs = key == "fs" || key.StartsWith("fs_", StringComparison.Ordinal);
        bool peak = key.StartsWith("qp", StringComparison.Ordinal) || key.Contains("peak") || key == "q_out";
        if (!fs && !peak) return;
        double x = a.GetDouble(), y = b.GetDouble();
        if (Math.Abs(x - y) <= 1e-9) return;
        bool worse = fs ? y < x : y > x;
        string p2 = x == 0 ? "" : Pct((y - x) / Math.Abs(x) * 100.0);
        res.Rows.Add(new ChangeRow("計算結果指標", "", path, "", Fmt(x), Fmt(y), p2,
            worse ? "🟠 指標趨向嚴苛（請確認安全裕度）" : "🔵 設計參數／指標調整",
            worse ? "水文洪峰負荷增加或大地抗剪／安全係數降低，請確認變更後檢核仍符合法規標準。" : "水文或大地分析參數／結果指標調整。", "設計參數／安全指標檢核"));
    }
}
