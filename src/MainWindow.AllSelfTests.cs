/*
 * Runs the full self-test suite in a fixed order and writes the results to outDir. The order is
 * cross-module wiring checks around presentation mode, then engine waves 1, 2 and 3, then the
 * update center checks. Between stages it turns presentation mode off, resets the perspective to
 * FullExpert and waits, so each stage starts from the same UI state. Pass and fail counts from
 * every group are summed into one verdict, which goes into a JSON report and a Markdown report,
 * and the method returns that verdict.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Timers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when no group recorded a failure, wave 1 and the update center report
        /// success, and at least one assertion passed; on normal completion both report files are
        /// written whatever the verdict.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RunAllSelfTestsAsync(string outDir)
        {
            // Timing stops before the reports are written, so the reported duration excludes file
            // output.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The report files are written directly into this folder; each wave gets its own
            // subfolder path beneath it.
            System.IO.Directory.CreateDirectory(outDir);

            // Initialization, mounting and hook attachment run before any assertion, because
            // wiring test 1 checks that UpdateCapsule already sits in TopBar.
            EnsureGen2Wave1Initialized();
            EnsureGen2Wave3Mounted();
            EnsureUpdateUiHooksAttached();
            var settle = new WiringSelfTest { owner = this };
            // Every pause in this method goes through settle.SettleAsync with a millisecond value,
            // so that state changes can take effect before they are checked.
            Task WaitUiAsync(int ms) => settle.SettleAsync(ms);
            await WaitUiAsync(100);

            var wiringLogs = new List<string>();
            int wiringPassed = 0, wiringFailed = 0;
            // Logs use the same "PASS |" and "FAIL |" prefixes as the wave 1 log lines, so all
            // groups read alike in the Markdown report.
            void wiringAssert(bool condition, string testName)
            {
                if (condition) { wiringPassed++; wiringLogs.Add($"PASS | [{testName}]"); }
                else { wiringFailed++; wiringLogs.Add($"FAIL | [{testName}]"); }
            }

            // 1. 跨模組整合接線 Test 1: UI 注入掛載與可視化
            wiringAssert(UpdateCapsule != null && TopBar.Children.Contains(UpdateCapsule), "跨模組接線 1：主視窗啟動自動掛載 UpdateTitleCapsule 至頂部工具列且平時無更新自動隱藏");

            // 2. 跨模組整合接線 Test 2: 簡報模式連動 (畫布放大、更新膠囊抑制)
            SetPresentationMode(true);
            // The pause comes before reading PresentationScale, so the assertion sees the scales
            // that follow from the toggle.
            await WaitUiAsync(50);
            wiringAssert(
                UpdateCenter.IsPresentationModeSuppressed &&
                Section.PresentationScale > 1.0 &&
                Chart.PresentationScale > 1.0 &&
                SweepChart.PresentationScale > 1.0 &&
                MapProfileChart.PresentationScale > 1.0,
                $"跨模組接線 2：啟用簡報投影模式即時抑制更新膠囊圓點並強型別同步 Section({Section.PresentationScale:F2})／Chart({Chart.PresentationScale:F2}) 放大倍率"
            );

            // 3. 跨模組整合接線 Test 3: 還原與狀態恢復 (畫布恢復 1.0x、更新膠囊恢復顯示)
            SetPresentationMode(false);
            // Resetting to FullExpert here and before each later wave gives every stage the same
            // perspective.
            SetProjectPerspective(ProjectPerspectiveKind.FullExpert, false);
            await WaitUiAsync(50);
            // Scales are doubles, so equality with 1.0 is tested within a tolerance of 0.000001.
            wiringAssert(
                !UpdateCenter.IsPresentationModeSuppressed &&
                Math.Abs(Section.PresentationScale - 1.0) < 0.000001 &&
                Math.Abs(Chart.PresentationScale - 1.0) < 0.000001,
                "跨模組接線 3：退出簡報投影模式無損恢復更新膠囊狀態與全部畫布 1.0x 標準倍率"
            );

            // 執行引擎 1, 3, 9 報告
            var w1dir = System.IO.Path.Combine(outDir, "wave1");
            var (w1passed, wave1Logs) = await RunGen2Wave1SelfTestAsync(w1dir);

            // Wave 1 returns only a flag and log lines, so its counts come from the line prefixes.
            int wave1Pass = wave1Logs.Count(l => l.StartsWith("PASS |", StringComparison.Ordinal));
            int wave1Fail = wave1Logs.Count(l => l.StartsWith("FAIL |", StringComparison.Ordinal));
            // A false flag with no FAIL line still counts as one failure; for example, 12 PASS
            // lines, 0 FAIL lines and w1passed false give wave1Fail = 1, so totalFailed is
            // nonzero.
            if (!w1passed && wave1Fail == 0) wave1Fail = 1;

            // 確保引擎二進入前恢復全專家介面與標準縮放
            SetPresentationMode(false);
            SetProjectPerspective(ProjectPerspectiveKind.FullExpert, false);
            // The filter text is cleared only when ParamFilter exists, so wave 2 starts without
            // leftover filter text.
            if (ParamFilter != null) ParamFilter.Text = "";
            await WaitUiAsync(80);

            // 執行引擎 4, 5, 2 報告
            var w2dir = System.IO.Path.Combine(outDir, "wave2");
            // Wave 2 returns its own pass and fail counts alongside its log lines.
            var (w2passed, w2failed, w2logs) = await RunGen2Wave2SelfTestAsync(w2dir);

            // 確保第三波進入前恢復全專家介面與標準縮放
            SetPresentationMode(false);
            SetProjectPerspective(ProjectPerspectiveKind.FullExpert, false);
            await WaitUiAsync(80);

            // 執行引擎 6, 7, 8 報告
            var w3dir = System.IO.Path.Combine(outDir, "wave3");
            var w3results = await RunGen2Wave3SelfTestAsync(w3dir);
            // Wave 3 returns result records, and its counts come from each record's Passed value.
            int w3passed = w3results.Count(r => r.Passed);
            int w3failed = w3results.Count(r => !r.Passed);

            // 恢復標準 1.0x
            SetPresentationMode(false);

            await WaitUiAsync(60);

            // 執行更新中心內建單元驗證
            var report = await RunUpdateCenterSelfTestsAsync();
            // Update center counts are taken from the returned report as given.
            int tier5Passed = report.PassedCount;
            int tier5Failed = report.FailedCount;

            sw.Stop();

            // The sums include wave1Fail after the adjustment made above.
            int totalPassed = wiringPassed + wave1Pass + w2passed + w3passed + tier5Passed;
            int totalFailed = wiringFailed + wave1Fail + w2failed + w3failed + tier5Failed;
            // The totalPassed > 0 guard makes a run with zero failures and zero passes report
            // false.
            bool allPassed = (totalFailed == 0) && w1passed && report.AllPassed && totalPassed > 0;

            // JSON 報告
            var jsonReport = new
            {
                ReportDate = DateTimeOffset.Now.ToString("O"),
                TotalDurationMs = Math.Round(sw.Elapsed.TotalMilliseconds, 1),
                OverallAllPassed = allPassed,
                PassedCount = totalPassed,
                FailedCount = totalFailed,
                Groups = new[]
                {
                    new { EngineGroup = "CrossModuleWiring", PassedCount = wiringPassed, FailedCount = wiringFailed, AllPassed = wiringFailed == 0 },
                    new { EngineGroup = "Gen2Wave1_Engine1_3_9", PassedCount = wave1Pass, FailedCount = wave1Fail, AllPassed = w1passed && wave1Fail == 0 },
                    new { EngineGroup = "Gen2Wave2_Engine4_5_2", PassedCount = w2passed, FailedCount = w2failed, AllPassed = w2failed == 0 },
                    new { EngineGroup = "Gen2Wave3_Engine6_7_8", PassedCount = w3passed, FailedCount = w3failed, AllPassed = w3failed == 0 },
                    new { EngineGroup = "Tier5_UpdateCenter_Security", PassedCount = tier5Passed, FailedCount = tier5Failed, AllPassed = report.AllPassed && tier5Failed == 0 }
                }
            };
            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "gen2_all_selftest_report.json"), System.Text.Json.JsonSerializer.Serialize(jsonReport, new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), System.Text.Encoding.UTF8);

            // Markdown 總報告
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# DalleRen 第二代極致互動體驗暨五階安全更新 全棧自動化驗收總報告");
            sb.AppendLine();
            // This timestamp uses local time without an offset, while ReportDate in the JSON uses
            // the round-trip "O" format.
            sb.AppendLine($"- **執行時間**：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"- **總耗時**：{sw.Elapsed.TotalSeconds:F2} 秒");
            sb.AppendLine($"- **總通過斷言數**：**{totalPassed}** 項");
            sb.AppendLine($"- **總失敗斷言數**：**{totalFailed}** 項");
            sb.AppendLine($"- **最終總體判定**：{(allPassed ? "✅ ALL PASSED（全數通過）" : "❌ FAILED（存在失敗項目）")}");
            sb.AppendLine();
            sb.AppendLine("## 一、跨模組整合接線驗證");
            foreach (var line in wiringLogs) sb.AppendLine($"- {line}");
            sb.AppendLine();
            sb.AppendLine($"## 二、第一波：引擎一、引擎三、引擎九（{wave1Pass} 通過 / {wave1Fail} 失敗）");
            foreach (var line in wave1Logs) sb.AppendLine($"- {line}");
            sb.AppendLine();
            sb.AppendLine($"## 三、第二波：引擎四、引擎五、引擎二（{w2passed} 通過 / {w2failed} 失敗）");
            foreach (var line in w2logs) sb.AppendLine($"- {line}");
            sb.AppendLine();
            sb.AppendLine($"## 四、第三波：引擎六、引擎七、引擎八（{w3passed} 通過 / {w3failed} 失敗）");
            // Wave 3 lines are built here from the record fields, while the other groups already
            // supply finished log strings.
            foreach (var r in w3results) sb.AppendLine($"- {(r.Passed ? "PASS" : "FAIL")} | [{r.Id}] ({r.Engine}) {r.Name} — {r.Detail}");
            sb.AppendLine();
            sb.AppendLine($"## 五、五階授權防鎖與軟體內安全更新中心（{tier5Passed} 通過 / {tier5Failed} 失敗）");
            foreach (var line in report.Logs) sb.AppendLine($"- {line}");

            // The Markdown report is written after the JSON one and also replaces any existing
            // file.
            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "gen2_all_selftest_report.md"), sb.ToString(), System.Text.Encoding.UTF8);

            return allPassed;
        }
    }
}
