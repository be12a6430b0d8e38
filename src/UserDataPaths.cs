/*
 * Resolves per-user data folders under the roaming and local application-data bases, or under a
 * command-line override, and moves a fixed set of files and directories from the legacy folder
 * into the new one. Path properties are recomputed on every access, so assigning an override
 * property later redirects every later lookup. MigrateAtStartup runs Migrate from the legacy
 * roaming root to the new roaming root, then appends a one-line summary to a log in the new root
 * only when something was copied or failed. Migration never overwrites content already in the new
 * root and records each item's outcome in a MigrationResult.
 */
namespace HydroStudio;

using System; using System.Collections.Generic; using System.IO; using System.Linq;

internal static class UserDataPaths
{
    internal const string FolderName = "DalleRen";

    internal const string LegacyFolderName = "HydroStudio";

    internal const string MigrationLogName = "folder_migration.log";

    /// <summary>
    /// Both overrides read the same switch, so one value redirects the roaming and local roots
    /// alike; it is read once, when the class is initialized.
    /// </summary>
    internal static string? RoamingBaseOverride { get; set; } = CommandLineValue("--appdata-root");

    internal static string? LocalBaseOverride { get; set; } = CommandLineValue("--appdata-root");

    /// <summary>
    /// The value after a start switch such as --settings-dir or --appdata-root (App.xaml.cs
    /// skips these values); null when the switch is absent.
    /// </summary>
    internal static string? CommandLineValue(string name, string[]? args = null)
    {
        args ??= Environment.GetCommandLineArgs();
        // The bound i + 1 < Length makes a switch given as the last argument, with no value after
        // it, yield null, and the first match wins; example: {"app.exe", "--appdata-root", "X"}
        // returns "X".
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == name) return args[i + 1];
        return null;
    }

    /// <summary>
    /// An override replaces the base, not the root: with RoamingBaseOverride "X", RoamingRoot
    /// becomes X combined with DalleRen.
    /// </summary>
    private static string RoamingBase =>
        RoamingBaseOverride ??
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    private static string LocalBase =>
        LocalBaseOverride ??
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    internal static string RoamingRoot => Path.Combine(RoamingBase, FolderName);

    internal static string LegacyRoamingRoot =>
        Path.Combine(RoamingBase, LegacyFolderName);

    internal static string LocalRoot => Path.Combine(LocalBase, FolderName);

    internal static string Roaming(string name) => Path.Combine(RoamingRoot, name);

    internal static string Local(string name) => Path.Combine(LocalRoot, name);

    /// <summary>
    /// Names relative to both roots; Migrate handles each one separately, so one failure does not
    /// stop the rest.
    /// </summary>
    internal static readonly string[] MigratedFiles =
        { "settings.json", "recent.json" };

    internal static readonly string[] MigratedDirs =
        { "autosave" };

    internal sealed class MigrationResult
    {
        public List<string> Copied { get; } = new();

        public List<string> KeptNew { get; } = new();

        public List<string> Failed { get; } = new();

        /// <summary>
        /// KeptNew alone does not count as a change, so a run that found everything already present
        /// writes no log.
        /// </summary>
        public bool Changed => Copied.Count > 0 || Failed.Count > 0;

        /// <summary>
        /// Example: Copied {settings.json, autosave\} and KeptNew {recent.json} give
        /// "copied=[settings.json, autosave\] kept_new=[recent.json] failed=[]"; failures are
        /// joined with "; ".
        /// </summary>
        public override string ToString() =>
            $"copied=[{string.Join(", ", Copied)}] " +
            $"kept_new=[{string.Join(", ", KeptNew)}] " +
            $"failed=[{string.Join("; ", Failed)}]";
    }

    internal static MigrationResult? StartupMigration { get; set; }

    // Copies the legacy files and directories into the new root. Existing
    // content in the new root always wins; copies go through a ".migrating"
    // staging name so a half-written copy never appears under the final name.
    internal static MigrationResult Migrate(string legacyRoot, string newRoot)
    {
        var result = new MigrationResult();
        try
        {
            // A missing legacy folder returns an empty result, which MigrateAtStartup treats as
            // unchanged.
            if (!Directory.Exists(legacyRoot))
                return result;

            foreach (var name in MigratedFiles)
            {
                var source = Path.Combine(legacyRoot, name);
                var target = Path.Combine(newRoot, name);
                try
                {
                    if (!File.Exists(source))
                        continue;
                    if (File.Exists(target))
                    {
                        result.KeptNew.Add(name);
                        continue;
                    }
                    Directory.CreateDirectory(newRoot);
                    var staging = target + ".migrating";
                    // Overwriting lets a staging file left by an interrupted run be replaced; the
                    // final name appears only after the full copy, through the move.
                    File.Copy(source, staging, true);
                    File.Move(staging, target);
                    result.Copied.Add(name);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or NotSupportedException or ArgumentException
                    or System.Security.SecurityException)
                {
                    result.Failed.Add($"{name}: {ex.GetType().Name}: {ex.Message}");
                    // On failure only the staging file is removed; the target itself is not
                    // touched.
                    TryDelete(target + ".migrating");
                }
            }

            foreach (var name in MigratedDirs)
            {
                var sourceDir = Path.Combine(legacyRoot, name);
                var targetDir = Path.Combine(newRoot, name);
                var stagingDir = targetDir + ".migrating";
                try
                {
                    // A source with no files anywhere beneath it, even if it has empty
                    // subdirectories, is skipped and not reported as kept.
                    if (!Directory.Exists(sourceDir) ||
                        !Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories).Any())
                        continue;
                    // A target directory that exists but is empty counts as absent and is replaced
                    // below.
                    if (Directory.Exists(targetDir) &&
                        Directory.EnumerateFileSystemEntries(targetDir).Any())
                    {
                        result.KeptNew.Add(name);
                        continue;
                    }
                    // Clears a staging tree left by an earlier failed run so the non-overwriting
                    // copies below do not collide with old files.
                    if (Directory.Exists(stagingDir))
                        Directory.Delete(stagingDir, true);

                    foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
                    {
                        // Rebuilds each file's relative path under staging; empty subdirectories
                        // are not recreated because only files are enumerated.
                        var copy = Path.Combine(stagingDir, Path.GetRelativePath(sourceDir, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                        File.Copy(file, copy, false);
                    }

                    // Here the target is either absent or empty, so the non-recursive delete only
                    // removes an empty folder that would block the move.
                    if (Directory.Exists(targetDir))
                        Directory.Delete(targetDir, false);
                    Directory.Move(stagingDir, targetDir);
                    // Directory entries carry a trailing backslash in the result lists, telling
                    // them apart from files.
                    result.Copied.Add(name + "\\");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or NotSupportedException or ArgumentException
                    or System.Security.SecurityException)
                {
                    result.Failed.Add($"{name}\\: {ex.GetType().Name}: {ex.Message}");
                    try
                    {
                        // Cleanup errors are swallowed so the original exception stays the one
                        // recorded.
                        if (Directory.Exists(stagingDir))
                            Directory.Delete(stagingDir, true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Catches anything outside the per-item filters and records it under "(enumerate)", so
            // Migrate returns a result instead of throwing.
            result.Failed.Add("(enumerate): " + ex.GetType().Name + ": " + ex.Message);
        }
        return result;
    }

    internal static MigrationResult MigrateAtStartup()
    {
        MigrationResult result;
        try
        {
            // The root paths are evaluated here, outside Migrate's handlers, so this catch turns
            // any exception from them into a "(startup)" failure.
            result = Migrate(LegacyRoamingRoot, RoamingRoot);
        }
        catch (Exception ex)
        {
            result = new MigrationResult();
            result.Failed.Add("(startup): " + ex.GetType().Name + ": " + ex.Message);
        }
        if (result.Changed)
            WriteLog(RoamingRoot, LegacyRoamingRoot, result);
        return result;
    }

    internal static void WriteLog(string newRoot, string legacyRoot, MigrationResult r)
    {
        try
        {
            // The new root may not exist yet when every item failed, so it is created before
            // appending.
            Directory.CreateDirectory(newRoot);
            File.AppendAllText(
                Path.Combine(newRoot, MigrationLogName),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss zzz} {legacyRoot} -> {newRoot}: {r}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Best-effort removal of a staging file; a missing file or a delete error is ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
        }
    }
}
