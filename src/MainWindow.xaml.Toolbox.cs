/*
 * Turns the toolbox form's input controls into calculation input and keeps each field's feedback
 * current. Text fields are evaluated as engineering expressions in the unit the field displays.
 * The resulting native value and the exact text written back are cached on the field's
 * ToolInputEntry, so later reads reuse the number instead of parsing the text again. Hint refresh,
 * committing, unit-system switching and input collection all read that cache through
 * TryGetToolNativeValue. Row visibility decides which fields reach the JSON sent for computation,
 * and the returned checks become table cells and a colour-coded verdict badge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using HydroStudio.Contracts;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// 將 SI 數值寫成 JSON 用字串：一律 invariant、整數斜線不補尾碼、含科學記號。
    /// </summary>
    private static string FormatSiForJson(double siVal)
    {
        // Non-finite values skip the magnitude tests below, because Math.Abs(NaN) compares false
        // everywhere; they are written as the invariant culture's symbol.
        if (!double.IsFinite(siVal))
        {
            return siVal.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        double a = Math.Abs(siVal);
        // Zero is excluded so it formats as "0" rather than taking the G15 path. Examples: 1e-7
        // gives "1E-07" and 2e15 gives "2E+15", while 0.5 falls through and gives "0.5".
        if (siVal != 0 && (a < 1e-6 || a >= 1e15))
        {
            return siVal.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
        }

        // The pattern has only optional digits, so whole numbers carry no decimal point: 3.0 gives
        // "3" and 1.25 gives "1.25".
        return siVal.ToString("0.#####################", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 工具欄回車 / LostFocus / Enter 套用時：依該欄「原始單位」把表達式換算成 SI 寫回文字框
    /// （與 <see cref="UpdateToolFieldHint"/> 的即時換算不同——這裡真的改值，
    /// 使用者下次按計算時會把換算後的 SI 送出。實體欄 In 之外的單位都會發生）。
    /// 回傳是否寫回。
    /// </summary>
    internal bool CommitToolFieldExpression(string key)
    {
        // Only registered text boxes can be committed; combo boxes and check boxes return false
        // here.
        if (_tool is null || !_toolInputs.TryGetValue(key, out ToolInputEntry? e) || e.Input is not TextBox tb)
        {
            return false;
        }

        string raw = tb.Text.Trim();
        if (raw.Length == 0)
        {
            return false;
        }

        // 沒有工學單位 catalog 的工具 RawUnit 已經是 SI——直接防呆評估。
        bool catalog = _tool.Name != "units";
        bool isInt = IsIntField(e.Field);
        // Catalog tools evaluate the expression in the unit the user currently sees. The units
        // tool evaluates directly in its raw unit.
        string evalUnit = catalog ? UiUnits.DisplayUnit(e.RawUnit, isInt) : e.RawUnit;
        string keyPath = _tool.Name + ".";
        keyPath += e.Field.Key;
        if (!EngineeringInput.TryEvaluate(raw, evalUnit, isInt, out double siBefore, out bool ok, out _, out string notice, keyPath))
        {
            return false;
        }

        // A parse that succeeded but did not yield a usable value also leaves the text untouched.
        if (!ok)
        {
            return false;
        }

        string siText = EngineeringInput.FormatEvaluatedDisplay(siBefore, isInt);
        // The notice is remembered alongside the exact text about to be written.
        // UpdateToolFieldHint can then keep showing it after the text no longer contains the
        // original expression.
        if (notice.Length > 0)
        {
            e.LastCommittedFormatted = siText;
            e.LastConversionNotice = notice;
        }
        // Text that already reads as its formatted value is not written again, so repeated commits
        // do not save a draft or refresh the hint a second time.
        if (tb.Text == siText)
        {
            return false;
        }

        // Integer fields and the units tool keep the evaluated number as their native value; only
        // non-integer catalog fields are converted by ToSi.
        double nativeVal = catalog && !isInt ? UiUnits.ToSi(siBefore, e.RawUnit) : siBefore;
        // The cache is filled before the text is assigned, so the text and the cache agree by the
        // time the hint is recomputed.
        e.NativeValue = nativeVal;
        e.NativeShownText = siText;
        tb.Text = siText;
        UpdateToolFieldHint(key);
        SaveCurrentToolDraft();
        return true;
    }

    private void UpdateToolFieldHint(string key)
    {
        if (_tool is null || !_toolInputs.TryGetValue(key, out ToolInputEntry? e) || e.Input is not TextBox tb)
        {
            return;
        }

        string raw = tb.Text.Trim();
        if (raw.Length == 0)
        {
            // Clearing the remembered notice here means a field that is emptied and then retyped
            // starts without a stale conversion message.
            e.LastCommittedFormatted = "";
            e.LastConversionNotice = "";
            e.ConvBox.Visibility = Visibility.Collapsed;
            e.ConvText.Text = "";
            e.WarnBox.Visibility = Visibility.Collapsed;
            e.WarnText.Text = "";
            tb.ClearValue(Control.BorderBrushProperty);
            return;
        }

        // 沒有工學單位 catalog 的工具 RawUnit 已經是 SI——直接防呆評估。
        bool catalog = _tool.Name != "units";
        bool isInt = IsIntField(e.Field);
        string evalUnit = catalog ? UiUnits.DisplayUnit(e.RawUnit, isInt) : e.RawUnit;
        string keyPath = _tool.Name + ".";
        keyPath += e.Field.Key;
        if (!EngineeringInput.TryEvaluate(raw, evalUnit, isInt, out double siBefore, out _, out _, out string notice, keyPath))
        {
            e.ConvBox.Visibility = Visibility.Collapsed;
            e.ConvText.Text = "";
            e.WarnBox.Visibility = Visibility.Collapsed;
            e.WarnText.Text = "";
            // An unparseable expression hides both info boxes and marks the field with the danger
            // border only.
            tb.BorderBrush = Theme.Danger;
            return;
        }

        // If the text is still exactly what the last commit wrote, the notice saved at that commit
        // is shown again, because re-evaluating plain formatted text yields no notice.
        if (notice.Length == 0 && raw == e.LastCommittedFormatted && e.LastConversionNotice.Length > 0)
        {
            notice = e.LastConversionNotice;
        }

        // Once the user edits away from the committed text, the remembered notice is dropped for
        // good.
        if (notice.Length == 0 && raw != e.LastCommittedFormatted)
        {
            e.LastCommittedFormatted = "";
            e.LastConversionNotice = "";
        }

        if (notice.Length > 0)
        {
            e.ConvText.Text = "⇄ " + notice;
            e.ConvBox.Visibility = Visibility.Visible;
        }
        else
        {
            e.ConvText.Text = "";
            e.ConvBox.Visibility = Visibility.Collapsed;
        }

        // The cached native value is preferred when the text is unchanged; otherwise the value is
        // derived the same way CommitToolFieldExpression derives it.
        double native = TryGetToolNativeValue(e, raw, null, out double n, out _) ? n
            : catalog && !isInt ? UiUnits.ToSi(siBefore, e.RawUnit) : siBefore;
        string softWarn = EngineeringRangeAdvisor.CheckSoftWarning(keyPath, e.RawUnit, native, isInt, _tool.Name);
        if (softWarn.Length > 0)
        {
            e.WarnText.Text = softWarn;
            e.WarnBox.Visibility = Visibility.Visible;
            tb.BorderBrush = Theme.Warning;
        }
        else
        {
            e.WarnText.Text = "";
            e.WarnBox.Visibility = Visibility.Collapsed;
            // Clearing the border also removes any danger colour left by an earlier failed parse.
            tb.ClearValue(Control.BorderBrushProperty);
        }
    }

    internal string GetToolInputText(string key) => ToolValue(key);

    private string? ToolValue(string key)
    {
        if (!_toolInputs.TryGetValue(key, out ToolInputEntry? e))
        {
            return null;
        }

        // A combo box counts only when its SelectedValue is a string. A check box whose state is
        // unknown reads as "false", and an unregistered key gives null.
        return e.Input switch
        {
            ComboBox { SelectedValue: string s } => s,
            CheckBox { IsChecked: var c } => c == true ? "true" : "false",
            TextBox tb => tb.Text,
            _ => null
        };
    }

    private void UpdateToolVisibility()
    {
        if (_tool is null)
        {
            return;
        }

        foreach (ToolField f in _tool.Fields)
        {
            if (!_toolInputs.TryGetValue(f.Key, out ToolInputEntry? e))
            {
                continue;
            }

            // A row shows when it has no controlling key, or when the controlling field's current
            // value is in WhenValues. The controlling field's value is read even when its own row
            // is hidden.
            e.Row.Visibility = f.WhenKey is null || f.WhenValues.Contains(ToolValue(f.WhenKey))
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // 分組標題：底下沒有任何可見欄位就一起藏掉（例如「進口」在沒有口徑時）
        foreach (KeyValuePair<string, TextBlock> g in _toolGroupHeaders)
        {
            string group = g.Key;
            // This loop runs after the field loop because each header's visibility depends on the
            // row visibilities just computed.
            g.Value.Visibility = _tool.Fields.Any(f => f.Group == group
                && _toolInputs.TryGetValue(f.Key, out ToolInputEntry? e)
                && e.Row.Visibility == Visibility.Visible)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    // 圖表拖拉等程式化輸入：直接寫值。
    internal void SetToolInput(string key, string value)
    {
        if (!_toolInputs.TryGetValue(key, out ToolInputEntry? e))
        {
            // Programmatic writes to an unknown key fail loudly instead of being ignored.
            throw new ArgumentException(ToolboxText.NoSuchField(_tool?.Name, key));
        }

        switch (e.Input)
        {
            case ComboBox { } cb:
                cb.SelectedValue = value;
                break;
            case CheckBox chk:
                // Only the exact lowercase "true" checks the box; "True" or any other text
                // unchecks it.
                chk.IsChecked = value == "true";
                break;
            case TextBox tb:
                tb.Text = value;
                break;
        }

        // Visibility is refreshed first because the new value may show or hide rows controlled by
        // this field.
        UpdateToolVisibility();
        UpdateToolFieldHint(key);
        SaveCurrentToolDraft();
    }

    private void ScheduleToolCompute()
    {
        if (_toolTimer is null)
        {
            // The timer is created once and reused for every later schedule.
            _toolTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
            // Stopping inside Tick makes each start fire at most once.
            _toolTimer.Tick += (_, _) => { _toolTimer.Stop(); ToolCompute(); };
        }

        // Restarting on every call debounces input: five edits made 100 ms apart produce a single
        // ToolCompute 260 ms after the last edit.
        _toolTimer.Stop();
        _toolTimer.Start();
    }

    /// <summary>
    /// 全域單位制（公制 ↔ 英制）切換時：把目前欄位顯示值換成新單位制。
    /// 只換算 <see cref="UiUnits"/> 因子表內的單位，未列者原值不動；工具結果交由重算處理。
    /// </summary>
    internal void ConvertActiveToolInputsUnitSystem(string prevSystem, string nextSystem)
    {
        if (_tool is null || _tool.Name == "units" || _toolInputs.Count == 0)
        {
            return;
        }

        if (string.Equals(prevSystem, nextSystem, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The flag is set for the whole rewrite and reset in finally, so it cannot stay set if a
        // conversion throws.
        _buildingToolForm = true;
        try
        {
            foreach (ToolField f in _tool.Fields)
            {
                if (!_toolInputs.TryGetValue(f.Key, out ToolInputEntry? e))
                {
                    continue;
                }

                bool isInt = IsIntField(f);
                bool convPrev = !isInt && UiUnits.TryGetFactor(prevSystem, e.RawUnit, out _, out _);
                bool convNext = !isInt && UiUnits.TryGetFactor(nextSystem, e.RawUnit, out _, out _);
                // Every registered field gets its unit label refreshed, even fields whose value is
                // left alone.
                e.UnitBlock.Text = ToolUnitText(_tool, f, convNext
                    ? UiUnits.DisplayUnitIn(nextSystem, e.RawUnit, false)
                    : e.RawUnit);
                if (!string.IsNullOrEmpty(e.UnitBlock.Text))
                {
                    e.UnitBlock.ToolTip = e.UnitBlock.Text;
                }

                // Text is converted only for non-integer text boxes whose raw unit has a factor in
                // at least one of the two systems.
                if (isInt || e.Input is not TextBox tb || (!convPrev && !convNext))
                {
                    continue;
                }

                string rawText = tb.Text.Trim();
                if (rawText.Length == 0)
                {
                    continue;
                }

                // The current text is read in the previous system's display unit, and its native
                // value then serves as the pivot for the new system.
                if (!TryGetToolNativeValue(e, rawText, prevSystem, out double nativeVal, out _)
                    || !double.IsFinite(nativeVal))
                {
                    continue;
                }

                SetToolTextFromNative(e, tb, nativeVal, nextSystem);
            }
        }
        finally
        {
            _buildingToolForm = false;
        }

        // A single recompute runs after all fields are rewritten, instead of one per field.
        ToolCompute();
    }

    private string FormatToolNativeText(ToolField f, double nativeVal, string? unitSystem = null)
    {
        if (IsIntField(f))
        {
            // Math.Round uses banker's rounding by default, so 2.5 becomes "2" and 3.5 becomes
            // "4".
            return Math.Round(nativeVal).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }

        // units 工具沒有單位 catalog：直接輸出原值。
        if (_tool?.Name == "units")
        {
            return nativeVal.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }

        return UiUnits.FormatDisplayNumberIn(unitSystem ?? UiUnits.CurrentSystem, nativeVal, f.Unit, false);
    }

    // 共用：照該工具欄位的「原始單位」格式化成文字框可寫入的原生單位字串
    private void SetToolTextFromNative(ToolInputEntry entry, TextBox tb, double nativeVal, string? unitSystem = null)
    {
        string txt = FormatToolNativeText(entry.Field, nativeVal, unitSystem);
        entry.NativeValue = nativeVal;
        entry.NativeShownText = txt;
        // Text that already matches is not reassigned, so unchanged values produce no extra text
        // change.
        if (tb.Text != txt)
        {
            tb.Text = txt;
        }
    }

    private void SetToolNativeByKey(string key, TextBox tb, double nativeVal)
    {
        if (_toolInputs.TryGetValue(key, out ToolInputEntry? entry))
        {
            SetToolTextFromNative(entry, tb, nativeVal);
        }
        else
        {
            // A key with no entry has no unit information, so the value is written in plain
            // invariant form without a cache.
            tb.Text = nativeVal.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// 將工具欄位文字依該欄單位換算為 native（供送計算的 JSON）。
    /// 若 entry.NativeValue 存在且目前輸入字串仍等於當初寫回的格式化字串，
    /// 則直接採用該數值，避免再次換算造成浮點漂移；否則以 EngineeringInput 評估表達式。
    /// </summary>
    private bool TryGetToolNativeValue(ToolInputEntry entry, string raw, string? unitSystem, out double native, out string parseErr)
    {
        parseErr = "";
        if (entry.NativeValue is double nv)
        {
            // The comparison is ordinal against the trimmed cached text, so any edit, even to
            // equivalent notation such as "1.0" for "1", falls back to evaluation.
            if (entry.NativeShownText is string shown
                && string.Equals(raw, shown.Trim(), StringComparison.Ordinal))
            {
                native = nv;
                return true;
            }
        }

        bool catalog = _tool?.Name != "units";
        bool isInt = IsIntField(entry.Field);
        string system = unitSystem ?? UiUnits.CurrentSystem;
        string evalUnit = catalog ? UiUnits.DisplayUnitIn(system, entry.RawUnit, isInt) : entry.RawUnit;

        string keyPath = _tool?.Name + ".";
        keyPath += entry.Field.Key;
        if (!EngineeringInput.TryEvaluate(raw, evalUnit, isInt, out double siOrNative, out _,
            out parseErr, out _, keyPath))
        {
            // On failure native is NaN and parseErr carries the evaluator's message for the
            // caller.
            native = double.NaN;
            return false;
        }

        // The evaluated value is multiplied by the factor UiUnits reports for the raw unit in that
        // system. Integer fields, the units tool and units without a factor keep the evaluated
        // value unchanged.
        native = catalog && !isInt && UiUnits.TryGetFactor(system, entry.RawUnit, out _, out double factor)
            ? siOrNative * factor
            : siOrNative;
        return true;
    }

    private Dictionary<string, string> CollectCurrentSiInputs(out JsonObject calcInput, out string? exprError)
    {
        // Lookups ignore case. Every field starts from its declared default, so siInputs stays
        // complete even for hidden or empty fields.
        Dictionary<string, string> siInputs = new(StringComparer.OrdinalIgnoreCase);
        calcInput = new JsonObject();
        exprError = null;

        if (_tool is null)
        {
            return siInputs;
        }

        // These metadata keys are added only when a tool is active; with no tool, both results are
        // empty.
        calcInput["_market"] = EffectiveToolMarket;
        calcInput["_locale"] = UiI18n.CurrentLanguage;

        foreach (ToolField f in _tool.Fields)
        {
            if (f.Default.ValueKind == JsonValueKind.String && f.Default.GetString() is { } ds)
            {
                siInputs[f.Key] = ds;
            }
            else if (f.Default.ValueKind == JsonValueKind.True)
            {
                siInputs[f.Key] = "true";
            }
            else if (f.Default.ValueKind == JsonValueKind.False)
            {
                siInputs[f.Key] = "false";
            }
            else if (f.Default.ValueKind == JsonValueKind.Number)
            {
                siInputs[f.Key] = FormatSiForJson(f.Default.GetDouble());
            }

            // Hidden rows and unregistered fields contribute only their default to siInputs and
            // nothing to calcInput.
            if (!_toolInputs.TryGetValue(f.Key, out ToolInputEntry? entry) || entry.Row.Visibility != Visibility.Visible)
            {
                continue;
            }

            switch (entry.Input)
            {
                case ComboBox { SelectedValue: string comboVal }:
                    calcInput[f.Key] = comboVal;
                    siInputs[f.Key] = comboVal;
                    break;
                case CheckBox chk:
                {
                    bool boolVal = chk.IsChecked == true;
                    calcInput[f.Key] = boolVal;
                    siInputs[f.Key] = boolVal ? "true" : "false";
                    break;
                }
                // An empty text box matches no case, which leaves its default in siInputs and
                // omits it from calcInput.
                case TextBox tb when !string.IsNullOrWhiteSpace(tb.Text):
                {
                    string raw = tb.Text.Trim();
                    bool isInt = IsIntField(f);
                    if (TryGetToolNativeValue(entry, raw, null, out double native, out string parseErr))
                    {
                        // Integer fields send a rounded whole number, while other fields go
                        // through FormatSiForJson so the JSON text never depends on the UI
                        // culture.
                        string bridgeText = isInt
                            ? Math.Round(native).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                            : FormatSiForJson(native);
                        calcInput[f.Key] = bridgeText;
                        siInputs[f.Key] = bridgeText;
                    }
                    else
                    {
                        // Text with operator characters is treated as a failed expression. Only
                        // the first such failure is reported; any other failure, including later
                        // algebraic ones, is passed through to calcInput as raw text.
                        bool looksAlgebraic = raw.IndexOfAny(new[] { '+', '-', '*', '/', '(', ')', ':' }) >= 0;
                        if (looksAlgebraic && exprError is null)
                        {
                            string friendly = ToolFieldLabelText(_tool, f);
                            exprError = UiI18n.Pick(
                                $"{f.Label}：{parseErr}（不是數值）",
                                $"{friendly}: invalid numeric expression ({raw})",
                                $"{friendly}：数値または計算式が無効です（{raw}）");
                        }
                        else
                        {
                            calcInput[f.Key] = raw;
                        }
                    }

                    break;
                }
            }
        }

        return siInputs;
    }

    private static string[] CheckRowCells(ToolCheckDto c)
    {
        // Precedence is undetermined first, then a condition check with an outcome, then fail or
        // pass. An undetermined condition therefore still shows the undetermined verdict.
        string verdict = c.IsUndetermined
            ? ToolboxText.VerdictUndetermined
            : c.IsCondition && c.Outcome.Length > 0 ? "◆ " + c.Outcome : c.IsFail ? ToolboxText.VerdictFail : ToolboxText.VerdictPass;
        // The reason is folded into the basis only for undetermined checks that actually carry
        // one.
        string basis = c.IsUndetermined && c.Reason.Length > 0
            ? ToolboxText.UndeterminedBasis(c.Reason, c.Basis)
            : c.Basis;
        // The cell order is item, value, criterion, verdict, basis.
        return [c.Item, c.Value, c.Criterion, verdict, basis];
    }

    private static string ToolSummaryText(ToolOutputDto dto, IReadOnlyList<ToolCheckDto> design)
    {
        // A summary text supplied with the output takes precedence over the counts.
        if (dto.Summary is { Text.Length: > 0 })
        {
            return dto.Summary.Text;
        }

        // The variable named pass holds the number of failing checks, which goes in the third
        // argument. With five checks, one failing and one undetermined, the call receives (3, 1,
        // 1).
        int pass = design.Count(c => c.IsFail);
        int warn = design.Count(c => c.IsUndetermined);
        return ToolboxText.VerdictSummary(design.Count - pass - warn, warn, pass);
    }

    private Border BuildVerdictBadge(ToolOutputDto dto)
    {
        List<ToolCheckDto> checks = dto.Checks;
        // Condition checks only route the calculation, so they are left out of the pass, fail and
        // warning counts.
        List<ToolCheckDto> design = checks.Where(c => !c.IsCondition).ToList();
        string text = ToolSummaryText(dto, design);
        Border b = new()
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 2.5, 10, 2.5),
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlock tb = new() { FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        if (checks.Count == 0)
        {
            // 純計算未評定：不下判定
            b.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
            b.SetResourceReference(Border.BorderBrushProperty, "Line");
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
            tb.Text = "✓ " + UiI18n.Pick("計算完成", "Computed", "計算完了");
        }
        else if (design.Count == 0)
        {
            // 只有條件分流、沒有設計判定：分流結論採「info / 已套用動作」語彙，
            // 不借用失敗／警示的紅黃（條件成立不是危險，預設情境也不該是刺眼的紅條）。
            b.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
            b.SetResourceReference(Border.BorderBrushProperty, "Line");
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            tb.Text = "◆ " + text;
        }
        else
        {
            int fails = design.Count(c => c.IsFail);
            int warns = design.Count(c => c.IsUndetermined);
            // Any failure outranks undetermined checks: one fail plus two undetermined shows the
            // danger badge.
            if (fails == 0 && warns > 0)
            {
                b.SetResourceReference(Border.BackgroundProperty, "WarningSoft");
                b.BorderBrush = Theme.Warning;
                tb.Foreground = Theme.Warning;
                tb.Text = "◇ " + text;
            }
            else if (fails == 0)
            {
                b.SetResourceReference(Border.BackgroundProperty, "SuccessSoft");
                b.BorderBrush = Theme.Success;
                tb.Foreground = Theme.Success;
                tb.Text = "● " + text;
            }
            else
            {
                b.SetResourceReference(Border.BackgroundProperty, "DangerSoft");
                b.BorderBrush = Theme.Danger;
                tb.Foreground = Theme.Danger;
                tb.Text = "▲ " + text;
            }
        }

        b.Child = tb;
        return b;
    }
}
