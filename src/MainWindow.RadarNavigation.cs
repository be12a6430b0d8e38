/*
 * Connects radar preflight results to the editor. Two preview handlers can stop a run before it
 * starts. NavigateToRadarDiagnostic sends a diagnostic to the map, the section view or the
 * parameter list, chosen by its TargetView and Code. Each branch that has an element path ends in
 * FocusParamByElementPath, which walks that path upward until a parameter matches.
 * ExecuteRadarQuickFix applies a card's one-click fix: it reads the tree from EffectiveJson,
 * queues its edits on _ops as "set" operations, resets the touched parameters, rebuilds them,
 * marks inputs changed and rescans at once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow : Window
{
    private void OnPreviewRunCommandForRadar(object sender, ExecutedRoutedEventArgs e)
    {
        // This preview handler sees every executed routed command, so anything other than
        // RunCommand passes through untouched; setting Handled stops the command's own Executed
        // handlers from running.
        if (e.Command != RunCommand) return;
        if (ShouldInterceptBeforeRun()) e.Handled = true;
    }

    private void OnRunButtonPreviewClickForRadar(object sender, MouseButtonEventArgs e)
    {
        if (ShouldInterceptBeforeRun())
        {
            e.Handled = true;
            return;
        }
        // The flag stays raised for the rest of this click's processing and is cleared by the
        // callback queued at Background priority, which runs only after higher-priority input work
        // has drained.
        _bypassRadarRunGuardOnce = true;
        Dispatcher.BeginInvoke(new Action(() => _bypassRadarRunGuardOnce = false), DispatcherPriority.Background);
    }

    /// <summary>雷达结果桥接：从风险列表项定位到对应页面 / 元素。</summary>
    public void NavigateToRadarDiagnostic(PreflightDiagDto diag)
    {
        if (diag == null) return;
        if (string.Equals(diag.TargetView, "map", StringComparison.OrdinalIgnoreCase))
        {
            if (!_mapDiagActive)
                SetMapDiagnosticsActive(true, false);
            // Switches the page only when page 2 is neither the primary page nor already shown in
            // the split, so an existing split layout is kept.
            if (_primaryPage != 2 && !IsPageVisibleInSplit(2))
                ShowPage(2);
            bool preferCross =
                string.Equals(diag.Code, "BND-OVERLAP-001", StringComparison.OrdinalIgnoreCase);
            var bb = diag.Bbox;
            // A bounding box of at least four numbers is preferred, and only its first four are
            // used. A bare point is zoomed as a degenerate box, for example (x, y, x, y), and
            // never prefers the cross view.
            if (bb != null && bb.Length >= 4)
            {
                Map?.ZoomToDiagnostic(bb[0], bb[1], bb[2], bb[3], preferCross, diag.DisplayTitle);
            }
            else
            {
                var p = diag.Point;
                if (p != null && p.Length >= 2)
                    Map?.ZoomToDiagnostic(p[0], p[1], p[0], p[1], false, diag.DisplayTitle);
            }
            FocusParamByElementPath(diag.ElementPath, diag.DisplayTitle, RadarText.SelectionSource);
        }
        else if (string.Equals(diag.TargetView, "section", StringComparison.OrdinalIgnoreCase))
        {
            // The same page rule as the map branch applies here, with page 3.
            if (_primaryPage != 3 && !IsPageVisibleInSplit(3))
                ShowPage(3);
            if (_results == null) RefreshDraftSectionsCore();
            int si = -1;
            // Picks the first draft entry, in list order, whose Path is a leading substring of
            // ElementPath under ordinal comparison. If none matches, si stays -1 and the section
            // selection is left alone.
            for (int i = 0; i < _draftEntries.Count; i++)
            {
                if (diag.ElementPath.StartsWith(_draftEntries[i].Path, StringComparison.Ordinal))
                {
                    si = i;
                    break;
                }
            }
            // The index is applied only when SlopeBox exists and has that many items, so SlopeBox
            // and _draftEntries are expected to share one order.
            if (si >= 0 && SlopeBox != null && SlopeBox.Items.Count > si)
            {
                SlopeBox.SelectedIndex = si;
                LoadDraftSectionEntry(_draftEntries[si]);
            }
            FocusParamByElementPath(diag.ElementPath, diag.DisplayTitle, RadarText.SelectionSource);
        }
        else if (string.Equals(diag.Code, "SYN-TOML-001", StringComparison.OrdinalIgnoreCase))
        {
            // This case is reached only when TargetView is neither "map" nor "section". Without a
            // line number taken from the message, the view falls back to page 8.
            if (TryExtractTomlErrorLine(diag.Message, out int lineNo))
                JumpToEditorLine(lineNo, true);
            else
                ShowPage(8);
        }
        else
        {
            FocusParamByElementPath(diag.ElementPath, diag.DisplayTitle, RadarText.SelectionSource);
        }
        // Runs for every diagnostic that is not null; errors get the danger colour and all others
        // the warning colour.
        SetStatus(RadarText.NavigatedStatus(diag.DisplayTitle, diag.DisplayMessage),
            diag.IsError ? Theme.Danger : Theme.Warning);
    }

    /// <summary>按 path 聚焦参数（精确优先，其次前缀匹配，逐段回退）。</summary>
    private void FocusParamByElementPath(string path, string fallbackLabel, string source)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        string prefix = path;
        ParamItem? hit = null;
        // For "a.b.c" the loop tries an exact "a.b.c", then any path starting "a.b.c.", then the
        // same two tests for "a.b" and then "a". A prefix with no dot, or one whose only dot is
        // its first character, becomes empty and ends the search with no hit.
        while (prefix.Length > 0)
        {
            hit = _allParams.FirstOrDefault(p => p.Path == prefix)
                  ?? _allParams.FirstOrDefault(p => p.Path.StartsWith(prefix + ".", StringComparison.Ordinal));
            if (hit != null) break;
            int dot = prefix.LastIndexOf('.');
            prefix = dot > 0 ? prefix.Substring(0, dot) : "";
        }
        if (hit != null)
        {
            // prefix holds the level that matched, so a parent group is selected when no deeper
            // parameter exists.
            string lbl = ElementLabel(prefix, fallbackLabel);
            SelectPrefix(prefix, lbl, null, source);
        }
    }

    /// <summary>执行诊断卡上的一键修复。修复后立即重新采集一次报告。</summary>
    public void ExecuteRadarQuickFix(PreflightDiagDto diag)
    {
        if (diag == null || string.IsNullOrEmpty(diag.QuickFix)) return;
        JsonNode? root = EffectiveJson();
        if (root == null) return;
        // A QuickFix value matching no case does nothing. Edits are queued as operations on _ops
        // rather than written into root, which is only read here.
        switch (diag.QuickFix)
        {
            case "swap_endpoints":
                if (NodeAt(root, diag.ElementPath) is JsonObject swapObj)
                {
                    string? from = swapObj["from"]?.GetValue<string>();
                    string? to = swapObj["to"]?.GetValue<string>();
                    // The swap happens only when both ends are present. For example, from "N1" and
                    // to "N2" queue from="N2" and to="N1".
                    if (from != null && to != null)
                    {
                        _ops.Add(new JsonObject
                        {
                            ["op"] = "set",
                            ["path"] = diag.ElementPath + ".from",
                            ["value"] = to,
                        });
                        _ops.Add(new JsonObject
                        {
                            ["op"] = "set",
                            ["path"] = diag.ElementPath + ".to",
                            ["value"] = from,
                        });
                        foreach (var p in _allParams.Where(x =>
                                     x.Path == diag.ElementPath + ".from" || x.Path == diag.ElementPath + ".to"))
                            p.Reset();
                        RebuildParams();
                        MarkInputsChanged();
                        // Of all the fixes, only the endpoint swap also refreshes the map
                        // diagnostics.
                        RefreshMapDiagnostics();
                        RunRadarScanNow();
                        SetStatus(RadarText.SwappedEndpoints(from, to), Theme.Success);
                    }
                }
                break;
            case "swap_culvert_inverts":
                if (NodeAt(root, diag.ElementPath) is JsonObject culObj)
                {
                    // Both elevations must convert to double. For example, inlet 12.9 and outlet
                    // 12.4 queue inlet=12.4 and outlet=12.9.
                    if (culObj["inlet_invert_elev"] is JsonValue jiv && jiv.TryGetValue<double>(out double iv) &&
                        culObj["outlet_invert_elev"] is JsonValue jov && jov.TryGetValue<double>(out double ov))
                    {
                        _ops.Add(new JsonObject
                        {
                            ["op"] = "set",
                            ["path"] = diag.ElementPath + ".inlet_invert_elev",
                            ["value"] = ov,
                        });
                        _ops.Add(new JsonObject
                        {
                            ["op"] = "set",
                            ["path"] = diag.ElementPath + ".outlet_invert_elev",
                            ["value"] = iv,
                        });
                        foreach (var p in _allParams.Where(x =>
                                     x.Path == diag.ElementPath + ".inlet_invert_elev" || x.Path == diag.ElementPath + ".outlet_invert_elev"))
                            p.Reset();
                        RebuildParams();
                        MarkInputsChanged();
                        RunRadarScanNow();
                        SetStatus(RadarText.SwappedCulvertInverts(iv, ov), Theme.Success);
                    }
                }
                break;
            case "scale_mpa_to_kgf_cm2":
                if (NodeAt(root, diag.ElementPath) is JsonValue jsv &&
                    jsv.TryGetValue<double>(out double sv) &&
                    sv > 0)
                {
                    // The factor matches MPa to kgf/cm², rounded to a whole number: 2.5 gives
                    // 25.4929, which becomes 25. Math.Round defaults to rounding halves to even,
                    // so an exact .5 result goes to the even neighbour. Zero and negative values
                    // are skipped by the test above.
                    double converted = Math.Round(sv * 10.19716, 0);
                    _ops.Add(new JsonObject
                    {
                        ["op"] = "set",
                        ["path"] = diag.ElementPath,
                        ["value"] = converted,
                    });
                    foreach (var p in _allParams.Where(x => x.Path == diag.ElementPath))
                        p.Reset();
                    RebuildParams();
                    MarkInputsChanged();
                    RunRadarScanNow();
                    SetStatus(RadarText.ScaledStrength(sv, converted), Theme.Success);
                }
                break;
            case "browse_missing_file":
                var dlg = new OpenFileDialog
                {
                    Title = RadarText.RelocateFileDialogTitle(diag.ElementPath),
                    InitialDirectory = Directory.Exists(ProjectDir) ? ProjectDir : System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                };
                if (UiFileDialogs.Show(dlg, this) == true)
                {
                    string rel = Path.GetRelativePath(ProjectDir, dlg.FileName);
                    // Files inside the project are stored relative to it: with ProjectDir C:\proj,
                    // C:\proj\data\rain.csv becomes data\rain.csv. A file outside it, for example
                    // ..\other\x.csv, is stored as its full path. A file on another drive is
                    // already returned as an absolute path by GetRelativePath.
                    string newPath = rel.StartsWith("..", StringComparison.Ordinal) ? dlg.FileName : rel;
                    _ops.Add(new JsonObject
                    {
                        ["op"] = "set",
                        ["path"] = diag.ElementPath,
                        ["value"] = newPath,
                    });
                    foreach (var p in _allParams.Where(x => x.Path == diag.ElementPath))
                        p.Reset();
                    // These follow-up steps run only when the dialog returns true; a cancelled
                    // dialog leaves everything unchanged.
                    RebuildParams();
                    MarkInputsChanged();
                    RunRadarScanNow();
                    SetStatus(RadarText.FilePathUpdated(newPath), Theme.Success);
                }
                break;
        }
    }
}
