/*
 * Implements "save as" for the main window: a save dialog picks the target file and a relocation
 * mode, then the project is rewritten at the new path. External file references are found by
 * walking the working JSON tree with dotted paths. In Copy mode those files and their sidecars are
 * copied into the new folder, and "set" ops are appended to _ops so the saved file points at them.
 * The injected ops are withdrawn if SaveProject fails; on success scratchpad state is cleared and
 * its session folder deleted. The file also opens new projects and adds reference-picker action
 * rows to a parameter list.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>「另存為…」的兩種行為（見 <see cref="SaveAsTo"/>）。
    /// Keep：保留檔內原始路徑；Copy：把外部檔案複製進新資料夾並改寫引用。</summary>
    internal enum Relocate { Copy, Keep }

    /// <summary>「檔案 ▸ 另存為…」：選定目標 project.toml 後呼叫 <see cref="SaveAsTo"/>。
    /// 試作工作區一律複製外部檔案；一般專案若有外部引用且換了資料夾，先詢問要複製還是保留原路徑。</summary>
    private bool SaveAsInteractive()
    {
        // Scratchpad handling needs both the mode flag and an active session; the null-forgiving
        // use of _activeScratchpad below relies on this.
        var scratchpad = IsScratchpadMode && _activeScratchpad is not null;
        var defaultName = "project.toml";
        if (scratchpad)
        {
            // The default file name comes from the scratchpad title with its known prefixes
            // removed. For example, "試作：A/B" becomes "A/B", then "A_B" after invalid characters
            // are replaced, then "A_B.toml".
            var templateSlug = _activeScratchpad!.Title.Replace("試作：", "").Replace("工具升維：", "")
                .Replace("地形試作：", "").Replace("向量試作：", "").Trim();
            foreach (var bad in Path.GetInvalidFileNameChars()) templateSlug = templateSlug.Replace(bad, '_');
            // A title made only of prefixes or spaces would leave an empty name, so it falls back
            // to "project".
            if (string.IsNullOrWhiteSpace(templateSlug)) templateSlug = "project";
            // An existing ".toml" ending is kept as is, so the extension is never doubled.
            defaultName = templateSlug.EndsWith(".toml", StringComparison.OrdinalIgnoreCase) ? templateSlug : templateSlug + ".toml";
        }
        else if (_projectPath is not null) defaultName = Path.GetFileName(_projectPath);
        // Scratchpads and templates start in Documents because they have no real project folder;
        // otherwise the dialog opens at the current project's folder, or at the dialog default
        // when there is none.
        var dlg = new SaveFileDialog
        {
            Filter = ProjectFileText.ProjectFileFilter,
            FileName = defaultName,
            InitialDirectory = scratchpad || _templateSource is not null
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : _projectPath is not null ? Path.GetDirectoryName(_projectPath) : null,
            Title = scratchpad ? ProjectFileText.SaveAsScratchpadTitle
                : _templateSource is not null ? ProjectFileText.SaveAsTemplateTitle : ProjectFileText.SaveAsTitle,
        };
        // If the dialog is dismissed, this returns false and nothing is written.
        if (UiFileDialogs.Show(dlg, this) != true) return false;
        // A scratchpad never asks: its files live in a session folder that is deleted after
        // promotion, so they are always copied.
        if (scratchpad)
        {
            var new_proj = dlg.FileName;
            return SaveAsTo(new_proj, Relocate.Copy);
        }
        var refs = ExternalRefs();
        var mode = Relocate.Keep;
        // The user is only asked when there are external references and the folder actually
        // changes; in the same folder, every stored value still resolves.
        if (refs.Count > 0 && !SameDir(Path.GetDirectoryName(dlg.FileName)!, ProjectDir))
        {
            var names = ProjectFileText.ExternalRefNames(refs.Select(r => r.Value).ToList(), refs.Count);
            var confirm = UiMessageBox.Show(this, ProjectFileText.ConfirmRelocate(names), ProjectFileText.SaveAsTitle,
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (confirm == MessageBoxResult.Cancel) return false;
            // Yes maps to Copy and No to Keep; Cancel has already aborted above.
            mode = confirm == MessageBoxResult.Yes ? Relocate.Copy : Relocate.Keep;
        }
        return SaveAsTo(dlg.FileName, mode);
    }
    /// <summary>
    /// Folders are compared case-insensitively after full-path resolution and trimming trailing
    /// separators, so "C:\A\" and "c:\a" count as the same.
    /// </summary>
    private static bool SameDir(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>整份專案中「指著專案資料夾以外的檔案」的字串值——TOML 預期存檔案名、不存絕對路徑。</summary>
    internal List<(string Path, string Value)> ExternalRefs()
    {
        var list = new List<(string, string)>();
        var node = WorkingJson();
        // Builds dotted paths: object keys are joined with '.', and array elements use their
        // index, as in "swc.usle.0.rm". Null members are skipped.
        void Walk(JsonNode? n, string path)
        {
            switch (n)
            {
                case JsonObject o:
                    foreach (var kv in o)
                    {
                        if (kv.Value is null) continue;
                        var p = path.Length == 0 ? kv.Key : path + "." + kv.Key;
                        Walk(kv.Value, p);
                    }
                    break;
                case JsonArray a:
                    for (var i = 0; i < a.Count; i++) Walk(a[i], path + "." + i);
                    break;
                // Only string values that LooksLikeFilePath accepts are examined; numbers,
                // booleans and other strings fall through.
                case JsonValue v when v.TryGetValue<string>(out var s) && LooksLikeFilePath(s):
                    var abs = Path.IsPathRooted(s);
                    // A relative value is resolved against the current project folder; a rooted
                    // one is only normalized.
                    var outside = abs
                        ? Path.GetFullPath(s)
                        : Path.GetFullPath(Path.Combine(ProjectDir, s));
                    // Values under tool-inputs/ or Output/, and placeholder values containing "<",
                    // are never reported.
                    if (s.StartsWith($"tool-inputs/", StringComparison.OrdinalIgnoreCase)) return;
                    if (s.StartsWith("Output/", StringComparison.OrdinalIgnoreCase)) return;
                    if (s.Contains("\\<", StringComparison.Ordinal) || s.Contains("/<", StringComparison.Ordinal) ||
                        s.StartsWith("<", StringComparison.Ordinal)) return;
                    // A relative value is also skipped when the scratchpad tracks its resolved
                    // path, or when that path comes back unchanged from both StripWrapDirective
                    // and Normalize.
                    if (!abs && (_activeScratchpad?.TrackedExternalFiles.Contains(outside) == true ||
                                 (SamePath(outside, DittoStylePath.StripWrapDirective(outside)) &&
                                  SamePath(outside, FilePathOpener.Normalize(outside.Replace('/', Path.DirectorySeparatorChar)))))) return;
                    (bool ExtractedFromRemote, bool VerifiedOnDisk) remote = ScratchpadSession.InspectRequiredFile(outside);
                    // A relative file that InspectRequiredFile verifies on disk and did not
                    // extract from a remote source is skipped. A rooted value that passed the
                    // filters above is always reported.
                    if (!abs && remote.VerifiedOnDisk && !remote.ExtractedFromRemote) return;
                    // Each entry pairs the dotted JSON path with the raw stored string, not the
                    // resolved path.
                    list.Add((path, s));
                    break;
            }
        }
        Walk(node, "");
        return list;
    }

    /// <summary>試作區專屬：回報以絕對路徑引用、且實際存在或屬已知輸入的檔案字串。</summary>
    internal List<(string Path, string Value)> ScratchpadRootedExternalRefs()
    {
        var list = new List<(string Path, string Value)>();
        var node = WorkingJson();
        void Walk(JsonNode? n, string path)
        {
            switch (n)
            {
                case JsonObject o:
                    foreach (var kv in o)
                    {
                        if (kv.Value is null) continue;
                        Walk(kv.Value, path.Length == 0 ? kv.Key : path + "." + kv.Key);
                    }
                    break;
                case JsonArray a:
                    for (var i = 0; i < a.Count; i++) Walk(a[i], path + "." + i);
                    break;
                case JsonValue v when v.TryGetValue<string>(out var s) && LooksLikeFilePath(s):
                    if (s.StartsWith("Output/", StringComparison.OrdinalIgnoreCase)) return;
                    // Relative values are kept unresolved; they cannot pass the rooted check below
                    // anyway.
                    var outside = Path.IsPathRooted(s) ? Path.GetFullPath(s) : s;
                    // A value counts if the file exists, or if it contains one of the listed names
                    // anywhere in the string.
                    var physical_or_maker = File.Exists(outside)
                        || new[]{ "Input/panel.tif", "Input/mesh_shape.tif", "Output/", "tool-inputs/" }.Any(p => s.Contains(p, StringComparison.OrdinalIgnoreCase));
                    // Only rooted values are returned, so a relative reference is never collected
                    // here.
                    if (Path.IsPathRooted(s) && physical_or_maker)
                        list.Add((path, s));
                    break;
            }
        }
        Walk(node, "");
        return list;
    }


    // ---------- 附屬檔 ----------
    private static IEnumerable<string> EnumerateCompanionSidecars(string primaryFilePath)
    {
        // The extension is lowercased, so ".SHP" and ".shp" pick the same sidecar list. Any other
        // extension yields nothing.
        var ext = Path.GetExtension(primaryFilePath).ToLowerInvariant();
        if (ext == ".shp")
        {
            foreach (var s in ShapeSidecars)
            {
                var a = Path.ChangeExtension(primaryFilePath, s);
                if (File.Exists(a)) yield return a;
            }
        }
        else if (ext is ".tif" or ".tiff" or ".asc")
        {
            foreach (var s in RasterSidecars)
            {
                // The ".aux.xml" entry is appended to the full name, so "dem.tif" becomes
                // "dem.tif.aux.xml". Other entries replace the extension. Only files that exist
                // are yielded, and the sequence is lazy.
                var a = s == ".aux.xml"
                    ? primaryFilePath + ".aux.xml"
                    : Path.ChangeExtension(primaryFilePath, s);
                if (File.Exists(a)) yield return a;
            }
        }
    }

    /// <summary>另存為新路徑；<paramref name="mode"/> 決定專案以外的檔案引用要「保留原路徑」還是「複製進新資料夾並改寫」。</summary>
    internal bool SaveAsTo(string newPath, Relocate mode)
    {
        // The target is normalized and its folder created before any copy writes into it.
        newPath = Path.GetFullPath(newPath);
        var newDir = Path.GetDirectoryName(newPath)!;
        Directory.CreateDirectory(newDir);
        var scratchpad = IsScratchpadMode && _activeScratchpad is not null;
        // The session folder is captured now because _activeScratchpad is cleared before the
        // folder is deleted.
        var oldPadDir = _activeScratchpad?.PadDirectory;
        var _tracked = _activeScratchpad?.TrackedExternalFiles; var tracked = _tracked is not null ? _tracked.ToList() : new List<string>();
        // 這輪由客戶端自家注入的 op（改寫引用）；存檔失敗就要一併撤回，別留半截
        var injected = new List<JsonObject>();
        // Counts file names for the status message, including ones that already existed at the
        // destination.
        var copiedFiles = new List<string>();
        var copiedFromScratchpad = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // 試作區原名 → 新資料夾中實際檔名
        // References are only relocated when the folder changes.
        if (!SameDir(newDir, ProjectDir))
            foreach (var (path, value) in ExternalRefs())
            {
                // Path.Combine returns a rooted value unchanged. So with ProjectDir "C:\p",
                // "data\a.shp" gives "C:\p\data\a.shp", while "D:\x\a.shp" stays "D:\x\a.shp".
                var source = Path.GetFullPath(Path.Combine(ProjectDir, value));
                var rooted = Path.IsPathRooted(value);
                // A rooted value still resolves from the new folder, so Keep leaves it as it is; a
                // scratchpad's rooted values are copied and renamed by its own pass below.
                if (rooted && (mode == Relocate.Keep || scratchpad)) continue;
                // A value with a ".." segment, such as "../shared/a.shp", cannot keep its relative
                // layout under the new folder, so it is never copied and is pinned by the op at
                // the end of the loop.
                var canRelocate = !value.Replace('\\', '/').Split('/').Contains("..", StringComparer.Ordinal);
                if (mode == Relocate.Copy && canRelocate)
                {
                    try
                    {
                        foreach (var file in new[] { source }.Concat(EnumerateCompanionSidecars(source)))
                        {
                            // The relative layout is kept, so a value such as "data/a.shp" lands
                            // at newDir/data/a.shp and the stored value stays valid. Files that
                            // already exist are not overwritten. A rooted value lands at newDir by
                            // its file name; another file already there makes the copy throw, so
                            // the value is pinned instead.
                            var rel = rooted ? Path.GetFileName(file) : Path.GetRelativePath(ProjectDir, file);
                            var dest = Path.Combine(newDir, rel);
                            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                            // A rooted file is copied unless the destination is the file itself; a
                            // relative file is copied only when nothing is already there.
                            if (rooted ? !SamePath(dest, file) : !File.Exists(dest)) File.Copy(file, dest);
                            copiedFiles.Add(rel);
                        }
                        // Once the file and its sidecars are copied, a relative value needs no
                        // rewrite op because it still resolves; a rooted value is rewritten to the
                        // copied file name. On an IO failure the loop falls through and rewrites
                        // the value to the absolute source instead.
                        if (rooted)
                        {
                            // The rewrite uses only the file name, so it is relative to the new
                            // folder and is not counted as pinned in the status message.
                            var copyOp = new JsonObject { ["op"] = "set", ["path"] = path, ["value"] = Path.GetFileName(source) };
                            _ops.Add(copyOp);
                            injected.Add(copyOp);
                        }
                        continue;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        SetStatus(ProjectFileText.CopyRefFailed(value, OsErrorText.Describe(ex)), Theme.Warning);
                    }
                }
                // Reached for relative values in Keep mode, ".." values and failed copies. The
                // value becomes the absolute source path, so it still resolves from the new
                // folder.
                var op = new JsonObject { ["op"] = "set", ["path"] = path, ["value"] = source };
                _ops.Add(op);
                injected.Add(op);
            }
        // 試作區以絕對路徑引用的檔案：複製到新資料夾（連同附屬檔），並把引用改寫為新檔名
        if (scratchpad && mode == Relocate.Copy)
        {
            foreach (var (path, value) in ScratchpadRootedExternalRefs())
            {
                try
                {
                    // A file referenced from several paths is copied once; later paths reuse the
                    // name recorded in copiedFromScratchpad.
                    if (!copiedFromScratchpad.TryGetValue(value, out var dest))
                    {
                        // A file already in the target folder is referenced by its file name and
                        // not copied.
                        if (SameDir(Path.GetDirectoryName(value)!, newDir)) dest = Path.GetFileName(value);
                        else
                        {
                            var baseName = Path.GetFileNameWithoutExtension(value); var ext = Path.GetExtension(value);
                            var stem = baseName; int n = 1;
                            // Picks a free name: if "dem.tif" exists there and is not the source,
                            // it tries "dem_1.tif", then "dem_2.tif", and so on.
                            while (File.Exists(Path.Combine(newDir, stem + ext)) && !string.Equals(Path.GetFullPath(Path.Combine(newDir, stem + ext)), value, StringComparison.OrdinalIgnoreCase))
                                stem = $"{baseName}_{n++}";
                            dest = stem + ext;
                            var copied = Path.Combine(newDir, dest);
                            if (!File.Exists(copied)) File.Copy(value, copied);
                            copiedFiles.Add(dest);
                            foreach (var sidecar in EnumerateCompanionSidecars(value))
                            {
                                var sidecarExt = sidecar.EndsWith(".aux.xml", StringComparison.OrdinalIgnoreCase) ? ".aux.xml" : Path.GetExtension(sidecar);
                                // Sidecars follow the chosen stem: with "dem_1.tif", a ".aux.xml"
                                // sidecar becomes "dem_1.tif.aux.xml", and any other sidecar
                                // becomes "dem_1" plus its own extension.
                                var sidecarDest = sidecar.EndsWith(".aux.xml", StringComparison.OrdinalIgnoreCase) ? dest + ".aux.xml" : stem + sidecarExt;
                                var copiedSidecar = Path.Combine(newDir, sidecarDest);
                                if (!File.Exists(copiedSidecar)) File.Copy(sidecar, copiedSidecar);
                                copiedFiles.Add(sidecarDest);
                            }
                        }
                        // The mapping is stored only after every copy succeeded, so after a
                        // failure the next path with the same value tries again.
                        copiedFromScratchpad[value] = dest;
                    }
                    // Every referencing path gets its own op, even when the file was copied for an
                    // earlier path.
                    var scratchpadOp = new JsonObject { ["op"] = "set", ["path"] = path, ["value"] = dest };
                    _ops.Add(scratchpadOp);
                    injected.Add(scratchpadOp);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // On failure no op is added for this path, so its value stays rooted; only a
                    // warning is shown.
                    SetStatus(ProjectFileText.CollectRefFailed(Path.GetFileName(value), OsErrorText.Describe(ex)), Theme.Warning);
                }
            }
            // 試作區追蹤的外部檔案：雖未被任何欄位引用，仍一併複製到新資料夾
            foreach (var relTrack in tracked.Where(File.Exists))
            {
                var trackedFile = Path.GetFullPath(relTrack);
                // Files already copied as referenced values, or already in the target folder, are
                // skipped.
                if (copiedFromScratchpad.ContainsKey(trackedFile) || SameDir(Path.GetDirectoryName(trackedFile)!, newDir)) continue;
                try
                {
                    var fn = Path.GetFileName(trackedFile);
                    var dst = Path.Combine(newDir, fn);
                    if (!File.Exists(dst))
                    {
                        File.Copy(trackedFile, dst); copiedFiles.Add(fn);
                        foreach (var tracked_sidecar in EnumerateCompanionSidecars(trackedFile))
                        {
                            var dstSidecar = Path.Combine(newDir, Path.GetFileName(tracked_sidecar));
                            if (!File.Exists(dstSidecar)) { File.Copy(tracked_sidecar, dstSidecar); copiedFiles.Add(Path.GetFileName(tracked_sidecar)); }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        // SaveProject writes the project including the ops injected above.
        if (!SaveProject(newPath))
        {
            foreach (var op in injected) _ops.Remove(op); // 寫到一半失敗：把這輪注入的 op 撤掉，下次存檔不會因此多帶出副本
            return false;
        }
        _templateSource = null; // 表格範本成品已存為正式專案
        // Scratchpad state is dropped only after a successful save, so a failed save leaves the
        // session usable.
        if (scratchpad)
        {
            _activeScratchpad = null;
            _scratchpadBannerSummaryText = null;
            SetScratchpadBanner(null);
            ScratchpadManager.DeleteSessionDirectory(oldPadDir);
        }
        ProjectName.Text = Path.GetFileNameWithoutExtension(newPath);
        AddRecent(newPath);
        RefreshRecent();
        if (scratchpad)
        {
            SetStatus(ProjectFileText.ScratchpadPromoted(newPath, copiedFiles.Count), Theme.Success);
        }
        else if (copiedFiles.Count > 0 || injected.Count > 0)
        {
            // The last count is the number of injected ops whose value is rooted, which means
            // references pinned to absolute paths. No status is set here when nothing was copied
            // or rewritten.
            SetStatus(ProjectFileText.SavedAsRelocated(newPath, copiedFiles.Count, injected.Count(op => Path.IsPathRooted(op["value"]!.GetValue<string>()))), Theme.Success);
        }
        RefreshWorkspace();
        return true;
    }

    // ---------- 檔案 ▸ 新增專案… ----------
    private void OnNewProject(object s, RoutedEventArgs e)
    {
        // The user may decline to leave a scratchpad, which cancels the new project.
        if (!ConfirmExitOrDiscardScratchpad(ProjectFileText.ActionNewProject)) return;
        var dlg = new NewProjectDialog(FindLocalizedExample) { Owner = this };
        // A cancelled dialog, or one that created no file, changes nothing.
        if (dlg.ShowDialog() != true || dlg.CreatedPath is null) return;
        try
        {
            // Loading, recording the recent entry and starting the run share one failure path.
            LoadProject(dlg.CreatedPath);
            AddRecent(dlg.CreatedPath);
            RefreshRecent();
            RunAsync(null); // 直接跑一次，立刻就有可看的結果
        }
        catch (Exception ex)
        {
            // Any exception lands here; the sync flag is reset and the localized OS error is shown
            // as a danger status.
            _syncingInputs = false;
            SetStatus(ProjectFileText.NewProjectOpenFailed(ProjectErrorText.Localize(OsErrorText.Describe(ex))), Theme.Danger);
        }
    }

    /// <summary>
    /// Each def holds the target path, an anchor prefix that decides placement, label, button text,
    /// tag, note and a fallback group. Defs are only added for sections present in fileJson.
    /// </summary>
    private static void AddRefActions(List<ParamItem> list, JsonNode? fileJson)
    {
        var defs = new List<(string RefPath, string Before, string Label, string ActionText, string Tag, string Note, string Group)>();
        if (NodeAt(fileJson, "outflow") is JsonObject)
            defs.Add(("outflow.horner_station", "outflow.horner", RefPickText.HornerActionLabel, RefPickText.ChooseStation, "pick-horner", RefPickText.HornerOutflowNote, "出流管制"));
        if (NodeAt(fileJson, "swc") is JsonObject)
        {
            defs.Add(("swc.rainfall.annual_rainfall_station", "swc.rainfall", RefPickText.RainActionLabel, RefPickText.ChooseStation, "pick-rainp", RefPickText.RainActionNote, "水土保持"));
            defs.Add(("swc.rainfall.horner_station", "swc.rainfall", RefPickText.HornerActionLabel, RefPickText.ChooseStation, "pick-horner", RefPickText.HornerSwcNote, "水土保持"));
        }
        if (NodeAt(fileJson, "swc.usle") is JsonArray usleArr)
        {
            for (int i = 0; i < usleArr.Count; i++)
            {
                // An element without a string "name" is labelled by its 1-based position, so the
                // third unnamed item shows "3".
                string nm = usleArr[i]?["name"] is JsonValue sn && sn.TryGetValue<string>(out var s) ? s : $"{i + 1}";
                defs.Add(($"swc.usle.{i}.rm", $"swc.usle.{i}.", RefPickText.RmActionLabel(nm), RefPickText.ChoosePlace, "pick-rm", RefPickText.RmActionNote, "水土保持 › USLE"));
                defs.Add(($"swc.usle.{i}.km", $"swc.usle.{i}.", RefPickText.KmActionLabel(nm), RefPickText.ChoosePlace, "pick-km", RefPickText.KmActionNote, "水土保持 › USLE"));
            }
        }
        // Ditch and wall actions need a non-empty array and anchor at element 0.
        if (NodeAt(fileJson, "swc.ditches") is JsonArray dArr && dArr.Count > 0)
            defs.Add(("swc.ditches.lining_ref", "swc.ditches.0.", RefPickText.DitchActionLabel, RefPickText.ChooseMaterial, "pick-mat-ditch", RefPickText.DitchActionNote, "水土保持 › 排水溝"));
        if (NodeAt(fileJson, "swc.walls") is JsonArray wArr && wArr.Count > 0)
            defs.Add(("swc.walls.material_ref", "swc.walls.0.", RefPickText.WallActionLabel, RefPickText.ChooseMaterial, "pick-mat-wall", RefPickText.WallActionNote, "水土保持 › 擋土牆"));
        if (NodeAt(fileJson, "swc.cost.items") is JsonArray cArr)
        {
            for (int i = 0; i < cArr.Count; i++)
            {
                string nm = cArr[i]?["name"] is JsonValue sn && sn.TryGetValue<string>(out var s) ? s : $"{i + 1}";
                defs.Add(($"swc.cost.items.{i}.quantity_from", $"swc.cost.items.{i}.", RefPickText.QtyActionLabel(nm), RefPickText.ChooseResult, "pick-qty", RefPickText.QtyActionNote, "水土保持 › 工程費"));
            }
        }
        foreach (var (p, before, label, act, tag, note, group) in defs)
        {
            // Each action is inserted before the first row whose path equals or starts with the
            // anchor, and takes that row's group. With no match (-1), it goes to the top with the
            // fallback group. Inserted rows match their own anchor, so defs sharing an anchor
            // appear in reverse order; for example, the Horner row lands above the rainfall row.
            int at = list.FindIndex(x => x.Path == before || x.Path.StartsWith(before));
            list.Insert(Math.Max(0, at), new ParamItem { Path = p, Kind = ParamKind.Action, Group = at >= 0 ? list[at].Group : group, Label = label, ActionText = act, ActionTag = tag, IsHeader = false, ElementIndex = -1, Note = note });
        }
    }
}
