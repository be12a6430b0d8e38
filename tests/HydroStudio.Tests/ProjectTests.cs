/*
 * Tests the start-up migration of user data from a legacy folder to a new one, plus its log
 * writer. xUnit creates a new instance for each test, so each test gets its own temporary root
 * with "old" and "new" subfolders, and Dispose deletes that root afterwards. The cases cover a
 * plain copy, newer content in the target, nothing to copy, replacing an empty target with stale
 * staging present, and appending to the log.
 */
using System;
using System.IO;
using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

// The data-folder migration that runs at start-up (legacy HydroStudio folder -> new folder).
public class ProjectTests : IDisposable
{
    /// <summary>
    /// A GUID in "N" format is 32 hex digits with no hyphens, so parallel test runs never share a
    /// root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "hs-proj-" + Guid.NewGuid().ToString("N"));
    private string Legacy => Path.Combine(_root, "old");
    private string New => Path.Combine(_root, "new");

    public void Dispose()
    {
        // The root is deleted recursively. The check is needed because a test may finish before
        // anything is written.
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private void Write(string dir, string rel, string text)
    {
        var p = Path.Combine(dir, rel);
        // CreateDirectory builds every missing parent and does nothing if the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
    }

    [Fact]
    public void Migrate_CopiesSettingsRecentAndAutosave()
    {
        Write(Legacy, "settings.json", "{\"lang\":\"en\"}");
        Write(Legacy, "recent.json", "[]");
        Write(Legacy, Path.Combine("autosave", "a.json"), "x");

        var r = UserDataPaths.Migrate(Legacy, New);

        Assert.True(r.Changed);
        Assert.Equal("{\"lang\":\"en\"}", File.ReadAllText(Path.Combine(New, "settings.json")));
        Assert.True(File.Exists(Path.Combine(New, "recent.json")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(New, "autosave", "a.json")));
        // Names ending in ".migrating" are staging locations, and none may remain after a
        // successful migration.
        Assert.False(Directory.Exists(Path.Combine(New, "autosave.migrating")));
        Assert.Empty(Directory.GetFiles(New, "*.migrating"));
    }

    [Fact]
    public void Migrate_NewerContentWinsAndIsNotAChange()
    {
        Write(Legacy, "settings.json", "old");
        Write(New, "settings.json", "new");
        Write(Legacy, Path.Combine("autosave", "a.json"), "old");
        Write(New, Path.Combine("autosave", "b.json"), "new");

        var r = UserDataPaths.Migrate(Legacy, New);

        // Both items already exist in the target, so the target wins. They are listed in KeptNew
        // and Changed stays false. The legacy a.json is not merged into the target's autosave
        // folder.
        Assert.False(r.Changed);
        Assert.Contains("settings.json", r.KeptNew);
        Assert.Contains("autosave", r.KeptNew);
        Assert.Equal("new", File.ReadAllText(Path.Combine(New, "settings.json")));
        Assert.False(File.Exists(Path.Combine(New, "autosave", "a.json")));
    }

    [Fact]
    public void Migrate_NothingToDo_WhenLegacyMissingOrOnlyEmptyDirs()
    {
        // A missing legacy root gives an unchanged result rather than an exception.
        Assert.False(UserDataPaths.Migrate(Legacy, New).Changed);

        // A legacy autosave holding only empty folders counts as nothing to copy, so no target
        // autosave folder is created.
        Directory.CreateDirectory(Path.Combine(Legacy, "autosave", "empty"));
        var r = UserDataPaths.Migrate(Legacy, New);
        Assert.False(r.Changed);
        Assert.False(Directory.Exists(Path.Combine(New, "autosave")));
    }

    [Fact]
    public void Migrate_ReplacesEmptyTargetDir_AndClearsStaleStaging()
    {
        Write(Legacy, Path.Combine("autosave", "a.json"), "x");
        // The existing target autosave is empty and gets replaced. The stale staging file must not
        // leak into the result.
        Directory.CreateDirectory(Path.Combine(New, "autosave"));
        Write(New, Path.Combine("autosave.migrating", "stale.json"), "stale");

        var r = UserDataPaths.Migrate(Legacy, New);

        // A copied folder is recorded with a trailing backslash ("autosave\\" is one escaped
        // backslash).
        Assert.Contains("autosave\\", r.Copied);
        Assert.True(File.Exists(Path.Combine(New, "autosave", "a.json")));
        Assert.False(File.Exists(Path.Combine(New, "autosave", "stale.json")));
    }

    [Fact]
    public void WriteLog_AppendsOneLinePerCall()
    {
        var r = new UserDataPaths.MigrationResult();
        r.Copied.Add("recent.json");
        // The target folder is the first argument. Two calls must append two lines, not overwrite.
        UserDataPaths.WriteLog(New, Legacy, r);
        UserDataPaths.WriteLog(New, Legacy, r);

        var lines = File.ReadAllLines(Path.Combine(New, UserDataPaths.MigrationLogName));
        Assert.Equal(2, lines.Length);
        Assert.Contains("copied=[recent.json]", lines[0]);
    }
}
