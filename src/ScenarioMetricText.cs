/*
 * Turns the Chinese metric identifiers shown in the scenario results table into English or
 * Japanese text. Display returns the input unchanged in Chinese mode or for null or empty input.
 * Otherwise it tries Map, then the slope-FS pattern, and echoes the input if neither matches.
 * SlopeFs builds the three-language slope label that the pattern branch reuses.
 */
using System;
using System.Collections.Generic;

namespace HydroStudio;

/// <summary>
/// 多方案比較分頁「核心指標」欄的識別字串 → 顯示語系。
///
/// 指標名（<c>控制安全係數 FS</c>、<c>邊坡穩定 FS（&lt;模型名&gt;）</c>）同時作為 UI 內部
/// 鍵用於產生「＋」按鈕與決策建議文字的比對，且 Markdown 報告的比較表刻意維持中文標記，
/// 故不能在核心計算層翻譯；本類只在結果表僅供閱讀的 <c>Metric</c> 文字重繪期間做最後一哩
/// 對應。自訂模型紀錄名等非上表對照的文字原樣回傳。
/// </summary>
internal static class ScenarioMetricText
{
    /// <summary>
    /// Display's pattern test and SlopeFs's Chinese variant share this prefix, so editing it
    /// changes what is recognised and what is produced together.
    /// </summary>
    private const string SlopeFsPrefix = "邊坡 FS（";

    public static string Display(string metricZh)
    {
        if (UiI18n.IsZh || string.IsNullOrEmpty(metricZh))
        {
            return metricZh;
        }

        if (Map.TryGetValue(metricZh, out var hit))
        {
            return UiI18n.IsEn ? hit.En : hit.Ja;
        }

        // 邊坡 FS（<模型名>）的模型名為使用者專案資料，保留原文，僅前後綴換語系。
        if (metricZh.StartsWith(SlopeFsPrefix, StringComparison.Ordinal)
            && metricZh.EndsWith("）", StringComparison.Ordinal))
        {
            // The range drops the prefix and the closing full-width bracket: 邊坡 FS（Model1） yields
            // Model1, shown in English as Slope FS (Model1), and 邊坡 FS（） yields an empty name.
            var modelName = metricZh[SlopeFsPrefix.Length..^1];
            return SlopeFs(modelName);
        }

        return metricZh;
    }

    /// <summary>「＋」按鈕 Tag（內部鍵）的產生端。</summary>
    public static string SlopeFs(string name)
    {
        return UiI18n.Pick($"{SlopeFsPrefix}{name}）", $"Slope FS ({name})", $"斜面 FS（{name}）");
    }

    /// <summary>
    /// Keys must match exactly by ordinal comparison; anything not listed goes on to the pattern
    /// branch.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ja)> Map = new()
    {
        ["控制安全係數 FS"] = ("Governing factor of safety FS", "支配的安全率 FS"),
        ["邊坡穩定 FS"] = ("Slope stability FS", "斜面安定 FS"),
        ["擋土牆最小安全係數 FS"] = ("Retaining wall minimum FS", "擁壁最小安全率 FS"),
        ["防砂壩滑動 FS"] = ("Check dam sliding FS", "砂防堰堤滑動 FS"),
        ["滯洪容積安全係數 FS"] = ("Detention volume FS", "調整池容量安全率 FS"),
        ["洪峰削減控制比 Qpost/Qpre"] = ("Peak reduction ratio Qpost/Qpre", "ピーク低減比 Qpost/Qpre"),
        ["結構控制檢核"] = ("Governing structural check", "支配的構造照査"),
        ["綜合安全係數 FS"] = ("Overall factor of safety FS", "総合安全率 FS"),
        ["核心安全係數"] = ("Core factor of safety", "コア安全率"),
        ["深開挖抗隆起安全係數 FS"] = ("Excavation basal heave FS", "掘削ヒービング安全率 FS"),
        ["基樁軸向承載安全係數 FS"] = ("Pile axial bearing FS", "杭軸方向支持力安全率 FS"),
        ["橋墩抗沖刷埋深安全比 Df/ys"] = ("Pier scour embedment ratio Df/ys", "橋脚洗掘根入れ比 Df/ys"),
        ["擋土牆抗滑動安全係數 FS"] = ("Retaining wall sliding FS", "擁壁滑動安全率 FS"),
        ["滯洪池容積安全係數 V/Vreq"] = ("Detention pond volume ratio V/Vreq", "調整池容量比 V/Vreq"),
        ["邊坡穩定安全係數 FS"] = ("Slope stability FS", "斜面安定安全率 FS"),
    };
}
