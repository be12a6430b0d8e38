/*
 * Runs each configured scenario through the native engine and overlays the resulting outflow
 * hydrographs on the chart; it also backs the command palette's value display and inline editing,
 * and finds optional advanced subtables that nothing uses. LoadScenarioCurvesAsync fills the
 * shared fields _scenQ, _scenPeak, _scenDt and _scenKey. AddScenarioSeries only reads those
 * fields, so it draws nothing until a load has succeeded. OnCommandPalette opens the dialog.
 * FormatParamCurrentValueForPalette renders a parameter's current value, and CommitParamInlineEdit
 * validates input by parameter kind and applies it inside a BatchEdit scope, so one undo reverts
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
        /// <summary>逐一以各情境覆寫值重跑引擎，收集各重現期的出流歷線與尖峰；輸入未變時沿用快取。</summary>
        internal async Task<bool> LoadScenarioCurvesAsync()
        {
            // This guard rejects a second call while an earlier run is still awaiting the engine;
            // false means no fresh curves were produced.
            if (_scenBusy)
            {
                return false;
            }
            // A missing "scenarios" node, a node that is not an array, or an empty array all end
            // here with a warning.
            if (NodeAt(WorkingJson(), "scenarios") is not JsonArray scen || scen.Count == 0)
            {
                SetStatus(NewFeaturesText.NoScenarios, Theme.Warning);
                return false;
            }
            string toml = WorkingText();
            string baseDir = ProjectDir;
            JsonObject baseOv = JsonNode.Parse(OverridesJson(true))!.AsObject();
            // The cache key joins the working TOML text and the serialized base overrides. If
            // neither has changed since the last successful load and curves exist, the engine is
            // not run again.
            string key = toml + "\n" + baseOv.ToJsonString();
            if (_scenKey == key && _scenQ != null)
            {
                return true;
            }
            // The busy flag is set before the first await. The finally block clears it on success,
            // on failure and on early return.
            _scenBusy = true;
            var outQ = new Dictionary<string, Dictionary<int, double[]>>();
            var outP = new Dictionary<string, Dictionary<int, double>>();
            int n = 0;
            try
            {
                foreach (JsonObject e in scen.OfType<JsonObject>())
                {
                    // An entry without a name gets a default from its 1-based position, because n
                    // is read before it is incremented. Two scenarios with the same name share a
                    // key in outQ and outP, so the later one replaces the earlier.
                    string name = e["name"]?.GetValue<string>() ?? NewFeaturesText.ScenarioDefault(n + 1);
                    n++;
                    SetStatus(NewFeaturesText.OverlayComputing(n, scen.Count, name), Theme.Warning);

                    // Every scenario starts from a deep clone of the base overrides, so its set
                    // and unset edits never leak into the base object or into the next scenario.
                    var ov = (JsonObject)baseOv.DeepClone();
                    JsonObject set = ov["set"] as JsonObject ?? new JsonObject();
                    ov["set"] = set;
                    if (e["set"] is JsonObject scenSet)
                    {
                        foreach (KeyValuePair<string, JsonNode?> kv in scenSet)
                        {
                            // A scenario's set values replace any base set value with the same
                            // key. They are cloned because a JsonNode can belong to only one
                            // parent.
                            set[kv.Key] = kv.Value?.DeepClone();
                        }
                    }
                    JsonArray unset = ov["unset"] as JsonArray ?? new JsonArray();
                    ov["unset"] = unset;
                    if (e["unset"] is JsonArray scenUnset)
                    {
                        foreach (JsonNode? u in scenUnset)
                        {
                            // Only string entries are taken from the scenario's unset list, and a
                            // key already in unset is not added twice.
                            if (u is JsonValue v && v.TryGetValue(out string? up) && !unset.Any(x => x?.GetValue<string>() == up))
                            {
                                unset.Add(up);
                            }
                        }
                    }
                    // 同時出現在 set 與 unset 的鍵以 unset 為準
                    foreach (string k in set.Select(kv => kv.Key).ToList())
                    {
                        if (unset.Any(x => x?.GetValue<string>() == k))
                        {
                            set.Remove(k);
                        }
                    }

                    // The merged overrides are serialized and passed to Native.Run on a
                    // thread-pool task so the window stays responsive. The parsed result is
                    // disposed at the end of each iteration.
                    string ovs = ov.ToJsonString();
                    using JsonDocument doc = JsonDocument.Parse(await Task.Run(() => Native.Run(toml, baseDir, ovs, null)));
                    JsonElement root = doc.RootElement;
                    var curves = new Dictionary<int, double[]>();
                    var peaks = new Dictionary<int, double>();
                    // When the run reports ok false or has no outflow results, the scenario is
                    // still recorded with empty dictionaries. AddScenarioSeries then skips it,
                    // because it has no curve for any period.
                    if (root.GetProperty("ok").GetBoolean() && Has(root.GetProperty("results"), "outflow", out JsonElement outflow))
                    {
                        foreach (JsonElement routed in Ax(outflow, "routed"))
                        {
                            // Curves are keyed by return period. If two routed entries share a
                            // period, the later one wins.
                            int period = routed.GetProperty("return_period").GetInt32();
                            curves[period] = Arr(routed.GetProperty("result").GetProperty("outflow_cms"));
                            double? peak = Nx(routed.GetProperty("result"), "peak_outflow_cms");
                            // A peak is stored only when the engine reports one. AddScenarioSeries
                            // otherwise falls back to the curve's maximum.
                            if (peak.HasValue)
                            {
                                peaks[period] = peak.Value;
                            }
                        }
                        JsonElement runoff = Ax(outflow, "runoff").FirstOrDefault();
                        if (runoff.ValueKind == JsonValueKind.Object)
                        {
                            // The step is taken from the first runoff entry's post flow dt_s and
                            // converted from seconds to minutes, for example 300 s becomes 5. The
                            // field is shared by all scenarios, so the last scenario that has
                            // runoff sets it.
                            _scenDt = runoff.GetProperty("post").GetProperty("flow").GetProperty("dt_s").GetDouble() / 60d;
                        }
                    }
                    outQ[name] = curves;
                    outP[name] = peaks;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing property in the engine JSON, aborts the whole
                // batch. The previous _scenQ, _scenPeak and _scenKey stay as they were.
                SetStatus(NewFeaturesText.OverlayFailed(ex.Message), Theme.Danger);
                return false;
            }
            finally
            {
                _scenBusy = false;
            }
            // Results and the cache key are committed together, and only after every scenario has
            // run.
            _scenQ = outQ;
            _scenPeak = outP;
            _scenKey = key;
            // The reported count is the number of distinct scenario names, not the number of
            // entries.
            SetStatus(NewFeaturesText.OverlayDone(outQ.Count), Theme.Success);
            return true;
        }

        /// <summary>將各情境在重現期 t 的出流歷線疊加到圖表，兩條以上時再加上包絡線。</summary>
        private void AddScenarioSeries(int t, double dt, List<string> info)
        {
            // Nothing is drawn unless the overlay checkbox is checked and a load has stored
            // curves.
            if (ScenarioOverlay.IsChecked != true || _scenQ == null)
            {
                return;
            }
            // Colours cycle through these five, so a sixth scenario reuses the first colour
            // through the modulo below.
            Color[] palette =
            {
                Color.FromRgb(142, 36, 170),
                Color.FromRgb(0, 131, 143),
                Color.FromRgb(173, 20, 87),
                Color.FromRgb(109, 76, 65),
                Color.FromRgb(85, 139, 47),
            };
            // The after-detention series already on the chart is not added again. It only takes
            // part in the envelope.
            ChartView.Series? detained = Chart.Data.FirstOrDefault(s => s.Name == MwResultText.SeriesAfterDetention);
            var curves = new List<double[]>();
            if (detained != null)
            {
                curves.Add(detained.Y);
            }
            int colorIndex = 0;
            foreach ((string name, Dictionary<int, double[]> byPeriod) in _scenQ)
            {
                if (byPeriod.TryGetValue(t, out double[]? y) && y.Length != 0)
                {
                    // The time axis is the sample index times _scenDt; with a 5-minute step the
                    // points fall at 0, 5, 10 and so on.
                    double[] x = Enumerable.Range(0, y.Length).Select(i => i * _scenDt).ToArray();
                    Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesScenario(name), x, y, palette[colorIndex++ % palette.Length], false, true, false, false, null, null));
                    curves.Add(y);
                    // The engine-reported peak for period t is preferred; otherwise the maximum of
                    // the plotted curve is shown.
                    double peak = _scenPeak.TryGetValue(name, out Dictionary<int, double>? peaks) && peaks.TryGetValue(t, out double p) ? p : y.Max();
                    info.Add(NewFeaturesText.ScenarioPeak(name, peak));
                }
            }
            // The envelope needs at least two curves, and the detention series counts as one of
            // them.
            if (curves.Count >= 2)
            {
                int length = curves.Max(c => c.Length);
                // At each index the envelope takes the largest value among the curves long enough
                // to reach it. Shorter curves drop out, and the longest curve always contributes.
                double[] envelope = Enumerable.Range(0, length).Select(i => curves.Where(c => i < c.Length).Max(c => c[i])).ToArray();
                // The envelope's x step is the smaller of dt and _scenDt, for example dt 10 and
                // _scenDt 5 give 0, 5, 10 and so on.
                Chart.Data.Add(new ChartView.Series(NewFeaturesText.SeriesEnvelope, Enumerable.Range(0, length).Select(i => i * Math.Min(dt, _scenDt)).ToArray(), envelope, Color.FromRgb(38, 50, 56), false, false, false, false, null, null));
            }
        }

        internal TreeView ModelExplorerTree => _modelTreeView;

        internal IReadOnlyList<ModelTreeNode> ModelExplorerRoots => _modelTreeRoots;

        internal string ElementFieldFilterText => _elementFieldFilter;

        /// <summary>路徑是否落在選用進階子表之下；是則回傳該子表根路徑。</summary>
        internal static bool IsOptionalAdvancedSubtable(string path, out string subRoot)
        {
            subRoot = "";
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            // The last path segment is never tested, so a key that is itself an advanced name but
            // a leaf does not count. The leftmost matching segment decides the root: "a.X.b" gives
            // "a.X" when X is listed, while "a.X" gives false.
            string[] parts = path.Split('.');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (Array.IndexOf(OptionalAdvancedKeys, parts[i]) >= 0)
                {
                    subRoot = string.Join(".", parts.Take(i + 1));
                    return true;
                }
            }
            return false;
        }

        /// <summary>收集沒有任何參數被使用的選用進階子表根路徑。</summary>
        internal HashSet<string> CollectUnusedAdvancedRoots()
        {
            var all = new HashSet<string>(StringComparer.Ordinal);
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (ParamItem p in _allParams)
            {
                if (IsOptionalAdvancedSubtable(p.Path, out string root))
                {
                    all.Add(root);
                    // A root counts as used if any parameter under it is in the file, changed,
                    // required or invalid, or is a list, map or action.
                    bool inUse = p.InFile || p.IsChanged || p.Required || p.HasInputError
                        || p.Kind is ParamKind.List or ParamKind.Map or ParamKind.Action;
                    if (inUse)
                    {
                        used.Add(root);
                    }
                }
            }
            // The result is every root that was seen minus the roots that are in use.
            all.ExceptWith(used);
            return all;
        }

        private void OnCommandPalette(object sender, RoutedEventArgs e)
        {
            // Entries are rebuilt each time the palette opens, so they reflect the current
            // parameter state.
            var dialog = new CommandPaletteDialog(BuildCommandPaletteEntries()) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.SelectedEntry != null)
            {
                // Inline edits were already applied inside the dialog, so only their status
                // message is shown here; any other selection runs its entry.
                if (dialog.HandledByInlineEdit)
                {
                    if (!string.IsNullOrEmpty(dialog.InlineEditStatusMessage))
                    {
                        SetStatus(dialog.InlineEditStatusMessage, Theme.Success);
                    }
                }
                else
                {
                    dialog.SelectedEntry.Execute();
                }
            }
        }

        /// <summary>
        /// Returns null when the working text is blank or when the native call throws, so callers
        /// must treat null as status not available.
        /// </summary>
        private string? TryGetSignoffStatusJsonSafe()
        {
            try
            {
                string text = WorkingText();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }
                return Native.SignoffJson(text, "{\"op\":\"status\"}");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>命令面板中顯示的參數目前值（簡報模式下遮蔽商務金額）。</summary>
        internal string FormatParamCurrentValueForPalette(ParamItem item)
        {
            // Masking is checked before the kind, so sensitive values of any kind show only the
            // mask token.
            if (IsPresentationMode && IsSensitiveBusinessOrQcParam(item))
            {
                return PresentationMaskToken;
            }
            string unit = item.DisplayUnit;
            string unitSuffix = string.IsNullOrWhiteSpace(unit) ? "" : " " + unit;
            switch (item.Kind)
            {
                case ParamKind.Number:
                    // A number is shown with its display unit. Without a number, the default text
                    // is shown if there is one, otherwise the unset label.
                    return item.HasNumber
                        ? UiUnits.FormatDisplayNumber(item.Number!.Value, item.Unit, item.IsInteger) + unitSuffix
                        : item.DefaultText.Length > 0 ? ParamOpsText.PaletteDefault(item.DefaultText) : ParamOpsText.PaletteUnset;
                case ParamKind.Bool:
                    return item.BoolValue ? ParamOpsText.PaletteOn : ParamOpsText.PaletteOff;
                case ParamKind.Choice:
                    return item.Selected?.Label ?? ParamOpsText.PaletteDefaultChoice;
                case ParamKind.Text:
                    if (string.IsNullOrWhiteSpace(item.Text))
                    {
                        return ParamOpsText.PaletteBlank;
                    }
                    // Text longer than 24 characters is cut to 24 and given an ellipsis. Newlines
                    // become spaces so the value fits on one palette line.
                    return item.Text.Length > 24
                        ? item.Text.Substring(0, 24).Replace('\n', ' ') + "…"
                        : item.Text.Replace('\n', ' ');
                case ParamKind.Table:
                    return item.RowCountText;
                case ParamKind.List:
                case ParamKind.Map:
                    return ParamOpsText.PaletteItems(item.Count);
                case ParamKind.Element:
                    return ParamOpsText.PaletteElement;
                default:
                    return "";
            }
        }

        /// <summary>從命令面板直接修改參數值；成功時可 Ctrl+Z 復原。</summary>
        internal (bool, string) CommitParamInlineEdit(ParamItem item, string rawInput, ParamSignoffBadgeKind signoffBadge = ParamSignoffBadgeKind.NotApplicable)
        {
            // The presentation-mode lock is checked before the sign-off lock, so a masked item
            // reports the masking message even if it is also signed off.
            if (IsPresentationMode && IsSensitiveBusinessOrQcParam(item))
            {
                return (false, UiI18n.Pick(
                    "簡報防洩密模式中已鎖定商務金額欄位：" + PresentationMaskToken,
                    "Commercial amounts are locked while presentation masking is on: " + PresentationMaskToken,
                    "プレゼン用マスク中は金額欄をロックしています：" + PresentationMaskToken));
            }
            if (signoffBadge == ParamSignoffBadgeKind.Locked)
            {
                return (false, UiI18n.Pick(
                    "「" + item.Label + "」目前已簽證鎖定，請先於品管簽證視窗解鎖後再修改。",
                    "“" + item.DisplayLabel + "” is locked after sign-off; unlock it in the QA sign-off window before editing.",
                    "「" + item.DisplayLabel + "」は承認済みでロックされています。品質管理の承認画面でロックを解除してから変更してください。"));
            }
            // Null input is treated as empty input.
            string trimmed = (rawInput ?? "").Trim();

            // Each successful change happens inside this BatchEdit scope, whose label names the
            // item, so a single Ctrl+Z reverts it.
            IDisposable BeginEdit() => BatchEdit(UiI18n.Pick(
                "快速搜尋原地修改「" + item.Label + "」",
                "Inline edit from search: “" + item.DisplayLabel + "”",
                "検索からその場変更：「" + item.DisplayLabel + "」"));

            (bool, string) Changed(string shown, string shownEn) => (true, UiI18n.Pick(
                $"⚡ 已於搜尋面板原地修改「{item.Group} › {item.Label}」為 {shown}（可按 Ctrl+Z 復原）",
                $"⚡ Changed “{item.DisplayGroup} › {item.DisplayLabel}” to {shownEn} from the search panel (Ctrl+Z to undo)",
                $"⚡ 検索パネルから「{item.DisplayGroup} › {item.DisplayLabel}」を {shown} に変更しました（Ctrl+Z で元に戻せます）"));

            if (item.Kind == ParamKind.Number)
            {
                // Empty input is rejected only when the item had an original number or is
                // required. Otherwise it passes through and clears the value.
                if (trimmed.Length == 0 && (item.OriginalNumber.HasValue || item.Required))
                {
                    return (false, UiI18n.Pick(
                        "請輸入有效數值或算式（如 32、280、45cm）。",
                        "Enter a valid number or expression (e.g. 32, 280, 45cm).",
                        "有効な数値または計算式を入力してください（例：32、280、45cm）。"));
                }
                // The input is first evaluated in the display unit to catch errors early. The
                // parsed value is discarded and only the error text is used.
                if (trimmed.Length > 0 && !EngineeringInput.TryEvaluate(trimmed, item.DisplayUnit, item.IsInteger, out double _, out bool _, out string error))
                {
                    return (false, error);
                }
                using (BeginEdit())
                {
                    item.ValueText = trimmed;
                    // Assigning ValueText can still flag an error. In that case the number is
                    // restored to its original value inside the batch and the error is returned.
                    if (item.HasInputError)
                    {
                        string inputError = item.InputError;
                        item.Number = item.OriginalNumber;
                        return (false, inputError);
                    }
                    item.CommitExpression();
                }
                // The changed-items text is refreshed after the batch scope has closed.
                UpdateChangedText();
                string shown = FormatParamCurrentValueForPalette(item);
                return Changed(shown, shown);
            }
            if (item.Kind == ParamKind.Bool)
            {
                // Both readings are computed. Input that matches both, such as "是否", has on set to
                // true, so the switch turns on.
                bool on = trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("1", StringComparison.Ordinal)
                    || trimmed.Equals("on", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase)
                    || trimmed.Contains('是') || trimmed.Contains("開");
                bool off = trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("0", StringComparison.Ordinal)
                    || trimmed.Equals("off", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("no", StringComparison.OrdinalIgnoreCase)
                    || trimmed.Contains('否') || trimmed.Contains("關");
                // Input that matches neither reading changes nothing and returns a hint listing
                // the accepted words.
                if (!on && !off)
                {
                    return (false, UiI18n.Pick(
                        "布林開關請輸入 true / false、1 / 0 或 是 / 否。",
                        "For an on/off switch, enter true / false, 1 / 0 or yes / no.",
                        "オン／オフ項目は true / false、1 / 0、はい / いいえ のいずれかを入力してください。"));
                }
                using (BeginEdit())
                {
                    item.BoolValue = on;
                }
                UpdateChangedText();
                string shown = FormatParamCurrentValueForPalette(item);
                return Changed(shown, shown);
            }
            if (item.Kind == ParamKind.Choice)
            {
                // An exact value or label match wins; otherwise the first choice whose label
                // contains the input is taken. Empty input matches the first choice, because every
                // label contains the empty string.
                ChoiceVM? choice = item.Choices.FirstOrDefault(c =>
                    string.Equals(c.Value, trimmed, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.Label, trimmed, StringComparison.OrdinalIgnoreCase))
                    ?? item.Choices.FirstOrDefault(c => c.Label.Contains(trimmed, StringComparison.OrdinalIgnoreCase));
                // The failure message lists at most the first five choice labels.
                if (choice == null)
                {
                    return (false, UiI18n.Pick("找不到相符選項，可輸入：", "No matching option. You can enter: ", "一致する選択肢がありません。入力できる値：")
                        + string.Join(" / ", item.Choices.Take(5).Select(c => c.Label)));
                }
                using (BeginEdit())
                {
                    item.Selected = choice;
                }
                UpdateChangedText();
                return Changed(choice.Label, choice.Label);
            }
            // Only single-line text is edited here, and it is stored trimmed. Multi-line text,
            // tables, lists, maps and elements fall through to the message below.
            if (item.Kind == ParamKind.Text && item.SingleLine)
            {
                using (BeginEdit())
                {
                    item.Text = trimmed;
                }
                UpdateChangedText();
                return Changed("「" + trimmed + "」", "“" + trimmed + "”");
            }
            return (false, UiI18n.Pick(
                "此項目屬於多列複合結構，請按 Ctrl+Enter 跳轉至右側參數面板編輯。",
                "This item is a multi-row structure. Press Ctrl+Enter to edit it in the parameter panel.",
                "この項目は複数行の構造です。Ctrl+Enter で右側のパラメータパネルへ移動して編集してください。"));
        }
    }
}
