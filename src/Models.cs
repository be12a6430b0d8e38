/*
 * Holds the report layout settings of a project, read from its TOML text by a native call that
 * returns JSON, and falls back to a fixed default layout when the text is blank or the reply
 * cannot be read. The layout also formats dates and page labels through native and shared text
 * helpers. Two small records carry tool placeholder details and the results of an update
 * self-test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio
{
    internal sealed record ReportLayout(
        string Font,
        string FontLatin,
        string FontCjk,
        string Date,
        string DateText,
        string DateStyle,
        string PagePrefix,
        int? PageStart,
        double SealWidthCm,
        double SealHeightCm,
        string SealGuide,
        string SealSource,
        string PaperName,
        double PaperWidthMm,
        double PaperHeightMm,
        string ReportLocale,
        string UnitSystem,
        bool HasReport)
    {
        /// <summary>
        /// Equals 96 divided by 2.54, so multiplying centimetres by it gives WPF device-independent
        /// pixels; a 6 cm seal width becomes about 226.8.
        /// </summary>
        public const double PxPerCm = 37.79527559055118;

        /// <summary>
        /// Returned for blank input and for every handled failure; its HasReport is false.
        /// </summary>
        public static ReportLayout Default { get; } = new(
            "default", "Calibri", "Microsoft JhengHei", "", "", "auto", "", null,
            6.0, 5.0,
            "請於此處親筆簽名並加蓋技師執業圖記",
            "",
            "A4", 210, 297,
            "", "", false);

        /// <summary>
        /// Only the font key "kaiu_times" selects the serif and Kai fallback list; any other key,
        /// "default" included, gets the UI fonts. A new FontFamily is built on each read.
        /// </summary>
        public FontFamily FontFamily => Font == "kaiu_times"
            ? new FontFamily("Times New Roman, DFKai-SB, 標楷體, PMingLiU")
            : new FontFamily("Microsoft JhengHei UI, Segoe UI");

        public bool IsOfficialFont => Font == "kaiu_times";

        public static ReportLayout FromProject(string toml, out string error)
        {
            error = "";
            // Blank text is not an error, so error stays empty here.
            if (string.IsNullOrWhiteSpace(toml)) return Default;
            try
            {
                // The native reply is JSON whose "ok" flag decides between a "layout" object and
                // an "error" message.
                using var doc = System.Text.Json.JsonDocument.Parse(Native.ReportLayout(toml));
                var root = doc.RootElement;
                if (!root.GetProperty("ok").GetBoolean())
                {
                    // A failed reply without an "error" string still returns Default, but with an
                    // empty error.
                    error = root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
                    return Default;
                }
                var layoutE = root.GetProperty("layout");
                // Reads an optional string key, giving "" when the key is missing or not a string.
                string S(string k) => layoutE.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                    ? v.GetString() ?? "" : "";
                // Unlike the S keys, these are required; a missing key throws
                // KeyNotFoundException, which is caught below and yields Default.
                var seal = layoutE.GetProperty("seal_box_cm");
                var paper = layoutE.GetProperty("paper");
                string font = S("font"), fontLatin = S("font_latin"), fontCjk = S("font_cjk"),
                       date = S("date"), dateText = S("date_text"), dateStyle = S("date_style"),
                       prefix = S("page_prefix");
                // A missing or non-numeric page_start leaves numbering relative to the page index.
                int? pageStart = layoutE.TryGetProperty("page_start", out var ps) && ps.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? ps.GetInt32() : null;
                // The first two array items are width and height; a shorter array throws
                // IndexOutOfRangeException, which is handled.
                double sw = seal[0].GetDouble(), sh = seal[1].GetDouble();
                string sealGuide = S("seal_guide");
                string sealSource = S("seal_source");
                // A null paper name falls back to "A4".
                string pn = paper.GetProperty("name").GetString() ?? "A4";
                double pw = paper.GetProperty("width_mm").GetDouble(), ph = paper.GetProperty("height_mm").GetDouble();
                string rLocale = S("report_locale");
                string uSystem = S("unit_system");
                bool has = layoutE.GetProperty("has_report").GetBoolean();
                return new ReportLayout(font, fontLatin, fontCjk, date, dateText,
                    dateStyle, prefix, pageStart, sw, sh, sealGuide, sealSource, pn, pw, ph, rLocale, uSystem, has);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException or EntryPointNotFoundException)
            {
                // Only the listed exception types are turned into an error message; any other
                // exception reaches the caller.
                error = OsErrorText.Describe(ex);
                return Default;
            }
        }

        /// <summary>日期為 yyyy-MM-dd；核心格式化失敗時保留 ISO 字串。</summary>
        public string FormatDate(DateTime day)
        {
            // The invariant culture keeps the ISO form independent of the user's regional
            // settings.
            string iso = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            return FormatDateText(iso, DateStyle, ReportLocale, UnitSystem) ?? iso;
        }

        /// <summary>成功回傳字串，無效輸入回傳 null。</summary>
        public static string FormatDateText(string date, string style, string locale, string unitSystem)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(Native.ReportDate(date, style, locale, unitSystem));
                var root = doc.RootElement;
                // A reply with ok false gives null, so FormatDate falls back to the ISO text.
                return root.GetProperty("ok").GetBoolean() ? root.GetProperty("text").GetString() : null;
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or EntryPointNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// With PageStart 5, index 2 prints page 7 and passes no total; without it, index 0 prints
        /// page 1 and the total is at least 1, so zero pages is shown as 1.
        /// </summary>
        public string PageText(int pageIndex, int totalPages)
            => DeliverableText.PageNumber(
                ReportLocale,
                PagePrefix,
                PageStart.HasValue ? PageStart.Value + pageIndex : pageIndex + 1,
                PageStart.HasValue ? null : Math.Max(1, totalPages));
    }

    public sealed record ToolPlaceholderInfo(
        string Path, string DefaultValue, string Description, string RawComment, int LineNumber);

    public sealed record UpdateSelfTestReport
    {
        public bool AllPassed { get; init; }
        public int PassedCount { get; init; }
        public int FailedCount { get; init; }
        public double ElapsedMilliseconds { get; init; }
        public IReadOnlyList<string> Logs { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Elapsed time is rounded to one decimal, so 12.34 ms shows as 12.3.
        /// </summary>
        public string Summary =>
            $"【WPF 安全更新與五階防鎖驗收自測】總結果：{(AllPassed ? "全部通過 (ALL PASS)" : "存在失敗項目 (FAILED)")}｜" +
            $"通過斷言：{PassedCount} 項｜失敗：{FailedCount} 項｜耗時：{ElapsedMilliseconds:0.0} ms";
    }

}
