using System;
using System.Collections.Generic;
using HydroStudio;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace HydroStudio;

public sealed record CheckRow(string Verdict, string Group, string Item, string Detail)
{
    // Optional English and Japanese wordings for Group / Item / Detail. When one is missing,
    // the base text is shown instead.
    public string? GroupEn { get; init; }
    public string? ItemEn { get; init; }
    public string? DetailEn { get; init; }
    public string? GroupJa { get; init; }
    public string? ItemJa { get; init; }
    public string? DetailJa { get; init; }

    // What the grid and detail panel should show in the *active* language.
    public string DisplayGroup => UiI18n.Pick(Group, GroupEn ?? Group, GroupJa ?? Group);
    public string DisplayItem => UiI18n.Pick(Item, ItemEn ?? Item, ItemJa ?? Item);
    public string DisplayDetail => UiI18n.Pick(Detail, DetailEn ?? Detail, DetailJa ?? Detail);

    /// <summary>
    /// The file the result row points at. When it is null, the locate action is hidden.
    /// </summary>
    public string? Target { get; init; }

    /// <summary>The short rule code.</summary>
    public string? Code { get; init; } = "";
    /// <summary>
    /// These default to empty, but an initializer may still set them to null.
    /// </summary>
    public string? Category { get; init; } = "";

    /// <summary>What the rule is about.</summary>
    public string? Subject { get; init; } = "";

    // The numbers the verdict was made from, when the check has them.
    public double? Value { get; init; }
    public string? Op { get; init; }
    public double? Limit { get; init; }
    public string? Unit { get; init; } = "";
    public string? Basis { get; init; } = "";

    /// <summary>
    /// An empty string still counts as a target; only null hides the locate action.
    /// </summary>
    public Visibility LocateVisibility => Target is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>All source files the check drew on.</summary>
    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Any verdict other than the exact, case-sensitive strings "OK" and "NG" falls through to the
    /// reference wording.
    /// </summary>
    public string VerdictText => Verdict switch
    {
        "OK" => MwResultText.VerdictOk,
        "NG" => MwResultText.VerdictNg,
        _ => MwResultText.VerdictRef
    };
    /// <summary>
    /// Reference rows get the muted brush, so only OK and NG stand out in colour.
    /// </summary>
    public System.Windows.Media.Brush Brush => Verdict switch
    {
        "OK" => Theme.Success,
        "NG" => Theme.Danger,
        _ => Theme.Muted
    };
    /// <summary>
    /// Reference rows take the alternate surface instead of a soft tint, matching their muted
    /// foreground.
    /// </summary>
    public System.Windows.Media.Brush Soft => Verdict switch
    {
        "OK" => Theme.SuccessSoft,
        "NG" => Theme.DangerSoft,
        _ => Theme.SurfaceAlt
    };
}

public sealed record FileRow(string Kind, string Name, string Use);
