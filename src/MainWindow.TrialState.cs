/*
 * Builds and tracks the toolbox's trial bar for the wall tool and for any tool that
 * RebarTrialModules.Resolve returns a spec for. BuildRebarTrialBar first clears every stored
 * control reference, then builds pickers, sliders, slit-dam radios, metric chips and a
 * companion-tool button into a collapsed card at the end of ToolFormHost. Every control writes
 * through WriteTrialInput, which sets the tool input and calls ToolCompute straight away. The
 * handlers skip that write while _wallTrialSync is set, though slider labels still update. The
 * dictionaries key the controls by field key, except the chips, which are keyed by output key.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HydroStudio.Contracts;

namespace HydroStudio;

// State of the toolbox's rebar trial bar (pickers, sliders and metric chips) that
// AfterToolComputeModularRebar fills after each trial run.
public partial class MainWindow
{
    private readonly Dictionary<string, ComboBox> _modTrialChoices = new();
    /// <summary>
    /// Each slider is stored with its label and its spec, because UpdateModularTrialSliderText
    /// needs the spec's threshold, unit and integer flag.
    /// </summary>
    private readonly Dictionary<string, (Slider slider, TextBlock text, RebarTrialModules.SliderControlSpec spec)> _modTrialSliders = new();
    /// <summary>
    /// Keyed by the tool output key that each chip shows, not by an input key.
    /// </summary>
    private readonly Dictionary<string, (Border border, TextBlock value)> _wallTrialChips = new();
    /// <summary>
    /// Holds the same sliders as _modTrialSliders, but without their labels and specs.
    /// </summary>
    private readonly Dictionary<string, Slider> _wallTrialSliders = new();
    private readonly Dictionary<string, (Slider slider, TextBlock text)> _toolSliders = new();
    /// <summary>Sketch variant of the wall / rebar tools; "" is the default sketch.</summary>
    private string _toolSketchVariant = "";

    /// <summary>A numeric output value of the last tool run, or null when it is missing.</summary>
    private static double? TryToolOutputMetric(string key, ToolOutputDto? dto)
        => dto != null && double.TryParse(dto.Values.FirstOrDefault(v => v.Key == key)?.Value,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Shows a trial slider's value beside it; at or below the spec's auto threshold the slider
    /// stands for the module default and shows the spec's auto text.
    /// </summary>
    private void UpdateModularTrialSliderText(string key)
    {
        // An unknown key leaves every label unchanged.
        if (!_modTrialSliders.TryGetValue(key, out var e)) return;
        var v = e.slider.Value;
        // A negative AutoBelowThreshold turns the auto text off. Otherwise, with a threshold of 5,
        // a value of 2.5 shows the auto text. A non-integer value of 12.5 with unit "cm" shows
        // "12.5 cm". Because "0.##" drops trailing zeros, 15 shows "15 cm".
        e.text.Text = e.spec.AutoBelowThreshold >= 0 && v <= e.spec.AutoBelowThreshold
            ? e.spec.AutoDisplayText
            : v.ToString(e.spec.IsInteger ? "0" : "0.##", CultureInfo.InvariantCulture)
              + (string.IsNullOrEmpty(e.spec.Unit) ? "" : " " + e.spec.Unit);
    }

    /// <summary>
    /// Builds the trial bar under the tool form for the wall tool and the modular rebar tools: bar
    /// pickers and sliders that write the tool input and recompute at once, the metric chips that
    /// AfterToolComputeModularRebar fills, and the companion-tool switch. It stays collapsed until
    /// a run succeeds.
    /// </summary>
    private void BuildRebarTrialBar()
    {
        // Every build starts from empty state, so no control reference from an earlier tool's bar
        // survives.
        _wallTrialBar = null; _wallTrialBar_Bar = null; _modCompanionButton = null;
        _wallTrialSpacing = _wallTrialCutoff = null; _wallTrialSpacingText = _wallTrialCutoffText = null;
        _slitDamPlainRadio = _slitDamRcRadio = null;
        _modTrialChoices.Clear(); _modTrialSliders.Clear(); _wallTrialChips.Clear(); _wallTrialSliders.Clear();
        if (_tool is not { } tool) return;
        var spec = RebarTrialModules.Resolve(tool.Name);
        // Any tool other than "wall" that has no spec gets no bar, so _wallTrialBar stays null.
        if (tool.Name != "wall" && spec == null) return;

        var controls = new WrapPanel();
        void AddRow(string label, FrameworkElement control, TextBlock? value, string? tip)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 14, 2), ToolTip = tip };
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            row.Children.Add(control);
            if (value != null) row.Children.Add(value);
            controls.Children.Add(row);
        }
        ComboBox? AddChoice(string key, string label)
        {
            var f = tool.Fields.FirstOrDefault(x => x.Key == key);
            // A missing field, or one whose kind is not "choice", gets no row and returns null.
            if (f == null || f.Kind != "choice") return null;
            var cb = new ComboBox
            {
                ItemsSource = LocalizedToolChoices(tool, f), SelectedValuePath = "Value", DisplayMemberPath = "Label",
                SelectedValue = GetToolInputText(key), MinWidth = 90
            };
            // The _wallTrialSync guard stops selections set from code from writing the input and
            // recomputing.
            cb.SelectionChanged += (_, _) => { if (!_wallTrialSync && cb.SelectedValue is string v) WriteTrialInput(key, v, null); };
            AddRow(label, cb, null, null);
            _modTrialChoices[key] = cb;
            return cb;
        }
        (Slider slider, TextBlock text)? AddSlider(RebarTrialModules.SliderControlSpec s)
        {
            // Sliders are only built for inputs that use a TextBox.
            if (!_toolInputs.TryGetValue(s.FieldKey, out var e) || e.Input is not TextBox) return null;
            var sl = new Slider
            {
                Minimum = s.Min, Maximum = s.Max, TickFrequency = s.Step, SmallChange = s.Step, LargeChange = s.Step,
                IsSnapToTickEnabled = true, Width = 140, VerticalAlignment = VerticalAlignment.Center,
                Value = Math.Clamp(e.NativeValue ?? (double.TryParse(GetToolInputText(s.FieldKey), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double d) ? d : s.Min), s.Min, s.Max)
            };
            // The initial value comes from the input's NativeValue, then from its parsed text,
            // then from Min, and is clamped to the range. For example, a text of "40" on a 0–30
            // slider starts at 30.
            var txt = new TextBlock { MinWidth = 56, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            _modTrialSliders[s.FieldKey] = (sl, txt, s);
            _wallTrialSliders[s.FieldKey] = sl;
            // The initial value does not raise ValueChanged, so the label is filled in here.
            UpdateModularTrialSliderText(s.FieldKey);
            sl.ValueChanged += (_, _) =>
            {
                UpdateModularTrialSliderText(s.FieldKey);
                // The label follows the value even during a sync; only the write to the input is
                // skipped.
                if (_wallTrialSync) return;
                // ⑥: dragging a rebar slider of the slit dam switches the posts to RC.
                if (_tool?.Name == "slit_dam" && s.FieldKey != "post_depth_m" && _toolInputs.ContainsKey("post_material")
                    && GetToolInputText("post_material") != "reinforced")
                    SetToolInput("post_material", "reinforced");
                double v = sl.Value;
                // At or below the auto threshold the input is left empty, so the module default is used.
                if (s.AutoBelowThreshold >= 0 && v <= s.AutoBelowThreshold) WriteTrialInput(s.FieldKey, "", null);
                else
                {
                    // An integer field rounds the exact value it stores, so 2.6 is stored as 3.
                    bool isInt = s.IsInteger || IsIntField(e.Field);
                    // The units tool writes the raw number in invariant "G" form. Other tools
                    // format it in the field's display unit.
                    WriteTrialInput(s.FieldKey, _tool?.Name == "units" ? v.ToString("G", CultureInfo.InvariantCulture)
                        : UiUnits.FormatDisplayNumber(v, e.RawUnit, isInt), isInt ? Math.Round(v) : v);
                }
            };
            AddRow(s.Label, sl, txt, s.Tooltip);
            return (sl, txt);
        }

        // With no spec, the title falls back to the label of the wall quick pill.
        var title = new TextBlock
        {
            Text = spec?.BadgeTitle ?? RebarTrialModules.WorkbenchQuickPills.First(p => p.MemberKey == "wall").Label,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6)
        };
        var sp = new StackPanel();
        sp.Children.Add(title);
        sp.Children.Add(controls);
        if (spec == null)
        {
            // Wall: stem bar, spacing (fully left = program's suggestion) and curtailment height
            // (fully left = full-height bars).
            _wallTrialBar_Bar = AddChoice("stem_bar", UiI18n.Pick("牆身主筋", "Stem bar", "たて壁主鉄筋"));
            string auto = UiI18n.Pick("自動", "auto", "自動");
            if (AddSlider(new RebarTrialModules.SliderControlSpec("stem_spacing_cm", UiI18n.Pick("主筋間距", "Bar spacing", "主鉄筋間隔"),
                    "cm", 0, 30, 2.5, 5, auto, false, RebarWorkbenchText.WallSpacingTip)) is { } spc)
                (_wallTrialSpacing, _wallTrialSpacingText) = spc;
            // The cutoff slider's range ends at the wall height. A missing or non-positive
            // height_m gives 6 m, and Math.Max keeps the range at least 1 m, so a height of 0.5
            // still gives a range of 0–1.
            double height = double.TryParse(GetToolInputText("height_m"), NumberStyles.Float, CultureInfo.InvariantCulture, out double h) && h > 0 ? h : 6;
            if (AddSlider(new RebarTrialModules.SliderControlSpec("stem_cutoff_m", UiI18n.Pick("截斷高度", "Cutoff height", "段落し高さ"),
                    "m", 0, Math.Max(1, height), 0.1, 0, UiI18n.Pick("全高通長", "full height", "全高通し"), false,
                    RebarWorkbenchText.WallCutoffTip)) is { } cut)
                (_wallTrialCutoff, _wallTrialCutoffText) = cut;
            // If neither the stem-bar picker nor any slider could be built, the method returns
            // before the card is created, so _wallTrialBar stays null.
            if (controls.Children.Count == 0) return;
        }
        else
        {
            if (spec.ToolName == "slit_dam" && _toolInputs.ContainsKey("post_material"))
            {
                // The radios start from the current post_material value, and only "reinforced"
                // counts as RC.
                bool rc = GetToolInputText("post_material") == "reinforced";
                _slitDamPlainRadio = new RadioButton { Content = RebarWorkbenchText.SlitDamPlainPosts, GroupName = "slitDamPosts", IsChecked = !rc, Margin = new Thickness(0, 2, 10, 2) };
                _slitDamRcRadio = new RadioButton { Content = RebarWorkbenchText.SlitDamRcPosts, GroupName = "slitDamPosts", IsChecked = rc, Margin = new Thickness(0, 2, 14, 2) };
                _slitDamPlainRadio.Checked += (_, _) => { if (!_wallTrialSync) WriteTrialInput("post_material", "plain", null); };
                _slitDamRcRadio.Checked += (_, _) => { if (!_wallTrialSync) WriteTrialInput("post_material", "reinforced", null); };
                controls.Children.Add(_slitDamPlainRadio);
                controls.Children.Add(_slitDamRcRadio);
            }
            // Return values are ignored here; fields that cannot be used are simply skipped.
            foreach (var c in spec.Choices) AddChoice(c.FieldKey, c.Label);
            foreach (var s in spec.Sliders) AddSlider(s);
            var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var chip in spec.Chips)
            {
                // Each chip shows a dash until AfterToolComputeModularRebar fills it after a run.
                var value = new TextBlock { Text = chip.Label + " —", FontSize = 11.5 };
                // Resource references keep the chip colours in step with a theme change.
                value.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                var border = new Border
                {
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4), Child = value
                };
                border.SetResourceReference(Border.BorderBrushProperty, "Line");
                border.SetResourceReference(Border.BackgroundProperty, "Surface");
                chips.Children.Add(border);
                _wallTrialChips[chip.OutputKey] = (border, value);
            }
            sp.Children.Add(chips);
            if (spec.CompanionToolName is string companion)
            {
                _modCompanionButton = new Button
                {
                    Content = spec.CompanionButtonLabel, ToolTip = RebarWorkbenchText.CompanionSwitchTip,
                    HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 6, 0, 0)
                };
                // SelectTool keeps the sketch variant, so the companion opens in the same view.
                _modCompanionButton.Click += (_, _) => SelectTool(companion);
                sp.Children.Add(_modCompanionButton);
            }
        }
        // The card starts collapsed and is shown after a run succeeds.
        _wallTrialBar = new Border
        {
            Style = (Style)FindResource("Card"), Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed, Child = sp
        };
        // The card is appended after the existing contents of the tool form host.
        ToolFormHost.Children.Add(_wallTrialBar);
    }

    /// <summary>A trial control's value: written into the tool input (with its exact value when
    /// given) and computed at once.</summary>
    private void WriteTrialInput(string key, string value, double? native)
    {
        // A key with no tool input is ignored, and no compute runs.
        if (!_toolInputs.TryGetValue(key, out var e)) return;
        SetToolInput(key, value);
        // When no exact value is given, as with choices or an empty auto input, the stored
        // NativeValue is left as it was.
        if (native != null) { e.NativeValue = native; e.NativeShownText = value; }
        // Every trial change recomputes at once, with no delay or batching.
        ToolCompute();
    }
}
