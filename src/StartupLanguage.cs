/*
 * Chooses the interface language at launch. The order is a saved setting, then a small installer
 * file beside the executable, then the UI culture and then the region culture, with "en" as the
 * final default. ForLaunch overrides this order for self-test runs.
 */
using System.IO;

namespace HydroStudio;

/// <summary>啟動時介面語言的決定。</summary>
internal static class StartupLanguage
{
    internal const string InstallerChoiceFileName="default_ui_lang.txt";
    /// <summary>
    /// A file longer than 64 bytes is ignored rather than read.
    /// </summary>
    internal const int InstallerChoiceMaxBytes=64;

    /// <summary>自我測試所用的環境變數名稱。</summary>
    internal static readonly string[] EnvSelfTestVariables=["HY_GEN2_ALL_SELFTEST", "HY_TACTICAL3D_SELFTEST"
        , "HY_SEALED_PRIVACY_SELFTEST", "HY_GEN2_WAVE1_SELFTEST", "HY_GEN2_WAVE2_SELFTEST_OUT", "HY_GEN2_WAVE3_SELFTEST"];

    /// <summary>
    /// True when any listed variable holds a non-blank value.
    /// </summary>
    internal static bool IsEnvSelfTestRunning()
        => EnvSelfTestVariables.Any(v => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(v)));

    internal static string Resolve(string? savedUiLang,string? installerChoice,string? uiCultureName,string? regionCultureName)
    {
        // For example, a blank saved value parses to null, installer text "ja\n" gives "ja", and
        // the cultures are never consulted.
        return ParseCode(savedUiLang)??ParseCode(installerChoice)
            ??FromCultureName(uiCultureName)??FromCultureName(regionCultureName)??"en";
    }

    internal static string ForLaunch(bool selfTestMode,bool envSelfTest,string? savedUiLang,string? installerChoice
        ,string? uiCultureName,string? regionCultureName)
    {
        if(selfTestMode)return "zh-TW";
        // Environment self-tests keep a saved "en" or "ja", matched case-sensitively here, and
        // otherwise force "zh-TW", ignoring the installer file and the cultures.
        if(envSelfTest)return savedUiLang is "en" or "ja" ? savedUiLang : "zh-TW";
        return Resolve(savedUiLang, installerChoice, uiCultureName, regionCultureName);
    }

    internal static string? ParseCode(string? text)
    {
        if(text==null)return null;
        // Whitespace is trimmed, then a byte-order mark, then whitespace again, so a file saved
        // with a BOM and a trailing newline still parses. Only three codes are accepted, in any
        // case, and each is returned in canonical casing.
        var t=text.Trim().Trim('\uFEFF').Trim();
        if(t.Equals("zh-TW",StringComparison.OrdinalIgnoreCase))return "zh-TW";
        if(t.Equals("en",StringComparison.OrdinalIgnoreCase))return "en";
        if(t.Equals("ja",StringComparison.OrdinalIgnoreCase))return "ja";
        return null;
    }

    internal static string? FromCultureName(string? cultureName)
    {
        if(string.IsNullOrWhiteSpace(cultureName))return null;
        var tag=cultureName.Trim();
        var primary=tag.IndexOfAny(['-','_']);
        // The primary subtag is read, so "zh-Hans-CN" and "zh_TW" both map to "zh-TW". "en-US"
        // returns null and leaves the choice to later sources.
        var prefix=primary>=0?tag[..primary]:tag;
        if(prefix.Equals("zh",StringComparison.OrdinalIgnoreCase))return "zh-TW";
        if(prefix.Equals("ja",StringComparison.OrdinalIgnoreCase))return "ja";
        return null;
    }

    internal static string? ReadInstallerChoice(string? exeDir)
    {
        if(string.IsNullOrEmpty(exeDir))return null;
        try
        {
            var path=Path.Combine(exeDir,InstallerChoiceFileName);
            var info=new FileInfo(path);
            if(!info.Exists||info.Length>InstallerChoiceMaxBytes)return null;
            return File.ReadAllText(info.FullName);
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or ArgumentException or NotSupportedException){return null;}
    }
}
