/*
 * Connects the window's flat parameter list (_allParams) to the visible rows, the change summary,
 * scenarios and the override JSON used for runs. Edits to a ParamItem go through OnParamChanged
 * into UpdateChangedText, which refreshes the summary and records an undo step whenever the
 * structural op list (_ops) serializes differently than last time. Choice parameters go through
 * ApplyRequires and then ApplyFilter, so dependent number rows exist and are flagged before the
 * list is refiltered. SaveAsScenario and OverridesJson both build on CollectOverrides.
 * UpdateParamRows rebuilds the tree from run results only when the reported rows differ from the
 * cached ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Point = System.Windows.Point;

namespace HydroStudio
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the dialog for adding an element to the array at list.ArrayPath; the base element
        /// is checked once, and each later call to the suffix callback only builds the requested
        /// part.
        /// </summary>
        private NewElementDialog MakeNewElementDialog(
            ParamItem list,
            JsonElement fields,
            JsonNode json,
            Dictionary<string, JsonNode> presets = null,
            JsonObject fixedFields = null)
        {
            // A missing or non-array node leaves existing empty, so the new index is 0 and junc
            // ends at -1.
            JsonArray arr = NodeAt(json, list.ArrayPath) as JsonArray;
            List<JsonObject> existing = arr?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
            // Picks the last element whose "kind" is missing or equals "junction"; for kinds
            // [junction, reach, none, reach] this gives 2.
            int junc = existing.FindLastIndex(o => o["kind"] == null ||
                                                   (o["kind"] is JsonValue kv && kv.TryGetValue<string>(out var k) && k == "junction"));
            // Falls back to the last element when none qualifies; with an empty array junc stays
            // -1 and first is null.
            if (junc < 0) junc = existing.Count - 1;
            JsonObject first = junc >= 0 ? existing[junc] : null;
            // Existing elements are labelled by their index, and user presets for the same array
            // follow them with a star prefix.
            var candidates = existing.Select((o, i) => (label: UndoDescriber.NetworkElementLabel(o, i), elem: o)).ToList();
            candidates.AddRange(UserPresets.ForArray(list.ArrayPath)
                .Select(p => ("⭐ " + p.Name, p.Element)));
            // Only non-empty string ids and names are kept; non-string values map to "" and are
            // filtered out.
            var used = new HashSet<string>((arr?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>()).SelectMany(x => new[] { x["id"], x["name"] }).Select(v => v is JsonValue jv && jv.TryGetValue<string>(out var t) ? t : "")
                .Where(t => t.Length > 0));
            var reachIds = (NodeAt(json, "flood2d.network.nodes") as JsonArray)
                ?.OfType<JsonObject>().Select(o => o["id"]?.GetValue<string>() ?? "")
                .Where(t => t.Length > 0).ToList() ?? new List<string>();
            // These locals fix the text, directory and target index when the dialog is created, so
            // the callbacks below see that state rather than later window state; the new element
            // always goes at the end of the array.
            string text = WorkingText();
            string baseDir = ProjectDir;
            string arrayPath = list.ArrayPath;
            int index = existing.Count;
            // Shared by every call of the suffix callback: baseDone makes the base check run only
            // once, and baseErr holds its outcome.
            string baseErr = null;
            bool baseDone = false;
            return new NewElementDialog(
                MwParamText.AddTitle(list.DisplayElementName),
                fields,
                suffix =>
                {
                    if (!baseDone)
                    {
                        baseDone = true;
                        // Overlay-type components (presets given) and the eight-direction
                        // wave_directions array are refused outright; any other array is tested by
                        // a dry-run "add" op on the captured text.
                        if (presets != null)
                            baseErr = "覆盖型组件的结构由项目文件决定，只能添加新部件；请在模型树里挑一个。";
                        else if (arrayPath == "flood2d.boundary.wave_directions")
                            baseErr = "wave_directions 必须 8 个方位完整组成一组；请修改已有方位。";
                        else if (!TryEdit(text, OpsArray(new[] { new JsonObject
                        {
                            ["op"] = "add",
                            ["path"] = $"{arrayPath}/{index}",
                            ["value"] = NewElementBase(arrayPath, index, existing, fixedFields),
                        } }), out _, out string error))
                            baseErr = ProjectErrorText.Localize(error);
                    }
                    // Once set, the error is thrown on every call, so the dialog gets the same
                    // message each time.
                    if (baseErr != null) throw new InvalidOperationException(baseErr);
                    return NewElementPart(baseDir, arrayPath, index, existing, suffix, presets);
                },
                DefaultPoint(json), reachIds,
                candidates,
                junc,
                (o) =>
                {
                    // Given the chosen object, returns a note naming its reach id plus the profile
                    // overrides that were reset because they referenced that id; a null id gives
                    // an empty note and no extras.
                    string newPid = o["id"]?.ToString();
                    var extra = new List<NewElementDialog.Extra>();
                    if (newPid == null) return ("", extra);
                    foreach (ParamItem p in _allParams.Where(p =>
                                 p.Path.StartsWith("swc.slopes.") && p.Path.EndsWith(".profile") && p.IsChanged))
                    {
                        string profileText = p.Override().Item1?.ToJsonString() ?? "";
                        // Matches a profile array whose element after at least six earlier fields
                        // equals the id, quoted or not, with the same quote on both sides; for id
                        // R1, [0,1,2,3,4,5,"R1"] matches.
                        if (Regex.IsMatch(profileText, @"^\[[^,\]]*,[^,\]]*,[^,\]]*,.*,[^,\]]*,[^,\]]*,(""?)" + Regex.Escape(newPid) + @"\1[,\]]"))
                        {
                            // The matching override is dropped and reported as an extra entry, and
                            // the first such path is named in the note.
                            p.Reset();
                            extra.Add((StrVal(p.Path), null, false));
                        }
                    }
                    return ($"（所处河段 {newPid}" + (extra.Count > 0 ? $"；截面 {extra[0].path}" : "") + "）", extra);
                },
                fixedFields)
            { Owner = this };
        }

        private void ApplyRequires(ParamItem choice)
        {
            // The parent is everything before the last dot, so "a.b.mode" gives "a.b"; a path with
            // no dot gives "", and required paths then start with a dot.
            string parent = choice.Path.Contains('.') ? choice.Path[..choice.Path.LastIndexOf('.')] : "";
            // No selected choice means nothing is wanted, so the loop below clears Required on
            // every path any choice could require.
            var want = (choice.Selected?.Requires ?? new List<(string, bool)>())
                       .Select(r => (path: parent + "." + r.Item1, integer: r.Item2)).ToList();
            // Clears Required on existing parameters named by other choices but not by the
            // selected one; rows created earlier stay in _allParams.
            foreach (string other in choice.Choices.SelectMany(c => c.Requires)
                         .Select(r => parent + "." + r.Item1).Distinct())
            {
                var p = _allParams.FirstOrDefault(x => x.Path == other);
                if (p != null && !want.Any(r => r.path == other)) p.Required = false;
            }
            // Each new row is inserted right after the choice, so wanted [a, b], both new, end up
            // in the order choice, b, a.
            int idx = _allParams.IndexOf(choice);
            foreach ((string path, bool integer) in want)
            {
                var ex = _allParams.FirstOrDefault(p => p.Path == path);
                if (ex == null)
                {
                    // A missing required parameter becomes a number row with range 0 to 1 that is
                    // not in the file, in the choice's group and labelled after it.
                    ex = new ParamItem
                    {
                        Path = path, Kind = ParamKind.Number, IsInteger = integer,
                        InFile = false, OriginalNumber = null, Min = 0, Max = 1,
                        Group = choice.Group,
                        Label = choice.Label + " › " + ParamBuilder.KeyLabel(path.Substring(path.LastIndexOf('.') + 1)),
                    };
                    // Init runs before the row is subscribed and listed.
                    ex.Init();
                    ex.Changed += OnParamChanged;
                    _allParams.Insert(idx + 1, ex);
                }
                ex.Required = true;
            }
        }

        private void OnChoiceChanged(ParamItem p)
        {
            // Requirements are applied first because the filter's "only set" mode keeps Required
            // rows.
            ApplyRequires(p);
            ApplyFilter();
        }

        // ---- filter --------------------------------------------------------
        private void ApplyFilter()
        {
            string term = ParamFilter.Text.Trim();
            bool onlySet = OnlySet.IsChecked == true;
            bool onlyChanged = OnlyChanged?.IsChecked == true;
            // Unused advanced subtables are hidden only when the advanced box is unchecked, no
            // search term is given and "only changed" is off; a null control counts as unchecked.
            HashSet<string> hideUnused = ShowAdvanced?.IsChecked != true && term.Length == 0 && !onlyChanged
                ? CollectUnusedAdvancedRoots() : null;
            int hiddenUnusedRows = 0;
            UpdateSectionChoices();
            // The visible list is cleared and refilled from scratch on every call.
            _params.Clear();
            var matched = new List<ParamItem>();
            foreach (ParamItem p in _allParams)
            {
                // Selection and section scope apply first; the term is then matched
                // case-insensitively against path, group and label, in raw and display form.
                if (!InSelection(p) || !InSection(p)) continue;
                if (term.Length > 0 &&
                    !(p.Path.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                      p.Group.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                      p.DisplayGroup.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                      p.Label.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                      p.DisplayLabel.Contains(term, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // "Only set" keeps rows that are in the file, changed, required or have an input
                // error.
                if (onlySet && !(p.InFile || p.IsChanged || p.Required || p.HasInputError)) continue;
                // "Only changed" also keeps required number rows that still have no value, so
                // missing input stays visible.
                if (onlyChanged && !(p.IsChanged || p.HasInputError || (p.Required && p.Kind == ParamKind.Number && !p.HasNumber)))
                    continue;
                // Rows under an unused advanced subtable are counted so the count text can report
                // how many were hidden.
                if (hideUnused is { Count: > 0 } && IsOptionalAdvancedSubtable(p.Path, out string adv) && hideUnused.Contains(adv))
                { hiddenUnusedRows++; continue; }
                matched.Add(p);
            }
            // CompactLabel is set on every parameter, not only the matched ones; it is true only
            // with no term, no "only changed" and no selection prefix.
            bool mark = term.Length == 0 && !onlyChanged && _selPrefix == null;
            foreach (ParamItem p in _allParams) p.CompactLabel = mark;
            // At most 2000 rows are shown; with 2500 matches the count shows 2000 shown, the total
            // and the 2500 matched, and the hidden-advanced suffix is left out.
            foreach (ParamItem p in matched.Take(2000)) _params.Add(p);
            string hidden = hiddenUnusedRows > 0 ? MwParamText.AdvancedCollapsed(hiddenUnusedRows) : "";
            ParamCount.Text = matched.Count > 2000
                ? MwParamText.CountCapped(_params.Count, _allParams.Count, matched.Count)
                : $"{_params.Count} / {_allParams.Count}{hidden}";
            if (SearchPlaceholder != null) SearchPlaceholder.Visibility = term.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (FilterEmpty != null)
            {
                FilterEmpty.Visibility = matched.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // With no parameters at all, the empty message shows the schema error or the
                // open-project hint; otherwise it is the no-changes hint only when "only changed"
                // is on and no term is given.
                FilterEmpty.Text = _allParams.Count == 0
                    ? (_schemaError != null ? MwParamText.SchemaErrorEmpty(ProjectErrorText.Localize(_schemaError)) : MwParamText.OpenProjectHint)
                    : (term.Length == 0 && onlyChanged ? MwParamText.NoChangesHint : MwParamText.NoMatchHint);
            }
            UpdateChangedText();
        }

        private void OnOnlySetChanged(object sender, RoutedEventArgs e)
        {
            // Skips filtering until ParamCount exists.
            if (ParamCount != null) ApplyFilter();
        }

        private void UpdateChangedText()
        {
            int changed = _allParams.Count(p => p.IsChanged);
            // The summary names at most four changed labels.
            string tail = changed > 0
                ? MwParamText.Overridden(changed, _allParams.Where(p => p.IsChanged).Take(4).Select(p => p.DisplayLabel))
                : MwParamText.NoOverrides;
            if (_ops.Count > 0) tail += MwParamText.StructuralSuffix(_ops.Count);
            if (changed > 0 || _ops.Count > 0) tail += MwParamText.SaveHintSuffix;
            int badInputs = _allParams.Count(p => p.HasInputError);
            if (badInputs > 0) tail += MwParamText.InvalidSuffix(badInputs);
            ChangedText.Text = tail;
            // The serialized op list is the key for structural changes; when it differs from the
            // last key, inputs are marked changed and an undo entry is recorded, named after the
            // last op or generic when the list is empty.
            string sk = OpsArray(_ops).ToJsonString();
            if (sk != _structuralKey)
            {
                _structuralKey = sk;
                MarkInputsChanged();
                JsonObject last = _ops.LastOrDefault();
                RecordEdit(last == null
                    ? MwParamText.UndoStructural
                    : MwParamText.UndoStructuralOp(last["op"]?.GetValue<string>(), last["path"]?.GetValue<string>()), "");
            }
            RefreshWorkspace();
            RefreshModelingStepStatuses();
        }

        private void OnFilterChanged(object sender, TextChangedEventArgs e)
        {
            // Typing while a selection is active, unless _settingFilter is set, drops the
            // selection, hides its bar and clears the map highlight.
            if (!_settingFilter && _selPrefix != null && ParamFilter.Text.Length > 0)
            {
                _selPrefix = null; SelectionBar.Visibility = Visibility.Collapsed; Map.SetHighlight(null, null);
            }
            if (ParamCount != null) ApplyFilter();
        }

        private void OnParamChanged(ParamItem p)
        {
            MarkInputsChanged();
            UpdateChangedText();
            RecordEdit(MwParamText.UndoModify(p.DisplayLabel), "p:" + p.Path);
            // The status line is reset only if it still shows the stored input-error message and
            // no parameter has an error.
            if (!_allParams.Any((ParamItem x) => x.HasInputError) &&
                _paramInputErrorStatus != null && StatusText.Text == _paramInputErrorStatus)
                SetStatus(MwParamText.InputFixed, Theme.Muted);
            if (Map.EditMode) RefreshEditShapes();
            if (p.Path.StartsWith("flood2d.flux_lines.")) RefreshFluxLines();
            // Section and sketch sync are skipped while _inCanvasSectionEdit is set, so a change
            // coming from the canvas is not synced back into it.
            if (!_inCanvasSectionEdit && p.Path.StartsWith("swc.slopes."))
                SyncSectionFromParamEdit(p.Path);
            if (!_inCanvasSectionEdit) SyncSketchFromParamEdit(p.Path);
            // In live mode, Stop followed by Start restarts _debounce, so each edit pushes the
            // timer back.
            if (LiveMode.IsChecked == true) { _debounce.Stop(); _debounce.Start(); }
        }

        // ---- scenarios -------------------------------------------------
        private void OnSaveAsScenario(object sender, RoutedEventArgs e)
        {
            // The suggested name is numbered one past the current scenario count, so two existing
            // scenarios suggest 3.
            int existing = (NodeAt(WorkingJson(), "scenarios") as JsonArray)?.Count ?? 0;
            var dlg = new InputDialog(MwParamText.SaveScenarioTitle, MwParamText.SaveScenarioPrompt, $"方案 {existing + 1}") { Owner = this };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            SaveAsScenario(dlg.Value);
        }

        /// <summary>组合当前改动成方案（撤销单次 <paramref name="name"/>）。</summary>
        internal bool SaveAsScenario(string name)
        {
            // Removals and null values cannot go into a scenario's set, so they are counted as
            // skipped; deprecated paths are left out.
            var set = new JsonObject();
            int skipped = 0;
            foreach ((string path, JsonNode node, bool remove) in
                     CollectOverrides(false).Where(o => !IsDeprecatedPath(o.path)))
            {
                if (remove || node == null) { skipped++; continue; }
                set[path] = node.DeepClone();
            }
            if (set.Count == 0) { SetStatus(MwParamText.NoChangesForScenario, Theme.Warning); return false; }
            var scenario = new JsonObject { ["op"] = "append", ["path"] = "scenarios", ["value"] = new JsonObject { ["name"] = name, ["set"] = set } };
            // The append op is tried on the editor text together with the pending ops before any
            // state changes, so a failure leaves the overrides in place.
            if (!TryEdit(Editor.Text, OpsArray(_ops.Append(scenario)), out string mergedText, out string err))
            { SetStatus(MwParamText.AddScenarioFailed(ProjectErrorText.Localize(err)), Theme.Danger); return false; }
            // Adding the op, resetting the saved overrides and rebuilding form one undo step;
            // changed deprecated parameters keep their values.
            using (BatchEdit(MwParamText.UndoSaveScenario(name)))
            {
                _ops.Add(scenario);
                foreach (ParamItem p in _allParams.Where(p => p.IsChanged && !IsDeprecatedPath(p.Path)).ToList()) p.Reset();
                RebuildParams();
            }
            MarkInputsChanged();
            SetStatus(MwParamText.ScenarioAdded(name, set.Count, skipped), Theme.Success);
            return true;
        }

        private void OnResetParams(object sender, RoutedEventArgs e)
        {
            bool hadOps = _ops.Count > 0;
            _ops.Clear();
            // Iterates over a copy of the list; the tree is rebuilt only if structural ops were
            // cleared, otherwise refiltering suffices, and a run follows either way.
            foreach (ParamItem p in _allParams.ToList()) p.Reset();
            if (hadOps) RebuildParams();
            else ApplyFilter();
            RunAsync();
        }

        // ---- 写回 Project ---------------------------------------------------------
        private List<(string path, JsonNode node, bool remove)> CollectOverrides(bool skipFlood)
        {
            var list = new List<(string, JsonNode, bool)>();
            var virtContainers = new Dictionary<string, JsonObject>();
            foreach (ParamItem p in _allParams.Where(p => p.IsChanged))
            {
                // With skipFlood, paths under flood2d, scenarios and sweeps are left out, matching
                // the unsets OverridesJson adds in fast mode.
                if (skipFlood && (p.Path.StartsWith("flood2d.") || p.Path.StartsWith("scenarios.") || p.Path.StartsWith("sweeps.")))
                    continue;
                (JsonNode node, bool remove) = p.Override();
                // Children of a virtual parent are gathered into one object set at the parent
                // path, keyed by the rest of their path; parent "a.b" and child "a.b.c.d" give key
                // "c.d". They are kept only when the parent is not a Bool row or is true, and
                // their removals are dropped.
                if (p.VirtualParent is string vp)
                {
                    var par = _allParams.FirstOrDefault(x => x.Path == vp);
                    if ((par is not { Kind: ParamKind.Bool } || par.BoolValue) && node != null)
                    {
                        if (!virtContainers.TryGetValue(vp, out var cont))
                            virtContainers[vp] = cont = new JsonObject();
                        cont[p.Path[(vp.Length + 1)..]] = node;
                    }
                }
                else if (remove) list.Add((p.Path, null, true));
                else if (node != null) list.Add((p.Path, node, false));
            }
            // Virtual containers are appended after all direct entries.
            foreach (var kv in virtContainers) list.Add((kv.Key, kv.Value, false));
            return list;
        }

        private void OnWriteBack(object sender, RoutedEventArgs e) => WriteBack();

        private bool WriteBack()
        {
            // Returns false if the project cannot be composed, without setting a status here.
            if (!TryComposeProject(out string merged)) return false;
            AcceptMergedText(merged);
            SetStatus(MwParamText.MergedToText, Theme.Success);
            return true;
        }

        /// <summary>
        /// Produces {"set": {path: value}, "unset": [paths]}; a null fastMode falls back to the
        /// FastMode checkbox.
        /// </summary>
        private string OverridesJson(bool? fastMode = null)
        {
            var set = new JsonObject();
            var unset = new JsonArray();
            bool fast = fastMode ?? FastMode.IsChecked == true;
            foreach ((string path, JsonNode node, bool remove) in CollectOverrides(fast))
            {
                if (remove) unset.Add(path);
                else set[path] = node.DeepClone();
            }
            JsonNode textWorking = null;
            // For each changed inline .rules text, a sibling .rules_file present in the working
            // JSON is unset; that JSON is loaded at most once.
            foreach (ParamItem p in _allParams.Where(p => p.IsChanged && p.Kind == ParamKind.Text && p.Path.EndsWith(".rules")))
            {
                textWorking ??= WorkingJson();
                string parent = p.Path[..p.Path.LastIndexOf('.')];
                if (NodeAt(textWorking, parent + ".rules_file") != null)
                    unset.Add(parent + ".rules_file");
            }
            // Fast mode unsets the flood2d, scenarios and sweeps sections entirely, as well as
            // skipping their overrides.
            if (fast)
            {
                unset.Add("scenarios");
                unset.Add("sweeps");
                unset.Add("flood2d");
            }
            return new JsonObject { ["set"] = set, ["unset"] = unset }.ToJsonString();
        }

        private void UpdateParamRows(JsonElement results)
        {
            // Without a flood2d.params array in the results, the cached rows and the tree stay as
            // they are.
            if (!Has(results, "flood2d", out JsonElement f2d) ||
                !f2d.TryGetProperty("params", out JsonElement rows) ||
                rows.ValueKind != JsonValueKind.Array) return;
            var fresh = new Dictionary<string, ParamRowInfo>();
            foreach (JsonElement r in rows.EnumerateArray())
            {
                string path = r.TryGetProperty("path", out JsonElement pe) ? pe.GetString() : null;
                if (string.IsNullOrEmpty(path)) continue;
                // Rows without a path are skipped, and a later row with the same path replaces an
                // earlier one; raw is cloned so it stays valid on its own.
                fresh[path] = new ParamRowInfo(
                    r.GetProperty("group").GetString() ?? "",
                    r.GetProperty("name").GetString() ?? "",
                    r.GetProperty("value").GetString() ?? "",
                    r.GetProperty("source").GetString() ?? "",
                    r.GetProperty("raw").Clone());
            }
            // Only path, value, group and name are compared; source and raw changes alone do not
            // trigger a rebuild, though the cache is still replaced.
            bool same = fresh.Count == _paramRows.Count && fresh.All(kv =>
                _paramRows.TryGetValue(kv.Key, out ParamRowInfo old) && old.Value == kv.Value.Value &&
                old.Group == kv.Value.Group && old.Name == kv.Value.Name);
            _paramRows = fresh;
            if (!same) RebuildParams();
        }

        // ---- Run --------------------------------------------------------
        private void OnRun(object sender, RoutedEventArgs e) => RunAsync();
    }
}
