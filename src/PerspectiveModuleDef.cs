/*
 * Pairs a module id and its path prefixes with category and title text in Chinese, English and
 * Japanese, chosen at read time through UiI18n.Pick.
 */
namespace HydroStudio;

public sealed record PerspectiveModuleDef(string Id, (string zh, string en, string ja) CategoryText, (string zh, string en, string ja) TitleText, string[] PathPrefixes)
{
    public string Category => UiI18n.Pick(CategoryText.zh, CategoryText.en, CategoryText.ja);
    public string Title => UiI18n.Pick(TitleText.zh, TitleText.en, TitleText.ja);
}
