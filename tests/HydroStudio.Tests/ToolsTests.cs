/*
 * Checks the non-WPF parts of the tool pages: how SmartSpreadsheetGrid cleans pasted cells,
 * matches pasted columns to grid columns by header and runs column batch operations over rows of
 * doubles with NaN as a gap. It also checks that every listed tool form reads without Chinese in
 * English and takes Japanese words, and that the extra rebar tool specs have invariant number
 * tokens, known groups and valid choice defaults.
 */
using System.Collections.Generic;
using System.Linq;
using HydroStudio;
using HydroStudio.Services;
using Xunit;
using Op = HydroStudio.SmartSpreadsheetGrid.ColumnBatchOperation;

namespace HydroStudio.Tests;

// Spreadsheet grid paste parsing and column batch operations, the synthetic rebar tool specs and the
// tool forms' texts in English and Japanese (no WPF: only the static parsers, data builders and readers).
public class ToolsTests
{
    [Fact]
    public void CleanCell_StripsUnitsThousandsAndQuotes_AndReadsMissingTokens()
    {
        // Quotes, the thousands comma and the trailing unit are removed, leaving 1005.
        Assert.True(SmartSpreadsheetGrid.TryCleanNumericOrMissingCell("\"1,005.00 m\"", out var v, out var miss));
        Assert.Equal(1005.0, v);
        Assert.False(miss);
        Assert.True(SmartSpreadsheetGrid.TryCleanNumericOrMissingCell("8 擊", out v, out _));
        Assert.Equal(8.0, v);
        Assert.True(SmartSpreadsheetGrid.TryCleanNumericOrMissingCell("1.25 tf/m²", out v, out _));
        Assert.Equal(1.25, v);
        // Blank text, dashes, "NA" and the listed not-measured word are missing cells: the call
        // succeeds, gives NaN and sets the missing flag.
        foreach (var token in new[] { "", " ", "—", "NA", "-", "未測" })
        {
            Assert.True(SmartSpreadsheetGrid.TryCleanNumericOrMissingCell(token, out v, out miss));
            Assert.True(double.IsNaN(v) && miss);
        }
        // Letters and a number with two points are rejected outright.
        Assert.False(SmartSpreadsheetGrid.TryCleanNumericOrMissingCell("abc", out _, out _));
        Assert.False(SmartSpreadsheetGrid.TryCleanNumericOrMissingCell("1.5.2", out _, out _));
    }

    [Fact]
    public void ParsePaste_MatchesColumnsByHeader_SkipsBlankAndCommentRows()
    {
        const string text = "  管底高 (m) \t 里程 \t 地面高  \n"
            + "   \t   \t  \n"
            + "117.5 m\t0.00\t120.000 m\n"
            + "# 備註列\n"
            + "—\t\"1,005.00 m\"\t107.94 m\n";
        // The header names the columns, so ColumnMap[grid column] is the pasted column: grid 0
        // reads pasted 1 (station), grid 1 reads pasted 2 (ground), grid 2 reads pasted 0
        // (invert).
        var plan = SmartSpreadsheetGrid.ParsePaste(text, 3);
        Assert.True(plan.HasHeaderRow);
        Assert.Equal(new[] { 1, 2, 0 }, plan.ColumnMap);
        // The all-blank row and the "#" comment row are dropped, leaving two data rows.
        Assert.Equal(2, plan.Rows.Count);
        Assert.Equal(new[] { 0.0, 120.0, 117.5 }, plan.Rows[0]);
        Assert.Equal(1005.0, plan.Rows[1][0]);
        Assert.True(double.IsNaN(plan.Rows[1][2]));
        // The dash in the last row becomes NaN in grid column 2 and is the one missing cell.
        Assert.Equal(1, plan.MissingCells);

        // SPT log: depth, blow count and fines content land on X, Y, Z whatever their order.
        var spt = SmartSpreadsheetGrid.ParsePaste("細料含量 (%)\t深度\t錘擊數\n35 %\t1.5 m\t8 擊\n", 3);
        Assert.Equal(new[] { 1.5, 8.0, 35.0 }, spt.Rows[0]);
    }

    [Fact]
    public void ParsePaste_WithoutHeader_KeepsOrder_AndCountsRowsWithNoNumber()
    {
        // A numeric first row means no header; the "x y" row has no number, so it is skipped and
        // counted.
        var plan = SmartSpreadsheetGrid.ParsePaste("1\t2\nx\ty\n3\t4", 2);
        Assert.False(plan.HasHeaderRow);
        Assert.Equal(2, plan.Rows.Count);
        Assert.Equal(new[] { 3.0, 4.0 }, plan.Rows[1]);
        Assert.Equal(1, plan.SkippedLines);
    }

    [Fact]
    public void ColumnBatch_SortMarksDuplicates_ArithmeticSkipsGaps_InterpolatesByStation()
    {
        var m = new List<double[]>
        {
            new[] { 30.0, 3.0 }, new[] { 10.0, double.NaN }, new[] { 0.0, 0.0 }, new[] { 10.0, 1.0 }, new[] { 20.0, double.NaN },
        };
        var dups = new HashSet<int>();
        // Rows are sorted by column 0, and the two rows at station 10 (sorted indices 1 and 2) are
        // marked as duplicates, giving 2.
        int marked = SmartSpreadsheetGrid.RunColumnBatch(m, 0, Op.SortAscendingMarkDuplicates, 0, ref dups);
        Assert.Equal(new[] { 0.0, 10.0, 10.0, 20.0, 30.0 }, m.Select(r => r[0]));
        Assert.Equal(2, marked);
        Assert.Equal(new[] { 1, 2 }, dups.OrderBy(i => i));

        // Multiplying by 2 changes only the three finite values; the two NaN gaps stay.
        Assert.Equal(3, SmartSpreadsheetGrid.RunColumnBatch(m, 1, Op.MultiplyFactor, 2, ref dups));
        Assert.Equal(2, m.Count(r => double.IsNaN(r[1])));

        // The gap at station 10 (a repeated station) and at 20 fill along the station axis.
        Assert.Equal(2, SmartSpreadsheetGrid.RunColumnBatch(m, 1, Op.LinearInterpolateMissing, 0, ref dups));
        // Row 3 is station 20, filled between 2 at station 10 and 6 at station 30 to 4.
        Assert.Equal(4.0, m[3][1], 9);
        Assert.All(m, r => Assert.False(double.IsNaN(r[1])));

        // A gap with no filled row below it stays empty.
        var tail = new List<double[]> { new[] { 0.0, 1.0 }, new[] { 5.0, double.NaN } };
        // The gap at station 5 has no filled row below it, so nothing is filled.
        Assert.Equal(0, SmartSpreadsheetGrid.RunColumnBatch(tail, 1, Op.LinearInterpolateMissing, 0, ref dups));
        // Adding −0.5 changes only the one finite value, 1 → 0.5.
        Assert.Equal(1, SmartSpreadsheetGrid.RunColumnBatch(tail, 1, Op.AddConstant, -0.5, ref dups));
        Assert.Equal(0.5, tail[0][1]);
    }

    [Fact]
    public void ToolForms_ReadInEnglishAndJapanese()
    {
        // Text counts as Chinese if any character lies in U+3000–U+9FFF or in the full-width forms
        // U+FF00–U+FFEF.
        static bool Zh(string s) => s.Any(ch => ch is >= '\u3000' and <= '\u9fff' or >= '\uff00' and <= '\uffef');
        var saved = UiI18n.CurrentLanguage;
        try
        {
            // Every text that a listed tool's form shows, in English, holds no Chinese.
            UiI18n.CurrentLanguage = "en";
            foreach (var t in EngineService.GetTools().Tools)
            {
                // Each text goes through ToolCatalogText with its Chinese original as the
                // fallback, so an untranslated text would show up as Chinese.
                var texts = new List<string> { ToolCatalogText.Summary(t.Name, t.Summary), ToolCatalogText.Basis(t.Name, t.Basis) };
                texts.AddRange((t.Groups ?? new()).Select(g => ToolCatalogText.Group(g.Key, g.Label)));
                foreach (var f in t.Fields)
                {
                    texts.Add(ToolCatalogText.FieldLabel(t.Name, f.Key, f.Label));
                    texts.Add(ToolCatalogText.FieldHelp(t.Name, f.Key, f.Help ?? ""));
                    texts.Add(ToolCatalogText.FieldUnit(t.Name, f.Key, f.Unit ?? ""));
                    texts.AddRange((f.Choices ?? new()).Select(c => ToolCatalogText.Choice(t.Name, f.Key, c.Value, c.Label)));
                }
                Assert.All(texts, x => Assert.False(Zh(x), t.Name + ": " + x));
            }
            UiI18n.CurrentLanguage = "ja";
            // In Japanese the wall's stem bar label is given in its Japanese wording.
            Assert.Equal("壁体主鉄筋", ToolCatalogText.FieldLabel("wall", "stem_bar", "牆身主筋"));
        }
        finally { UiI18n.CurrentLanguage = saved; }
    }

    [Fact]
    public void ExtraRebarTools_DefaultsAreInvariantTokensAndValidChoices()
    {
        // Defaults are written as invariant JSON tokens, so 0.70 becomes "0.7" and an integer has
        // no decimal point.
        Assert.Equal("0.7", RebarTrialModules.JsonNumber(0.70).GetRawText());
        Assert.Equal("4", RebarTrialModules.JsonInteger(4).GetRawText());
        var tools = RebarTrialModules.BuildExtraRebarToolDtos();
        Assert.Equal(new[] { "counterfort", "wall_beam" }, tools.Select(t => t.Name));
        foreach (var t in tools)
        {
            var groups = t.Groups!.Select(g => g.Key).ToHashSet();
            foreach (var f in t.Fields)
            {
                // Every field must name a group that the tool declares.
                Assert.Contains(f.Group, groups);
                // A choice field's default must be one of its own choice values.
                if (f.Kind == "choice")
                    Assert.Contains(f.Default.GetString(), f.Choices!.Select(c => c.Value));
            }
        }
    }
}
