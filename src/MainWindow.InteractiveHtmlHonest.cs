/*
 * Runs two self-test gates and reports each through the check callback. The first recomputes
 * verdict counts from the checks array, compares them with the exporter's tallies, and then writes
 * a licensed and an unlicensed HTML export for each HUD language and checks each file's text. The
 * second simulates the two clicks of a remote measurement on real screen points and compares the
 * result with values recomputed from the same surface picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;

namespace HydroStudio;

/// <summary>
/// MainWindow 的 partial：Gate16（匯出 HTML 之判定數、簽章與未認證標示）與 Gate17（量測以實際拾取點計算）驗證。
/// </summary>
public partial class MainWindow
{
    /// <summary>Gate16：以 checks 陣列的判定統計，驗證三種語言匯出 HTML 的判定數、簽章與未認證標示。</summary>
    private void RunGate16HonestExport(string outDir, Action<string, bool, string> check,
        JsonDocument bcEnv, JsonNode? appNode)
    {
        var msgs = new List<string>();
        var ok = true;
        // A missing checks property leaves a default element that is not an Array, so rows ends up
        // empty and the gate fails below instead of throwing.
        var checks = bcEnv.RootElement.TryGetProperty("checks", out var ck) ? ck : default;
        var rows = checks.ValueKind == JsonValueKind.Array
            ? checks.EnumerateArray().Select(c => c.TryGetProperty("verdict", out var v) ? v.GetString() ?? "" : "").ToList()
            : new List<string>();
        // These are raw counts by verdict string. Any other string, including the empty string
        // used for a missing verdict, falls in none of the three.
        var (eP, eR, eF) = (rows.Count(v => v == "OK"), rows.Count(v => v == "REF"), rows.Count(v => v == "NG"));
        var (eTotal, ePass, eFail, eUndet) =
            ExportCheckTallies(BuildChecks(checks).Select(r => r.Verdict));
        // An empty checks array also fails, so a run with nothing to judge cannot pass by matching
        // zero against zero.
        if (rows.Count == 0 || ePass != eP || eUndet != eR || eFail != eF)
        {
            ok = false;
            msgs.Add($"✗ 匯出統計 {ePass}/{eUndet}/{eFail} ≠ checks {eP}/{eR}/{eF}（{rows.Count} 列）");
        }
        foreach (var lang in new[] { "zh-TW", "en", "ja" })
        {
            var tb = SandboxHtmlText.Table(lang);
            var p1 = Path.Combine(outDir, $"honest_checks_{lang}.html");
            // The licensed export carries the tallies and is checked against the raw counts. Its
            // engineer is left empty, which matches hasEngineer: false.
            InteractiveHtml3dExporter.ExportToFile(p1, bcEnv.RootElement, appNode,
                new InteractiveHtml3dExporter.ExportMetadata
                {
                    ProjectName = "Braced cut", IsLicensed = true, HudLanguage = lang,
                    Engineer = "", TotalChecks = eTotal, PassedChecks = ePass, FailedChecks = eFail,
                    UndeterminedChecks = eUndet
                });
            var (p1ok, p1msg) = Engine3dGateChecks.CheckHonestExport(File.ReadAllText(p1, Encoding.UTF8),
                (eP, eR, eF), hasEngineer: false, tb["noChecks"], tb["signedBy"], tb["notCertified"]);
            var p2 = Path.Combine(outDir, $"honest_nochecks_{lang}.html");
            // The unlicensed export sets no counts and is checked with null in place of the
            // expected tallies.
            InteractiveHtml3dExporter.ExportToFile(p2, bcEnv.RootElement, appNode,
                new InteractiveHtml3dExporter.ExportMetadata
                {
                    ProjectName = "Braced cut", IsLicensed = false, HudLanguage = lang
                });
            var (p2ok, p2msg) = Engine3dGateChecks.CheckHonestExport(File.ReadAllText(p2, Encoding.UTF8),
                null, hasEngineer: false, tb["noChecks"], tb["signedBy"], tb["notCertified"]);
            // One failing file in any language clears ok, while the message keeps one entry per
            // language with a cross before each failing part.
            ok &= p1ok && p2ok;
            msgs.Add($"{lang}：{(p1ok ? "" : "✗ ")}{p1msg}｜{(p2ok ? "" : "✗ ")}{p2msg}");
        }
        check("Gate16_HonestBadgeAndCertification", ok && ePass == eP && eUndet == eR && eFail == eF,
            $"checks {eP} 合格／{eR} 未判定／{eF} 不合格；" + string.Join(" ｜ ", msgs));
    }

    /// <summary>Gate17：載入場景後點選兩個可拾取之構件，驗證量測提示順序，
    /// 以及水平距與高差須等於兩個實際拾取點之計算值。</summary>
    private async Task RunGate17MeasureAsync(Action<string, bool, string> check, JsonDocument bcEnv)
    {
        var scene0 = bcEnv.RootElement.GetProperty("scene");
        Scene.Load(scene0);
        UpdateLayout();
        // Waiting until the dispatcher is idle lets the freshly loaded scene lay out before
        // members are projected to screen points.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        var names = scene0.GetProperty("members").EnumerateArray()
            .Select(m => m.GetProperty("node_name").GetString() ?? "").Where(n => n.Length > 0).Distinct().ToList();
        Point? p1 = null, p2 = null;
        string n1 = "", n2 = "";
        foreach (var nm in names)
        {
            var sp = Scene.ScreenOf(nm);
            // Members with no screen point, or whose point hits no surface, are skipped. The
            // second pick must lie more than 20 pixels from the first, so the two clicks land on
            // different spots.
            if (sp is not { } pt || !Scene.TryPickSurfacePoint3D(pt, out _)) continue;
            if (p1 is null) { p1 = pt; n1 = nm; continue; }
            if ((pt - p1.Value).Length > 20) { p2 = pt; n2 = nm; break; }
        }
        var tested = false;
        var msg = "找不到兩個可點選之構件";
        if (p1 is { } a && p2 is { } b)
        {
        Scene.ShowQuickMeasureSummaryInCard();                        // 按量測鈕當下的提示文字
        var promptFirst = Scene.SummaryCardTextForTest;
        var armed0 = Scene.MeasureArmed;                             // 現實中按下即為此狀態
        Scene.TryPickSurfacePoint3D(a, out var s1);                   // 與量測判定同一把拾取尺
        Scene.TryPickSurfacePoint3D(b, out var s2);
        var first = Scene.TryHandleMeasureClick(a);                 // 第一次「點選」
        var promptSecond = Scene.SummaryCardTextForTest;
        var second = Scene.TryHandleMeasureClick(b);                // 第二次「點選」＝量測成立
        var r = Scene.LastMeasure;
        // Both expected values come from the surface points picked at a and b, and the reported
        // ones must equal them rounded to three decimals. For example, picks (0,0,5) and (3,4,2)
        // give a 5 m horizontal distance and a 3 m drop.
        var dXY = Math.Sqrt((s2.X - s1.X) * (s2.X - s1.X) + (s2.Y - s1.Y) * (s2.Y - s1.Y));
        var dZ = Math.Abs(s2.Z - s1.Z);
        // The measurement must also disarm after the second click, and a horizontal span of 0.01 m
        // or less fails the gate.
        tested = armed0
            && promptFirst == SceneViewText.MeasurePickFirst && first
            && promptSecond == SceneViewText.MeasurePickSecond && second
            && r is not null && !Scene.MeasureArmed
            && Math.Abs(r.HorizontalDistanceM - Math.Round(dXY, 3)) < 1e-9
            && Math.Abs(r.ElevationDropM - Math.Round(dZ, 3)) < 1e-9
            && dXY > 0.01;
        msg = $"按下後提示「{promptFirst}」；點選 {n1} → {n2}：水平距 {r?.HorizontalDistanceM} m（兩拾取點 {dXY:F3} m）、高差 {r?.ElevationDropM} m（{dZ:F3} m）";
        }
        check("Gate17_RemoteMeasureUsesPickedPoints", tested, msg);
    }
}
