using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using HydroStudio.Contracts;

namespace HydroStudio;

// State of the toolbox's rebar trial bar (pickers, sliders and metric chips) that
// AfterToolComputeModularRebar fills after each trial run.
public partial class MainWindow
{
    private readonly Dictionary<string, ComboBox> _modTrialChoices = new();
    private readonly Dictionary<string, (Slider slider, TextBlock text, RebarTrialModules.SliderControlSpec spec)> _modTrialSliders = new();
    private readonly Dictionary<string, (Border border, TextBlock value)> _wallTrialChips = new();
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
        if (!_modTrialSliders.TryGetValue(key, out var e)) return;
        var v = e.slider.Value;
        e.text.Text = e.spec.AutoBelowThreshold >= 0 && v <= e.spec.AutoBelowThreshold
            ? e.spec.AutoDisplayText
            : v.ToString(e.spec.IsInteger ? "0" : "0.##", CultureInfo.InvariantCulture)
              + (string.IsNullOrEmpty(e.spec.Unit) ? "" : " " + e.spec.Unit);
    }
}
