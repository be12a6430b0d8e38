/*
 * Loads project files into the editor, asks before edits are thrown away, keeps timed autosave
 * backups and offers to restore them, and drives the editor's outline, caret, find and error-line
 * chrome along with the export and scratchpad buttons. LoadProject is the shared path: opening,
 * reloading and autosave recovery all pass through it and then start a run. "Unsaved" means
 * Editor.Text differs from _savedText, so every path that replaces the text also sets _savedText
 * or clears it on purpose. _syncingInputs is raised while the editor text and parameters are
 * swapped, and each catch block lowers it again because LoadProject can throw after raising it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace HydroStudio;

// Project load, open, discard confirmation, autosave and the editor's outline/caret chrome.
public partial class MainWindow
{
    /// <summary>
    /// Runs once, before the type is first used; RecentOverride is set only when the flag has a
    /// non-empty value, and a relative directory is resolved against the current directory.
    /// </summary>
    static MainWindow()
    {
        // --settings-dir D keeps settings.json and recent.json in D (App.xaml.cs skips the value
        // and leaves it to be read here).
        if (UserDataPaths.CommandLineValue("--settings-dir") is { Length: > 0 } dir)
            RecentOverride = Path.Combine(Path.GetFullPath(dir), "recent.json");
    }

    private readonly List<EditSnapshot> _undo = new();
    private readonly List<EditSnapshot> _redo = new();
    private string _lastEditKey = "";
    private DateTime _lastEditAt;

    /// <summary>The project text as last loaded or saved; the editor differs from it when unsaved.</summary>
    private string _savedText = "";
    /// <summary>Row info (line, value) of each parameter path in the project text.</summary>
    private Dictionary<string, ParamRowInfo> _paramRows = new();
    /// <summary>
    /// Compared with _inputRevision in RefreshExportUi; the starting value of -1 is paired there
    /// with a check that results exist.
    /// </summary>
    private long _resultRevision = -1;
    /// <summary>
    /// Holds a 1-based line set by JumpToEditorLine with isError true; -1 means no error line is
    /// marked.
    /// </summary>
    private int _editorErrorLine = -1;

    /// <summary>
    /// Read only when the autosave timer is first built, and clamped there to at least 10 seconds,
    /// so 5 gives a 10 s interval.
    /// </summary>
    private int _autosaveIntervalSeconds = 60;
    private DispatcherTimer? _autosaveTimerCore;
    /// <summary>
    /// Built lazily on first access; its interval is fixed at that moment, so later changes to
    /// _autosaveIntervalSeconds do not reach an existing timer.
    /// </summary>
    private DispatcherTimer _autosaveTimer => _autosaveTimerCore ??= NewAutosaveTimer();

    private DispatcherTimer NewAutosaveTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(10, _autosaveIntervalSeconds)) };
        // Each tick calls WriteAutosave, which itself returns early when there is nothing worth
        // saving.
        t.Tick += (_, _) => WriteAutosave();
        return t;
    }

    private DispatcherTimer? _debounceCore;
    /// <summary>Live mode: a short pause after the last change starts one recalculation.</summary>
    private DispatcherTimer _debounce => _debounceCore ??= NewDebounceTimer();

    private DispatcherTimer NewDebounceTimer()
    {
        // 800 ms after the timer is started, one tick fires.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        t.Tick += (_, _) =>
        {
            // Stopping inside the tick makes each Start fire once, so a burst of edits ends in a
            // single recalculation.
            t.Stop();
            // Whitespace-only editor text starts no run; the returned task is discarded, so
            // RunAsync reports its own failures.
            if (!string.IsNullOrWhiteSpace(Editor.Text)) _ = RunAsync(null);
        };
        return t;
    }

    private void ClearResults()
    {
        _results = null;
        // The envelope is disposed before its reference is dropped.
        _envelope?.Dispose();
        _envelope = null;
        _resultTime = null;
    }

    /// <summary>
    /// Reads a project into the editor. Files that are not UTF-8 may be read as Big5 after asking.
    /// Throws on IO errors; callers report them.
    /// </summary>
    internal void LoadProject(string path)
    {
        // A full path keeps _projectPath in the same form that OnOpen compares against.
        path = Path.GetFullPath(path);
        // When the bytes are not valid UTF-8, text is "" here and notUtf8 is set.
        var text = ReadProjectText(File.ReadAllBytes(path), out var notUtf8);
        string? note = null;
        if (notUtf8)
        {
            // Without a user to ask, a non-UTF-8 file is refused outright; any answer but Yes
            // refuses it too, and the early return leaves the current project untouched.
            if (!ShouldAskUser || UiMessageBox.Show(this, MwProjectText.Big5Prompt, Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                SetStatus(MwProjectText.NotUtf8NotOpened(Path.GetFileName(path)), Theme.Danger);
                return;
            }
            // The file is read a second time and decoded as Big5.
            text = ReadBig5(File.ReadAllBytes(path));
            note = MwProjectText.Big5ReadNote;
        }

        // The reset happens only after decoding succeeded, so a refused file changes none of this
        // state.
        _projectGen++;
        _rerun = false;
        _syncingInputs = true;
        _projectPath = path;
        _templateSource = null;
        _lastOutDir = null;
        _lastRunFailed = false;
        ClearResults();
        _ops.Clear();
        _allParams.Clear();
        _paramRows.Clear();
        Editor.Text = text;
        // Setting _savedText to the loaded text makes ConfirmDiscard see no unsaved edits right
        // after a load.
        _savedText = text;
        RebuildParams(null);
        _syncingInputs = false;
        // Undo history is reset only once the new text and parameters are in place.
        ResetUndo();
        SyncScratchpadStateWithLoadedProject();
        Scene.RestoreImportedBimModels(LoadProjectBimCapsuleCache(path));

        // Drops any label set through SetProjectNameLabel or SetProjectPathLabel (as restoring an
        // untitled backup does), so the file name and path written below are what shows.
        _projectNameLabel = null;
        _projectPathLabel = null;
        ProjectName.Text = Path.GetFileNameWithoutExtension(path);
        ProjectPath.Text = path;
        WelcomeCard.Visibility = Visibility.Collapsed;
        RefreshEditorOutline();
        SetStatus(note == null ? MwProjectText.Opened : MwProjectText.OpenedWithNote(note), Theme.Success);
        RefreshWorkspace();
    }

    /// <summary>
    /// Decodes UTF-8 (a byte-order mark is dropped). Invalid UTF-8 sets notUtf8 and returns "".
    /// </summary>
    internal static string ReadProjectText(byte[] bytes, out bool notUtf8)
    {
        notUtf8 = false;
        try
        {
            // The second argument makes invalid bytes throw DecoderFallbackException instead of
            // turning into replacement characters; an empty file gives "" with notUtf8 false.
            var text = new UTF8Encoding(false, true).GetString(bytes);
            // A file starting with the bytes EF BB BF decodes to a leading U+FEFF, which is cut
            // off here.
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }
        catch (DecoderFallbackException)
        {
            notUtf8 = true;
            return "";
        }
    }

    internal static string ReadBig5(byte[] bytes)
    {
        // On .NET the code page encodings, including 950 (Big5), are only available after this
        // provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(950).GetString(bytes);
    }

    /// <summary>
    /// Asks before an action throws away parameter overrides, structural changes or unsaved edits.
    /// True when there is nothing to lose, nobody to ask, or the user agrees.
    /// </summary>
    private bool ConfirmDiscard(string action)
    {
        // E.g. 2 changed parameters, 0 structural ops and unsaved text give a prompt that names
        // those counts; with all three empty there is no prompt.
        int overrides = _allParams.Count(p => p.IsChanged);
        int structural = _ops.Count;
        bool unsaved = Editor.Text != _savedText;
        if (!ShouldAskUser || (overrides == 0 && structural == 0 && !unsaved)) return true;
        var ok = UiMessageBox.Show(this, MwProjectText.DiscardConfirm(overrides, structural, unsaved, action), Title,
                                   MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        // Agreeing also deletes the autosave backup, so the discarded work is not offered back at
        // the next start.
        if (ok) ClearAutosave();
        return ok;
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        if (!ConfirmExitOrDiscardScratchpad(MwProjectText.ActionOpenOther)) return;
        var dlg = new OpenFileDialog { Filter = MwProjectText.OpenFilter };
        if (UiFileDialogs.Show(dlg, this) != true) return;
        try
        {
            LoadProject(dlg.FileName);
            // LoadProject returns without throwing when the user declines Big5, leaving the
            // previous path in place; this check catches that case and skips the recent list and
            // the run.
            if (_projectPath == null || !string.Equals(_projectPath, Path.GetFullPath(dlg.FileName), StringComparison.OrdinalIgnoreCase))
                return;
            AddRecent(_projectPath);
            RefreshRecent();
            _ = RunAsync(null);
        }
        catch (Exception ex)
        {
            // LoadProject may throw after raising _syncingInputs, so the flag is lowered here.
            _syncingInputs = false;
            SetStatus(MwProjectText.OpenFailed(ProjectErrorText.Localize(OsErrorText.Describe(ex))), Theme.Danger);
        }
    }

    private void OnReloadProject(object sender, RoutedEventArgs e)
    {
        // Reload asks through ConfirmDiscard alone, using the same action text as opening another
        // project.
        if (_projectPath == null || !ConfirmDiscard(MwProjectText.ActionOpenOther)) return;
        try
        {
            LoadProject(_projectPath);
            _ = RunAsync(null);
        }
        catch (Exception ex)
        {
            _syncingInputs = false;
            SetStatus(MwProjectText.OpenFailed(ProjectErrorText.Localize(OsErrorText.Describe(ex))), Theme.Danger);
        }
    }

    private void OnOpenProjectFolder(object sender, RoutedEventArgs e)
    {
        if (_projectPath != null) OpenFolder(ProjectDir);
    }

    private void OpenFolder(string dir)
    {
        try
        {
            // UseShellExecute lets the shell open the folder path in its default viewer.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetStatus(OsErrorText.Describe(ex), Theme.Danger);
        }
    }

    // ---------- autosave ----------

    /// <summary>One backup per project path (or one for an untitled project).</summary>
    internal static string AutosaveFile(string? projectPath)
    {
        // The key is the first 16 hex characters of a SHA-256 hash of the lower-cased path, so
        // "C:\P\a.toml" and "c:\p\A.TOML" share one backup file, and every untitled project shares
        // "untitled".
        var key = projectPath == null ? "untitled"
            : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(projectPath.ToLowerInvariant())))[..16];
        return UserDataPaths.Roaming(Path.Combine("autosave", key + ".json"));
    }

    private void WriteAutosave()
    {
        // Nothing is written during a run, without pending changes, or when the editor is blank.
        if (_running || !HasPendingChanges || string.IsNullOrWhiteSpace(Editor.Text)) return;
        // The timestamp uses the round-trip ISO 8601 format of local time; ops are stored only
        // when any are pending.
        var payload = new AutosavePayload(_projectPath, DateTime.Now.ToString("o"), Editor.Text,
                                          _ops.Count > 0 ? OpsArray(_ops).ToJsonString() : null);
        try
        {
            var file = AutosaveFile(_projectPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(payload));
            // Only a successful write clears the explicitly-cleared flag; IO and permission errors
            // are swallowed so a timer tick never throws.
            _autosaveExplicitlyCleared = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort */ }
    }

    private void ClearAutosave()
    {
        // The flag is set before the delete, so it holds even when the delete fails.
        _autosaveExplicitlyCleared = true;
        try
        {
            var file = AutosaveFile(_projectPath);
            if (File.Exists(file)) File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Newest readable backup in the autosave folder, or null.</summary>
    internal static (string File, AutosavePayload Payload)? FindAutosave()
    {
        var dir = UserDataPaths.Roaming("autosave");
        if (!Directory.Exists(dir)) return null;
        // Newest first by last write time; the first file that parses with non-empty project text
        // wins, whichever project it belongs to, and unreadable or malformed files are skipped.
        foreach (var f in new DirectoryInfo(dir).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc))
        {
            try
            {
                if (JsonSerializer.Deserialize<AutosavePayload>(File.ReadAllText(f.FullName)) is { ProjectText.Length: > 0 } p)
                    return (f.FullName, p);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return null;
    }

    /// <summary>Offers the newest backup left by a session that ended without saving.</summary>
    internal void OfferAutosaveRecovery()
    {
        // Nothing is offered in unattended test mode, without a user to ask, or when no usable
        // backup exists.
        if (!ShouldAskUser || IsUnattendedTestMode || FindAutosave() is not { } found) return;
        var (file, p) = found;
        var label = p.OriginalPath != null ? Path.GetFileNameWithoutExtension(p.OriginalPath) : AutosaveText.UntitledProject;
        if (UiMessageBox.Show(this, AutosaveText.BackupFound(label, p.SavedAtIso), Title,
                              MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // Declining deletes the backup so it is not offered again.
            try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return;
        }
        try
        {
            // Loading the original first restores its path, saved text and labels; the backup text
            // then replaces the editor contents.
            if (p.OriginalPath != null && File.Exists(p.OriginalPath)) LoadProject(p.OriginalPath);
            _syncingInputs = true;
            try
            {
                Editor.Text = p.ProjectText;
                _ops.Clear();
                // The stored ops are parsed back into a fresh list; entries that are not JSON
                // objects are skipped.
                if (p.UnmergedOps != null && System.Text.Json.Nodes.JsonNode.Parse(p.UnmergedOps) is System.Text.Json.Nodes.JsonArray ops)
                    foreach (var o in ops.OfType<System.Text.Json.Nodes.JsonObject>()) _ops.Add((System.Text.Json.Nodes.JsonObject)o.DeepClone());
                RebuildParams(null);
            }
            finally { _syncingInputs = false; }
            // With no original file the project becomes untitled and _savedText becomes "", so the
            // restored text counts as unsaved.
            if (p.OriginalPath == null || !File.Exists(p.OriginalPath))
            {
                _projectPath = null;
                _savedText = "";
                SetProjectNameLabel(() => AutosaveText.RestoredUntitledName);
                SetProjectPathLabel(() => AutosaveText.RestoredUntitledPath);
            }
            WelcomeCard.Visibility = Visibility.Collapsed;
            ResetUndo();
            // The restored text is marked as changed input once undo history has been reset.
            MarkInputsChanged();
            SetStatus(AutosaveText.WorkRestored, Theme.Success);
        }
        catch (Exception ex)
        {
            _syncingInputs = false;
            SetStatus(MwProjectText.OpenFailed(ProjectErrorText.Localize(OsErrorText.Describe(ex))), Theme.Danger);
        }
    }

    // ---------- project-file values ----------

    /// <summary>The string a JSON value holds, or null for a missing or non-string node.</summary>
    private static string? NodeText(System.Text.Json.Nodes.JsonNode? node)
        => node is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// One line without &lt;&gt;|"*? characters, a dot, then an extension of a letter plus 1 to 5
    /// letters or digits: "dem.tif" and "notes.v1" match, "a.b" does not.
    /// </summary>
    private static readonly Regex FileLike = new(@"^[^\r\n<>|""*?]+\.[A-Za-z][A-Za-z0-9]{1,5}$", RegexOptions.Compiled);

    /// <summary>A one-line string ending in a file extension, such as "dem.tif" or "Input/a.shp".</summary>
    internal static bool LooksLikeFilePath(string s) => s.Length is > 2 and < 260 && FileLike.IsMatch(s.Trim());

    /// <summary>Full paths compared case-insensitively, ignoring a trailing separator.</summary>
    internal static bool SamePath(string a, string b) => SameDir(a, b);

    // ---------- editor chrome: outline, caret, error line ----------

    private static readonly Regex TomlHeader = new(@"^\s*(\[\[?[^\]]+\]\]?)", RegexOptions.Compiled);
    private static readonly Regex TomlErrorLine = new(@"(?:line|行|第)\s*(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Section headers of a TOML text with their 1-based line numbers.</summary>
    internal static List<(int Line, string Header)> TomlOutline(string text)
    {
        var list = new List<(int, string)>();
        // Splitting on '\n' leaves a trailing '\r' on CRLF lines; the header pattern is anchored
        // at the line start, and i + 1 is the 1-based line number.
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var m = TomlHeader.Match(lines[i]);
            if (m.Success) list.Add((i + 1, m.Groups[1].Value));
        }
        return list;
    }

    /// <summary>The first line number a TOML/core error message names, if any.</summary>
    internal static bool TryExtractTomlErrorLine(string? message, out int line)
    {
        line = 0;
        // A null message yields an unsuccessful match; a parsed 0 is rejected as well.
        var m = message == null ? Match.Empty : TomlErrorLine.Match(message);
        return m.Success && int.TryParse(m.Groups[1].Value, out line) && line > 0;
    }

    private void RefreshEditorOutline()
    {
        if (EditorOutline == null || Editor == null) return;
        // While the outline list is replaced, OnEditorOutlineSelected sees this flag and does not
        // jump.
        _updatingOutline = true;
        try
        {
            var items = TomlOutline(Editor.Text);
            // Each item's Tag carries its 1-based line, which OnEditorOutlineSelected reads back.
            EditorOutline.ItemsSource = items.Select(i => new ListBoxItem { Content = i.Header, Tag = i.Line }).ToList();
            EditorOutlineHeader.Text = EditorText.OutlineHeader(items.Count);
        }
        finally { _updatingOutline = false; }
    }

    private void UpdateEditorCaretAndOutline()
    {
        if (EditorCaretText == null || Editor == null) return;
        int idx = Editor.CaretIndex;
        int line = Editor.GetLineIndexFromCharacterIndex(idx);
        // The column is counted from the start of the caret's line; a line index of -1 gives
        // column 0, and the text shows both 1-based with at least one line.
        int col = line >= 0 ? idx - Editor.GetCharacterIndexFromLineIndex(line) : 0;
        EditorCaretText.Text = EditorText.CaretInfo(Math.Max(0, line) + 1, col + 1, Math.Max(1, Editor.LineCount));
        EditorBackdrop.CaretLine = EditorLineNumbers.CaretLine = Math.Max(0, line) + 1;
        EditorBackdrop.ErrorLine = EditorLineNumbers.ErrorLine = _editorErrorLine;
        RefreshEditorVisuals();
    }

    private void RefreshEditorChromeTexts()
    {
        RefreshEditorOutline();
        UpdateEditorCaretAndOutline();
        OnEditorFind(this, new RoutedEventArgs());
    }

    private void OnEditorSelectionChanged(object sender, RoutedEventArgs e) => UpdateEditorCaretAndOutline();

    private void OnEditorOutlineSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingOutline || EditorOutline.SelectedItem is not ListBoxItem { Tag: int line }) return;
        JumpToEditorLine(line, false);
    }

    /// <summary>Shows the editor page with the caret on a 1-based line; an error line is remembered.</summary>
    private void JumpToEditorLine(int line, bool isError)
    {
        ShowPage(8);
        int ix = Math.Clamp(line - 1, 0, Math.Max(0, Editor.LineCount - 1));
        int at = Editor.GetCharacterIndexFromLineIndex(ix);
        if (at < 0) return;
        Editor.Focus();
        // Selects the line's length minus one character, never a negative length.
        Editor.Select(at, Math.Max(0, Editor.GetLineLength(ix) - 1));
        Editor.ScrollToLine(ix);
        // The error line is stored as given, 1-based and unclamped.
        if (isError) _editorErrorLine = line;
        UpdateEditorCaretAndOutline();
    }

    private void OnEditorFind(object sender, RoutedEventArgs e)
    {
        if (EditorFindBox == null || EditorFindCount == null || Editor == null) return;
        var q = EditorFindBox.Text;
        // The backdrop receives the query, even an empty one, so stale highlights are dropped.
        EditorBackdrop.HighlightQuery = q; EditorBackdrop.InvalidateVisual();
        if (string.IsNullOrEmpty(q)) { EditorFindCount.Text = ""; return; }
        int count = 0, first = -1;
        // Case-insensitive matches are counted without overlap: "aa" in "aaaa" counts 2.
        for (int i = Editor.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase); i >= 0;
             i = Editor.Text.IndexOf(q, i + q.Length, StringComparison.OrdinalIgnoreCase))
        {
            if (first < 0) first = i;
            count++;
        }
        EditorFindCount.Text = count == 0 ? EditorText.FindNoMatch : EditorText.FindCount(count);
        // The first match is selected only when the find box raised the event;
        // RefreshEditorChromeTexts passes the window, so there only the count refreshes.
        if (first >= 0 && sender is TextBox) { Editor.Select(first, q.Length); Editor.ScrollToLine(Editor.GetLineIndexFromCharacterIndex(first)); }
    }

    /// <summary>Ctrl+F (FindInEditorCommand): the editor page with its search box focused.</summary>
    private void OnFindInEditor(object sender, RoutedEventArgs e)
    {
        ShowPage(8);
        EditorFindBox.Focus();
        EditorFindBox.SelectAll();
    }

    // ---------- menu entries, export and scratchpad chrome ----------

    private DispatcherTimer? _timerCore;
    /// <summary>3D animation playback timer (PlayButton); stopped when the window closes.</summary>
    private DispatcherTimer _timer => _timerCore ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

    /// <summary>
    /// Export chrome: the export button's tip tells whether the results on screen are exported as
    /// they are or recalculated first; a failed export shows its panel until the next run.
    /// </summary>
    private void RefreshExportUi()
    {
        // On-screen results are reused only when they exist, were not a fast run, and belong to
        // the current input revision.
        bool reusable = _results.HasValue && !_resultFast && _resultRevision == _inputRevision;
        ExportButton.ToolTip = !_results.HasValue ? ExportText.ReadyAfterRun
            : reusable ? ExportText.ReadyFull + "\n" + ExportText.DetailUsesCurrent
            : ExportText.RecalcBeforeExport + "\n" + ExportText.DetailFullExport;
        // The issue panel shows only while an export error is recorded and results exist.
        bool failed = _exportError != null && _results.HasValue;
        ExportIssuePanel.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        ExportIssueTitle.Text = ExportText.IncompleteTitle;
        ExportIssueDetail.Text = ExportText.IncompleteDetail + (failed ? "\n" + _exportError : "");
        // Retry needs a remembered write directory and no run in progress.
        ExportRetryButton.IsEnabled = _retryWriteDir != null && !_running;
    }

    private void RefreshAdvancedExportButtonTexts()
    {
        foreach (var (b, text, tip) in new[]
                 {
                     (_html3dFilesButton, ExportText.Html3dButton, ExportText.Html3dTip),
                     (_procFilesButton, ExportText.ProcPackButton, ExportText.ProcPackTip),
                     (_html3dReportButton, ExportText.Report3dButton, ExportText.Report3dTip),
                     (_procReportButton, ExportText.ReportProcButton, ExportText.ReportProcTip),
                 })
        {
            // Buttons not yet built are skipped.
            if (b == null) continue;
            b.Content = text;
            b.ToolTip = tip;
        }
    }

    /// <summary>The top bar's quick-scratchpad button: built once, shown while the bar is wide and no scratchpad is open.</summary>
    internal void UpdateTopScratchpadButtonVisibility()
    {
        if (TopBar == null) return;
        // The button is built on first call and inserted right after ExamplesButton; if
        // ExamplesButton is not in the bar, IndexOf gives -1 and the button goes first.
        if (_topQuickScratchpadButton == null)
        {
            _topQuickScratchpadButton = new Button { Content = ScratchpadText.TopButton, ToolTip = ScratchpadText.TopButtonTip, Margin = new Thickness(2) };
            _topQuickScratchpadButton.Click += OnOpenScratchpadCardMenu;
            TopBar.Children.Insert(TopBar.Children.IndexOf(ExamplesButton) + 1, _topQuickScratchpadButton);
        }
        // ActualWidth is 0 before the first layout, so the set Width stands in; the button shows
        // from 1260 wide up, and only while no scratchpad is open.
        double w = ActualWidth > 0 ? ActualWidth : Width;
        _topQuickScratchpadButton.Visibility = w >= 1260d && _activeScratchpad == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The welcome card's quick-scratchpad section, above the recent projects: title, description,
    /// one button per quick card and the browse button. A rebuild replaces the earlier section.
    /// </summary>
    private void BuildWelcomeScratchpadSection()
    {
        // The section lives in RecentCard's parent panel; an earlier section is found through its
        // title's parent and removed, so a rebuild never stacks two.
        if (RecentCard?.Parent is not Panel host) return;
        if (_welcomeScratchpadTitle?.Parent is Panel old) host.Children.Remove(old);
        var section = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        _welcomeScratchpadTitle = new TextBlock { Text = ScratchpadText.WelcomeTitle, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _welcomeScratchpadDesc = new TextBlock { Text = ScratchpadText.WelcomeDescription, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) };
        _welcomeScratchpadDesc.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var cards = new WrapPanel();
        foreach (var card in ScratchpadManager.QuickCards)
        {
            var kind = card.Kind;
            var b = new Button { Content = card.Title + "\n" + ScratchpadText.CardOpen(card.BadgeText), ToolTip = card.Subtitle, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 4, 10, 4) };
            // Each button's handler starts the kind of the card it was built for.
            b.Click += (_, _) => StartScratchpadCard(kind);
            cards.Children.Add(b);
        }
        _welcomeScratchpadBrowse = new Button { Content = ScratchpadText.WelcomeBrowseButton, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 4, 10, 4) };
        _welcomeScratchpadBrowse.Click += OnBrowseDropFilesForScratchpad;
        foreach (var child in new UIElement[] { _welcomeScratchpadTitle, _welcomeScratchpadDesc, cards, _welcomeScratchpadBrowse })
            section.Children.Add(child);
        // Inserting at RecentCard's index puts the section directly above the recent projects.
        host.Children.Insert(host.Children.IndexOf(RecentCard), section);
    }

    /// <summary>After a language switch: the quick-scratchpad button and, while a scratchpad is open, its banner.</summary>
    private void RefreshScratchpadChromeTexts()
    {
        // The rebuild replaces the earlier welcome section with one in the current language.
        BuildWelcomeScratchpadSection();
        if (_topQuickScratchpadButton != null)
        {
            _topQuickScratchpadButton.Content = ScratchpadText.TopButton;
            _topQuickScratchpadButton.ToolTip = ScratchpadText.TopButtonTip;
        }
        if (_activeScratchpad != null && _scratchpadBannerSummaryText != null)
        {
            // The banner is rebuilt only while a scratchpad is open and its summary text exists.
            SetScratchpadBanner(BuildScratchpadBannerElement());
            UpdateScratchpadBannerSummary();
        }
    }
}
