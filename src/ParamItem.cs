/*
 * Holds the state of one editable parameter row in a WPF panel. It keeps the original value and
 * the working value for each kind (number, bool, choice, text or point table) and raises
 * PropertyChanged so bindings refresh. It raises Changed so the owner can track edits. Init copies
 * the originals into the working fields. IsChanged compares the two sides, and Override turns a
 * changed value into the JSON node the owner writes out. State/RestoreState and Restore carry
 * edits across rebuilt rows. Localized text pairs are looked up lazily in ParamLabelCatalog and
 * cached while their Chinese key still matches the current string.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Collections.ObjectModel;

namespace HydroStudio;

/// <summary>
/// One instance per row. Init-only properties describe the row; settable ones carry the live edit.
/// Setters notify every derived display property through Notify and NotifyState.
/// </summary>
public sealed class ParamItem : INotifyPropertyChanged {
    public string Path { get; init; } = "";
    public string Group { get; set; } = "";
    private ParamText? _labelTri;
    public ParamText LabelTri {
        get {
            // The cached pair is reused only while its Zh text equals the current Label. After
            // Label changes, the next read looks the text up again under the key "label:" plus
            // Path and replaces the cache.
            if (_labelTri is { } t && t.Zh == Label) return t;
            return (_labelTri = ParamLabelCatalog.ByZh(Label, "label:" + Path)).Value;
        }
        // Assigning a pair also rewrites Label, so the cache check on the next read still matches;
        // a null Zh becomes an empty Label.
        set { _labelTri = value; Label = value.Zh ?? ""; }
    }
    public string Label { get; set; } = "";
    internal bool CatalogComplete { get; set; } = true;
    private ParamText? _shortTri;
    public ParamText ShortLabelTri {
        get {
            if (_shortTri is { } t && t.Zh == ShortLabel) return t;
            return (_shortTri = ParamLabelCatalog.ByZh(ShortLabel, "label:" + Path)).Value;
        }
        set { _shortTri = value; ShortLabel = value.Zh ?? ""; }
    }
    public string ShortLabel { get; set; } = "";
    /// <summary>組名依語言本地化顯示。</summary>
    public string DisplayGroup => UiI18n.IsZh ? Group : ParamLabelCatalog.GroupText(Group);
    public ParamKind Kind { get; init; }
    /// <summary>Number 這一列是整數：不出小數輸入，也沒有小數滑桿（int 欄位是整數本來的型別）。</summary>
    public bool IsInteger { get; init; }
    /// <summary>此值來自 .dat；「使用預設」會從檔案移除，而不是補入建議值。</summary>
    public bool InFile { get; init; }
    /// <summary>choice 以原始 true/false 儲存（兩個選項都明確列出，不默認）。</summary>
    public bool BoolChoice { get; init; }
    /// <summary>虛擬父路徑（例如 "貯留池"）：純作 UI 容器；它自己不會寫入 params，
    /// 但有此列時，以它開頭的多列表格會併入（替換）父列。null＝一般列。</summary>
    public string? VirtualParent { get; init; }
    /// <summary>
    /// The same lazy cache as LabelTri, keyed to DefaultText and looked up with
    /// ParamLabelCatalog.ValueOf under "value:" plus Path.
    /// </summary>
    private ParamText? _defaultTri;
    public ParamText DefaultTri {
        get {
            if (_defaultTri is { } t && t.Zh == DefaultText) return t;
            return (_defaultTri = ParamLabelCatalog.ValueOf(DefaultText, "value:" + Path)).Value;
        }
        set { _defaultTri = value; DefaultText = value.Zh ?? ""; }
    }
    public string DefaultText { get; set; } = "";
    /// <summary>元素索引（-2＝尚未解析）。</summary>
    public int ElementIndex { get; set; } = -2;
    /// <summary>
    /// The raw error message. InputError swaps one fixed message for the localized
    /// ParamPanelText.ValueRequired and shows any other message as is.
    /// </summary>
    private string _inputError = "";
    private string _libWarning = "";
    public string CurrentText { get; set; } = "";
    public List<ChoiceVM> Choices { get; set; } = [];

    // ── 名稱建議 ──────────
    private List<string> _suggestions = [];

    // 依 Kind 守護各自的欄位
    public bool IsHeader { get; set; }                     // section（grouped form）
    private bool _required;
    public bool Required {
        get => _required;
        // Required changes the source text, the brush, the placeholder and the missing-required
        // state, so all of them are re-announced.
        set { _required = value; Notify(nameof(Required)); Notify(nameof(SourceText)); Notify(nameof(SourceBrush)); Notify(nameof(Placeholder)); NotifyState(); }
    }
    // ── Number ───────────────────────────────────────────
    public double? OriginalNumber { get; init; }
    public string InputError => _inputError == "請輸入數值，或使用還原。" ? ParamPanelText.ValueRequired : _inputError;

    public bool HasInputError => _inputError.Length > 0;
    public double Min { get; set; }
    public double Max { get; set; }
    /// <summary>
    /// Slider step: 1 for integers, otherwise one two-hundredth of the range, kept at 1e-9 or more.
    /// Example: Min 0, Max 10 gives 0.05; Min equal to Max gives 1e-9.
    /// </summary>
    public double Tick => IsInteger ? 1 : Math.Max(1e-9, (Max - Min) / 200.0);
    public bool HasNumber => _num.HasValue;
    private double? _num;
    public double? Number {
        get => _num;
        set {
            // NaN and infinities are dropped without any notification. Null is accepted and clears
            // the value.
            if (value is { } requested && !double.IsFinite(requested)) return;
            // When a typed draft or an error is showing, even setting the same number must clear
            // them and refresh the text, so the early exit below is skipped.
            bool dirtyText = _numberDraft is not null || HasInputError;
            _numberDraft = null;
            _inputError = "";
            // Integers snap with Math.Round, whose default midpoint rule rounds to even (2.5
            // becomes 2). Other values are rounded to six decimals.
            double? snap = value is null ? null : IsInteger ? Math.Round(value.Value) : Math.Round(value.Value, 6);
            if (_num == snap && !dirtyText) return;
            _num = snap;
            if (snap is { } x) {
                // The range widens to hold the new value so the slider can reach it. Example: Min
                // 0, Max 10, set 15 makes Max 15.
                Min = Math.Min(Min, x);
                Max = Math.Max(Max, x);
                Notify(nameof(Min));
                Notify(nameof(Max));
            }
            Changed?.Invoke(this);
            Notify(nameof(Number));
            Notify(nameof(SliderValue));
            Notify(nameof(ValueText));
            Notify(nameof(HasNumber));
            Notify(nameof(ShowPlaceholder));
            Notify(nameof(InputError));
            Notify(nameof(HasInputError));
            NotifyState();
        }
    }
    /// <summary>
    /// The getter falls back to DefaultNumber and then to the range midpoint. With no stored
    /// number, the setter writes only when the slider moved more than 1e-12 from that fallback, so
    /// a binding echoing the fallback does not create a value.
    /// </summary>
    public double SliderValue { get => _num ?? DefaultNumber ?? (Min + Max) / 2.0; set { if (_num.HasValue || Math.Abs(value - SliderValue) > 1e-12) Number = value; } }
    public double? DefaultNumber { get; set; }
    private string? _numberDraft;
    public string ValueText {
        // A typed draft is shown exactly as entered. Otherwise the stored number is formatted in
        // the display unit; an empty value shows as an empty string.
        get => _numberDraft ?? (_num.HasValue ? UiUnits.FormatDisplayNumber(_num.Value, Unit, IsInteger) : "");
        set {
            if (ValueText == (value ?? "")) return;
            string t = (value ?? "").Trim();
            string error = "";
            double? parsed = null;
            // Clearing the box is an error only when the row had an original value or is required.
            // Otherwise it leaves no error and sets the number to null.
            if (t.Length == 0) { if (OriginalNumber.HasValue || Required) error = "請輸入數值，或使用還原。"; }
            else if (!EngineeringInput.TryEvaluate(t, UiUnits.DisplayUnit(Unit, IsInteger), IsInteger, out double siValue, out _, out string parseError)) error = parseError;
            else {
                double converted = UiUnits.ToSi(siValue, Unit, IsInteger);
                parsed = IsInteger ? converted : Math.Round(converted, 6);
            }
            // The draft is kept even after a good parse, so an entered expression stays visible
            // until CommitExpression or a unit refresh replaces it.
            _numberDraft = value ?? "";
            _inputError = error;
            // On a parse error the previous number stays in place; only the draft and the message
            // change.
            if (error.Length == 0) {
                _num = parsed;
                if (parsed is { } x) {
                    Min = Math.Min(Min, x);
                    Max = Math.Max(Max, x);
                }
            }
            Notify(nameof(ValueText));
            Notify(nameof(InputError));
            Notify(nameof(HasInputError));
            Notify(nameof(Min));
            Notify(nameof(Max));
            Notify(nameof(Number));
            Notify(nameof(SliderValue));
            Notify(nameof(HasNumber));
            Notify(nameof(ShowPlaceholder));
            NotifyState();
            // Changed fires after all notifications here, whereas the Number setter fires it
            // before them.
            Changed?.Invoke(this);
        }
    }

    /// <summary>
    /// Replaces a valid draft with the formatted stored value. It returns true only when the
    /// visible text actually changes. Example: typing "2*3" stores 6, the formatted text "6"
    /// differs from the draft, so it returns true.
    /// </summary>
    public bool CommitExpression() {
        if (Kind != ParamKind.Number || _inputError.Length != 0 || !_num.HasValue ||
            string.IsNullOrEmpty(_numberDraft)) return false;
        string clean = UiUnits.FormatDisplayNumber(_num.Value, Unit, IsInteger);
        bool changed = !string.Equals(_numberDraft.Trim(), clean, StringComparison.Ordinal);
        _numberDraft = null;
        if (changed) Notify(nameof(ValueText));
        return changed;
    }

    /// <summary>欄位提示；由面板設定。空字串＝移除。與軟警告合併顯示。</summary>
    public string LibWarning {
        get => _libWarning;
        // SoftWarning and HasSoftWarning are also re-announced because the library note is merged
        // into them.
        set { if (_libWarning == value) return; _libWarning = value; Notify(nameof(LibWarning)); Notify(nameof(SoftWarning)); Notify(nameof(HasSoftWarning)); }
    }

    public string SoftWarning {
        get {
            // The range advice is only checked for a number that parsed. It comes first and is
            // joined to the library note with a newline.
            string soft = Kind == ParamKind.Number && !HasInputError && _num is { } n
                ? EngineeringRangeAdvisor.CheckSoftWarning(Path, Unit, n, IsInteger, null) : "";
            if (_libWarning.Length == 0) return soft;
            return soft.Length == 0 ? _libWarning : soft + "\n" + _libWarning;
        }
    }

    public bool HasSoftWarning => SoftWarning.Length > 0;

    /// <summary>
    /// The counterpart-unit hint appears only for a valid, present number.
    /// </summary>
    public string UnitHint =>
        Kind != ParamKind.Number || HasInputError || _num is not { } n
            ? "" : UiUnits.CounterpartHint(n, Unit, IsInteger);

    public bool HasUnitHint => UnitHint.Length > 0;
    /// <summary>
    /// The placeholder shows only when there is neither a number nor a draft.
    /// </summary>
    public bool ShowPlaceholder => Kind == ParamKind.Number && _num is null && string.IsNullOrEmpty(_numberDraft);
    public bool Auto { get; set; }
    /// <summary>
    /// Required takes precedence over Auto, which takes precedence over the plain default word.
    /// </summary>
    public string Placeholder => Required ? UiI18n.Pick("必填", "Required", "必須") : Auto ? UiI18n.Pick("自動", "Auto", "自動") : UiI18n.Pick("預設", "Default", "既定");
    /// <summary>
    /// A value read from the file hides the default line, since the file value is what applies.
    /// </summary>
    public string DefaultLine => InFile || DefaultText.Length <= 0 ? "" : ParamPanelText.DefaultLine(DisplayDefaultText);
    public bool ShowDefaultLine => DefaultLine.Length > 0;
    public string DisplayDefaultText => UiI18n.IsZh ? DefaultText : DefaultTri.Text;

    private ParamText? _currentTri;
    /// <summary>
    /// The same lazy cache pattern, keyed to CurrentText under "value:" plus Path.
    /// </summary>
    public ParamText CurrentTri {
        get {
            if (_currentTri is { } t && t.Zh == CurrentText) return t;
            return (_currentTri = ParamLabelCatalog.ValueOf(CurrentText, "value:" + Path)).Value;
        }
        set { _currentTri = value; CurrentText = value.Zh ?? ""; }
    }
    public string DisplayCurrentText => UiI18n.IsZh ? CurrentText : CurrentTri.Text;
    public string CurrentLine => CurrentText.Length <= 0 ? "" : ParamPanelText.CurrentLine(DisplayCurrentText);
    public bool ShowCurrentLine => CurrentText.Length > 0;
    // ── Bool ─────────────────────────────────────────────
    public bool? OriginalBool { get; init; }
    private bool _bool;
    public bool BoolValue {
        get => _bool;
        set {
            if (_bool == value) return;
            _bool = value;
            Changed?.Invoke(this);
            Notify(nameof(BoolValue));
            NotifyState();
        }
    }
    // ── Choice ───────────────────────────────────────────
    public string? OriginalChoice { get; init; }
    private ChoiceVM? _sel;
    public ChoiceVM? Selected {
        get => _sel;
        set {
            // Null and the already-selected instance are ignored, so a list control clearing its
            // selection cannot unset the value. ChoiceChanged fires last, after Changed and the
            // state notifications.
            if (ReferenceEquals(_sel, value) || value is null) return;
            _sel = value;
            Changed?.Invoke(this);
            Notify(nameof(Selected));
            NotifyState();
            ChoiceChanged?.Invoke(this);
        }
    }
    // ── Text ─────────────────────────────────────────────
    public bool SingleLine { get; init; }
    public bool NamesList { get; init; }

    /// <summary>子模型名稱清單（空陣列時顯示提示文字）。</summary>
    public List<string> Suggestions {
        get => _suggestions;
        set {
            _suggestions = value;
            Notify(nameof(Suggestions));
            Notify(nameof(HasSuggestions));
            Notify(nameof(NoSuggestions));
        }
    }

    public bool HasSuggestions => _suggestions.Count > 0;
    public bool NoSuggestions => _suggestions.Count == 0;
    public string OriginalText { get; init; } = "";
    private string _text = "";
    public string Text {
        get => _text;
        // CRLF is turned into LF so comparisons against OriginalText, which IsChanged normalizes
        // the same way, do not flag line-ending differences.
        set { string v = (value ?? "").Replace("\r\n", "\n"); if (_text == v) return; _text = v; Changed?.Invoke(this); Notify(nameof(Text)); NotifyState(); }
    }
    // ── Table ────────────────────────────────────────────
    public int Columns { get; init; } = 2;
    public ObservableCollection<PointRow> Rows { get; } = [];
    /// <summary>
    /// The JSON literal "null" marks a table that was never set. An empty Rows list then serializes
    /// back to "null" rather than [].
    /// </summary>
    public string OriginalTable { get; init; } = "null";
    /// <summary>
    /// _tableVer is bumped on every row edit. TableChanged recomputes _cacheChanged only when
    /// _cacheVer lags behind it.
    /// </summary>
    private int _tableVer;
    private int _cacheVer = -1;
    private bool _cacheChanged;
    /// <summary>
    /// Shows the "unset" text only for an empty table that was also unset originally.
    /// </summary>
    public string RowCountText => Rows.Count == 0 && OriginalTable == "null" ? ParamPanelText.RowCountUnset : ParamPanelText.RowCount(Rows.Count);
    public bool Deletable { get; init; }
    public bool MapEntry { get; init; }
    public bool CanCopy => !MapEntry;
    public bool CanLocate { get; set; }
    public bool CanRename { get; set; }
    // ── Action ───────────────────────────────────────────
    public string ActionText { get; init; } = "";
    private ParamText? _actionTri;
    public ParamText ActionTextTri {
        get {
            if (_actionTri is { } t && t.Zh == ActionText) return t;
            return (_actionTri = ParamLabelCatalog.ValueOf(ActionText, "action:" + Path)).Value;
        }
        init { _actionTri = value; ActionText = value.Zh ?? ""; }
    }
    public string ActionTag { get; init; } = "";

    // 把路徑對應到 .params 裡的虛擬物件（params.{array}[index].{field} = value）
    public string ArrayPath { get; init; } = "";
    public string ElementKind { get; init; } = "table"; // table | number
    private string _note = "";
    private ParamText? _noteTri;
    /// <summary>
    /// Note returns the localized text once NoteTri was given, otherwise the raw string.
    /// </summary>
    public string Note { get => _noteTri is { } t ? t.Text : _note; init => _note = value ?? ""; }
    public ParamText NoteTri {
        get => _noteTri ?? ParamText.Same(_note);
        init { _noteTri = value; _note = value.Zh ?? ""; }
    }
    // 多筆記錄 (foreach) 列表的元素名稱
    public string ElementName { get; init; } = "";
    private ParamText? _elemTri;
    public ParamText ElementNameTri {
        get {
            if (_elemTri is { } t && t.Zh == ElementName) return t;
            return (_elemTri = ParamLabelCatalog.ByZh(ElementName, "element:" + Path)).Value;
        }
        init { _elemTri = value; ElementName = value.Zh ?? ""; }
    }
    public string DisplayElementName => UiI18n.IsZh ? ElementName : ElementNameTri.Text;
    public int Count { get; init; }
    public string Formula { get; init; } = "";
    /// <summary>
    /// Only list rows whose elements are tables and which have at least one element can be opened.
    /// </summary>
    public bool CanOpenTable => Kind == ParamKind.List && ElementKind == "table" && Count > 0;

    public string ActionLabel => Kind switch {
        ParamKind.List => ParamPanelText.AddElement(ElementNameTri),
        ParamKind.Map => ParamPanelText.AddElement(ElementNameTri),
        ParamKind.Action => UiI18n.IsZh ? ActionText : ActionTextTri.Text,
        _ => "",
    };

    /// <summary>列上的操作按鈕要求執行（由 ViewModel 接管）。</summary>
    public event Action<ParamItem, string>? ActionRequested;
    public void Request(string action) => ActionRequested?.Invoke(this, action);
    // ── 改動偵測／還原 ──────────────────────────────────────
    public void Init() {
        // Run after the init properties are set. It writes the fields directly, with no
        // notifications and no Changed. A choice whose original value is not among Choices falls
        // back to the first choice, or to null when there are none.
        _num = OriginalNumber;
        _bool = OriginalBool ?? false;
        _sel = Choices.FirstOrDefault(c => c.Value == OriginalChoice) ?? Choices.FirstOrDefault();
        _text = OriginalText.Replace("\r\n", "\n");
        if (Kind == ParamKind.Table) LoadTable(OriginalTable);
    }
    /// <summary>
    /// A JSON null cell reads as NaN, which marks a missing value throughout the table code.
    /// </summary>
    private static double ReadJsonCellOrNaN(JsonNode? node) => node is null ? double.NaN : (double)node;
    /// <summary>
    /// Inverse of the reader: NaN is written as JSON null in snapshots.
    /// </summary>
    private static JsonNode? SnapshotJsonCell(double value) => double.IsNaN(value) ? null : JsonNum.Of(value);

    /// <summary>
    /// Old rows are detached first so rows removed from the table no longer raise edits. A
    /// non-array root such as "null" leaves the table empty. Array items fill X, Y and Z by
    /// position; scalar items fill X only. Changed is not raised; the version bump makes the next
    /// TableChanged recompute.
    /// </summary>
    private void LoadTable(string json) {
        foreach (var r in Rows) r.Changed -= OnRowChanged;
        Rows.Clear();
        if (JsonNode.Parse(json) is JsonArray arr) {
            foreach (JsonNode? item in arr) {
                var row = new PointRow();
                if (item is JsonArray point) {
                    if (point.Count > 0) row.X = ReadJsonCellOrNaN(point[0]);
                    if (point.Count > 1) row.Y = ReadJsonCellOrNaN(point[1]);
                    if (point.Count > 2) row.Z = ReadJsonCellOrNaN(point[2]);
                } else {
                    // 一維曲線列：item 本身就是標量
                    row.X = ReadJsonCellOrNaN(item);
                }
                row.Changed += OnRowChanged;
                Rows.Add(row);
            }
        }
        _tableVer++;
        Notify(nameof(RowCountText));
    }

    private void OnRowChanged() { _tableVer++; Changed?.Invoke(this); NotifyState(); }
    /// <summary>
    /// Writes exactly Columns cells per row: scalars for one column, two- or three-element arrays
    /// otherwise. An empty table that was unset originally stays "null".
    /// </summary>
    public string TableJson() {
        if (Rows.Count == 0 && OriginalTable == "null") return "null";
        var arr = new JsonArray();
        foreach (var r in Rows) {
            if (Columns == 1) arr.Add(JsonNum.Of(r.X));
            else {
                var p = new JsonArray { JsonNum.Of(r.X), JsonNum.Of(r.Y) };
                if (Columns > 2) p.Add(JsonNum.Of(r.Z));
                arr.Add(p);
            }
        }
        return arr.ToJsonString();
    }

    /// <summary>用於比對改動的快照；缺值（NaN）寫成 null。</summary>
    public string TableSnapshotJson() {
        // Same layout as TableJson, but NaN cells become null. SameTable and State use this form
        // to compare and restore missing cells.
        if (Rows.Count == 0 && OriginalTable == "null") return "null";
        var arr = new JsonArray();
        foreach (var r in Rows) {
            if (Columns == 1) arr.Add(SnapshotJsonCell(r.X));
            else {
                var p = new JsonArray { SnapshotJsonCell(r.X), SnapshotJsonCell(r.Y) };
                if (Columns > 2) p.Add(SnapshotJsonCell(r.Z));
                arr.Add(p);
            }
        }
        return arr.ToJsonString();
    }

    /// <summary>
    /// A non-array root yields null. Each item becomes a double array: nested arrays keep their
    /// length, scalars become one-element arrays.
    /// </summary>
    private static List<double[]>? Values(string json) => JsonNode.Parse(json) is not JsonArray a ? null
        : a.Select(x => x is JsonArray p ? p.Select(ReadJsonCellOrNaN).ToArray() : [ReadJsonCellOrNaN(x)]).ToList();
    private static bool SameCellValue(double a, double b) {
        bool missingA = double.IsNaN(a), missingB = double.IsNaN(b);
        // Two missing cells are equal; a missing cell never equals a number.
        if (missingA || missingB) return missingA && missingB;
        // Relative tolerance scaled by the second value with a floor of 1. Example: b = 1000
        // allows a difference up to 1e-9; b = 0.5 allows 1e-12.
        return Math.Abs(a - b) <= 1e-12 * Math.Max(1.0, Math.Abs(b));
    }

    private static bool SameTable(string a, string b) {
        var (x, y) = (Values(a), Values(b));
        // Two unparsable or non-array tables count as the same; only one such table counts as
        // different.
        if (x is null || y is null) return x is null && y is null;
        return x.Count == y.Count &&
               x.Zip(y).All(t => t.Item1.Length == t.Item2.Length && t.Item1.Zip(t.Item2).All(v => SameCellValue(v.First, v.Second)));
    }

    /// <summary>表格欄末「+」使用：新增一列空白列，數字交給使用者自己填／貼。</summary>
    public PointRow AddBlankRow() {
        // All three cells start missing (NaN), so an unfilled row stays distinguishable from a
        // real zero.
        var row = new PointRow { X = double.NaN, Y = double.NaN, Z = double.NaN };
        row.Changed += OnRowChanged;
        Rows.Add(row);
        _tableVer++;
        Changed?.Invoke(this);
        NotifyState();
        Notify(nameof(RowCountText));
        return row;
    }

    /// <summary>貼上精靈套用：以矩陣完整取代列。允許 NaN 作為 .GRD 遺漏值。
    /// 重複 X 是可保存的原始資料，故以列屬性 IsDuplicateStation 點出，
    /// 絕不因貼上就靜默刪除或平均。</summary>
    public void ApplyMatrixWithNaN(IReadOnlyList<double[]> matrix,
                                   IReadOnlySet<int>? duplicateRowIndices = null) {
        // Used columns missing from a source row become NaN; unused columns are 0. Example:
        // Columns 2, source row [5] gives X 5, Y NaN, Z 0. The row index is checked against
        // duplicateRowIndices to flag repeated stations.
        foreach (var r in Rows) r.Changed -= OnRowChanged;
        Rows.Clear();
        for (int i = 0; i < matrix.Count; i++) {
            var v = matrix[i];
            var r = new PointRow {
                X = v.Length > 0 ? v[0] : double.NaN,
                Y = Columns > 1 && v.Length > 1 ? v[1] : (Columns > 1 ? double.NaN : 0),
                Z = Columns > 2 && v.Length > 2 ? v[2] : (Columns > 2 ? double.NaN : 0),
                IsDuplicateStation = duplicateRowIndices?.Contains(i) == true
            };
            r.Changed += OnRowChanged;
            Rows.Add(r);
        }
        _tableVer++;
        Changed?.Invoke(this);
        NotifyState();
        Notify(nameof(RowCountText));
    }
    /// <summary>依目前欄數匯出列值矩陣（保留 NaN）。</summary>
    public List<double[]> ExportMatrixWithNaN() {
        // Arrays are sized by Columns, not by the source data, and NaN cells pass through
        // unchanged.
        var list = new List<double[]>(Rows.Count);
        foreach (var r in Rows) {
            if (Columns == 1) list.Add(new[] { r.X });
            else if (Columns == 2) list.Add(new[] { r.X, r.Y });
            else list.Add(new[] { r.X, r.Y, r.Z });
        }
        return list;
    }
    public void AddRow() {
        // The new row extends the last two rows linearly: rows (0,1) and (2,3) give (4,5). With
        // one row, X moves on by 1 (or repeats in a single-column table) and Y is copied. An empty
        // table starts at (0,0). Z always copies the last row.
        var last = Rows.LastOrDefault();
        var prior = Rows.Count > 1 ? Rows[^2] : null;
        var item = new PointRow { X = last is null ? 0 : prior is null ? last.X + (Columns == 1 ? 0 : 1) : 2 * last.X - prior.X,
            Y = last is null ? 0 : prior is null ? last.Y : 2 * last.Y - prior.Y, Z = last?.Z ?? 0 };
        item.Changed += OnRowChanged;
        Rows.Add(item);
        _tableVer++;
        Changed?.Invoke(this);
        NotifyState();
        Notify(nameof(RowCountText));
    }

    /// <summary>在 index 插入一列，Z 取相鄰兩列平均。</summary>
    public void InsertRow(int index, double x, double y) {
        // The index is clamped into 0..Count. Z averages the rows on either side. At either end
        // both lookups hit the same row: inserting at 0 copies Rows[0].Z. Two-column tables get Z
        // 0.
        index = Math.Clamp(index, 0, Rows.Count);
        double z = Columns > 2 && Rows.Count > 0
            ? (Rows[Math.Max(0, index - 1)].Z + Rows[Math.Min(Rows.Count - 1, index)].Z) / 2 : 0;
        var row = new PointRow { X = x, Y = y, Z = z };
        row.Changed += OnRowChanged;
        Rows.Insert(index, row);
        _tableVer++;
        Changed?.Invoke(this);
        NotifyState();
        Notify(nameof(RowCountText));
    }

    /// <summary>整張表格一次完整換成簡化後的點（套用簡化，一次 undo）。</summary>
    public void ReplaceRows(IEnumerable<(double x, double y)> pts) {
        // Z is left at the PointRow default, and the whole replacement raises Changed once.
        foreach (var r in Rows) r.Changed -= OnRowChanged;
        Rows.Clear();
        foreach (var (x, y) in pts) {
            var row = new PointRow { X = x, Y = y };
            row.Changed += OnRowChanged;
            Rows.Add(row);
        }
        _tableVer++;
        Changed?.Invoke(this);
        NotifyState();
        Notify(nameof(RowCountText));
    }

    /// <summary>畫布拖曳頂點：不觸發 Rows 重建。</summary>
    public void MoveRow(int index, double x, double y) {
        // The handler is detached while X and Y are written, so the two property writes cause one
        // table notification instead of two. An index outside Rows throws.
        var r = Rows[index];
        r.Changed -= OnRowChanged;
        r.X = x;
        r.Y = y;
        r.Changed += OnRowChanged;
        _tableVer++;
        Changed?.Invoke(this);
        NotifyState();
    }

    public void RemoveRow(PointRow? row) {
        // A null row removes the last one; an empty table does nothing.
        row ??= Rows.LastOrDefault();
        if (row is null) return;
        row.Changed -= OnRowChanged;
        Rows.Remove(row);
        _tableVer++;
        Changed?.Invoke(this);
        NotifyState();
        Notify(nameof(RowCountText));
    }

    /// <summary>依畫布勾選刪列（一次撤銷）；未選則維持舊行為刪末列。</summary>
    public int RemoveRows(IEnumerable<PointRow>? rows) {
        // Nulls and duplicates are dropped. With nothing selected, the last row is removed.
        // Handlers are detached from every listed row, but only rows actually found in Rows are
        // counted; with none removed, no notification is sent.
        var list = rows?.Where(r => r is not null).Distinct().ToList() ?? new List<PointRow>();
        if (list.Count == 0 && Rows.Count > 0) list.Add(Rows[^1]);
        if (list.Count == 0) return 0;
        int removed = 0;
        foreach (var row in list) {
            row.Changed -= OnRowChanged;
            if (Rows.Remove(row)) removed++;
        }
        if (removed > 0) {
            _tableVer++;
            Changed?.Invoke(this);
            NotifyState();
            Notify(nameof(RowCountText));
        }
        return removed;
    }

    /// <summary>TSV 匯出；有選取時只匯出選取列（需連選兩列以上）。</summary>
    public string ExportTsv(IEnumerable<PointRow>? selectedOnly = null, bool includeHeader = true) {
        // A selection is honoured only when it holds two or more rows; otherwise every row is
        // exported. Numbers use invariant culture and at most six decimals.
        var sel = selectedOnly?.Where(r => r is not null).ToList();
        var rows = sel is { Count: >= 2 } ? sel : Rows.ToList();
        var sb = new StringBuilder();
        if (includeHeader)
            sb.AppendLine(Columns == 1 ? ParamPanelText.TsvValueHeader : Columns == 3 ? "X\tY\tZ" : "X\tY");
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var r in rows) {
            string x = r.X.ToString("0.######", inv);
            if (Columns == 1) sb.AppendLine(x);
            else if (Columns == 2) sb.Append(x).Append('\t').AppendLine(r.Y.ToString("0.######", inv));
            else sb.Append(x).Append('\t').Append(r.Y.ToString("0.######", inv)).Append('\t')
                .AppendLine(r.Z.ToString("0.######", inv));
        }
        return sb.ToString();
    }

    /// <summary>解析 TSV／CSV 貼上文字（定位字元、逗號、分號或空白分欄）。</summary>
    public static List<double[]> ParseTabularText(string? raw, int columns, out int skippedLines) {
        // Blank lines and lines starting with # or // are ignored silently. Columns is clamped to
        // 1..3, and only the first Columns numbers of a line are kept.
        skippedLines = 0;
        var list = new List<double[]>();
        if (string.IsNullOrWhiteSpace(raw)) return list;
        columns = Math.Clamp(columns, 1, 3);
        foreach (var line in raw.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')) {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.StartsWith("//")) continue;
            var tokens = SplitTabularLine(trimmed, columns);
            // Too few tokens counts as a skipped line.
            if (tokens.Count < columns) { skippedLines++; continue; }
            if (TryParseRange(tokens, 0, columns, out var head)) { list.Add(head); continue; }
            // A leading non-numeric token is treated as a label when enough tokens follow.
            // Example: with two columns, "A 1 2" yields [1, 2]. Any other unparsable line is
            // counted as skipped.
            if (tokens.Count >= columns + 1 && !TryParseCell(tokens[0], out _) &&
                TryParseRange(tokens, 1, columns, out var tail)) {
                list.Add(tail);
                continue;
            }
            skippedLines++;
        }
        return list;
    }

    /// <summary>
    /// Tabs take precedence. In a one-column table a line that parses as a whole number is kept
    /// intact, so "1,234" is not split at the comma. Comma, full-width comma and semicolon split
    /// outside double quotes, and the quotes are dropped. If that split yields fewer cells than
    /// Columns, the line is split on whitespace instead.
    /// </summary>
    private static List<string> SplitTabularLine(string line, int columns) {
        if (line.Contains('\t'))
            return line.Split('\t').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (columns == 1 && TryParseCell(line, out _)) return [line];
        if (line.Contains(',') || line.Contains('，') || line.Contains(';')) {
            var cells = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            foreach (char ch in line) {
                if (ch == '"') { quoted = !quoted; continue; }
                if (!quoted && (ch == ',' || ch == '，' || ch == ';')) {
                    string seg = sb.ToString().Trim();
                    if (seg.Length > 0) cells.Add(seg);
                    sb.Clear();
                    continue;
                }
                sb.Append(ch);
            }
            string last = sb.ToString().Trim();
            if (last.Length > 0) cells.Add(last);
            if (cells.Count >= columns) return cells;
        }
        return line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Callers ensure tokens holds at least start plus count entries before this is called.
    /// </summary>
    private static bool TryParseRange(List<string> tokens, int start, int count, out double[] values) {
        values = new double[count];
        for (int j = 0; j < count; j++)
            if (!TryParseCell(tokens[start + j], out values[j])) return false;
        return true;
    }

    /// <summary>
    /// The spreadsheet cleaner runs first, but its NaN result for a missing-value marker is
    /// rejected, since pasted rows here need real numbers. As a fallback, commas are stripped and
    /// the text is parsed in invariant culture; infinities are rejected.
    /// </summary>
    private static bool TryParseCell(string cell, out double value) {
        value = 0;
        string t = cell.Trim().Trim('"').Trim();
        if (t.Length == 0) return false;
        if (SmartSpreadsheetGrid.TryCleanNumericOrMissingCell(t, out var cleaned, out _) && !double.IsNaN(cleaned)) {
            value = cleaned;
            return true;
        }
        if (!double.TryParse(t.Replace(",", ""), NumberStyles.Float | NumberStyles.AllowThousands,
                           CultureInfo.InvariantCulture, out value)) return false;
        return double.IsFinite(value);
    }
    /// <summary>把純數字矩陣轉成表格列；appendMode=true 時接續貼在現有列後面（GRD/CSV 底部貼上）；
    /// insertAt&gt;=0 插入該索引；否則取代。回傳 (貼上列數, 略過的壞列數)。</summary>
    public (int pasted, int skipped) PasteTabular(string? raw, bool appendMode = false, int insertAt = -1) {
        // A paste that yields no rows leaves the table untouched. A non-negative insertAt takes
        // precedence over appendMode.
        var list = ParseTabularText(raw, Columns, out int skippedLines);
        if (list.Count == 0) return (0, skippedLines);

        if (!appendMode && insertAt < 0) {
            foreach (var r in Rows) r.Changed -= OnRowChanged;
            Rows.Clear();
            foreach (var v in list) {
                var r = new PointRow { X = v[0], Y = Columns > 1 ? v[1] : 0, Z = Columns > 2 ? v[2] : 0 };
                r.Changed += OnRowChanged;
                Rows.Add(r);
            }
        } else {
            // The insert position advances after each row so the pasted block keeps its order;
            // without insertAt it equals Count, which appends.
            int at = insertAt >= 0 ? Math.Clamp(insertAt, 0, Rows.Count) : Rows.Count;
            foreach (var v in list) {
                var r = new PointRow { X = v[0], Y = Columns > 1 ? v[1] : 0, Z = Columns > 2 ? v[2] : 0 };
                r.Changed += OnRowChanged;
                Rows.Insert(at++, r);
            }
        }
        _tableVer++;
        Changed?.Invoke(this);
        NotifyState();
        Notify(nameof(RowCountText));
        return (list.Count, skippedLines);
    }

    /// <summary>
    /// Numbers differ only beyond 1e-12 or when exactly one side is null. A missing original bool
    /// counts as false. Choices compare by Value, text by LF-normalized content, and tables through
    /// the cached comparison. Other kinds never count as changed.
    /// </summary>
    public bool IsChanged => Kind switch {
        ParamKind.Number => !Nullable.Equals(_num, OriginalNumber) && (_num is null || OriginalNumber is null || Math.Abs(_num.Value - OriginalNumber.Value) > 1e-12),
        ParamKind.Bool => _bool != (OriginalBool ?? false),
        ParamKind.Choice => _sel?.Value != OriginalChoice,
        ParamKind.Text => _text != OriginalText.Replace("\r\n", "\n"),
        ParamKind.Table => TableChanged(),
        _ => false
    };
    private bool TableChanged() {
        // The snapshot is rebuilt and compared only when the table version moved since the last
        // check. Example: three quick reads after one edit serialize the table once.
        if (_cacheVer != _tableVer) { _cacheChanged = !SameTable(TableSnapshotJson(), OriginalTable); _cacheVer = _tableVer; }
        return _cacheChanged;
    }

    /// <summary>
    /// An unchanged row gives (null, false). A cleared number, a choice with no value, or blank
    /// single-line text gives a null node whose Explicit flag is InFile, so only values that came
    /// from the file are reported as explicit removals. Integers are written as long; bool choices
    /// map the text "true" to a JSON bool.
    /// </summary>
    public (JsonNode? Node, bool Explicit) Override() {
        if (!IsChanged) return (null, false);
        return Kind switch {
            ParamKind.Number => !_num.HasValue
                ? (null, InFile)
                : (IsInteger ? JsonValue.Create((long)Math.Round(_num.Value)) : JsonNum.Of(_num.Value), false),
            ParamKind.Bool => (JsonValue.Create(_bool), false),
            ParamKind.Choice => _sel?.Value is null ? (null, InFile)
                : BoolChoice ? (JsonValue.Create(_sel.Value == "true"), false) : (JsonValue.Create(_sel.Value), false),
            ParamKind.Table => (JsonNode.Parse(TableJson()), false),
            ParamKind.Text when SingleLine && string.IsNullOrWhiteSpace(_text) => (null, InFile),
            ParamKind.Text when NamesList => (new JsonArray([.. SplitNames(_text).Select(n => (JsonNode?)JsonValue.Create(n))]), false),
            ParamKind.Text when SingleLine => (JsonValue.Create(_text.Trim()), false),
            _ => (JsonValue.Create(_text), false),
        };
    }

    /// <summary>名稱清單：允許 、 , ， ; ； 多種分隔（空白亦可）。</summary>
    public static string[] SplitNames(string s) => s.Split(['、', ',', '，', ';', '；', ' ', '\t'],
        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// A Table field of null means the kind is not Table, or nothing needs reloading.
    /// </summary>
    public sealed record ParamState(ParamKind Kind, double? Num, string? NumberDraft, string InputError, bool Bool,
                                    string? Sel, string? Table, string Text);

    /// <summary>目前值的快照（含編輯草稿），供 RestoreState 還原。</summary>
    public ParamState State() => new(Kind, _num, _numberDraft, _inputError, _bool, _sel?.Value,
        Kind == ParamKind.Table ? TableSnapshotJson() : null, _text);
    /// <summary>
    /// Rows of a different kind ignore the state. Fields are written directly, with no
    /// notifications and no Changed, except that reloading a table announces its row count. A
    /// choice whose value is gone keeps the current selection. All non-listed kinds restore text.
    /// </summary>
    public void RestoreState(ParamState s) {
        if (s.Kind != Kind) return;
        switch (Kind) {
            case ParamKind.Number: _num = s.Num; _numberDraft = s.NumberDraft; _inputError = s.InputError; break;
            case ParamKind.Bool: _bool = s.Bool; break;
            case ParamKind.Choice: _sel = Choices.FirstOrDefault(c => c.Value == s.Sel) ?? _sel; break;
            case ParamKind.Table: if (s.Table is { } t) LoadTable(t); break;
            default: _text = s.Text; break;
        }
    }
    public void Restore(ParamItem old) {
        // Nothing is carried over unless the old row was edited or still shows an input error, and
        // only when the kinds match.
        if ((!old.IsChanged && !old.HasInputError) || old.Kind != Kind) return;
        switch (Kind) {
            case ParamKind.Number: _num = old._num; _numberDraft = old._numberDraft; _inputError = old._inputError; break;
            case ParamKind.Bool: _bool = old._bool; break;
            case ParamKind.Choice: _sel = Choices.FirstOrDefault(c => c.Value == old._sel?.Value) ?? _sel; break;
            case ParamKind.Table: LoadTable(old.TableSnapshotJson()); break;
            default: _text = old._text; break;
        }
    }
    /// <summary>
    /// Reset goes through the setters, so Changed and the notifications fire. Tables reload
    /// directly, so those two steps are raised by hand.
    /// </summary>
    public void Reset() {
        switch (Kind) {
            case ParamKind.Number: Number = OriginalNumber; break;
            case ParamKind.Bool: BoolValue = OriginalBool ?? false; break;
            case ParamKind.Choice: Selected = Choices.FirstOrDefault(c => c.Value == OriginalChoice) ?? Choices.FirstOrDefault(); break;
            case ParamKind.Text: Text = OriginalText; break;
            case ParamKind.Table:
                LoadTable(OriginalTable);
                Changed?.Invoke(this);
                NotifyState();
                break;
        }
    }

    // 標籤列的呈現：改動用粗體＋來源小字＋左緣色條
    public System.Windows.FontWeight LabelWeight => IsChanged ? FontWeights.Bold :
        Kind is ParamKind.List or ParamKind.Map or ParamKind.Action or ParamKind.Table
            ? FontWeights.SemiBold : FontWeights.Normal;
    /// <summary>
    /// Container kinds show no source word. For the others, the order is: changed, then missing
    /// required number, then from file, then default.
    /// </summary>
    public string SourceText => Kind is ParamKind.List or ParamKind.Map or ParamKind.Action or ParamKind.Table ? ""
        : IsChanged ? ParamPanelText.Overridden
        : Required && Kind == ParamKind.Number && !_num.HasValue ? ParamPanelText.Required
        : InFile ? ParamPanelText.SetInFile : ParamPanelText.DefaultWord;
    /// <summary>
    /// Same precedence as SourceText, expressed as colours.
    /// </summary>
    public Brush SourceBrush => IsChanged ? Theme.Warning : MissingRequired ? Theme.Danger : InFile ? Theme.Primary : Theme.Muted;

    private static string Fmt(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    // 緊湊模式下把「列內提示 + 工具提示」合併成一段
    public string TipDense => Dense && HasHint ? HintLine + "\n" + Tip : Tip;

    /// <summary>
    /// A frozen brush cannot be modified afterwards and can be shared by every row.
    /// </summary>
    private static readonly Brush PendingBrush = Frozen(Color.FromRgb(0xFF, 0xB3, 0x00));
    /// <summary>
    /// Shared by all rows; after changing it, each row needs NotifyDensity to re-lay itself out.
    /// </summary>
    public static bool Dense { get; set; } = true; // 緊湊模式：單行標籤

    private bool MissingRequired => Required && Kind == ParamKind.Number && !_num.HasValue;
    /// <summary>
    /// Errors and missing required values outrank pending, which outranks plain changes.
    /// </summary>
    public Brush StateBrush => HasInputError || MissingRequired ? Theme.Danger :
        IsPending ? PendingBrush : IsChanged ? Theme.Warning : Brushes.Transparent;
    public double StateWidth => IsPending && !HasInputError && !MissingRequired ? 5 : 3;

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    /// <summary>以本筆值為「已計算」：取消待重算標記直到再變才又標黃。</summary>
    public void MarkComputed(string? valueAtRun) {
        // The current number becomes the reference value for IsPending. A null valueAtRun, or a
        // non-number row, clears the mark.
        _computed = Kind == ParamKind.Number ? valueAtRun : null;
        _hasComputedMark = Kind == ParamKind.Number && valueAtRun != null;
        _computedSi = _num;
        NotifyState();
    }

    private double? _computedSi;
    private bool _hasComputedMark;
    /// <summary>
    /// Pending means the number moved more than 1e-9 from the value recorded at the last
    /// computation; a null on either side counts as moved.
    /// </summary>
    public bool IsPending => Kind == ParamKind.Number && _hasComputedMark &&
        !Nullable.Equals(_num, _computedSi) &&
        !(_num is { } a && _computedSi is { } b && Math.Abs(a - b) <= 1e-9);

    /// <summary>單位從驗證器標籤 "Infiltration SMax（mm）" 抽出。</summary>
    public string Unit {
        // Only trailing ASCII parentheses holding 1 to 10 characters, with no spaces and no
        // parentheses of either width, count as the unit. Example: "Depth (m)" gives "m"; "Rate (m
        // per s)" gives none because of the spaces.
        get {
            if (Kind != ParamKind.Number) return "";
            // 單位是指「緊接尾端、沒有空格」的那一對括號（"（m×次/hr）" 不算）；
            // 這條規則固定在語意層，與介面語言和單位換算無關。
            var m = System.Text.RegularExpressions.Regex.Match(Label, @"\(([^()（）\s]{1,10})\)\s*$");
            return m.Success ? m.Groups[1].Value : "";
        }
    }

    // ── 顯示單位 ──────────────────────────────────────────────
    private string? _computed; // 計算時的值

    public string DisplayUnit => ParamLabelCatalog.UnitText(UiUnits.DisplayUnit(Unit, IsInteger));
    public bool HasUnit => DisplayUnit.Length > 0;
    /// <summary>
    /// The right padding reserves about 6.6 per unit character: "mm" gives 12 + 13.2 = 25.2.
    /// </summary>
    public Thickness UnitPadding => HasUnit ? new(4, Dense ? 1 : 3, 12 + 6.6 * DisplayUnit.Length, Dense ? 1 : 3)
        : new(4, Dense ? 1 : 3, 4, Dense ? 1 : 3);
    public bool HasQuickRef => Kind == ParamKind.Number && QuickRefCatalog.HasQuickRef(Path, Unit, IsInteger);
    public Visibility QuickRefVisibility => HasQuickRef ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The placeholder margin is 16 plus 6.6 per unit character when there is a unit, otherwise 8.
    /// </summary>
    public Thickness PlaceholderMargin => new(0, 0, HasUnit ? 16 + 6.6 * DisplayUnit.Length : 8, 0);
    /// <summary>標籤去掉單位括號（緊湊模式下單位移到欄位內）。</summary>
    public string LabelNoUnit => UiI18n.IsZh
        ? (Unit.Length > 0 ? System.Text.RegularExpressions.Regex.Replace(RawShownLabel, @"\s*\(([^()（）\s]{1,10})\)\s*$", "") : RawShownLabel)
        : (Unit.Length > 0 ? System.Text.RegularExpressions.Regex.Replace(ShownLabel, @"\s*\([^()]*\)\s*$", "") : ShownLabel);

    // ── 列內一行提示 ─────────────────────────────────────────
    // 優先序：格式錯誤 > 必填 > 改動 > 目前值 > 公式 > 預設值
    public string HintLine {
        // Container kinds and rows with input errors show no inline hint; the error is shown
        // instead.
        get {
            if (Kind is ParamKind.List or ParamKind.Map or ParamKind.Action or ParamKind.Table || HasInputError) return "";
            if (MissingRequired) return ParamPanelText.HintRequiredByChoice;
            if (IsChanged) return Kind switch {
                ParamKind.Number => OriginalNumber is { } o ? ParamPanelText.ChangedFromNumber(Fmt(o)) : ParamPanelText.ChangedFromUnset,
                ParamKind.Bool => ParamPanelText.ChangedFromChoice(ParamPanelText.YesNo(OriginalBool ?? false).Text),
                ParamKind.Choice => ParamPanelText.ChangedFromChoice(Choices.FirstOrDefault(c => c.Value == OriginalChoice)?.Label ?? ParamPanelText.DefaultWord),
                _ => ParamPanelText.ChangedUnsaved,
            };
            // For a bool row, the current-value line outranks the formula and the default.
            if (Kind == ParamKind.Bool && CurrentText.Length > 0) return ParamPanelText.CurrentLine(DisplayCurrentText);
            if (Formula.Length > 0) return ParamPanelText.FormulaHint(Formula);
            return DefaultLine;
        }
    }
    public bool HasHint => HintLine.Length > 0;
    /// <summary>
    /// Dense rows use a uniform thin margin; otherwise number rows get 3 and the rest 4 above and
    /// below.
    /// </summary>
    public Thickness RowMargin => Dense ? new Thickness(0, 1, 2, 1) : new Thickness(0, Kind == ParamKind.Number ? 3 : 4, 2, Kind == ParamKind.Number ? 3 : 4);
    public Visibility HintVisibility => HasHint && !Dense ? Visibility.Visible : Visibility.Collapsed;
    public double LabelSize => Dense ? 12.5 : 13;
    // 列背景短暫強調；由 ViewModel 設定與清除
    private bool _flash;
    /// <summary>
    /// Only RowBackground depends on the flag, so just the two are announced.
    /// </summary>
    public bool Flash { get => _flash; set { if (_flash == value) return; _flash = value; Notify(nameof(Flash)); Notify(nameof(RowBackground)); } }
    public Brush RowBackground => _flash ? Theme.AccentSoft : System.Windows.Media.Brushes.Transparent;
    /// <summary>
    /// Called when the static Dense switch flips, so each row refreshes the layout values that
    /// depend on it.
    /// </summary>
    internal void NotifyDensity() { Notify(nameof(RowMargin)); Notify(nameof(HintVisibility)); Notify(nameof(LabelSize)); Notify(nameof(UnitPadding)); }

    /// <summary>工具提示：路徑、來源、公式、預設值。</summary>
    public string Tip {
        get {
            var parts = new List<string> { Path };
            // Status word, in order: changed, required, from file, auto, default.
            string st = Kind is ParamKind.List or ParamKind.Map or ParamKind.Action or ParamKind.Table ? ""
                : IsChanged ? ParamPanelText.TipChangedUnsaved : MissingRequired ? ParamPanelText.Required : InFile ? ParamPanelText.TipInFile : Auto ? ParamPanelText.TipAuto : ParamPanelText.TipDefault;
            if (st.Length > 0) parts.Add(st);
            if (Formula.Length > 0) parts.Add(ParamPanelText.TipFormula(Formula));
            // The default is listed only when the value does not come from the file.
            if (!InFile && DefaultText.Length > 0) parts.Add(ParamPanelText.DefaultLine(DisplayDefaultText));
            return string.Join("\n", parts);
        }
    }

    private bool _compact;
    /// <summary>
    /// The compact flag changes which label is shown and its unit-stripped form.
    /// </summary>
    public bool CompactLabel { get => _compact; set { if (_compact == value) return; _compact = value; Notify(nameof(ShownLabel)); Notify(nameof(LabelNoUnit)); } }
    /// <summary>有短名稱且處於緊湊模式時顯示短名稱（滑鼠可看完整標籤）。</summary>
    private string RawShownLabel => _compact && ShortLabel.Length > 0 ? ShortLabel : Label;
    /// <summary>
    /// Non-Chinese display picks the short or full localized pair by the same compact rule as
    /// RawShownLabel.
    /// </summary>
    public string ShownLabel => UiI18n.IsZh ? RawShownLabel : (_compact && ShortLabel.Length > 0 ? ShortLabelTri : LabelTri).Text;
    public string DisplayLabel => UiI18n.IsZh ? Label : LabelTri.Text;
    /// <summary>停留／有值／編輯中的列才顯示滑桿；完整輪廓可強制常顯。</summary>
    public bool AlwaysShowSlider { get; init; }
    public bool ShowSlider {
        // The init-only AlwaysShowSlider overrides the hover flag.
        get => AlwaysShowSlider || _showSlider;
        set { if (_showSlider == value) return; _showSlider = value; Notify(nameof(ShowSlider)); }
    }
    private bool _showSlider;

    internal void NotifyLocalizationOrUnitChanged(bool renderNow = false) {
        // With renderNow, a valid draft is dropped so the value is re-rendered in the new unit; a
        // draft with an error is kept so the bad input stays visible.
        if (renderNow && _inputError.Length == 0) _numberDraft = null;
        Notify(nameof(DisplayUnit)); Notify(nameof(UnitHint)); Notify(nameof(HasUnitHint)); Notify(nameof(HasUnit));
        Notify(nameof(UnitPadding)); Notify(nameof(PlaceholderMargin)); Notify(nameof(ValueText)); Notify(nameof(Placeholder));
        Notify(nameof(ShownLabel)); Notify(nameof(DisplayLabel)); Notify(nameof(LabelNoUnit));
        Notify(nameof(DisplayGroup)); Notify(nameof(DisplayElementName)); Notify(nameof(ActionLabel));
        Notify(nameof(RowCountText)); Notify(nameof(InputError)); Notify(nameof(DefaultLine));
        Notify(nameof(CurrentLine)); Notify(nameof(Note));
        // Choice labels localize themselves, so each one is told to refresh.
        foreach (var c in Choices) c.NotifyLabel();
        NotifyState();
    }

    /// <summary>
    /// Changed reports any value edit to the owner; ChoiceChanged fires only from the Selected
    /// setter.
    /// </summary>
    public event Action<ParamItem>? Changed;
    public event Action<ParamItem>? ChoiceChanged;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
    /// <summary>
    /// Announces every property derived from the value, change or pending state; each value setter
    /// calls this after its own notifications.
    /// </summary>
    private void NotifyState() {
        Notify(nameof(UnitHint)); Notify(nameof(HasUnitHint));
        Notify(nameof(IsChanged));
        Notify(nameof(LabelWeight)); Notify(nameof(SourceText)); Notify(nameof(SourceBrush));
        Notify(nameof(StateBrush)); Notify(nameof(StateWidth)); Notify(nameof(IsPending));
        Notify(nameof(HintLine)); Notify(nameof(HasHint)); Notify(nameof(HintVisibility));
        Notify(nameof(Tip)); Notify(nameof(TipDense));
        Notify(nameof(SoftWarning)); Notify(nameof(HasSoftWarning));
    }
}
