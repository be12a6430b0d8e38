/*
 * Connects the toolbox panel to the open project. It writes tool values into numeric parameters,
 * and it turns unit-conversion results and calculation-core check rows into JSON "set"/"append"
 * operations collected in a caller-supplied list. It also decides which design jurisdiction the
 * toolbox computes under, in this order: the user's explicit choice, then the project's
 * jurisdiction.preset mapped by ToolMarketFromJurisdictionPreset, then "tw".
 * ProjectJurisdictionPresetForTools caches the preset against the editor text and op count.
 * SyncToolMarketControls pushes the resolved market into the combo box and source label that
 * BuildToolMarketRow creates, while a flag mutes the combo's own change handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using HydroStudio.Contracts;

namespace HydroStudio
{
    public partial class MainWindow
    {
        /// <summary>將數值寫入指定路徑之數值參數，並於工具箱狀態列提示。</summary>
        internal bool ApplyToolValue(string path, double v)
        {
            // Takes the first parameter whose path matches exactly; a missing path or a
            // non-numeric kind returns false and leaves the status bar unchanged.
            var item = _allParams.FirstOrDefault(p => p.Path == path);
            if (item == null || item.Kind != ParamKind.Number) return false;
            item.Number = v;
            // The status text uses G6 in invariant culture, so 12.3456789 shows as 12.3457
            // regardless of the UI locale.
            _toolStatus.Text = ToolboxText.ValueApplied(path, v.ToString("G6", System.Globalization.CultureInfo.InvariantCulture));
            _toolStatus.Foreground = Theme.Success;
            return true;
        }

        /// <summary>
        /// Builds two operations for one conversion: a vars entry holding the converted value and a
        /// report check row documenting it. num and ch read numeric and choice inputs by key with a
        /// default.
        /// </summary>
        private static void AppendUnitConversionOps(
            JsonNode wJson, string elemName, ToolOutputDto dto,
            Func<string, double, double> num, Func<string, string, string> ch,
            List<JsonObject> ops)
        {
            var quantity = ch("quantity", "length");
            // The source-unit key depends on the quantity, e.g. quantity "force" reads
            // "from_force"; it is empty when unset.
            var fromRaw = ch("from_" + quantity, "");
            var vIn = num("value", 1.0);
            var primary = dto.Values.FirstOrDefault();
            // The converted value is the first tool output, parsed in invariant culture; if that
            // output is missing or unparsable it falls back to the input, which makes the factor
            // 1.
            var vOut = double.TryParse(primary?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pv) ? pv : vIn;
            var unit = primary?.Unit ?? primary?.Key ?? "";
            // Factor is output over input, e.g. 10 kgf giving 98.0665 N yields 9.80665; inputs
            // within 1e-30 of zero use 1 to avoid dividing by zero.
            var factor = Math.Abs(vIn) > 1e-30 ? vOut / vIn : 1.0;

            var existingVars = NodeAt(wJson, "vars") as JsonObject;
            // The sequence starts at the existing var count plus one. The quantity is stripped to
            // letters, digits and underscores so the name fits a dotted path, e.g. "length" with
            // three vars gives unit_length_4.
            var seq = (existingVars?.Count ?? 0) + 1;
            var safeQty = Regex.Replace(quantity, @"[^a-zA-Z0-9_]", "");
            var varName = $"unit_{safeQty}_{seq}";
            // Bumps the sequence until the name is unused, so an existing variable is never
            // overwritten by a later conversion.
            while (existingVars != null && existingVars.ContainsKey(varName)) { seq++; varName = $"unit_{safeQty}_{seq}"; }

            // Operations are only collected here; the caller decides when to apply the list.
            ops.Add(new JsonObject { ["op"] = "set", ["path"] = $"vars.{varName}", ["value"] = vOut });
            ops.Add(new JsonObject
            {
                ["op"] = "append",
                ["path"] = "report.custom_checks",
                ["value"] = new JsonObject
                {
                    ["group"] = PT("單位換算紀錄", "Unit conversion record", "単位換算記録"),
                    ["name"] = PT($"{elemName}：{vIn:G8} {fromRaw} 換算標準 SI 單位（變數 vars.{varName}）",
                                  $"{elemName}: {vIn:G8} {fromRaw} converted to standard SI units (variable vars.{varName})",
                                  $"{elemName}：{vIn:G8} {fromRaw} を標準 SI 単位に換算（変数 vars.{varName}）"),
                    ["formula"] = Math.Abs(vIn) > 1e-30
                        ? $"{vIn.ToString("G10", System.Globalization.CultureInfo.InvariantCulture)} * {factor.ToString("G12", System.Globalization.CultureInfo.InvariantCulture)}"
                        : "0.0",
                    ["unit"] = unit,
                    ["note"] = PT("由工程單位換算工具帶入（標準重力 1 kgf = 9.80665 N）",
                                  "From the engineering unit conversion tool (standard gravity 1 kgf = 9.80665 N)",
                                  "工学単位換算ツールから取込み（標準重力 1 kgf = 9.80665 N）"),
                },
            });
        }

        /// <summary>試算表回報狀態訊息：警告以警示色、否則以成功色顯示於狀態列。</summary>
        internal void ReportSpreadsheetStatus(string msg, bool isWarning)
        {
            SetStatus(msg, isWarning ? Theme.Warning : Theme.Success);
        }

        /// <summary>試算表內容已變更：更新變更計數並標記輸入已變更。</summary>
        internal void NotifySpreadsheetEdited()
        {
            UpdateChangedText();
            MarkInputsChanged();
        }

        /// <summary>正規化工具箱法規代碼：tw / en / us / ja（uk、eu 視為 Eurocode 家族）。</summary>
        internal static string NormalizeToolMarket(string code)
        {
            // Null becomes empty and underscores become hyphens, so "zh_TW" matches "zh-tw".
            // Unknown codes return null, which SetToolMarketChoice turns into an
            // ArgumentException.
            var x = (code ?? "").Trim().ToLowerInvariant().Replace('_', '-');
            switch (x)
            {
                case "tw": case "zh-tw": case "taiwan": return "tw";
                // UK, GB and EU codes all fold into the "en" market family.
                case "en": case "uk": case "gb": case "eu": return "en";
                case "us": case "usa": return "us";
                case "ja": case "jp": case "jpn": return "ja";
                default: return null;
            }
        }

        /// <summary>專案 [jurisdiction] preset（TW-CODE2010、US-IBC2021、JP-H29 等）→ 工具箱規範市場。</summary>
        internal static string ToolMarketFromJurisdictionPreset(string preset)
        {
            // Hyphens become underscores, so "TW-CODE2010" becomes "tw_code2010" and matches the
            // "tw_" prefix. An empty or unmatched preset returns null, which callers treat as
            // having no project market.
            var p = (preset ?? "").Trim().ToLowerInvariant().Replace('-', '_');
            if (p.Length == 0) return null;
            if (p == "tw" || p.StartsWith("tw_", StringComparison.Ordinal)) return "tw";
            if (p == "us" || p.StartsWith("us_", StringComparison.Ordinal)) return "us";
            // hk, intl, uk, eu, any "eu_" preset and any preset starting with "ec7" all map to the
            // "en" market.
            if (p == "hk" || p == "intl" || p == "uk" || p == "eu" ||
                p.StartsWith("eu_", StringComparison.Ordinal) || p.StartsWith("ec7", StringComparison.Ordinal))
                return "en";
            if (p == "jp" || p.StartsWith("jp_", StringComparison.Ordinal)) return "ja";
            return null;
        }

        /// <summary>依已開啟專案之 [jurisdiction] preset 推定工具箱法域（無專案或未明確設定時回傳 null）。</summary>
        private string ProjectJurisdictionPresetForTools()
        {
            // An empty editor resets the cache and reports no preset without parsing anything.
            var text = Editor?.Text ?? "";
            if (string.IsNullOrWhiteSpace(text))
            {
                _toolMarketProjectText = text;
                _toolMarketProjectPreset = null;
                return null;
            }
            var sig = text + "\u0001" + _ops.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!string.Equals(sig, _toolMarketProjectText, StringComparison.Ordinal))
            {
                _toolMarketProjectText = sig;
                // The key is stored before parsing. If parsing throws, or WorkingJson returns
                // null, the previous preset is kept until the text or op count changes again.
                try
                {
                    var wJson = WorkingJson();
                    if (wJson != null)
                        _toolMarketProjectPreset = NodeAt(wJson, "jurisdiction.preset") is JsonValue pv
                            && pv.TryGetValue<string>(out var name) && !string.IsNullOrWhiteSpace(name)
                            ? name.Trim()
                            : null;
                }
                catch { /* 解析失敗維持既有快取 */ }
            }
            return _toolMarketProjectPreset;
        }

        /// <summary>工具箱生效之計算法域：使用者顯式選擇優先，否則依專案 preset，否則臺灣。</summary>
        internal string EffectiveToolMarket =>
            _toolMarketUserChoice ?? ToolMarketFromJurisdictionPreset(ProjectJurisdictionPresetForTools()) ?? "tw";

        /// <summary>工具箱法域來源：user（使用者）／project（專案 preset）／default（預設）。</summary>
        internal string ToolMarketSource
        {
            get
            {
                // "user" wins whenever a manual choice exists; otherwise the source is "project"
                // only when the preset maps to a known market.
                if (_toolMarketUserChoice != null) return "user";
                return ToolMarketFromJurisdictionPreset(ProjectJurisdictionPresetForTools()) != null ? "project" : "default";
            }
        }

        /// <summary>使用者手動選擇之法域（驗證用）：null 表示尚未手動選擇。</summary>
        internal string ToolMarketUserChoice => _toolMarketUserChoice;

        /// <summary>最近一次工具箱計算之輸入 JSON（驗證用）。</summary>
        internal string ToolLastCalcInputJson => _toolLastCalcInputJson;

        /// <summary>使用者變更法域：記憶草稿並立即刷新當前頁（null = 還原依專案推定）。</summary>
        internal void SetToolMarketChoice(string code)
        {
            // Null clears the manual choice. A non-null code must normalize, or the method throws
            // before any state changes.
            string normalized = null;
            if (code != null)
            {
                normalized = NormalizeToolMarket(code)
                    ?? throw new ArgumentException(ToolboxText.UnsupportedMarket(code));
            }
            // Drafts are loaded first so the comparison below sees any choice already persisted on
            // disk.
            EnsureToolDraftsLoaded();
            // Re-selecting the current choice only resyncs the controls; nothing is persisted or
            // recomputed.
            if (string.Equals(_toolMarketUserChoice, normalized, StringComparison.Ordinal))
            {
                SyncToolMarketControls();
                return;
            }
            _toolMarketUserChoice = normalized;
            PersistToolDraftsToDisk();
            SyncToolMarketControls();
            // Recomputes only when a tool is open and already has a result to refresh.
            if (_tool != null && _toolResult != null) ToolCompute();
        }

        /// <summary>內建工具箱帶入專案前要求當前法域可寫入專案，避免送審落回臺灣係數。</summary>
        bool PreflightOverseasToolProjectExport()
        {
            // With no tool open, or the Taiwan market in effect, the check passes. A payload that
            // cannot be built also passes here.
            if (_tool == null || EffectiveToolMarket == "tw")
                return true;
            var payload = BuildActiveToolExportPayload(out var earlyErr, out _);
            if (payload == null || earlyErr != null)
                return true;
            // Asks the native export for the active tool and payload; any error means this
            // market's results cannot be written into the project.
            var native = ScratchpadManager.TryNativeToolExport(
                _tool.Name,
                JsonSerializer.Serialize(payload));
            if (native.Error == null)
                return true;
            // Records the refusal in LastToolExportNotice and LastToolExportRefused, then shows it
            // in red on both status bars.
            LastToolExportNotice = native.Error;
            LastToolExportRefused = true;
            SetStatus(native.Error, Theme.Danger);
            if (_toolStatus != null)
            {
                _toolStatus.Text = native.Error;
                _toolStatus.Foreground = Theme.Danger;
            }
            // The modal warning appears only when none of the UX-test, self-test or snapshot
            // directories is set.
            if (_uxTestDir == null && _selftestDir == null && _snapshotDir == null)
            {
                UiMessageBox.Show(
                    this,
                    native.Error,
                    UiI18n.Pick("無法帶入專案", "Cannot carry into a project", "プロジェクトに反映できません"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            return false;
        }

        /// <summary>驗證用：自磁碟重讀工具箱草稿（模擬重新開啟 App）。</summary>
        internal void ReloadToolDraftsFromDiskForTest()
        {
            // Clearing the choice and the loaded flag forces EnsureToolDraftsLoaded to reread
            // everything from disk.
            _toolDrafts.Clear();
            _toolMarketUserChoice = null;
            _toolDraftsLoaded = false;
            EnsureToolDraftsLoaded();
            SyncToolMarketControls();
        }

        FrameworkElement BuildToolMarketRow(DataTemplate choiceTemplate)
        {
            const string tipZh =
                "決定工具箱採用之規範體系、係數來源與檢核門檻；介面語言只改變顯示文字，不影響計算。"
                + "開啟專案且設有 [jurisdiction] preset 時預設依專案推定，選定後會記憶。";
            const string tipEn = "Selects the design codes, coefficient sources and acceptance criteria used by the toolbox. The interface language only changes displayed text and never the calculation. Defaults to the open project's [jurisdiction] preset; your choice is remembered.";
            const string tipJa = "ツール箱で用いる設計基準・係数の出典・照査基準値を選択します。表示言語は表示文字のみを切り替え、計算結果には影響しません。既定値は開いているプロジェクトの [jurisdiction] preset に従い、選択内容は記憶されます。";
            var tip = UiI18n.Pick(tipZh, tipEn, tipJa);

            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            var grid = new Grid();
            var labelCol = new ColumnDefinition { Width = new GridLength(142) };
            // The label column is fixed at 142 px and recorded in _toolFormLabelCols. The field
            // column takes the remaining width with an 84 px minimum.
            _toolFormLabelCols.Add(labelCol);
            grid.ColumnDefinitions.Add(labelCol);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 84 });

            var lbl = new TextBlock
            {
                Text = UiI18n.Pick("計算法域", "Design jurisdiction", "適用基準（法域）"),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = tip,
            };
            grid.Children.Add(lbl);

            var fieldHost = new StackPanel();
            // Each choice carries the market code as Value, and SelectedValuePath makes
            // SelectedValue that code, e.g. "us".
            var choices = ToolMarketChoices.Select(c =>
                new ToolChoice(c.val, UiI18n.Pick(c.zh, c.en, c.ja))).ToList();
            _toolMarketBox = new ComboBox
            {
                SelectedValuePath = nameof(ToolChoice.Value),
                ItemTemplate = choiceTemplate,
                ItemsSource = choices,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ToolTip = tip,
            };
            AutomationProperties.SetName(_toolMarketBox, UiI18n.Pick("工具箱計算法域", "Toolbox design jurisdiction", "ツール箱の適用基準"));
            // Changes made by SyncToolMarketControls are ignored. Otherwise a programmatic
            // selection would call SetToolMarketChoice and turn a project-inferred market into a
            // persisted user choice.
            _toolMarketBox.SelectionChanged += (_, _) =>
            {
                if (_syncingToolMarket) return;
                if (_toolMarketBox?.SelectedValue is string code) SetToolMarketChoice(code);
            };
            fieldHost.Children.Add(_toolMarketBox);

            var actionRow = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
            _toolMarketFollowBtn = new Button
            {
                Content = UiI18n.Pick("↺ 改回依專案", "↺ Follow project", "↺ プロジェクトに従う"),
                Style = (Style)FindResource("SmallButton"),
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = UiI18n.Pick(
                    "清除手動選擇，改依開啟中專案之 [jurisdiction] preset 推定（無專案或未設定時為臺灣）",
                    "Clear the manual choice and follow the open project's [jurisdiction] preset (Taiwan if none).",
                    "手動選択を解除し、開いているプロジェクトの [jurisdiction] preset に従います（未設定時は台湾）。"),
            };
            // Passing null clears the manual choice, so the market is inferred from the project
            // again.
            _toolMarketFollowBtn.Click += (_, _) => SetToolMarketChoice(null);
            DockPanel.SetDock(_toolMarketFollowBtn, Dock.Right);
            actionRow.Children.Add(_toolMarketFollowBtn);
            _toolMarketSourceText = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _toolMarketSourceText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            actionRow.Children.Add(_toolMarketSourceText);
            fieldHost.Children.Add(actionRow);

            Grid.SetColumn(fieldHost, 1);
            grid.Children.Add(fieldHost);
            row.Children.Add(grid);
            // Runs once the controls exist so the initial selection and source label reflect the
            // current state.
            SyncToolMarketControls();
            return row;
        }

        void SyncToolMarketControls()
        {
            // Before the row is built there are no controls to update.
            if (_toolMarketBox == null) return;
            var effective = EffectiveToolMarket;
            var source = ToolMarketSource;
            // The flag is reset in finally, so an exception during selection cannot leave the
            // change handler permanently muted.
            _syncingToolMarket = true;
            try
            {
                // Assigns only when the value differs, to avoid a redundant selection change.
                if (_toolMarketBox.SelectedValue as string != effective)
                    _toolMarketBox.SelectedValue = effective;
            }
            finally { _syncingToolMarket = false; }
            if (_toolMarketSourceText != null)
            {
                var projPreset = ProjectJurisdictionPresetForTools();
                // The default case tells apart two situations: no preset at all, and a preset that
                // ToolMarketFromJurisdictionPreset cannot map, which also falls back to Taiwan.
                _toolMarketSourceText.Text = source switch
                {
                    "user" => UiI18n.Pick("使用者指定（已記憶，重開後沿用）",
                        "Set by user (remembered across sessions)",
                        "ユーザー指定（記憶済み・次回起動時も適用）"),
                    "project" => UiI18n.Pick("依專案 [jurisdiction] preset = " + projPreset + " 推定",
                        "From the project's [jurisdiction] preset = " + projPreset,
                        "プロジェクトの [jurisdiction] preset = " + projPreset + " から設定"),
                    _ => string.IsNullOrWhiteSpace(projPreset)
                        ? UiI18n.Pick("預設：臺灣（未開啟專案，或專案未設定 [jurisdiction] preset）",
                            "Default: Taiwan (no project open, or no [jurisdiction] preset in the project)",
                            "既定：台湾（プロジェクト未選択、または [jurisdiction] preset 未設定）")
                        : UiI18n.Pick("專案 preset = " + projPreset + " 無對應之工具箱市場，採預設臺灣",
                            "Project preset = " + projPreset + " has no toolbox equivalent; using the default (Taiwan)",
                            "プロジェクトの preset = " + projPreset + " に対応する市場がないため、既定（台湾）を使用"),
                };
            }
            // The follow-project button is shown only while a manual choice is active, since that
            // is the only state it can clear.
            if (_toolMarketFollowBtn != null)
                _toolMarketFollowBtn.Visibility = source == "user" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A non-blank override short-circuits TryGetProjectJurisdictionCode.
        /// </summary>
        internal void SetJurisdictionOverrideForTest(string code) => _jurisdictionOverrideForTest = code;

        /// <summary>推定專案計算法域：優先認屬性表內 jurisdiction 旗標，否則掃JSON。</summary>
        internal string TryGetProjectJurisdictionCode()
        {
            if (!string.IsNullOrWhiteSpace(_jurisdictionOverrideForTest))
                return _jurisdictionOverrideForTest;
            // Takes the first parameter whose path contains "jurisdiction" or ends in
            // ".code_standard". Its selected option value is preferred over its text, and a blank
            // value falls through to the JSON scan.
            var flag = _allParams.FirstOrDefault(p =>
                p.Path.Contains("jurisdiction", StringComparison.OrdinalIgnoreCase) ||
                p.Path.EndsWith(".code_standard", StringComparison.OrdinalIgnoreCase));
            if (flag != null)
            {
                var raw = flag.Selected?.Value ?? flag.Text;
                if (!string.IsNullOrWhiteSpace(raw))
                    return raw;
            }
            try
            {
                var wJson = WorkingJson();
                // A string project.jurisdiction is returned as written. Otherwise only the first
                // swc.intl_compare entry is checked, by prefix.
                if (NodeAt(wJson, "project.jurisdiction") is JsonValue jv && jv.TryGetValue<string>(out var js) &&
                    !string.IsNullOrWhiteSpace(js))
                    return js;
                if (NodeAt(wJson, "swc.intl_compare") is JsonArray ia && ia.Count > 0)
                {
                    // A non-string first entry makes GetValue throw; the empty catch swallows it
                    // and the method returns "TW".
                    var head = ia[0]?.GetValue<string>();
                    if (head != null &&
                        head.StartsWith("us_", StringComparison.OrdinalIgnoreCase)) return "US";
                    if (head != null &&
                        head.StartsWith("jp_", StringComparison.OrdinalIgnoreCase)) return "JP";
                    if (head != null &&
                        (head.StartsWith("ec", StringComparison.OrdinalIgnoreCase) ||
                         head.StartsWith("eu_", StringComparison.OrdinalIgnoreCase))) return "EU";
                }
            }
            catch { }

            // This method returns uppercase codes such as "TW" or "EU", unlike the lowercase
            // toolbox market codes.
            return "TW";
        }

        /// <summary>目前工具素描之變體（驗證用）。</summary>
        internal string ToolSketchVariant => _toolSketchVariant;

        /// <summary>由計算核心產生當前工具之檢核列，並以元素名稱前綴附加至專案報告。</summary>
        private bool AppendCoreScreeningExportOps(string elemName, List<JsonObject> ops, out string err)
        {
            err = "";
            if (_tool == null) return false;
            // The payload's own error becomes err; a null payload without a message leaves err
            // empty.
            var payload = BuildActiveToolExportPayload(out var payloadErr, out _);
            if (payload == null || payloadErr != null)
            {
                err = payloadErr ?? "";
                return false;
            }
            JsonObject result;
            try
            {
                // Parse or native exceptions are reported through err instead of propagating.
                result = JsonNode.Parse(Native.ToolExport(_tool.Name, JsonSerializer.Serialize(payload))) as JsonObject;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
            // The result must carry ok == true; otherwise its "error" text, if any, becomes err.
            if (result == null || result["ok"]?.GetValue<bool>() != true)
            {
                err = result?["error"]?.ToString() ?? "";
                return false;
            }
            // Accepts element_json either as an object holding custom_checks or directly as an
            // array of rows.
            var rows = (result["element_json"] as JsonObject)?["custom_checks"] as JsonArray
                ?? result["element_json"] as JsonArray;
            if (rows == null || rows.Count == 0)
            {
                err = UiI18n.Pick("計算核心未回傳檢核列", "The calculation core returned no check rows", "計算コアが照査行を返さなかった");
                return false;
            }
            foreach (var node in rows)
            {
                // Non-object rows are skipped. Each row is deep-cloned because a JsonNode that
                // already belongs to the parsed result cannot be attached to a new parent.
                if (node is not JsonObject check) continue;
                var copy = (JsonObject)check.DeepClone();
                var name = copy["name"]?.ToString() ?? "";
                // The element name is prefixed with a full-width colon in the Chinese and Japanese
                // texts and with ": " in the English text.
                copy["name"] = PT(elemName + "：" + name, elemName + ": " + name, elemName + "：" + name);
                ops.Add(new JsonObject { ["op"] = "append", ["path"] = "report.custom_checks", ["value"] = copy });
            }
            return true;
        }

        /// <summary>已授權且計算核心允許時，工具素描可無浮水印匯出。</summary>
        private bool IsToolSketchExportEntitled(string toolName)
        {
            // Unlicensed builds always watermark. The name is trimmed and lowercased, and an empty
            // name returns false without calling the native check.
            if (!Licensed) return false;
            var name = (toolName ?? "").Trim().ToLowerInvariant();
            return name.Length > 0 && Native.ToolExportEntitled(name);
        }

        /// <summary>試用版：以 96 DPI 輸出工具素描並疊加斜向浮水印。</summary>
        private static System.Windows.Media.Imaging.BitmapSource RenderWatermarkedToolSketch96Dpi(ToolSketchView sketch)
        {
            // Width and height are clamped to at least 1 so a zero-sized render still yields a
            // valid bitmap.
            var raw = sketch.RenderPng(96);
            var w = Math.Max(1, raw.PixelWidth);
            var h = Math.Max(1, raw.PixelHeight);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawImage(raw, new Rect(0, 0, w, h));
                MarkdownView.DrawDiagonalWatermarkOverlay(dc, w, h, "試用評估版 ‧ 非供簽證送審 ‧ DalleRen", false);
            }
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(visual);
            // Freezing makes the bitmap immutable, so it can be shared across threads.
            bmp.Freeze();
            return bmp;
        }

        /// <summary>開啟工作台快捷選單：列出可切換之工具，並標示目前工具。</summary>
        void OpenRebarWorkbenchQuickMenu(Button anchor)
        {
            var menu = new ContextMenu();
            // Each quick pill becomes a menu item whose click selects the tool by its cap name.
            foreach (var (cap, zh, hint) in RebarTrialModules.WorkbenchQuickPills)
            {
                var activeCap = cap;
                bool active = string.Equals(_tool?.Name, activeCap, StringComparison.Ordinal);
                var mi = new MenuItem
                {
                    Header = active ? ToolboxText.RebarQuickPillActive(zh) : "   " + zh,
                    ToolTip = hint,
                    FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
                };
                mi.Click += (_, _) => SelectTool(activeCap);
                menu.Items.Add(mi);
            }

            // The menu opens directly below the anchor button.
            menu.PlacementTarget = anchor;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// True only when the companion button exists and is currently visible.
        /// </summary>
        internal bool HasCompanionToolSwitch =>
            _modCompanionButton != null &&
            _modCompanionButton.Visibility == System.Windows.Visibility.Visible;

        internal bool WallTrialVisible =>
            _wallTrialBar != null &&
            _wallTrialBar.Visibility == System.Windows.Visibility.Visible;

        /// <summary>
        /// Returns a snapshot of each chip's value text at call time, keyed like _wallTrialChips.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyDictionary<string, string>
            WallTrialChipTexts =>
            _wallTrialChips.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.value.Text);

        /// <summary>
        /// Returns a copied key list, so later changes to the choices do not affect callers.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<string>
            ModularTrialChoiceKeys => _modTrialChoices.Keys.ToList();

        internal System.Collections.Generic.IReadOnlyList<string>
            ModularTrialSliderKeys =>
            _modTrialSliders.Keys.ToList();
    }
}
