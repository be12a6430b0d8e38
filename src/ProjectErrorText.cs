/*
 * Turns error messages from the calculation core and from .NET file IO into text for the current
 * UI language, falling back to the message as given when nothing matches. Localize is the entry
 * point. It first applies OS-error localization and the .NET IO patterns, then returns Chinese
 * text untouched. Otherwise it strips any run header or field prefix and passes the rest through
 * LocalizeOne. LocalizeOne tries the exact table, then the ordered regex patterns, then
 * CoreText.Pick. Messages that still contain Han characters after all of this are recorded through
 * CoreMessageMisses.
 */
using System;
using System.Text.RegularExpressions;

namespace HydroStudio
{
    // 專案檔（TOML）格式錯誤的人話化。計算核心所發錯誤訊息的字串多為繁中單語，故與
    // SolveStatusText 相同：以 WPF 端的正規化樣式比對做單一翻譯配置點，無對應譯文時原文後備。
    //
    // Project file (TOML) error strings from the calculation core are largely Chinese-only, so
    // this localizes them the same way SolveStatusText does.
    internal static class ProjectErrorText
    {
        private const RegexOptions Opt =
            RegexOptions.CultureInvariant | RegexOptions.Singleline;

        /// <summary>
        /// Hands the Chinese, English and Japanese variants to UiI18n.Pick. Every translated string
        /// in this class is built through it, so each template must supply all three texts in that
        /// order.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        /// <summary>
        /// Singleline lets "." cross newlines, so a trailing capture such as (?&lt;d&gt;.*) or
        /// (?&lt;e&gt;.*) takes a whole multi-line detail block, and "$" still anchors at the very
        /// end.
        /// </summary>
        private static Regex Rx(string pattern) => new(pattern, RegexOptions.CultureInvariant | RegexOptions.Singleline);

        /// <summary>
        /// Built without Singleline, so the lazy ".*?" stops at the first "] " on the first line
        /// that is followed by a non-space character. For example, in "[欄位：a.b] 需為正數" the match is
        /// "[欄位：a.b] ", and the body starts at "需".
        /// </summary>
        private static readonly Regex FieldPrefix = new(@"^\[(?:欄位|Field|項目)[：:] ?.*?\] (?=\S)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Layers are tried in a fixed order, and each early return ends the chain, so inserting a
        /// step changes which translation wins.
        /// </summary>
        public static string Localize(string coreMessage)
        {
            // Null becomes "", while an empty string is returned as the same empty string; neither
            // reaches the pattern tables.
            if (string.IsNullOrEmpty(coreMessage)) return coreMessage ?? "";
            // OS-level error text is localized first, so every later step, including the header
            // split, sees the already-converted text.
            coreMessage = OsErrorText.Localize(coreMessage);
            // The .NET IO patterns run before the Chinese check, so raw English runtime messages
            // get Chinese text too when the UI is Chinese.
            var io = DotNetIo(coreMessage);
            if (io != null) return io;
            // Core messages are already Chinese, so the Chinese UI needs no further translation
            // and never records misses.
            if (UiI18n.IsZh) return coreMessage;
            // A failed run is shown through OsErrorText.Describe: its header stays, and the core
            // message after it is translated as a message of its own.
            int h = OsErrorText.HeaderLength(coreMessage);
            // The tail after the header goes back through the whole of Localize, including OS
            // localization and the IO patterns, while the header itself is kept verbatim.
            if (h > 0) return coreMessage[..h] + Localize(coreMessage[h..]);
            // 欄位前綴原樣保留；後接訊息照樣處理
            var f = FieldPrefix.Match(coreMessage);
            if (f.Success)
            {
                // Only the text after the prefix is translated; the prefix, including its
                // bracketed field name, is copied unchanged.
                var body = LocalizeOne(coreMessage[f.Length..]);
                // If the body cannot be translated, the whole original message, prefix included,
                // is returned and recorded as a miss.
                return body == null ? Miss(coreMessage) : f.Value + body;
            }
            // Messages with neither header nor prefix are translated as a whole, or recorded as a
            // miss and returned unchanged.
            return LocalizeOne(coreMessage) ?? Miss(coreMessage);
        }

        /// <summary>
        /// Returns a translation or null; null tells the caller to treat the message as a miss.
        /// </summary>
        private static string LocalizeOne(string msg)
        {
            var e = TryLocalize(msg);
            if (e != null) return e;
            // CoreText.Pick is tried only after both local tables fail.
            var native = CoreText.Pick(msg);
            // The picked text counts only if Pick changed it. For Japanese it is accepted as is,
            // since Japanese text normally contains Han characters. For English it is rejected if
            // any Han character remains, so a partly Chinese result falls through to Miss instead
            // of being shown.
            return native != msg && (UiI18n.IsJa || !CoreMessageMisses.HasHan(native)) ? native : null;
        }

        /// <summary>
        /// Always returns the message unchanged; recording is its only side effect.
        /// </summary>
        private static string Miss(string msg)
        {
            // OS 錯誤原文（訊息頭語系固定、細節恆英）屬環境而非核心訊息，不算疏漏
            if (CoreMessageMisses.HasHan(msg) && !OsErrorText.StartsWithDescription(msg))
                CoreMessageMisses.Record("project", msg);
            // Recording does not depend on the message being returned; the caller still shows the
            // untranslated text.
            return msg;
        }

        /// <summary>
        /// Also used by Wrap for inner messages, so translations nest. For example, "輸入錯誤：需為正數"
        /// becomes "Input error: Must be positive" in English through the first pattern wrapping an
        /// Exact hit.
        /// </summary>
        internal static string TryLocalize(string msg)
        {
            // Ordinal exact lookup. The first element of each value holds the English text, and it
            // is returned whenever the UI is not Japanese.
            if (Exact.TryGetValue(msg, out var pair))
                return UiI18n.IsJa ? pair.ja : pair.zh;
            // Patterns are tried in array order, and the first one whose render returns non-null
            // wins. A render that returns null (a Wrap whose inner text is untranslatable) lets
            // later patterns still try.
            foreach (var (rx, render) in Patterns)
            {
                var m = rx.Match(msg);
                if (m.Success)
                {
                    var r = render(m);
                    if (r != null) return r;
                }
            }
            return null;
        }

        /// <summary>
        /// A group name that the match does not contain yields an empty string rather than
        /// throwing.
        /// </summary>
        private static string G(Match m, string name) => m.Groups[name].Value;

        // 外層訊息包內層訊息：內層可翻譯時才套外層樣板
        private static string Wrap(Match m, string name, System.Func<string, string> outer)
        {
            // The inner text goes through TryLocalize only, not CoreText.Pick, so an inner part
            // known only to the core makes the whole wrapper fail.
            var inner = TryLocalize(G(m, name));
            // Returning null instead of a half-translated string keeps the outer prefix from being
            // translated around untranslated Chinese.
            return inner == null ? null : outer(inner);
        }

        // .NET 端檔案 IO（專案檔、外部資料檔等）例外英文之統一人話化
        // .NET throws raw runtime English file-IO messages straight to the UI
        internal static string DotNetIo(string msg)
        {
            // Only the first matching pattern renders; each pattern captures the path in group
            // "p".
            foreach (var (rx, render) in IoPatterns)
            {
                // Trimming lets messages with surrounding whitespace or a trailing newline still
                // meet the "^…$" anchors.
                var m = rx.Match(msg.Trim());
                // The path is inserted verbatim in all three languages.
                if (m.Success) return render(G(m, "p"));
            }
            // Null means the message is not one of the recognized .NET IO texts.
            return null;
        }

        /// <summary>
        /// The optional "\.?" accepts the runtime text with or without its final period. The
        /// English output always ends the sentence consistently, and the "part of the path" case
        /// adds a note about the missing folder.
        /// </summary>
        private static readonly (Regex Rx, System.Func<string, string> Render)[] IoPatterns = new (Regex, System.Func<string, string>)[]
        {
            (Rx(@"^Could not find file '(?<p>.+)'\.?$"),
                f => P($"找不到檔案「{f}」", $"Could not find file '{f}'.", $"ファイル「{f}」が見つかりません")),
            (Rx(@"^Could not find a part of the path '(?<p>.+)'\.?$"),
                f => P($"找不到路徑「{f}」（資料夾不存在）", $"Could not find a part of the path '{f}' (the folder does not exist).", $"パス「{f}」が見つかりません（フォルダーが存在しません）")),
            (Rx(@"^Access to the path '(?<p>.+)' is denied\.?$"),
                f => P($"沒有存取「{f}」之權限", $"Access to the path '{f}' is denied.", $"「{f}」へのアクセス権がありません")),
            (Rx(@"^The process cannot access the file '(?<p>.+)' because it is being used by another process\.?$"),
                f => P($"檔案「{f}」正由其他程式使用中，無法存取", $"The file '{f}' is being used by another process and cannot be accessed.", $"ファイル「{f}」は別のプログラムが使用中のためアクセスできません")),
        };

        /// <summary>
        /// Keys must equal the whole message exactly. A message with extra detail, such as the
        /// runoff coefficient text followed by "，收到 …", is handled by a regex in Patterns instead.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (string zh, string ja)> Exact =
            new(System.StringComparer.Ordinal)
            {
                // 主要駕駛艙旗下對話框（執行操作對話框、新增集水區對話框、溝紀錄挖土計算）之
                // 校驗／執行失敗訊息；鍵即核心繁中原文，值為英文與日文譯文
                // Core validation/runtime messages shared by the run-operation,
                // new-catchment and ditch-excavation dialogs (the key is the core's
                // Chinese text; values are the English and Japanese translations).
                ["已取消計算"] = ("Calculation cancelled", "計算を中止しました"),
                ["未提供專案內容"] = ("No project content was provided", "プロジェクトの内容が指定されていません"),
                ["未提供專案內容或陣列路徑"] = ("No project content or array path was provided", "プロジェクトの内容または配列パスが指定されていません"),
                ["未提供 TOML"] = ("No TOML was provided", "TOML が指定されていません"),
                ["計算核心發生未預期錯誤（panic）"] = ("An unexpected error occurred in the calculation core (panic)", "計算コアで予期しないエラーが発生しました（panic）"),
                ["輸出時發生未預期錯誤（panic）"] = ("An unexpected error occurred during export (panic)", "出力中に予期しないエラーが発生しました（panic）"),
                ["讀取進度時發生未預期錯誤（panic）"] = ("An unexpected error occurred while reading progress (panic)", "進捗の読み取り中に予期しないエラーが発生しました（panic）"),
                ["請選擇輸出資料夾"] = ("Choose an output folder", "出力フォルダーを選択してください"),
                ["計算結果已釋放，請重新計算"] = ("The calculation results have been released; run the calculation again", "計算結果は解放されています。再計算してください"),
                ["結果識別碼已用盡"] = ("No more result identifiers are available", "結果識別子を使い切りました"),
                ["未知的計算控制識別碼"] = ("Unknown calculation control identifier", "不明な計算制御識別子です"),
                ["未提供結果識別碼輸出位置"] = ("No output location was provided for the result identifier", "結果識別子の出力先が指定されていません"),
                ["專案檔格式錯誤"] = ("Project file format error", "プロジェクトファイルの形式エラー"),
                ["[flood2d] 需 [terrain] 之地形"] = ("[flood2d] requires the terrain defined in [terrain]", "[flood2d] には [terrain] の地形が必要です"),
                ["dem_asc 與 dem_tif 請擇一"] = ("Specify either dem_asc or dem_tif, not both", "dem_asc と dem_tif はどちらか一方だけを指定してください"),
                ["請提供測點 points_csv 或 points"] = ("Provide survey points with points_csv or points", "測点を points_csv または points で指定してください"),
                ["新增值不可為 null"] = ("The value to add cannot be null", "追加する値に null は指定できません"),
                ["逕流係數需介於 0～1"] = ("The runoff coefficient must be between 0 and 1", "流出係数は 0～1 の範囲で指定してください"),
                ["逕流係數需介於 (0, 1]"] = ("The runoff coefficient must be in the range (0, 1]", "流出係数は (0, 1] の範囲で指定してください"),
                ["基地面積需為正數"] = ("The site area must be positive", "敷地面積は正の値でなければなりません"),
                ["集水區面積需為正數"] = ("The catchment area must be positive", "集水域の面積は正の値でなければなりません"),
                ["集流時間需為正數"] = ("The time of concentration must be positive", "到達時間は正の値でなければなりません"),
                ["流量需為正數"] = ("The flow must be positive", "流量は正の値でなければなりません"),
                ["設計流量需為正數"] = ("The design flow must be positive", "設計流量は正の値でなければなりません"),
                ["涵洞流量需為正數"] = ("The culvert flow must be positive", "カルバートの流量は正の値でなければなりません"),
                ["涵洞長度需為正數"] = ("The culvert length must be positive", "カルバートの長さは正の値でなければなりません"),
                ["坡度需為正數"] = ("The gradient must be positive", "勾配は正の値でなければなりません"),
                ["時距需為正數"] = ("The time step must be positive", "時間間隔は正の値でなければなりません"),
                ["降雨時距需為正數"] = ("The rainfall time step must be positive", "降雨の時間間隔は正の値でなければなりません"),
                ["孔口流量係數需介於 0～1"] = ("The orifice discharge coefficient must be between 0 and 1", "オリフィスの流量係数は 0～1 の範囲で指定してください"),
                ["需為正數"] = ("Must be positive", "正の値でなければなりません"),
            };

        /// <summary>
        /// Order matters here. The two unknown-field patterns must come before the generic
        /// "專案檔格式錯誤：" pattern, because a detail starting with "[" is printable ASCII and would
        /// otherwise be caught by the generic one. The generic TOML and edit-command patterns need
        /// the detail to start with a printable ASCII character, so a Chinese detail falls through
        /// to later entries or to Exact misses.
        /// </summary>
        private static readonly (Regex Rx, System.Func<Match, string> Render)[] Patterns = new (Regex, System.Func<Match, string>)[]
        {
            (Rx(@"^輸入錯誤：(?<m>.+)$"),
                m => Wrap(m, "m", s => P($"輸入錯誤：{s}", $"Input error: {s}", $"入力エラー：{s}"))),
            (Rx(@"^輸入錯誤（(?<f>[^（）]+)）：(?<m>.+)$"),
                m => Wrap(m, "m", s => P($"輸入錯誤（{G(m, "f")}）：{s}", $"Input error ({G(m, "f")}): {s}", $"入力エラー（{G(m, "f")}）：{s}"))),
            (Rx(@"^求解失敗：(?<m>.+)$"),
                m => Wrap(m, "m", s => P($"求解失敗：{s}", $"Solution failed: {s}", $"求解に失敗しました：{s}"))),
            (Rx(@"^不符規範：(?<m>.+)$"),
                m => Wrap(m, "m", s => P($"不符規範：{s}", $"Does not comply with the code: {s}", $"基準に適合しません：{s}"))),
            // 專案檔格式錯誤皆摺入單一訊息鍵；細節常為「[區段.欄位] 詳情」或「... 詳情」
            (Rx(@"^專案檔格式錯誤：\[(?<p>.+?)\] 有未知欄位 `(?<k>[^`]+)`（是否為 `(?<b>[^`]+)`？）$"),
                m => P($"專案檔格式錯誤：[{G(m, "p")}] 有未知欄位 `{G(m, "k")}`（是否為 `{G(m, "b")}`？）",
                       $"Project file format error: [{G(m, "p")}] has an unknown field `{G(m, "k")}` (did you mean `{G(m, "b")}`?)",
                       $"プロジェクトファイルの形式エラー：[{G(m, "p")}] に不明な項目 `{G(m, "k")}` があります（`{G(m, "b")}` の誤りではありませんか？）")),
            (Rx(@"^專案檔格式錯誤：\[(?<p>.+?)\] 有未知欄位 `(?<k>[^`]+)`（拼錯之鍵不會被忽略，請更正或刪除）$"),
                m => P($"專案檔格式錯誤：[{G(m, "p")}] 有未知欄位 `{G(m, "k")}`（拼錯之鍵不會被忽略，請更正或刪除）",
                       $"Project file format error: [{G(m, "p")}] has an unknown field `{G(m, "k")}` (misspelled keys are not ignored; correct or delete it)",
                       $"プロジェクトファイルの形式エラー：[{G(m, "p")}] に不明な項目 `{G(m, "k")}` があります（つづりを誤ったキーは無視されません。修正または削除してください）")),
            (Rx(@"^專案檔格式錯誤：(?<d>[\x20-\x7E].*)$"),
                m => P($"專案檔格式錯誤：{TomlDetail(G(m, "d"))}", $"Project file format error: {TomlDetail(G(m, "d"))}", $"プロジェクトファイルの形式エラー：{TomlDetail(G(m, "d"))}")),
            (Rx(@"^TOML 格式錯誤：(?<d>[\x20-\x7E].*)$"),
                m => P($"TOML 格式錯誤：{TomlDetail(G(m, "d"))}", $"TOML format error: {TomlDetail(G(m, "d"))}", $"TOML 形式エラー：{TomlDetail(G(m, "d"))}")),
            (Rx(@"^編輯指令格式錯誤：(?<d>[\x20-\x7E].*)$"),
                m => P($"編輯指令格式錯誤：{G(m, "d")}", $"Invalid edit command format: {G(m, "d")}", $"編集コマンドの形式エラー：{G(m, "d")}")),
            // 專案檔格式版本高於本版軟體支援之上限
            (Rx(@"^專案檔格式版本（schema_version = (?<v>[^）]+)）高於本版軟體支援之最高版本（v(?<n>[^）]+)），請升級 HyGeoWorks 後再開啟$"),
                m => P($"專案檔格式版本（schema_version = {G(m, "v")}）高於本版軟體支援之最高版本（v{G(m, "n")}），請升級 HyGeoWorks 後再開啟",
                       $"The project file format version (schema_version = {G(m, "v")}) is newer than the highest version this software supports (v{G(m, "n")}); upgrade HyGeoWorks and open it again",
                       $"プロジェクトファイルの形式バージョン（schema_version = {G(m, "v")}）が、このソフトウェアの対応する最新バージョン（v{G(m, "n")}）より新しいため、HyGeoWorks を更新してから開いてください")),
            // 讀取失敗帶 OS 錯誤（外部資料檔、控制規則檔等）
            (Rx(@"^讀取 (?<p>.+?) 失敗：(?<e>.*)$"),
                m => P($"讀取 {G(m, "p")} 失敗：{OsError(G(m, "e"))}", $"Failed to read {G(m, "p")}: {OsError(G(m, "e"))}", $"{G(m, "p")} の読み込みに失敗しました：{OsError(G(m, "e"))}")),
            (Rx(@"^無法讀取操作規則檔 (?<p>.+?)：(?<e>.*)$"),
                m => P($"無法讀取操作規則檔 {G(m, "p")}：{OsError(G(m, "e"))}", $"Cannot read the control rules file {G(m, "p")}: {OsError(G(m, "e"))}", $"操作規則ファイル {G(m, "p")} を読み込めません：{OsError(G(m, "e"))}")),
            (Rx(@"^無法讀取資料庫檔：(?<e>.*)$"),
                m => P($"無法讀取資料庫檔：{OsError(G(m, "e"))}", $"Cannot read the library file: {OsError(G(m, "e"))}", $"ライブラリファイルを読み込めません：{OsError(G(m, "e"))}")),
            // 試計算前置檢查
            (Rx(@"^找不到外部資料檔 `(?<p>.+)`，請確認路徑或重新指定檔案。$"),
                m => P($"找不到外部資料檔 `{G(m, "p")}`，請確認路徑或重新指定檔案。",
                       $"External data file `{G(m, "p")}` not found; check the path or specify the file again.",
                       $"外部データファイル `{G(m, "p")}` が見つかりません。パスを確認するか、ファイルを指定し直してください。")),
            // 試算表單元更新
            (Rx(@"^(?<r>.+?) 找不到欄位「(?<f>.+?)」；現有欄位：(?<l>.*)$"),
                m => P($"{G(m, "r")} 找不到欄位「{G(m, "f")}」；現有欄位：{G(m, "l")}",
                       $"{G(m, "r")} has no field “{G(m, "f")}”; available fields: {G(m, "l")}",
                       $"{G(m, "r")} に項目「{G(m, "f")}」がありません。既存の項目：{G(m, "l")}")),
            (Rx(@"^試用評估版可於視窗內載入外部真實舊案地形（(?<p>.+)）預覽驗算，但無浮水印正式簽證匯出需開通對應授權（「關於與授權」匯入授權檔或線上啟用）$"),
                m => P($"試用評估版可於視窗內載入外部真實舊案地形（{G(m, "p")}）預覽驗算，但無浮水印正式簽證匯出需開通對應授權（「關於與授權」匯入授權檔或線上啟用）",
                       $"The trial edition can load real external terrain from existing projects ({G(m, "p")}) for in-window preview and verification, but watermark-free formal certified export requires the corresponding license (import a license file or activate online under “About & License”)",
                       $"評価版では実案件の外部地形（{G(m, "p")}）を画面内で読み込んでプレビュー・検算できますが、透かしなしの正式な技師認証出力には対応するライセンスが必要です（「バージョン情報とライセンス」でライセンスファイルを取り込むか、オンラインで有効化してください）")),
            // get/set_value_text／edit 指令／資料庫操作
            (Rx(@"^路徑 (?<p>\S+) 不存在$"),
                m => P($"路徑 {G(m, "p")} 不存在", $"Path {G(m, "p")} does not exist", $"パス {G(m, "p")} は存在しません")),
            (Rx(@"^(?<p>[A-Za-z0-9_.\[\]\-]+) 不存在$"),
                m => P($"{G(m, "p")} 不存在", $"{G(m, "p")} does not exist", $"{G(m, "p")} は存在しません")),
            (Rx(@"^(?<p>[A-Za-z0-9_.\[\]\-]+)：上層不存在$"),
                m => P($"{G(m, "p")}：上層不存在", $"{G(m, "p")}: the parent does not exist", $"{G(m, "p")}：上位の要素が存在しません")),
            (Rx(@"^(?<p>[A-Za-z0-9_.\[\]\-]+)：索引超出範圍$"),
                m => P($"{G(m, "p")}：索引超出範圍", $"{G(m, "p")}: index out of range", $"{G(m, "p")}：インデックスが範囲外です")),
            (Rx(@"^(?<p>[A-Za-z0-9_.\[\]\-]+)：上層不是表格或陣列$"),
                m => P($"{G(m, "p")}：上層不是表格或陣列", $"{G(m, "p")}: the parent is not a table or array", $"{G(m, "p")}：上位の要素が表または配列ではありません")),
            (Rx(@"^(?<p>[A-Za-z0-9_.\[\]\-]+)：上層不是表格$"),
                m => P($"{G(m, "p")}：上層不是表格", $"{G(m, "p")}: the parent is not a table", $"{G(m, "p")}：上位の要素が表ではありません")),
            (Rx(@"^(?<p>[A-Za-z0-9_.\[\]\-]+) 不是陣列$"),
                m => P($"{G(m, "p")} 不是陣列", $"{G(m, "p")} is not an array", $"{G(m, "p")} は配列ではありません")),
            (Rx(@"^「(?<n>.+)」已存在$"),
                m => P($"「{G(m, "n")}」已存在", $"“{G(m, "n")}” already exists", $"「{G(m, "n")}」は既に存在します")),
            // 簡化計算／試算表回退後的逐案校驗訊息
            (Rx(@"^集水區 (?<n>.+) 面積需為正數$"),
                m => P($"集水區 {G(m, "n")} 面積需為正數", $"Catchment {G(m, "n")}: the area must be positive", $"集水域 {G(m, "n")} の面積は正の値でなければなりません")),
            (Rx(@"^逕流係數需介於 0～1，收到 (?<c>.+)$"),
                m => P($"逕流係數需介於 0～1，收到 {G(m, "c")}", $"The runoff coefficient must be between 0 and 1 (got {G(m, "c")})", $"流出係数は 0～1 の範囲で指定してください（入力値 {G(m, "c")}）")),
            (Rx(@"^流域面積需為正數（km²），收到 (?<a>.+)$"),
                m => P($"流域面積需為正數（km²），收到 {G(m, "a")}", $"The watershed area must be positive (km²); got {G(m, "a")}", $"流域面積は正の値（km²）でなければなりません（入力値 {G(m, "a")}）")),
            (Rx(@"^24 時間雨量需為正數，收到 (?<p>.+)$"),
                m => P($"24 時間雨量需為正數，收到 {G(m, "p")}", $"The 24-hour rainfall must be positive; got {G(m, "p")}", $"24 時間雨量は正の値でなければなりません（入力値 {G(m, "p")}）")),
            (Rx(@"^集水區「(?<n>.+)」不存在$"),
                m => P($"集水區「{G(m, "n")}」不存在", $"Catchment “{G(m, "n")}” does not exist", $"集水域「{G(m, "n")}」は存在しません")),
            (Rx(@"^排水溝 (?<n>.+?)：上游溝段「(?<u>.+)」不存在$"),
                m => P($"排水溝 {G(m, "n")}：上游溝段「{G(m, "u")}」不存在",
                       $"Drainage ditch {G(m, "n")}: upstream ditch segment “{G(m, "u")}” does not exist",
                       $"排水路 {G(m, "n")}：上流区間「{G(m, "u")}」は存在しません")),
            (Rx(@"^邊坡 (?<n>.+?)：嵌入之擋土牆「(?<w>.+)」不存在（\[\[swc\.walls\]\] 之名稱）$"),
                m => P($"邊坡 {G(m, "n")}：嵌入之擋土牆「{G(m, "w")}」不存在（[[swc.walls]] 之名稱）",
                       $"Slope {G(m, "n")}: the embedded retaining wall “{G(m, "w")}” does not exist (name in [[swc.walls]])",
                       $"斜面 {G(m, "n")}：組み込む擁壁「{G(m, "w")}」は存在しません（[[swc.walls]] の名称）")),
            (Rx(@"^基樁 (?<n>.+?)：找不到鑽孔「(?<b>.+)」$"),
                m => P($"基樁 {G(m, "n")}：找不到鑽孔「{G(m, "b")}」",
                       $"Pile {G(m, "n")}: borehole “{G(m, "b")}” not found",
                       $"杭 {G(m, "n")}：ボーリング「{G(m, "b")}」が見つかりません")),
            (Rx(@"^找不到鑽孔「(?<b>.+)」$"),
                m => P($"找不到鑽孔「{G(m, "b")}」", $"Borehole “{G(m, "b")}” not found", $"ボーリング「{G(m, "b")}」が見つかりません")),
        };

        /// <summary>
        /// The greedy head takes everything before the last full-width suggestion suffix on the
        /// line. Because of the "$" anchor, the suffix has to end the line.
        /// </summary>
        private static readonly Regex SuggestDidYouMean = new(@"^(?<h>.*)（未知欄位 `(?<k>[^`]+)`，是否為 `(?<b>[^`]+)`？）$", RegexOptions.CultureInvariant);
        /// <summary>
        /// This is the same head-and-suffix split as the did-you-mean form, but for the suffix
        /// stating that misspelled keys or section names are not ignored.
        /// </summary>
        private static readonly Regex SuggestNotIgnored = new(@"^(?<h>.*)（未知欄位 `(?<k>[^`]+)`：拼錯之鍵或區段名不會被忽略，請更正或刪除）$", RegexOptions.CultureInvariant);

        // 逐列翻譯 TOML 錯誤細節
        private static string TomlDetail(string detail)
        {
            // Splits only on '\n'; each line is translated independently and rejoined with '\n',
            // so the line count is preserved.
            var lines = detail.Split('\n');
            for (var i = 0; i < lines.Length; i++) lines[i] = TomlLine(lines[i]);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Suffix forms are checked before the parser-line table, so a line carrying a suggestion
        /// suffix has its head translated separately and the suffix replaced.
        /// </summary>
        private static string TomlLine(string line)
        {
            var m = SuggestDidYouMean.Match(line);
            // The head is translated recursively through Head. For example, in English "missing
            // field `x`（未知欄位 `y`，是否為 `z`？）" becomes "missing field `x` (Unknown field `y`; did you
            // mean `z`?)".
            if (m.Success)
                return Head(G(m, "h")) + P($"（未知欄位 `{G(m, "k")}`，是否為 `{G(m, "b")}`？）",
                                            $"(Unknown field `{G(m, "k")}`; did you mean `{G(m, "b")}`?)",
                                            $"（不明な項目 `{G(m, "k")}`：`{G(m, "b")}` の誤りではありませんか？）");
            m = SuggestNotIgnored.Match(line);
            if (m.Success)
                return Head(G(m, "h")) + P($"（未知欄位 `{G(m, "k")}`：拼錯之鍵或區段名不會被忽略，請更正或刪除）",
                                            $"(Unknown field `{G(m, "k")}`: misspelled keys and section names are not ignored; correct or delete it)",
                                            $"（不明な項目 `{G(m, "k")}`：つづりを誤ったキーや区画名は無視されません。修正または削除してください）");
            // Parser lines are already English, so they are rewritten only for the Japanese UI and
            // left as is otherwise.
            return UiI18n.IsJa ? SerdeLineJa(line) : line;
        }

        /// <summary>
        /// An empty head yields nothing. Otherwise the head is translated as a line of its own, and
        /// a space is added only in English, because the Chinese and Japanese suffixes open with a
        /// full-width parenthesis.
        /// </summary>
        private static string Head(string h) => h.Length == 0 ? "" : TomlLine(h) + (UiI18n.IsEn ? " " : "");

        // TOML 解析器英文訊息列之日文化；無對應樣式時原文保留
        private static string SerdeLineJa(string line)
        {
            // The first pattern that matches the line wins. Its Japanese template is applied
            // through Regex.Replace, with $1 and $2 filled from the numbered groups.
            foreach (var (rx, _, _, ja) in SerdeLines)
            {
                if (rx.IsMatch(line)) return rx.Replace(line, ja);
            }
            // Lines matching no pattern, including those with trailing '\r', stay in English.
            return line;
        }

        /// <summary>
        /// These entries are built without options, unlike the Rx helper. Order matters: "expected
        /// one of" comes before the single-field form, and "duplicate key … in table" before plain
        /// "duplicate key". In "invalid type/value", the greedy first group splits at the last ",
        /// expected ".
        /// </summary>
        private static readonly (Regex Rx, string ZhTpl, string EnTpl, string JaTpl)[] SerdeLines =
        {
            (new Regex(@"^TOML parse error at line (\d+), column (\d+)$"), "TOML 語法錯誤（第 $1 行、第 $2 欄）", "TOML parse error at line $1, column $2", "TOML 構文エラー（第 $1 行、第 $2 列）"),
            (new Regex(@"^unknown field `([^`]*)`, expected one of (.+)$"), "未知欄位 `$1`（有效欄位：$2）", "unknown field `$1`, expected one of $2", "不明な項目 `$1` です（有効な項目：$2）"),
            (new Regex(@"^unknown field `([^`]*)`, expected (`[^`]*`)$"), "未知欄位 `$1`（有效欄位：$2）", "unknown field `$1`, expected $2", "不明な項目 `$1` です（有効な項目：$2）"),
            (new Regex(@"^unknown field `([^`]*)`, there are no fields$"), "未知欄位 `$1`（此表無任何欄位）", "unknown field `$1`, there are no fields", "不明な項目 `$1` です（この表には項目がありません）"),
            (new Regex(@"^missing field `([^`]*)`$"), "缺少必填欄位 `$1`", "missing field `$1`", "必須項目 `$1` がありません"),
            (new Regex(@"^invalid type: (.+), expected (.+)$"), "型別錯誤：$1（應為 $2）", "invalid type: $1, expected $2", "型が正しくありません：$1（必要な型：$2）"),
            (new Regex(@"^invalid value: (.+), expected (.+)$"), "數值錯誤：$1（應為 $2）", "invalid value: $1, expected $2", "値が正しくありません：$1（必要な値：$2）"),
            (new Regex(@"^duplicate key `([^`]*)` in table `([^`]*)`$"), "表 `$2` 之鍵 `$1` 重複", "duplicate key `$1` in table `$2`", "表 `$2` のキー `$1` が重複しています"),
            (new Regex(@"^duplicate key `([^`]*)`$"), "鍵 `$1` 重複", "duplicate key `$1`", "キー `$1` が重複しています"),
            (new Regex(@"^invalid table header$"), "表頭格式錯誤", "invalid table header", "表の見出しが正しくありません"),
            (new Regex(@"^expected (.+)$"), "此處應為：$1", "expected $1", "次のいずれかが必要です：$1"),
            (new Regex(@"^in `([^`]*)`$"), "（位置：`$1`）", "in `$1`", "（位置：`$1`）"),
        };

        /// <summary>
        /// Detail after "讀取 … 失敗：" and similar prefixes is passed through OS-error localization
        /// only; it is never checked against this class's own tables.
        /// </summary>
        private static string OsError(string e) => OsErrorText.Localize(e);
    }
}
