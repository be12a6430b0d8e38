using System.Collections.Generic;
using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>The report page's chapter tree and filtered preview (MarkdownView.ParseStructure / FilterMarkdown).</summary>
public class ReportTests
{
    private const string Md = "# 計算書\r\n前言\r\n## 1. 水文\r\n水文說明\r\n### 1.1 降雨\r\n降雨內容\r\n### 1.2 檢核摘要\r\n摘要內容\r\n## 2. 結構\r\n結構說明\r\n";

    [Fact]
    public void ParseStructure_SplitsChaptersAndSubsectionsWithStableIds()
    {
        var s = MarkdownView.ParseStructure(Md);
        Assert.Equal(new[] { "# 計算書", "前言" }, s.PreambleLines);
        Assert.Equal(2, s.Chapters.Count);
        var ch = s.Chapters[0];
        Assert.Equal("h2:0", ch.Id);
        Assert.Equal("水文", ch.CleanKeyword);
        Assert.Equal(new[] { "水文說明" }, ch.IntroLines);
        Assert.Equal(new[] { "h2:0/h3:0", "h2:0/h3:1" }, ch.Subsections.ConvertAll(x => x.Id));
        // A subsection keeps its own heading line; the chapter heading stays apart from its intro.
        Assert.Equal(new[] { "### 1.1 降雨", "降雨內容" }, ch.Subsections[0].Lines);
        Assert.True(MarkdownView.IsSummaryHeading(ch.Subsections[1].Title));
        Assert.False(MarkdownView.IsSummaryHeading(ch.Subsections[0].Title));
    }

    [Fact]
    public void FilterMarkdown_AllCheckedRebuildsSourceAndPartialKeepsParentHeadingOnly()
    {
        var s = MarkdownView.ParseStructure(Md);
        var all = new HashSet<string> { "h2:0", "h2:0/h3:0", "h2:0/h3:1", "h2:1" };
        Assert.Equal(Md.Replace("\r\n", "\n"), MarkdownView.FilterMarkdown(s, all));

        // Only the summary subsection: its chapter heading comes along without the intro, and the
        // unchecked chapter 2 is left out.
        var part = MarkdownView.FilterMarkdown(s, new HashSet<string> { "h2:0/h3:1" });
        Assert.Equal("# 計算書\n前言\n## 1. 水文\n### 1.2 檢核摘要\n摘要內容", part);

        // A checked chapter with no subsections keeps its intro.
        Assert.Contains("結構說明", MarkdownView.FilterMarkdown(s, new HashSet<string> { "h2:1" }));
    }
}
