/*
 * Wires the results pages to plain diagnostics, scenario pinning, report text and two startup
 * self-tests. A diagnostic card is located both ways: matching parameter items are jumped to and
 * flashed, the card's source check row is selected, and the map or section page zooms to the spot.
 * The scenario pin board and tornado panel are built with provider callbacks that read the current
 * results, checks and working JSON when they are invoked, then placed into the overview and
 * scenarios pages. A scenario comparison section is saved as a project parameter and kept at the
 * end of the report, and is re-appended after a results refresh if a reload dropped it.
 * Environment variables start a privacy or tactical 3D suite when the window loads; the suite
 * writes reports and exits the process with a status code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
        /// <summary>Parameter paths flashed by the last bidirectional locate (the self-test reads them).</summary>
        internal List<string> LastFlashedParamPaths { get; } = new();

        /// <summary>The scenario comparison section last inserted into the report; re-appended after a report reload.</summary>
        private string? _appendedScenarioReportMd;

        /// <summary>雙向錯誤定位（白話 Diag Panel → 參數表 + GIS/剖面圖地標）。</summary>
        internal void ExecuteBidirectionalErrorLocate(PlainDiagnosticCard card)
        {
            // Cleared first so the list reflects only this call, even when nothing matches.
            LastFlashedParamPaths.Clear();
            var matched = new List<ParamItem>();
            foreach (var targetPath in card.TargetPaths)
            {
                if (string.IsNullOrWhiteSpace(targetPath)) continue;
                // A parameter matches when its path equals the target, lies under it (target "a.b"
                // matches "a.b.c"), or contains it (target "a.b.c" matches "a.b"), ignoring case;
                // the appended dot keeps "a.b" from matching "a.bc".
                var direct = _allParams.Where(p => string.Equals(p.Path, targetPath, StringComparison.OrdinalIgnoreCase)
                                                 || p.Path.StartsWith(targetPath + ".", StringComparison.OrdinalIgnoreCase)
                                                 || targetPath.StartsWith(p.Path + ".", StringComparison.OrdinalIgnoreCase))
                                 .ToList();
                matched.AddRange(direct);
            }
            // Fallback: take the last segment of the first target path ("network.pipe.diameter"
            // gives "diameter") and accept up to four parameters whose path contains it anywhere.
            if (matched.Count == 0 && card.TargetPaths.Count > 0)
            {
                string keyHint = card.TargetPaths[0].Split('.').Last();
                matched.AddRange(_allParams.Where(p => p.Path.Contains(keyHint, StringComparison.OrdinalIgnoreCase)).Take(4));
            }
            // Last resort: the first parameter, so the locate still moves somewhere whenever any
            // parameter exists.
            if (matched.Count == 0 && _allParams.Count > 0)
            {
                matched.Add(_allParams[0]);
            }
            // Overlapping targets can add the same item twice; Distinct keeps first-seen order, so
            // the first match stays the jump target, and at most six are flashed.
            matched = matched.Distinct().Take(6).ToList();

            if (matched.Count > 0)
            {
                ClearSelection();
                JumpToParam(matched[0]);
                FlashParams(matched);
                LastFlashedParamPaths.AddRange(matched.Select(p => p.Path));
            }
            else if (card.TargetPaths.Count > 0)
            {
                // 白話診斷的 targetPath 沒對到參數面板項目時，改用參數編輯器原生
                // Select + ScrollToLine 定位，而不是只改狀態列文字。
                LastFlashedParamPaths.AddRange(card.TargetPaths.Where(x => !string.IsNullOrWhiteSpace(x)));
                // Reached only when no parameters are loaded, since the fallback above otherwise
                // guarantees a match; the editor text is searched instead for the last segment of
                // the first target path.
                string keyHint = card.TargetPaths[0].Split('.').Last();
                // Case-insensitive search for the first occurrence; when there is none, the editor
                // selection is left as it is.
                int idx = Editor.Text.IndexOf(keyHint, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0) { Editor.Select(idx, keyHint.Length); Editor.ScrollToLine(Editor.GetLineIndexFromCharacterIndex(idx)); }
            }

            // The checks list is synced regardless of whether any parameter matched.
            if (card.SourceCheckRow != null) LocateCheck(card.SourceCheckRow);

            // 依 CanvasTarget／目標路徑跳轉 GIS 地圖 / 剖面圖。
            string ct = (card.CanvasTarget ?? "").ToLowerInvariant();
            // All target paths are joined into one lowercase string, so a keyword in any of them
            // counts.
            string cat = string.Join(" ", card.TargetPaths).ToLowerInvariant();
            // The map page is chosen when CanvasTarget starts with "map:" or any path mentions
            // flood2d, network, outflow or sewer; for example a null CanvasTarget with path
            // "channel.wall" goes to the section page.
            bool mapHit = ct.StartsWith("map:") || cat.Contains("flood2d") || cat.Contains("network") || cat.Contains("outflow") || cat.Contains("sewer");
            if (mapHit)
            {
                ShowPage(2);
                // With a focus point the map zooms straight to it; otherwise it searches by the
                // check's subject, or by the location text when there is no check row.
                if (card.WorldFocusPoint is { } fp) Map.SmoothZoomAndRedPulse(fp, card.LocationAndMember, 55d);
                else Map.TrySmoothZoomAndRedPulseByKeyword(card.SourceCheckRow?.Subject ?? card.LocationAndMember, card.LocationAndMember);
            }
            else
            {
                ShowPage(3);
                Section.SmoothZoomAndRedPulse(card.WorldFocusPoint, card.LocationAndMember);
            }
            // The count reported is the number of flashed parameters, which is zero when only the
            // editor fallback ran.
            SetStatus(ResultPagesText.LocatedBothWays(card.LocationAndMember, matched.Count), Theme.Danger);
        }

        /// <summary>Selects the check's row in the checks list and scrolls it into view; the page stays as it is.</summary>
        internal void LocateCheck(CheckRow row)
        {
            // Selecting before scrolling leaves the list showing the highlighted row.
            CheckList.SelectedItem = row;
            CheckList.ScrollIntoView(row);
        }

        /// <summary>
        /// Creates new panel instances and inserts them into the pages on each call, so it is meant
        /// to run once per window.
        /// </summary>
        private void MountEngine8ScenarioPinAndTornadoPanels()
        {
            _scenarioPinBoard = new ScenarioPinDecisionBoard();
            // Evaluated when a pin is taken, so the snapshot reflects the results, checks and
            // working JSON at that moment rather than at mount time.
            _scenarioPinBoard.SnapshotSourceProvider += () => (_results, _checks, WorkingJson());
            _scenarioPinBoard.InsertReportSectionRequested += AppendScenarioTableToReport;

            _tornadoPanel = new TornadoSensitivityPanel();
            _tornadoPanel.ProjectContextProvider += () =>
            {
                // Rebuilds the working document by applying the pending ops to the editor text; if
                // that yields nothing, the raw editor text is used.
                TryEdit(Editor.Text, OpsArray(_ops), out string? w, out _);
                string workingBase = string.IsNullOrEmpty(w) ? Editor.Text : w;
                var valueOverrides = new JsonObject();
                foreach (var (k, val, del) in CollectOverrides(true))
                {
                    // Only set values are passed on, so deletions and nulls are skipped; DeepClone
                    // is needed because a JsonNode can belong to only one parent.
                    if (!del && val is not null) valueOverrides[k] = val.DeepClone();
                }
                return (workingBase, ProjectDir, valueOverrides, _allParams, WorkingJson());
            };

            // The pin bar is built only when the overview content is a StackPanel; otherwise the
            // pin and compare button fields stay unset.
            if (PageOverview?.Content is System.Windows.Controls.StackPanel overviewStack)
            {
                var pinBar = new Border
                {
                    CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 8, 0, 10)
                };
                // Resource references rather than fixed brushes, so a theme change restyles the
                // bar.
                pinBar.SetResourceReference(Border.BackgroundProperty, "Surface");
                pinBar.SetResourceReference(Border.BorderBrushProperty, "Line");
                var wrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                var pinBtn = new Button
                {
                    Content = ResultPagesText.PinButton, FontWeight = FontWeights.SemiBold,
                    Padding = new Thickness(11, 4, 11, 4), Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand
                };
                _overviewPinBadge = new System.Windows.Controls.TextBlock
                {
                    Text = ResultPagesText.PinBadgeEmpty, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                _overviewPinBadge.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
                var compareBtn = new Button
                {
                    Content = ResultPagesText.OpenCompareButton, Padding = new Thickness(10, 4, 10, 4), Cursor = System.Windows.Input.Cursors.Hand
                };
                pinBtn.Click += (_, _) =>
                {
                    // The badge text is stored as a delegate over the captured count and snapshot
                    // fields, so it can be regenerated later from the same values.
                    var snap = _scenarioPinBoard.PinCurrentFromProvider(null);
                    var pinnedCount = _scenarioPinBoard.PinnedSnapshots.Count;
                    _overviewPinBadgeLabel = () => ResultPagesText.PinBadge(pinnedCount, snap.SlotLabel, snap.CustomName, snap.CostTwd, snap.LifecycleCarbonTonCo2e);
                    _overviewPinBadge.Text = _overviewPinBadgeLabel();
                    SetStatus(ResultPagesText.Pinned(snap.SlotLabel, snap.CustomName), Theme.Success);
                };
                _overviewPinButton = pinBtn;
                _overviewCompareButton = compareBtn;
                // Page 6 is where the comparison board is opened.
                compareBtn.Click += (_, _) => ShowPage(6);
                wrap.Children.Add(pinBtn);
                wrap.Children.Add(_overviewPinBadge);
                wrap.Children.Add(compareBtn);
                pinBar.Child = wrap;
                // PinBar 緊接在 KpiPanel 之後；找不到 KpiPanel 時插在最前面。
                int kpiIdx = overviewStack.Children.IndexOf(KpiPanel);
                // IndexOf returns -1 when KpiPanel is not a child of this stack, which sends the
                // bar to the top.
                overviewStack.Children.Insert(kpiIdx >= 0 ? kpiIdx + 1 : 0, pinBar);
            }

            if (PageScenarios?.Content is System.Windows.Controls.StackPanel scenarioStack)
            {
                // Pin board goes first on the scenarios page and the tornado panel goes last.
                scenarioStack.Children.Insert(0, _scenarioPinBoard);
                scenarioStack.Children.Add(_tornadoPanel);
            }
        }

        /// <summary>把多方案比選 Markdown 節段寫入專案參數，並附加（或替換）到報告末尾。</summary>
        internal void AppendScenarioTableToReport(string sectionMarkdown)
        {
            // Blank input changes nothing: no parameter is written and the report is left alone.
            if (string.IsNullOrWhiteSpace(sectionMarkdown)) return;
            _appendedScenarioReportMd = sectionMarkdown.Trim();
            // The batch groups the parameter write into one undo step.
            using (BatchEdit(UndoText.InsertScenarioTable))
            {
                // 持久化進參數檔（方便下次開啟時報告自動帶入比選節）
                var commitEdit = new JsonObject { ["op"] = "set", ["path"] = "project.scenario_comparison_markdown",
                    ["value"] = _appendedScenarioReportMd };
                // The new op is trial-applied on top of all pending ops; only on success is it
                // kept and recorded, but the report below is updated either way.
                if (TryEdit(Editor.Text, OpsArray(_ops.Append(commitEdit)), out _, out _))
                {
                    _ops.Add(commitEdit);
                    RecordEdit(UndoText.WriteScenarioNote, "op:project.scenario_comparison_markdown");
                }
            }
            // 構建新報告內容：保留現有報告正文，只把比選節附加（或替換）到末尾
            string baseReport = _rawReportMarkdown ?? "";
            const string header = "## 多方案工程經濟與減碳綜合比選表";
            // Everything from the first occurrence of the comparison header onward is cut, so a
            // repeated insert replaces the earlier section instead of stacking a second copy.
            int headerIdx = baseReport.IndexOf(header, StringComparison.Ordinal);
            if (headerIdx >= 0) baseReport = baseReport.Substring(0, headerIdx).TrimEnd();
            // An empty report gets a document title before the section; otherwise the section
            // follows the kept text after one blank line.
            string combined = string.IsNullOrWhiteSpace(baseReport)
                ? "# 工程水理與結構設計計算書\n\n" + _appendedScenarioReportMd
                : baseReport + "\n\n" + _appendedScenarioReportMd + "\n";
            LoadReportMarkdown(combined);
            SetStatus(ResultPagesText.ScenarioTableInserted, Theme.Success);
        }

        /// <summary>結果更新後同步白話診斷卡片、報告比選節與敏感度候選清單。</summary>
        internal void OnGen2Wave3ResultsUpdated()
        {
            // Makes sure the panels exist before they are refreshed.
            EnsureGen2Wave3Mounted();
            // ML-1 PlainDiagPanel：Results 刷新時依當前 Checks + Markdown 重跑白話檢核翻譯。
            if (_plainDiagPanel is not null)
            {
                // Cards are rebuilt from the current checks and report on every results update.
                var cards = BuildCurrentPlainDiagnosticCards(null, null);
                _plainDiagPanel.LoadCards(cards);
            }
            if (!string.IsNullOrWhiteSpace(_appendedScenarioReportMd))
            {
                // 如果報告已重新載入而尚未含比選節，自動附回。
                var reportNow = _rawReportMarkdown ?? "";
                // A reload can drop the section; it is re-appended when the header is missing, and
                // an empty report then holds just the section after two newlines, with no title
                // added.
                if (!reportNow.Contains("## 多方案工程經濟與減碳綜合比選表", StringComparison.Ordinal))
                {
                    var combinedNow = reportNow.TrimEnd() + "\n\n" + _appendedScenarioReportMd + "\n";
                    LoadReportMarkdown(combinedNow);
                }
            }
            // The tornado candidate list is refreshed to match the new parameters.
            _tornadoPanel?.ReloadCandidates();
        }

        // ---------- Sealed Privacy Self-Test Hook (registered by App.OnStartup) ----------
        // HY_SEALED_PRIVACY_SELFTEST=<dir>：視窗載入後執行隱私稽核自我測試，以結束碼回報結果（0=通過／1=失敗／2=例外）。
        internal static void RegisterSealedPrivacySelfTestHook()
        {
            // A class handler fires on Loaded for any MainWindow instance; the static flag in the
            // handler limits the suite to one run.
            EventManager.RegisterClassHandler(typeof(MainWindow), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnMainWindowLoadedForSealedPrivacySelfTest));
        }

        private static async void OnMainWindowLoadedForSealedPrivacySelfTest(object sender, RoutedEventArgs e)
        {
            // Other windows and repeat Loaded events return here.
            if (_sealedPrivacySelfTestStarted || sender is not MainWindow mw) return;
            string dir = Environment.GetEnvironmentVariable("HY_SEALED_PRIVACY_SELFTEST");
            if (string.IsNullOrWhiteSpace(dir)) return;
            // Set before the first await, so a Loaded event that arrives while the suite is
            // waiting cannot start a second run.
            _sealedPrivacySelfTestStarted = true;
            string outDir = Path.GetFullPath(dir);
            Directory.CreateDirectory(outDir);
            try
            {
                // A short pause after loading before the suite starts.
                await Task.Delay(160);
                bool ok = await mw.RunSealedPrivacyFullSuiteAsync(outDir);
                // Exit code 0 when every check passed, 1 otherwise.
                Environment.Exit(ok ? 0 : 1);
            }
            catch (Exception ex)
            {
                // Any exception from the suite is written to a fatal text file in the output
                // folder before exiting with code 2.
                File.WriteAllText(Path.Combine(outDir, "sealed_privacy_selftest_fatal.txt"), ex.ToString(), Encoding.UTF8);
                Environment.Exit(2);
            }
        }

        // 搜尋 <base>\wpf\HydroStudio 或含 PrivacyTelemetryManager.cs 的最近目錄。
        private static string FindWpfSourceDirectoryForAudit()
        {
            // Walks up from the app folder at most seven levels, the starting folder included,
            // stopping early at the root.
            string dir = AppContext.BaseDirectory;
            for (int i = 0; i < 7 && !string.IsNullOrEmpty(dir); i++)
            {
                string candidate = Path.Combine(dir, "wpf", "HydroStudio");
                // Each level is tried in two layouts: a wpf\HydroStudio subfolder holding the
                // file, or the folder itself.
                if (File.Exists(Path.Combine(candidate, "PrivacyTelemetryManager.cs"))) return candidate;
                if (File.Exists(Path.Combine(dir, "PrivacyTelemetryManager.cs"))) return dir;
                string? parent = System.IO.Directory.GetParent(dir)?.FullName;
                if (parent is null) break;
                dir = parent;
            }
            // An empty result means no sources were found, and the source audit is skipped.
            return "";
        }

        // A network client or socket built directly, not through NetGuard.CreateClient.
        private static readonly System.Text.RegularExpressions.Regex DirectNetworkClientPattern = new(
            @"new\s+(?:HttpClient|HttpClientHandler|SocketsHttpHandler|TcpClient|UdpClient|WebClient|Socket)\s*\(|HttpClient\s+\w+\s*=\s*new\s*\(|WebRequest\.Create");

        /// <summary>
        /// Sealed-mode privacy audit: in a sealed test scope every outbound channel is refused by the
        /// master gate and by its NetGuard client with no socket transmission, a crash text loses its
        /// local paths, and the sources, where found, build no network client outside NetGuard.cs and
        /// gate both telemetry sends. Writes the JSON and Markdown reports into outDir and returns true
        /// only when every check passed.
        /// </summary>
        internal async Task<bool> RunSealedPrivacyFullSuiteAsync(string outDir)
        {
            Directory.CreateDirectory(outDir);
            var checks = new List<(string Name, bool Pass, string Detail)>();
            // The sealed test scope covers only the channel checks and is disposed before the
            // crash-text check.
            using (NetGuard.EnterTestScope(enableSealed: true))
            {
                foreach (var channel in Enum.GetValues<OutboundChannelKind>())
                {
                    // Every channel defined by the enum is checked.
                    bool gateRefused = !NetGuard.TryEnterChannelGate(channel, out string message);
                    bool sendRefused = false;
                    using (var client = NetGuard.CreateClient(TimeSpan.FromSeconds(2), channel))
                    {
                        // Only an HttpRequestException counts as a refused send; any other
                        // exception propagates to the caller's fatal handler.
                        try { using var _ = await client.GetAsync("http://localhost/"); }
                        catch (System.Net.Http.HttpRequestException) { sendRefused = true; }
                    }
                    // Passing needs the gate refusal, the send refusal and at least two blocked
                    // attempts recorded for the channel.
                    checks.Add(($"Sealed_{channel}", gateRefused && sendRefused && NetGuard.GetChannelBlockedCount(channel) >= 2,
                        $"{NetGuard.GetChannelDisplayName(channel)}: gate={gateRefused}, send={sendRefused}, blocked={NetGuard.GetChannelBlockedCount(channel)}；{message}"));
                }
                // The scope must end with no socket transmission and no DNS lookup across all
                // channels.
                checks.Add(("Sealed_NoSocketTransmission", NetGuard.ActualSocketTransmissions == 0 && NetGuard.DnsResolutionAttempts == 0,
                    $"socket={NetGuard.ActualSocketTransmissions}, dns={NetGuard.DnsResolutionAttempts}, blocked={NetGuard.BlockedAttempts}"));
            }

            string userPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "site.toml");
            // The sample crash text mixes a user-profile path, Windows and Unix source paths, a
            // path under the output folder and a network share.
            string raw = "System.IO.IOException: " + userPath + "\n   at HydroStudio.MainWindow.LoadProject(String path) in C:\\Users\\engineer\\src\\MainWindow.cs:line 12"
                + "\n   at HydroStudio.App.OnStartup() in /home/engineer/src/App.xaml.cs:line 3\n   " + Path.Combine(outDir, "draft.txt") + "  \\\\fileserver\\projects\\site.toml";
            string scrubbed = PrivacyTelemetryManager.ScrubCrashStackPaths(raw);
            // Passes only when every path fragment is gone, the mask text appears, and the method
            // signature survives, so frames must be kept while paths are removed.
            checks.Add(("CrashStack_UserPathsScrubbed",
                !scrubbed.Contains("engineer", StringComparison.Ordinal) && !scrubbed.Contains("fileserver", StringComparison.Ordinal)
                && !scrubbed.Contains(userPath, StringComparison.Ordinal) && !scrubbed.Contains(outDir, StringComparison.Ordinal)
                && scrubbed.Contains(PrivacyTelemetryManager.MaskedPathText, StringComparison.Ordinal)
                && scrubbed.Contains("HydroStudio.MainWindow.LoadProject(String path)", StringComparison.Ordinal), scrubbed));

            string srcDir = FindWpfSourceDirectoryForAudit();
            if (srcDir.Length > 0)
            {
                string sep = Path.DirectorySeparatorChar.ToString();
                // Build output under obj and bin is skipped, and NetGuard.cs is exempt because it
                // is where clients are meant to be built.
                var offenders = Directory.EnumerateFiles(srcDir, "*.cs", SearchOption.AllDirectories)
                    .Where(f => !f.Contains(sep + "obj" + sep) && !f.Contains(sep + "bin" + sep) && Path.GetFileName(f) != "NetGuard.cs")
                    .Where(f => DirectNetworkClientPattern.IsMatch(File.ReadAllText(f)))
                    .Select(f => Path.GetRelativePath(srcDir, f)).ToList();
                // This file is known to exist, since the directory search returns only a folder
                // containing it.
                string privacySource = File.ReadAllText(Path.Combine(srcDir, "PrivacyTelemetryManager.cs"));
                // Counts the literal gate calls on the anonymous telemetry channel; at least two
                // are required.
                int gatedSends = System.Text.RegularExpressions.Regex.Matches(privacySource,
                    @"NetGuard\.TryEnterChannelGate\(OutboundChannelKind\.AnonymousDiagnosticTelemetry").Count;
                checks.Add(("SourceAudit_NetGuardOnly", offenders.Count == 0 && gatedSends >= 2,
                    $"{srcDir}: direct clients outside NetGuard.cs = [{string.Join(", ", offenders)}], gated telemetry sends = {gatedSends}"));
            }

            // Without sources the audit check is absent, so the suite can pass on the remaining
            // checks; SourceAudited records which case applied.
            int passed = checks.Count(c => c.Pass);
            bool ok = passed == checks.Count;
            var report = new
            {
                Suite = "SealedPrivacy", AllPassed = ok, PassedCount = passed, TotalCount = checks.Count,
                SourceAudited = srcDir.Length > 0,
                Checks = checks.Select(c => new { c.Name, c.Pass, c.Detail }).ToArray()
            };
            // Relaxed escaping keeps non-ASCII detail text readable in the JSON.
            File.WriteAllText(Path.Combine(outDir, "sealed_privacy_selftest_report.json"),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), Encoding.UTF8);
            var md = new StringBuilder()
                .AppendLine("# Sealed privacy self-test")
                .AppendLine($"- {(ok ? "ALL PASSED" : "FAILED")} ({passed} / {checks.Count})")
                .AppendLine();
            // One line per check, in the order the checks were added.
            foreach (var c in checks)
                md.AppendLine($"- [{(c.Pass ? "PASS" : "FAIL")}] **{c.Name}**: {c.Detail}");
            File.WriteAllText(Path.Combine(outDir, "sealed_privacy_selftest_report.md"), md.ToString(), Encoding.UTF8);
            return ok;
        }

        // ---------- Tactical 3D Self-Test (registered by App.OnStartup — first-instance only) ----------
        // HY_TACTICAL3D_SELFTEST=<dir>: runs the tactical 3D self-test suite after the window loads, then exits with 0/1 (2 on exception).
        internal static void RegisterTactical3dSelfTestHook()
        {
            // Same pattern as the privacy hook, using its own started flag.
            EventManager.RegisterClassHandler(typeof(MainWindow), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnMainWindowLoadedForTactical3dSelfTest));
        }

        private static async void OnMainWindowLoadedForTactical3dSelfTest(object sender, RoutedEventArgs e)
        {
            // Guards against repeat Loaded events and against sender types other than MainWindow.
            if (_tactical3dSelfTestStarted || sender is not MainWindow mw)
            {
                return;
            }

            string dir = Environment.GetEnvironmentVariable("HY_TACTICAL3D_SELFTEST");
            if (string.IsNullOrWhiteSpace(dir))
            {
                return;
            }

            // Set before awaiting so only one suite run starts.
            _tactical3dSelfTestStarted = true;
            string outDir = Path.GetFullPath(dir);
            Directory.CreateDirectory(outDir);
            try
            {
                await Task.Delay(160);
                // Exit code 0 when the suite passes, 1 when it fails.
                bool ok = await mw.RunTactical3dFullSuiteAsync(outDir);
                Environment.Exit(ok ? 0 : 1);
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(outDir, "tactical3d_selftest_fatal.txt"), ex.ToString(), Encoding.UTF8);
                Environment.Exit(2);
            }
        }
    }
}
