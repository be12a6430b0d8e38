/*
 * Checks StartupLanguage, which picks the starting UI language from a saved setting, then an
 * installer choice file, then the UI culture and last the region culture, with self-test flags
 * that can force Chinese. It also checks how the installer choice file is read and that
 * UserPresets.Add leaves a file it cannot parse untouched.
 */
using System.IO;
using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>The language the window starts in (App.xaml.cs → MainWindow.ResolveStartupUiLanguage → StartupLanguage).</summary>
public class StartTests
{
    [Fact]
    public void Launch_UsesSavedSettingBeforeInstallerAndCulture()
    {
        // ForLaunch takes two flags and then the saved value, installer choice, UI culture and
        // region culture; a saved "ja" wins over all the rest.
        Assert.Equal("ja", StartupLanguage.ForLaunch(false, false, "ja", "en", "zh-TW", "zh-TW"));
    }

    [Fact]
    public void Resolve_FallsThroughUnknownValuesInPriorityOrder()
    {
        // An unknown saved value gives way to the installer choice, read with its BOM and spaces.
        Assert.Equal("en", StartupLanguage.Resolve("fr", "\uFEFF en \n", "zh-TW", null));
        // Any Chinese culture (either separator) means Traditional Chinese.
        Assert.Equal("zh-TW", StartupLanguage.Resolve(null, null, "zh_CN", null));
        // A UI culture that is neither Chinese nor Japanese defers to the region culture.
        Assert.Equal("ja", StartupLanguage.Resolve(null, null, "en-US", "ja-JP"));
        // An empty installer value and a blank UI culture fall through to the region "de-DE",
        // which is neither Chinese nor Japanese and gives "en".
        Assert.Equal("en", StartupLanguage.Resolve(null, "", " ", "de-DE"));
    }

    [Fact]
    public void SelfTestRuns_StartInChineseUnlessEnglishOrJapaneseIsSaved()
    {
        // The first flag gives zh-TW even over a saved "en".
        Assert.Equal("zh-TW", StartupLanguage.ForLaunch(true, false, "en", "ja", "ja-JP", "ja-JP"));
        // Under the second flag an installer "en" with nothing saved still gives zh-TW.
        Assert.Equal("zh-TW", StartupLanguage.ForLaunch(false, true, null, "en", "ja-JP", "ja-JP"));
        // Under the second flag a saved "en" keeps English.
        Assert.Equal("en", StartupLanguage.ForLaunch(false, true, "en", null, "zh-TW", null));
    }

    [Fact]
    public void InstallerChoice_IsReadOnlyFromASmallFileBesideTheExe()
    {
        var dir = Path.Combine(Path.GetTempPath(), "hs-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // A folder without the file and a null folder both give null.
            Assert.Null(StartupLanguage.ReadInstallerChoice(dir));
            Assert.Null(StartupLanguage.ReadInstallerChoice(null));
            var file = Path.Combine(dir, StartupLanguage.InstallerChoiceFileName);
            File.WriteAllText(file, "ja");
            Assert.Equal("ja", StartupLanguage.ReadInstallerChoice(dir));
            // Two letters plus InstallerChoiceMaxBytes spaces pass the size limit, so the file is
            // not read.
            File.WriteAllText(file, "ja" + new string(' ', StartupLanguage.InstallerChoiceMaxBytes));
            Assert.Null(StartupLanguage.ReadInstallerChoice(dir));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PresetAdd_LeavesAnUnparsableFileAlone()
    {
        var dir = Path.Combine(Path.GetTempPath(), "hs-start-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(dir, "presets.json");
        Directory.CreateDirectory(dir);
        File.WriteAllText(file, "{ \"version\": 1, \"items\": [ ");
        UserPresets.PathOverride = file;
        try
        {
            // Add throws on the truncated JSON instead of writing over it.
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => UserPresets.Add("a.b", "mine", new System.Text.Json.Nodes.JsonObject()));
            Assert.Equal("{ \"version\": 1, \"items\": [ ", File.ReadAllText(file));
        }
        finally
        {
            // The override is cleared in finally so later tests use the normal presets path.
            UserPresets.PathOverride = null;
            Directory.Delete(dir, true);
        }
    }
}
