using System.Collections.Generic;
using System.Windows;

namespace HydroStudio;

/// <summary>
/// The chapter's own heading and intro lines sit apart from its subsections, which hold their own
/// lines; both lists are get-only, so content is added to the existing lists, not swapped for new
/// ones.
/// </summary>
internal sealed class ReportChapterSection
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string CleanKeyword { get; init; } = "";
    public string HeadingLine { get; init; } = "";
    public List<string> IntroLines { get; } = [];
    public List<ReportSubSection> Subsections { get; } = [];
}

internal sealed class ReportSubSection
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public List<string> Lines { get; } = [];
}

/// <summary>
/// Each property is a get-only list that starts empty, so a new structure has no preamble and no
/// chapters.
/// </summary>
internal sealed class ReportDocumentStructure
{
    public List<string> PreambleLines { get; } = [];
    public List<ReportChapterSection> Chapters { get; } = [];
}

/// <summary>
/// Every setting is init-only, so the options are fixed once the object is built; unset text fields
/// default to empty strings, not null.
/// </summary>
internal sealed class ReportPrintOptions
{
    public string HeaderTitle { get; init; } = ReportViewText.DefaultHeaderTitle;
    public string FooterLeft { get; init; } = "";
    public string ProjectName { get; init; } = "";
    public string Location { get; init; } = "";
    public string Applicant { get; init; } = "";
    public string Designer { get; init; } = "";
    public string Engineer { get; init; } = "";
    public string ReportDate { get; init; } = "";
    /// <summary>
    /// This defaults to true, while ShowTrialWatermark defaults to false.
    /// </summary>
    public bool IncludeSignatureBlock { get; init; } = true;
    public bool ShowTrialWatermark { get; init; }
    /// <summary>
    /// The width and height are in WPF device-independent units of 1/96 inch.
    /// </summary>
    public Size PageSize { get; init; } = new Size(793.7, 1122.5);
    public ReportLayout Layout { get; init; } = ReportLayout.Default;
    public string PrintDateText { get; init; } = "";
}
