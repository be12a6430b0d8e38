using System;
using System.IO;
using System.Linq;

namespace HydroStudio;

/// <summary>
/// Cards for the samples in the examples' intl folder (the overseas-market group): each is listed
/// under 海外市場, tagged with its sub-folder, and summarised by its own "note" line.
/// </summary>
internal static class IntlExampleCards
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>Null for any file outside the intl folder, so the caller's own cards apply.</summary>
    public static ExampleCatalogDialog.ExampleCatalogItem? TryBuild(string rel, string fullPath, string name, string loc)
    {
        string[] segs = rel.Split('/');
        if (segs.Length < 2 || !string.Equals(segs[0], ExampleCatalogDialog.IntlFolder, StringComparison.OrdinalIgnoreCase))
            return null;

        string text = "";
        try { text = File.ReadAllText(fullPath); } catch { }
        var note = System.Text.RegularExpressions.Regex.Match(text, @"(?m)^\s*note\s*=\s*""([^""]*)""");
        string summary = note.Success && note.Groups[1].Value.Trim().Length > 0
            ? note.Groups[1].Value.Trim()
            : P("海外市場範例專案，點擊開啟後可檢視完整參數並執行 F5 計算。", "Overseas market example project; open to inspect parameters and run calculation.", "海外市場向けのサンプルプロジェクト。開くとすべてのパラメータを確認し F5 で計算できます。");

        // A sub-folder under intl (the exam or market group) becomes the first tag.
        var tags = segs.Skip(1).Take(segs.Length - 2).Select(s => s.ToUpperInvariant())
            .Append(P("國際規範對照", "Foreign code comparison", "海外基準との比較")).ToArray();
        return new ExampleCatalogDialog.ExampleCatalogItem(rel, fullPath, "海外市場", new[] { "海外市場" }, name, loc, summary, tags, 0);
    }
}
