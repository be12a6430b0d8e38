/*
 * Turns picks from reference tables into edit operations on the working JSON input, and sets up
 * the map's right-click menu. OnRefPick switches on an action string, loads a table through
 * Native.RefData, shows its rows in a RefPickerDialog, and turns the chosen row (plus the
 * sub-choice, where one is asked for) into "set" and "unset" op objects. ApplyRefOps test-applies
 * those ops on top of the accumulated _ops list and keeps them only if the edit succeeds.
 * InitRefWizard records the right-clicked world point in _ctxWorld so the menu's wizard entry acts
 * on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// p supplies the JSON path being filled and action selects the branch; an unknown action falls
    /// through the switch and changes nothing. In every branch, a cancelled dialog or a missing
    /// selection returns before any op is built.
    /// </summary>
    private void OnRefPick(ParamItem p, string action)
    {
        // The document is read once, before any dialog opens, and only through NodeAt; every
        // change goes out as ops, so the existence checks below see the input as it was when the
        // pick began.
        var doc = WorkingJson();

        switch (action)
        {
            case "pick-horner":
            {
                using var stations = JsonDocument.Parse(Native.RefData("horner_stations", null));
                var root = stations.RootElement;
                // ToList runs the projection at once, while the `using` JsonDocument is still
                // alive; a deferred query would read the document after the case block disposed
                // it.
                var rows = root.GetProperty("rows").EnumerateArray().Select(x =>
                {
                    var st = x.GetProperty("station");
                    // The distributions listed for this station go onto its row; the distribution
                    // itself is read back from dlg.SubChoice after the dialog closes.
                    var dists = x.GetProperty("dists").EnumerateArray().Select(v => v.GetString() ?? "").ToList();
                    string name = RefNames.Pick(st, "name");
                    string agency = RefNames.Pick(st, "agency");
                    string county = RefNames.Pick(st, "county");
                    string township = RefNames.Pick(st, "township");
                    string id = st.GetProperty("id").GetString() ?? "";
                    // The station id becomes the row's value, which comes back as pick.Value and
                    // is written as the node's id. The tooltip pairs each localized name with its
                    // raw field text.
                    return new RefPickerDialog.Row(
                        RefPickText.HornerRow(id, name, agency, county, township, st.GetProperty("years").GetString() ?? ""),
                        id,
                        dists,
                        "",
                        RefNames.SearchKey(st, new[] { "id", "name", "county", "township", "agency" }),
                        RefNames.Tip(new[]
                        {
                            (name, st.GetProperty("name").GetString() ?? ""),
                            (agency, st.GetProperty("agency").GetString() ?? ""),
                            (county, st.GetProperty("county").GetString() ?? ""),
                            (township, st.GetProperty("township").GetString() ?? ""),
                        }),
                        "");
                }).ToList();
                // The source and caveat texts are joined on a newline into one note for the
                // dialog.
                string caveat = CoreText.Pick(root.GetProperty("source").GetString())
                    + "\n" + CoreText.Pick(root.GetProperty("caveat").GetString());
                var dlg = new RefPickerDialog(RefPickText.HornerTitle, caveat, rows, RefPickText.HornerSubLabel) { Owner = this };
                // A pick needs both a station and a distribution; if either is missing, nothing is
                // written.
                if (dlg.ShowDialog() != true || dlg.Selected is not { } pick || dlg.SubChoice is not { } dist) return;

                // LastIndexOf returns -1 when the path has no dot, and a range ending at -1
                // throws. That case is clamped to 0, so a top-level path yields an empty prefix.
                var prefix = p.Path[..Math.Max(0, p.Path.LastIndexOf('.'))];
                // The whole value at p.Path is replaced by this object, so any other keys it held
                // are dropped unless copied in below.
                var node = new JsonObject { ["id"] = pick.Value, ["distribution"] = dist };
                // carry the sibling return-periods list forward so specifying a distribution
                // does not delete the years a run emits
                if ((NodeAt(doc, p.Path + ".near.return_periods") ?? NodeAt(doc, p.Path + ".return_periods")) is JsonArray rp)
                    node["return_periods"] = rp.DeepClone();
                var ops = new List<JsonObject>
                {
                    new JsonObject { ["op"] = "set", ["path"] = p.Path, ["value"] = node },
                };
                // The explicit rows sit beside the picked node, e.g. prefix "hydro" gives
                // "hydro.horner"; an empty prefix gives the top-level "horner".
                var explicitPath = prefix.Length == 0 ? "horner" : prefix + ".horner";
                // Overwriting explicit rows is destructive – confirm first.
                if (NodeAt(doc, explicitPath) is JsonArray hor && hor.Count > 0
                    && UiMessageBox.Show(this, RefPickText.HornerRemoveExplicitQ(hor.Count, pick.Value, dist),
                                         RefPickText.HornerMsgTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    ops.Add(new JsonObject { ["op"] = "unset", ["path"] = explicitPath });

                ApplyRefOps(ops, RefPickText.HornerPicked(pick.Value, dist));
                return;
            }

            case "pick-rainp":
            {
                // Same pattern as the Horner case, but the rows carry no sub-choice list and the
                // dialog has no sub-label, so only a station is picked.
                using var rain = JsonDocument.Parse(Native.RefData("rain_p", null));
                // OrderByDescending on a bool puts qualified rows (true) ahead of the rest. The
                // sort is stable, so each group keeps the table's order.
                var rows = rain.RootElement.GetProperty("rows").EnumerateArray()
                    .OrderByDescending(x => x.GetProperty("qualified").GetBoolean())
                    .Select(x =>
                    {
                        var st = x.GetProperty("station");
                        bool qualified = x.GetProperty("qualified").GetBoolean();
                        // The year count is shown only when n_years exists and is a JSON number;
                        // any other case gets the "unknown" text.
                        string years = st.TryGetProperty("n_years", out var ny) && ny.ValueKind == JsonValueKind.Number
                            ? RefPickText.RainYears(ny.GetInt32())
                            : RefPickText.RainYearsUnknown;
                        string name = RefNames.Pick(st, "name");
                        string id = st.GetProperty("id").GetString() ?? "";
                        return new RefPickerDialog.Row(
                            RefPickText.RainRow(qualified, name, id, st.GetProperty("p_mm").GetDouble(),
                                CoreText.Pick(x.GetProperty("source_name").GetString() ?? ""), years),
                            id,
                            null,
                            "",
                            RefNames.SearchKey(st, new[] { "id", "name", "county", "township" }),
                            RefNames.Tip(new[] { (name, st.GetProperty("name").GetString() ?? "") }),
                            "");
                    }).ToList();
                var dlg = new RefPickerDialog(RefPickText.RainTitle, RefPickText.RainCaveat, rows, null) { Owner = this };
                if (dlg.ShowDialog() != true || dlg.Selected is not { } pick) return;

                // The station id string itself is the value written at p.Path.
                var ops = new List<JsonObject>
                {
                    new JsonObject { ["op"] = "set", ["path"] = p.Path, ["value"] = pick.Value },
                };
                // This rainfall path is fixed, whatever p.Path is. The question is asked only when
                // NodeAt finds a node there, and the unset is added only on Yes.
                if (NodeAt(doc, "swc.rainfall.annual_rainfall_mm") != null
                    && UiMessageBox.Show(this, RefPickText.RainRemoveExplicitQ, RefPickText.RainMsgTitle,
                                         MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    ops.Add(new JsonObject { ["op"] = "unset", ["path"] = "swc.rainfall.annual_rainfall_mm" });

                ApplyRefOps(ops, RefPickText.RainPicked(pick.Value));
                return;
            }

            // Rm and Km share one flow. The rm flag chooses the table name, the title, the sidecar
            // key and the label in the status text.
            case "pick-rm":
            case "pick-km":
            {
                bool rm = action == "pick-rm";
                // The language detected from the editor text is passed to each row's builder.
                var contentLang = RefNames.ContentLanguage(Editor.Text);
                using var table = JsonDocument.Parse(Native.RefData(rm ? "rm" : "km", null));
                var root = table.RootElement;
                var rows = root.GetProperty("rows").EnumerateArray()
                    .Select(x => RmKmRow(x, rm, contentLang)).ToList();
                string title = rm ? RefPickText.RmTitle : RefPickText.KmTitle;
                string source = root.GetProperty("source").GetString() ?? "";
                string unit = root.GetProperty("unit").GetString() ?? "";
                var dlg = new RefPickerDialog(title,
                    RefPickText.SourceCaveat(source, unit, root.GetProperty("caveat").GetString() ?? ""),
                    rows, null) { Owner = this };
                if (dlg.ShowDialog() != true || dlg.Selected is not { } pick) return;

                // The value lands as a number and its source rides beside it in the sidecar.
                var prefix = p.Path[..p.Path.LastIndexOf('.')];
                // The invariant culture makes a value such as "1.25" parse the same under every
                // locale. The value is stored as a JSON number, not as text.
                double value = double.Parse(pick.Value, CultureInfo.InvariantCulture);
                // Extra holds the row's source text and may be null, in which case the sidecar is
                // set to null.
                string? src = pick.Extra;
                var ops = new List<JsonObject>
                {
                    new JsonObject { ["op"] = "set", ["path"] = p.Path, ["value"] = value },
                    new JsonObject { ["op"] = "set", ["path"] = prefix + (rm ? ".rm_source" : ".km_source"), ["value"] = src },
                };
                ApplyRefOps(ops, RefPickText.RmKmFilled(rm ? "Rm" : "Km", pick.Value, pick.Place));
                return;
            }

            case "pick-qty":
            {
                // The solved quantities of the last run, offered back as prefills.
                if (_results is not { } qres || !qres.TryGetProperty("quantities", out var qsec) || qsec.ValueKind != JsonValueKind.Object)
                { SetStatus(RefPickText.NeedRunFirst, Theme.Warning); return; }
                // Each quantity becomes a row such as "Area = 12,345.679 m2 〔area〕": the format
                // #,0.### groups thousands and keeps up to three decimals. The row's value is the
                // key name, not the number.
                var qrows = qsec.EnumerateObject().Select(kv =>
                {
                    var it = kv.Value;
                    return new RefPickerDialog.Row(
                        $"{it.GetProperty("label").GetString()}\u3000= {it.GetProperty("value").GetDouble():#,0.###} {it.GetProperty("unit").GetString()}\u3000〔{kv.Name}〕",
                        kv.Name, null, "", "", null, "");
                }).ToList();
                var qdlg = new RefPickerDialog(RefPickText.QtyTitle, RefPickText.QtyCaveat, qrows, null) { Owner = this };
                if (qdlg.ShowDialog() != true || qdlg.Selected is not { } qpick) return;
                var qops = new List<JsonObject>
                {
                    new JsonObject { ["op"] = "set", ["path"] = p.Path, ["value"] = qpick.Value },
                };
                // p.Path receives the quantity's key, linking the field to that result rather than
                // copying its value.
                ApplyRefOps(qops, RefPickText.QtyLinked(qpick.Value));
                return;
            }

            case "pick-mat-ditch":
            {
                // With no ditches, or a "swc.ditches" that is not an array, the action does
                // nothing and sets no status.
                if (NodeAt(doc, "swc.ditches") is not JsonArray ditches || ditches.Count == 0) return;
                // Pick ONE ditch or all of them.
                var all = RefPickText.AllDitches;
                // The first target is the "all" label; each ditch follows as "index: label", and
                // the index is parsed back out below.
                var targets = new List<string> { all };
                for (int i = 0; i < ditches.Count; i++)
                {
                    // A ditch whose name is not a string is labelled by its one-based position, so
                    // index 0 shows as "0: #1".
                    string label = ditches[i]?["name"] is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : $"#{i + 1}";
                    targets.Add($"{i}: {label}");
                }
                // Each material gives a label, a lining type and a Manning n. Two entries share
                // "reinforced_concrete" and differ only in n.
                var materials = new (string Label, string Type, double N)[]
                {
                    (RefPickText.DitchConcrete, "concrete", 0.015),
                    (RefPickText.DitchRc, "reinforced_concrete", 0.014),
                    (RefPickText.DitchRcp, "reinforced_concrete", 0.013),
                    (RefPickText.DitchWetMasonry, "wet_masonry", 0.025),
                    (RefPickText.DitchGabion, "gabion", 0.032),
                    (RefPickText.DitchGrass, "grass", 0.035),
                };
                var rows = materials.Select((m, i) => DitchMaterialRow(m, i, targets)).ToList();
                var dlg = new RefPickerDialog(RefPickText.DitchTitle, RefPickText.DitchBasis, rows, RefPickText.ApplyTo) { Owner = this };
                if (dlg.ShowDialog() != true || dlg.Selected is not { } pick || dlg.SubChoice is not { } to) return;

                // pick.Value is parsed as a position in materials, so each row's value must be its
                // index i.
                var chosen = materials[int.Parse(pick.Value, CultureInfo.InvariantCulture)];
                // A target string equal to the "all" label covers every ditch. Otherwise the
                // number before ':' is used, e.g. "2: East" selects index 2.
                var indices = to == all
                    ? Enumerable.Range(0, ditches.Count).ToList()
                    : new List<int> { int.Parse(to.Split(':')[0], CultureInfo.InvariantCulture) };
                var ops = new List<JsonObject>();
                foreach (int i in indices)
                {
                    // Every chosen ditch gets n and a lining set to a new object that holds only
                    // type.
                    ops.Add(new JsonObject { ["op"] = "set", ["path"] = $"swc.ditches.{i}.n", ["value"] = chosen.N });
                    ops.Add(new JsonObject
                    {
                        ["op"] = "set",
                        ["path"] = $"swc.ditches.{i}.lining",
                        ["value"] = new JsonObject { ["type"] = chosen.Type },
                    });
                }
                ApplyRefOps(ops, RefPickText.DitchApplied(chosen.Label, to));
                return;
            }

            case "pick-mat-wall":
            {
                // Same target and index scheme as the ditch case, applied to "swc.walls".
                if (NodeAt(doc, "swc.walls") is not JsonArray walls || walls.Count == 0) return;
                var all = RefPickText.AllWalls;
                var targets = new List<string> { all };
                for (int i = 0; i < walls.Count; i++)
                {
                    string label = walls[i]?["name"] is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : $"#{i + 1}";
                    targets.Add($"{i}: {label}");
                }
                // Columns: label, concrete strength and steel yield (written to the kgf/cm2 keys),
                // concrete unit weight, base friction and foundation type.
                var materials = new (string Label, double Fc, double Fy, double UnitWeight, double Friction, string Foundation)[]
                {
                    (RefPickText.WallStandard, 210d, 4200d, 24d, 0.55, "soil"),
                    (RefPickText.WallSand, 280d, 4200d, 24.5, 0.5, "soil"),
                    (RefPickText.WallSiltClay, 280d, 4200d, 24.5, 0.4, "soil"),
                    (RefPickText.WallRock, 280d, 4200d, 24.5, 0.7, "rock"),
                };
                var rows = materials.Select((w, i) => WallMaterialRow(w, i, targets)).ToList();
                var dlg = new RefPickerDialog(RefPickText.WallTitle, RefPickText.WallBasis, rows, RefPickText.ApplyTo) { Owner = this };
                if (dlg.ShowDialog() != true || dlg.Selected is not { } pick || dlg.SubChoice is not { } to) return;

                var chosen = materials[int.Parse(pick.Value, CultureInfo.InvariantCulture)];
                var indices = to == all
                    ? Enumerable.Range(0, walls.Count).ToList()
                    : new List<int> { int.Parse(to.Split(':')[0], CultureInfo.InvariantCulture) };
                var ops = new List<JsonObject>();
                foreach (int i in indices)
                {
                    // Base friction and foundation are set on every chosen wall, whatever its
                    // section.
                    ops.Add(new JsonObject { ["op"] = "set", ["path"] = $"swc.walls.{i}.base_friction", ["value"] = chosen.Friction });
                    ops.Add(new JsonObject { ["op"] = "set", ["path"] = $"swc.walls.{i}.foundation", ["value"] = chosen.Foundation });
                    // Only reinforced sections carry the concrete and steel strengths.
                    string? sectionType = NodeAt(doc, $"swc.walls.{i}.section.type")?.GetValue<string>();
                    // Walls with any other section type, or none, receive only friction and
                    // foundation.
                    if (sectionType is "inverted_t" or "l_shape")
                    {
                        ops.Add(new JsonObject { ["op"] = "set", ["path"] = $"swc.walls.{i}.section.fc_kgf_cm2", ["value"] = chosen.Fc });
                        ops.Add(new JsonObject { ["op"] = "set", ["path"] = $"swc.walls.{i}.section.fy_kgf_cm2", ["value"] = chosen.Fy });
                        ops.Add(new JsonObject { ["op"] = "set", ["path"] = $"swc.walls.{i}.section.concrete_unit_weight", ["value"] = chosen.UnitWeight });
                    }
                }
                ApplyRefOps(ops, RefPickText.WallApplied(chosen.Label, to));
                return;
            }
        }
    }

    /// <summary>
    /// Every pick ends here with its ops and a summary text for the status bar.
    /// </summary>
    private void ApplyRefOps(List<JsonObject> ops, string done)
    {
        // The new ops are tried after all earlier ones against the current editor text, and the
        // edited result is discarded. Only the success flag and error are used.
        if (!TryEdit(Editor.Text, OpsArray(_ops.Concat(ops)), out _, out var error))
        { SetStatus(RefWizardMenuText.WriteFailed(error!), Theme.Danger); return; }
        // _ops grows only after the trial succeeds, so a failed pick leaves the list as it was and
        // a later trial does not replay it.
        _ops.AddRange(ops);
        // The parameter view is rebuilt and the inputs are marked changed after _ops is extended,
        // so both reflect the new ops. The status notes that nothing is saved yet.
        RebuildParams(null);
        MarkInputsChanged();
        SetStatus(RefPickText.NotSavedSuffix(done), Theme.Success);
    }

    /// <summary>
    /// A new builder carries the rm flag and the content language for this one row.
    /// </summary>
    private static RefPickerDialog.Row RmKmRow(JsonElement x, bool rm, string contentLang)
        => new RmKmRowBuilder { rm = rm, contentLang = contentLang }.ToRow(x);

    /// <summary>
    /// Ditch and wall rows are both built by passing the shared target list with the material and
    /// its index.
    /// </summary>
    private static RefPickerDialog.Row DitchMaterialRow((string Label, string Type, double N) m, int i, List<string> targets)
        => new TargetRow { targets = targets }.ToRow(m, i);

    private static RefPickerDialog.Row WallMaterialRow((string Label, double Fc, double Fy, double UnitWeight, double Friction, string Foundation) w, int i, List<string> targets)
        => new TargetRowWide { targets = targets }.ToRow(w, i);

    /// <summary>
    /// Internal, settable callback that takes a RefWizardDialog and returns a bool; it is null
    /// until assigned.
    /// </summary>
    internal Func<RefWizardDialog, bool>? RefWizardHook { get; set; }

    /// <summary>
    /// The setter is private, so only MainWindow can change it.
    /// </summary>
    internal RefWizardDialog? LastRefWizard { get; private set; }

    private void InitRefWizard()
    {
        var menu = new ContextMenu();
        var wizardItem = new MenuItem
        {
            Header = RefWizardMenuText.MenuNearbyHere,
            ToolTip = RefWizardMenuText.MenuNearbyTip,
        };
        // The wizard entry is kept in a field so it can be reached after the menu is built.
        _refWizardMenuItem = wizardItem;
        // _ctxWorld is read when the click happens, so the wizard gets the latest right-clicked
        // point.
        wizardItem.Click += (_, _) => OpenRefWizard(_ctxWorld);

        // This disabled item only shows the clicked coordinates; its header is filled each time
        // the menu opens.
        var coordItem = new MenuItem { IsEnabled = false };
        menu.Items.Add(coordItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(wizardItem);
        Map.ContextMenu = menu;

        // Remember the right-clicked point so the wizard entry acts on it.
        Map.PreviewMouseRightButtonDown += (_, e) => _ctxWorld = Map.ScreenToWorld(e.GetPosition(Map));
        // The cadastral entries are ensured and the menu text refreshed before the tool check.
        // While a tool is active, marking the event handled stops the menu from opening.
        Map.ContextMenuOpening += (_, e) =>
        {
            EnsureCadastralAndCleanerContextMenu();
            RefreshRefWizardMenuText();
            if (Map.ActiveTool != default)
            {
                e.Handled = true;
                return;
            }
            coordItem.Header = $"E {_ctxWorld.X:0.0}\u3000N {_ctxWorld.Y:0.0}（TWD97 TM2）";
        };

        // The basemap overlay is synced only when the selector exists; without it no handler is
        // attached.
        if (BasemapBox != null)
            BasemapBox.SelectionChanged += (_, _) => SyncCadastralBasemapOverlay();

        // Loaded priority runs these calls after the window has loaded, not during construction.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            EnsureCadastralToolbarAndHudButtons();
            EnsureCadastralAndCleanerContextMenu();
        }));
    }
}
