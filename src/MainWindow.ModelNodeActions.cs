/*
 * Handles the actions offered on model tree nodes and brings the matching element into view,
 * trying the results list, draft entries, map and pages in a fixed order. It also opens the
 * change-compare dialog and the raft pump wizard. The wizard's snippet goes through
 * CommentPumpSectionIfNoNetwork and is written into Editor inside a BatchEdit scope, which clears
 * _ops and rebuilds the parameters. Parameter items built into _allParams are then hooked once per
 * list instance for texture suggestions and engineering-widget syncing. _allParams, _draftEntries,
 * _results and the case lists are shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// Action strings not listed in the switch do nothing. Each case returns silently when the node
    /// lacks the data it needs.
    /// </summary>
    void ExecuteModelNodeAction(ModelTreeNode node, string action)
    {
        switch (action)
        {
            case "focus":
                if (string.IsNullOrEmpty(node.Prefix)) return;
                SelectElementFromModelTree(node);
                FocusModelElementInView(node.Prefix);
                return;

            case "add":
            {
                // When the node has no ListItem, the first List or Map parameter with the same
                // ArrayPath is used instead. A null ArrayPath yields null and the action is
                // dropped.
                var listItem = node.ListItem ?? (node.ArrayPath != null
                    ? _allParams.FirstOrDefault(p => p.ArrayPath == node.ArrayPath && (p.Kind is ParamKind.List or ParamKind.Map))
                    : null);
                if (listItem == null) return;
                OnItemAction(listItem, "add");
                return;
            }

            case "table":
            {
                if (string.IsNullOrEmpty(node.ArrayPath)) return;
                // A row is preselected only when the node carries an element with index 0 or more.
                // Otherwise the table opens with null, meaning no preselection.
                int? preIdx = node.ElementItem is { ElementIndex: >= 0 } el ? el.ElementIndex : null;
                OpenElementTable(node.ArrayPath, preIdx.HasValue ? new[] { preIdx.Value } : null);
                return;
            }

            case "copy":
            {
                if (node.ElementItem == null) return;
                OnItemAction(node.ElementItem, "copy");
                if (string.IsNullOrEmpty(node.ArrayPath)) return;
                // After copying, the last Element parameter on the same array path is taken as the
                // copy and selected with the copy-source status text.
                var copied = _allParams.LastOrDefault(p => p.Kind == ParamKind.Element && p.ArrayPath == node.ArrayPath);
                if (copied == null) return;
                SelectPrefix(copied.Path, copied.DisplayLabel, TryBuildMapHighlightForPrefix(copied.Path), ParamOpsText.CopySelectSource);
                return;
            }

            case "delete":
                if (node.ElementItem == null) return;
                // The selection is cleared before deleting when it points at this node's prefix,
                // so it does not outlive the removed element.
                if (_selPrefix == node.Prefix) ClearSelection();
                OnItemAction(node.ElementItem, "delete");
                return;
        }
    }

    /// <summary>
    /// Prefix patterns are tried in this order: slopes, walls, gabion walls, MSE walls, check dams,
    /// geotech profiles, ponds, map, scenarios/sweeps. It returns true as soon as one shows
    /// something, otherwise it sets a muted status and returns false. The regexes are anchored at
    /// the start, so "swc.slopes.3.height" yields index 3.
    /// </summary>
    internal bool FocusModelElementInView(string prefix)
    {
        if (string.IsNullOrEmpty(prefix)) return false;

        var slopeMatch = Regex.Match(prefix, @"^swc\.slopes\.(\d+)");
        if (slopeMatch.Success && int.TryParse(slopeMatch.Groups[1].Value, out int si))
        {
            ShowPage(3);
            // With results, a slope index maps straight onto SlopeBox when it is within _slopes.
            // For example, index 2 with five slopes selects entry 2. Otherwise the draft list is
            // rebuilt and searched by exact path.
            if (_results.HasValue && si < _slopes.Count)
            {
                SlopeBox.SelectedIndex = si;
                Section.Flash();
                return true;
            }
            RefreshDraftSlopes(false);
            int idx = _draftEntries.FindIndex(d => d.Path == $"swc.slopes.{si}");
            if (idx >= 0)
            {
                SlopeBox.SelectedIndex = idx;
                Section.Flash();
                return true;
            }
        }

        var wallMatch = Regex.Match(prefix, @"^swc\.walls\.(\d+)");
        if (wallMatch.Success && int.TryParse(wallMatch.Groups[1].Value, out int wi))
        {
            ShowPage(3);
            if (_results.HasValue)
            {
                // In results mode, wall cases follow the slopes in SlopeBox and are matched on
                // Item4. With 4 slopes and the wall found at k = 1, SelectedIndex becomes 5.
                int k = _wallCases.FindIndex(c => c.Item4 == wi);
                if (k >= 0)
                {
                    SlopeBox.SelectedIndex = _slopes.Count + k;
                    Section.Flash();
                    return true;
                }
            }
            RefreshDraftSlopes(false);
            int idx = _draftEntries.FindIndex(d => d.Path == $"swc.walls.{wi}");
            if (idx >= 0)
            {
                SlopeBox.SelectedIndex = idx;
                Section.Flash();
                return true;
            }
        }

        var gabionMatch = Regex.Match(prefix, @"^swc\.gabion_walls\.(\d+)");
        // Gabion, MSE and profile elements are located only when results exist. Without results
        // they fall through to the pond, map and scenario checks.
        if (gabionMatch.Success && int.TryParse(gabionMatch.Groups[1].Value, out int gi) && _results.HasValue)
        {
            int k = _gabionCases.FindIndex(c => c.Item5 == gi);
            if (k >= 0)
            {
                ShowPage(3);
                SlopeBox.SelectedIndex = OffGabion + k;
                Section.Flash();
                return true;
            }
        }

        var mseMatch = Regex.Match(prefix, @"^swc\.mse_walls\.(\d+)");
        if (mseMatch.Success && int.TryParse(mseMatch.Groups[1].Value, out int mi) && _results.HasValue)
        {
            int k = _mseWalls.FindIndex(c => c.Item3 == mi);
            if (k >= 0)
            {
                ShowPage(3);
                SlopeBox.SelectedIndex = OffMse + k;
                Section.Flash();
                return true;
            }
        }

        var damMatch = Regex.Match(prefix, @"^swc\.check_dams\.(\d+)");
        if (damMatch.Success && int.TryParse(damMatch.Groups[1].Value, out int dmi))
        {
            // Dams are matched by the name stored in the working JSON, not by index. A missing or
            // non-string name skips results mode. In results mode the offset is slopes plus wall
            // cases plus k.
            string? damName = NodeAt(WorkingJson(), $"swc.check_dams.{dmi}.name") is JsonValue nv && nv.TryGetValue<string>(out var nm) ? nm : null;
            if (_results.HasValue && damName != null)
            {
                int k = _damCases.FindIndex(c => c.Item1 == damName);
                if (k >= 0)
                {
                    ShowPage(3);
                    SlopeBox.SelectedIndex = _slopes.Count + _wallCases.Count + k;
                    Section.Flash();
                    return true;
                }
            }
            // Page 3 is shown before the draft lookup, so it stays visible even when no draft
            // entry matches.
            ShowPage(3);
            RefreshDraftSlopes(false);
            int idx = _draftEntries.FindIndex(d => d.Path == $"swc.check_dams.{dmi}");
            if (idx >= 0)
            {
                SlopeBox.SelectedIndex = idx;
                Section.Flash();
                return true;
            }
        }

        var profileMatch = Regex.Match(prefix, @"^geotech\.profiles\.(\d+)");
        if (profileMatch.Success && int.TryParse(profileMatch.Groups[1].Value, out int pi) && _results.HasValue)
        {
            int k = _profiles.FindIndex(c => c.Item3 == pi);
            if (k >= 0)
            {
                ShowPage(3);
                SlopeBox.SelectedIndex = OffProfile + k;
                Section.Flash();
                return true;
            }
        }

        // "outflow.pond" opens page 1 only when results exist. Ponds under swc.ponds are always
        // looked up among the draft entries.
        if (prefix == "outflow.pond" || prefix.StartsWith("swc.ponds.", StringComparison.Ordinal))
        {
            if (_results.HasValue && prefix == "outflow.pond")
            {
                ShowPage(1);
                return true;
            }
            RefreshDraftSlopes(false);
            int idx = _draftEntries.FindIndex(d => d.Path == prefix);
            if (idx >= 0)
            {
                ShowPage(3);
                SlopeBox.SelectedIndex = idx;
                Section.Flash();
                return true;
            }
        }

        // Map lookup runs after every list-based match has failed, and the scenarios/sweeps page
        // is used only when the map finds nothing.
        if (LocatePrefixOnMap(prefix)) return true;

        if (prefix.StartsWith("scenarios", StringComparison.Ordinal) || prefix.StartsWith("sweeps", StringComparison.Ordinal))
        {
            if (_results.HasValue)
            {
                ShowPage(6);
                return true;
            }
        }

        SetStatus(ParamOpsText.FocusedNoGeometry(ElementDisplayLabel(prefix, prefix)), Theme.Muted);
        return false;
    }

    internal void OpenChangeCompareDialog()
    {
        // A relative approved_project path is combined with ProjectDir and normalised, so
        // "../old.toml" resolves to the project folder's parent. Rooted paths, and any path when
        // ProjectDir is empty, are kept as given. Any exception leaves approvedPath null.
        string? approvedPath = null;
        try
        {
            if (NodeAt(WorkingJson(), "report.approved_project") is JsonValue v
                && v.TryGetValue<string>(out var rel) && !string.IsNullOrWhiteSpace(rel))
            {
                approvedPath = Path.IsPathRooted(rel) || string.IsNullOrEmpty(ProjectDir)
                    ? rel
                    : Path.GetFullPath(Path.Combine(ProjectDir, rel));
            }
        }
        catch { }

        // The composed project is compared when composition succeeds, otherwise the raw working
        // text is used.
        string current = TryComposeProject(out var composed) ? composed : WorkingText();
        new ChangeCompareDialog(approvedPath, _projectPath, current, _results) { Owner = this }.ShowDialog();
    }

    internal void OpenRaftPumpWizard()
    {
        var dlg = new RaftPumpWizardDialog { Owner = this };
        // The snippet is applied only when the dialog returns true and the snippet is not blank.
        if (!dlg.ShowDialog().GetValueOrDefault() || string.IsNullOrWhiteSpace(dlg.GeneratedTomlSnippet)) return;
        ApplyRaftPumpSnippetToWorkspace(dlg.GeneratedTomlSnippet);
    }

    internal void ApplyRaftPumpSnippetToWorkspace(string snippet)
    {
        // The clipboard copy comes first and its failures are ignored, so the snippet is offered
        // there even when Editor is null.
        try { Clipboard.SetText(snippet); } catch { }
        if (Editor == null) return;

        string current = TryComposeProject(out var composed) ? composed : WorkingText();

        // A blank workspace gets a starter project with [project] and [outflow] sections. The pump
        // part of the snippet is commented, because false means no network exists.
        if (string.IsNullOrWhiteSpace(current))
        {
            var sb = new StringBuilder();
            sb.AppendLine("[project]");
            sb.AppendLine("name = \"都會建築筏基分倉滯洪配算專案\"");
            sb.AppendLine("location = \"臺北市示範建築基地\"");
            sb.AppendLine();
            sb.AppendLine("[outflow]");
            sb.AppendLine("area_ha = 0.35");
            sb.AppendLine("peak_position = 0.50");
            sb.AppendLine("subdivide = 5");
            sb.AppendLine();
            sb.AppendLine("# ── 由「都會筏基分倉抽排精靈」自動產生之配算區段 ──");
            sb.Append(CommentPumpSectionIfNoNetwork(snippet, false));
            using (BatchEdit(ParamOpsText.RaftDraftUndo))
            {
                _ops.Clear();
                Editor.Text = sb.ToString();
                RebuildParams(null);
                RefreshWorkspace();
            }
            ShowPage(8);
            SetStatus(ParamOpsText.RaftDraftCreated, Theme.Success);
            return;
        }

        // Both checks are plain substring tests, so "[flood2d.network" also matches
        // "[[flood2d.network.pumps]]" or any commented occurrence.
        bool hasPond = current.Contains("[outflow.pond]", StringComparison.Ordinal);
        bool hasNetwork = current.Contains("[flood2d.network", StringComparison.Ordinal);
        var text = new StringBuilder();
        text.Append(current.TrimEnd());
        text.AppendLine();
        text.AppendLine();
        // When a pond table already exists, every snippet line is commented out and empty lines
        // stay empty, so no second [outflow.pond] table is added.
        if (hasPond)
        {
            text.AppendLine("# ── 以下為「都會筏基分倉抽排精靈」配算參考片段（因本案已有 [outflow.pond]，請視需要覆蓋替換） ──");
            foreach (var line in snippet.Replace("\r\n", "\n").Split('\n'))
                text.AppendLine(line.Length == 0 ? "" : "# " + line);
        }
        else
        {
            text.AppendLine("# ── 由「都會筏基分倉抽排精靈」自動帶入之配算區段 ──");
            text.Append(CommentPumpSectionIfNoNetwork(snippet, hasNetwork));
        }
        // Inside one BatchEdit scope, pending _ops are dropped and Editor's text is replaced. The
        // parameters are then rebuilt and the workspace refreshed.
        using (BatchEdit(ParamOpsText.RaftInsertUndo))
        {
            _ops.Clear();
            Editor.Text = text.ToString();
            RebuildParams(null);
            RefreshWorkspace();
        }
        ShowPage(8);
        SetStatus(hasPond ? ParamOpsText.RaftAppendedAsComments : ParamOpsText.RaftAppended, Theme.Success);
    }

    /// <summary>
    /// Without a network, everything from the first line starting with "# 2." or a pumps array
    /// header onward is commented. The flag never resets, so every later non-empty, non-comment
    /// line gets "# ", while earlier lines stay unchanged. For example, "[outflow.pond]", "x=1",
    /// "[[flood2d.network.pumps]]", "q=2" keeps the first two and comments the last two.
    /// </summary>
    static string CommentPumpSectionIfNoNetwork(string snippet, bool hasNetwork)
    {
        if (hasNetwork) return snippet;
        var sb = new StringBuilder();
        bool inPumpSection = false;
        foreach (var line in snippet.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("# 2.", StringComparison.Ordinal)
                || trimmed.StartsWith("[[flood2d.network.pumps]]", StringComparison.Ordinal))
                inPumpSection = true;
            if (inPumpSection && line.Length > 0 && !trimmed.StartsWith('#'))
                sb.AppendLine("# " + line);
            else
                sb.AppendLine(line);
        }
        return sb.ToString();
    }

    void AttachParamAssistHooks()
    {
        // Hooks are attached once per _allParams instance. A rebuilt list is hooked again, while
        // the same instance is skipped so Changed handlers are not added twice.
        if (ReferenceEquals(_hookedParamsRef, _allParams)) return;
        _hookedParamsRef = _allParams;
        var textureKeys = UsdaSoilCatalog.TextureKeys;
        foreach (var item in _allParams)
        {
            // Only single-line text parameters whose path ends in ".texture" receive the soil
            // texture keys as suggestions.
            if (item.Kind == ParamKind.Text && item.SingleLine && item.Path.EndsWith(".texture", StringComparison.Ordinal))
                item.Suggestions = textureKeys;
            if (IsEngineeringWidgetRelevantPath(item.Path))
                item.Changed += OnEngineeringWidgetParamChanged;
        }
    }

    /// <summary>
    /// Ordinal path tests pick the search-depth, volume, seepage, infiltration, texture and
    /// unsaturated-soil parameters that drive the engineering widgets. A null or empty path is
    /// never relevant.
    /// </summary>
    static bool IsEngineeringWidgetRelevantPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        return path.Contains(".search.min_depth_m", StringComparison.Ordinal)
            || path.Contains(".min_slip_depth_m", StringComparison.Ordinal)
            || path.Contains(".min_volume_m3", StringComparison.Ordinal)
            || path.Contains(".min_slip_volume_m3", StringComparison.Ordinal)
            || path.Contains(".seepage_fem.", StringComparison.Ordinal)
            || path.Contains(".infiltration.", StringComparison.Ordinal)
            || path.EndsWith(".texture", StringComparison.Ordinal)
            || path.EndsWith(".unsat_model", StringComparison.Ordinal)
            || path.EndsWith(".theta_s", StringComparison.Ordinal)
            || path.EndsWith(".theta_r", StringComparison.Ordinal)
            || path.EndsWith(".alpha_per_m", StringComparison.Ordinal)
            || path.EndsWith(".vg_n", StringComparison.Ordinal);
    }

    void OnEngineeringWidgetParamChanged(ParamItem item)
    {
        // Changes that arrive while the filter or SWCC card is being synced are ignored, so a sync
        // that writes parameters does not start another sync.
        if (_syncingFilterCard || _syncingSwccCard) return;
        SyncEngineeringWidgetsWithContext(item.Path);
    }
}
