/*
 * Describes one perspective preset by kind, code and the module ids it includes, holding badge,
 * title and summary text in three languages. Each display property returns one of them through
 * UiI18n.Pick.
 */
namespace HydroStudio;

public sealed record PerspectivePresetInfo(ProjectPerspectiveKind Kind, string Code, (string zh, string en, string ja) ShortBadgeText, (string zh, string en, string ja) TitleText, (string zh, string en, string ja) SummaryText, string[] ModuleIds)
{
    public string ShortBadge => UiI18n.Pick(ShortBadgeText.zh, ShortBadgeText.en, ShortBadgeText.ja);
    public string Title => UiI18n.Pick(TitleText.zh, TitleText.en, TitleText.ja);
    public string Summary => UiI18n.Pick(SummaryText.zh, SummaryText.en, SummaryText.ja);
}
