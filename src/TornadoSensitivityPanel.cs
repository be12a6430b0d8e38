/*
 * Lets the user pick a parameter source, tick three to six candidate parameters, and run a tornado
 * sensitivity scan whose report is shown in an embedded TornadoDiagramCanvas. The source is either
 * the current project or a built-in module preset. The host supplies project data through
 * ProjectContextProvider. ReloadCandidates turns the selector choice into a candidate list and an
 * optional preset evaluator. RebuildCandidateCheckBoxes mirrors that list into check boxes that
 * write selection back onto the candidate objects. RunScanInteractiveAsync normalises the
 * selection and passes candidates, evaluator and context to ScenarioAndTornadoEngine.
 */
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

/// <summary>龍捲風靈敏度：選候選→掃描</summary>
public sealed class TornadoSensitivityPanel : System.Windows.Controls.Border
{
    private readonly ComboBox _presetSelector;
    private readonly WrapPanel _checkListHost;
    private readonly TextBlock _statusText;
    private readonly Button _scanButton;
    private readonly TornadoDiagramCanvas _canvas;
    private readonly TextBlock _titleBlock;
    /// <summary>
    /// Set once a scan has started, so RefreshUiLanguage no longer resets the status to the initial
    /// text.
    /// </summary>
    private bool _hasScanned;
    /// <summary>
    /// True while RefreshUiLanguage swaps the selector items, so the SelectionChanged handler does
    /// not reload candidates mid-swap.
    /// </summary>
    private bool _suppressReload;

    /// <summary>
    /// Only the invocation result is used; with several subscribers, the value returned by the last
    /// one wins.
    /// </summary>
    public event Func<(string ProjectKey, string ProjectDisplayName, System.Text.Json.Nodes.JsonObject Benchmark, IReadOnlyList<ParamItem> SliderParams, System.Text.Json.Nodes.JsonNode? ProjectModel)>? ProjectContextProvider;

    public TornadoScanReport? LastReport => _canvas.CurrentReport;
    /// <summary>
    /// Returns the current list object; ReloadCandidates replaces it rather than editing it, so a
    /// stored reference goes stale after a reload.
    /// </summary>
    public IReadOnlyList<TornadoCandidateParam> Candidates => _candidates;

    public TornadoSensitivityPanel()
    {
        CornerRadius = new CornerRadius(10);
        BorderThickness = new System.Windows.Thickness(1);
        Padding = new System.Windows.Thickness(14, 12, 14, 12);
        Margin = new System.Windows.Thickness(0, 12, 0, 12);
        SetResourceReference(BackgroundProperty, "Surface");
        SetResourceReference(BorderBrushProperty, "Line");

        var stack = new StackPanel();
        var header = new WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8), VerticalAlignment = VerticalAlignment.Center };
        _titleBlock = new TextBlock
        {
            Text = TornadoText.PanelTitle,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 12, 4),
        };
        _titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        header.Children.Add(_titleBlock);

        _presetSelector = new ComboBox { Width = PresetSelectorWidth, FontSize = 12, Margin = new System.Windows.Thickness(0, 0, 8, 4) };
        // Item positions match ModuleOptions, which is how ReloadCandidates turns SelectedIndex
        // into a module key.
        _presetSelector.ItemsSource = ModuleOptions.Select(TornadoText.ModuleOption).ToList();
        _presetSelector.SelectedIndex = 0;
        _presetSelector.SelectionChanged += (_, _) =>
        {
            if (!_suppressReload)
            {
                ReloadCandidates();
            }
        };
        header.Children.Add(_presetSelector);

        _scanButton = new Button
        {
            Content = TornadoText.ScanButton,
            FontWeight = FontWeights.SemiBold,
            Padding = new System.Windows.Thickness(12, 4, 12, 4),
            Margin = new System.Windows.Thickness(0, 0, 0, 4),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Scan failures are caught here and their message is shown in the status text.
        _scanButton.Click += async (_, _) =>
        {
            try
            {
                await RunScanInteractiveAsync();
            }
            catch (Exception ex)
            {
                _statusText.Text = ex.Message;
            }
        };
        header.Children.Add(_scanButton);
        stack.Children.Add(header);

        _checkListHost = new WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        stack.Children.Add(_checkListHost);

        _statusText = new TextBlock
        {
            Text = TornadoText.InitialStatus,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
        };
        _statusText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        stack.Children.Add(_statusText);

        _canvas = new TornadoDiagramCanvas();
        stack.Children.Add(_canvas);

        Child = stack;
    }

    /// <summary>
    /// Order is significant because selector indexes map into this array; index 0, "project", is
    /// the default.
    /// </summary>
    private static readonly string[] ModuleOptions = new[]
    {
        "project", "slope", "wall", "excavation", "pile", "outflow", "scour",
    };

    private static double PresetSelectorWidth => UiI18n.IsZh ? 300 : 420;

    /// <summary>Static template module labels use UiI18n at refresh time; do not hardcode this language matrix here.</summary>
    public void RefreshUiLanguage()
    {
        _titleBlock.Text = TornadoText.PanelTitle;
        _scanButton.Content = TornadoText.ScanButton;
        // Selection is remembered by Path, compared ordinally, because ReloadCandidates creates
        // new candidate objects.
        var selectedPaths = new HashSet<string>(_candidates.Where(c => c.IsSelected).Select(c => c.Path), StringComparer.Ordinal);
        var hadCandidates = _candidates.Count > 0;
        var oldIndex = _presetSelector.SelectedIndex;
        _suppressReload = true;
        try
        {
            _presetSelector.Width = PresetSelectorWidth;
            // Assigning a new ItemsSource clears the selection, so the previous index is restored
            // right after.
            _presetSelector.ItemsSource = ModuleOptions.Select(TornadoText.ModuleOption).ToList();
            _presetSelector.SelectedIndex = oldIndex;
        }
        finally
        {
            _suppressReload = false;
        }

        // Candidates are reloaded only if some were already loaded, so a language change alone
        // does not trigger the first load.
        if (hadCandidates)
        {
            ReloadCandidates();
            foreach (var candidate in _candidates)
            {
                // Candidates whose path was not selected before end up unselected, and old paths
                // that no longer appear are dropped.
                candidate.IsSelected = selectedPaths.Contains(candidate.Path);
            }

            RebuildCandidateCheckBoxes();
        }

        if (!_hasScanned)
        {
            _statusText.Text = TornadoText.InitialStatus;
        }

        _canvas.InvalidateVisual();
    }

    private List<TornadoCandidateParam> _candidates = new();
    private Func<IReadOnlyDictionary<string, double>, (string oLabel, string oUnit, double oVal)>? _presetEvaluator;

    public void ReloadCandidates()
    {
        // The clamp turns a SelectedIndex of -1 (no selection) into 0, the project option.
        var idx = Math.Clamp(_presetSelector.SelectedIndex, 0, ModuleOptions.Length - 1);
        var mod = ModuleOptions[idx];
        if (mod == "project")
        {
            // If no provider answers, the previous candidates and evaluator are kept and only the
            // count check below applies.
            var ctx = ProjectContextProvider?.Invoke();
            if (ctx is not null)
            {
                _candidates = ScenarioAndTornadoEngine.DiscoverCandidateParameters(ctx.Value.SliderParams, ctx.Value.ProjectModel);
                _presetEvaluator = null;
            }

            // With fewer than three candidates the slope preset is loaded instead, while the
            // selector still shows the project option.
            if (_candidates.Count < 3)
            {
                var (c, e) = ScenarioAndTornadoEngine.CreateBuiltInModulePreset("slope");
                _candidates = c;
                _presetEvaluator = e;
            }
        }
        else
        {
            var (c, e) = ScenarioAndTornadoEngine.CreateBuiltInModulePreset(mod);
            _candidates = c;
            _presetEvaluator = e;
        }

        RebuildCandidateCheckBoxes();
    }

    /// <summary>
    /// An unknown key leaves the selection unchanged; when the index does change, SelectionChanged
    /// has already reloaded once before this explicit reload.
    /// </summary>
    public void SelectPresetForTest(string moduleKey)
    {
        var idx = Array.IndexOf(ModuleOptions, moduleKey);
        if (idx >= 0)
        {
            _presetSelector.SelectedIndex = idx;
        }

        ReloadCandidates();
    }

    public async Task<TornadoScanReport?> RunScanInteractiveAsync()
    {
        if (_candidates.Count == 0)
        {
            ReloadCandidates();
        }

        // A count outside 3 to 6 is replaced by selecting the first clamp(count, 3, 6) candidates:
        // 1 selected gives the first 3, and 8 gives the first 6. With fewer than three candidates,
        // all of them are selected.
        var selected = _candidates.Count(c => c.IsSelected);
        if (selected < 3 || selected > 6)
        {
            for (var i = 0; i < _candidates.Count; i++)
            {
                _candidates[i].IsSelected = i < Math.Clamp(selected, 3, 6);
            }

            RebuildCandidateCheckBoxes();
        }

        // Disabling the button prevents a second concurrent scan. The finally block re-enables it
        // even if the scan throws. On an exception the old chart remains, and the exception goes to
        // the caller; the scan button's handler shows it in the status.
        _scanButton.IsEnabled = false;
        _hasScanned = true;
        _statusText.Text = TornadoText.Running;
        try
        {
            // Without a provider the scan gets an empty key, a null display name, an empty
            // benchmark, no slider parameters and no model.
            var ctx = ProjectContextProvider?.Invoke()
                      ?? ("", null,
                        new System.Text.Json.Nodes.JsonObject(),
                        Array.Empty<ParamItem>(),
                        (System.Text.Json.Nodes.JsonNode?)null);

            var report = await ScenarioAndTornadoEngine.RunTornadoScanAsync(
                ctx.ProjectKey,
                ctx.ProjectDisplayName,
                ctx.Benchmark,
                _candidates,
                _presetEvaluator);
            _canvas.SetReport(report);
            // Assigning a brush replaces the Muted resource reference, so later status texts keep
            // this green.
            _statusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 120, 87));
            _statusText.Text = report.ControllingFactorSummary;
            return report;
        }
        finally
        {
            _scanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Check boxes are recreated from scratch, and each handler captures its own candidate object.
    /// </summary>
    private void RebuildCandidateCheckBoxes()
    {
        _checkListHost.Children.Clear();
        foreach (var cand in _candidates)
        {
            var cb = new CheckBox
            {
                Content = TornadoText.Candidate(cand.Label, cand.BaseValue, string.IsNullOrEmpty(cand.Unit) ? "" : " " + cand.Unit),
                IsChecked = cand.IsSelected,
                Margin = new System.Windows.Thickness(0, 2, 14, 4),
                FontSize = 11.5,
            };
            cb.Checked += (_, _) =>
            {
                // Caps the selection at six: a seventh check is reverted, and the resulting
                // Unchecked event leaves that candidate unselected.
                if (_candidates.Count(x => x.IsSelected) >= 6)
                {
                    cb.IsChecked = false;
                    return;
                }

                cand.IsSelected = true;
            };
            cb.Unchecked += (_, _) => cand.IsSelected = false;
            _checkListHost.Children.Add(cb);
        }
    }
}
