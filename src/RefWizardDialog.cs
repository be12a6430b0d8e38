/*
 * Builds the wizard's Horner station targets, the annual rainfall station choice, the erosivity
 * (Rm) search list with USLE slot targets, and the seismic county, town and li form. Each builder
 * reads the project JSON through At_ and records its controls in shared collections such as
 * HornerTargets, HornerRemoveExplicit, RainPick, RmTargets and FaultBoxes. Seismic inputs share
 * the _seisBusy flag: while it is set, their change handlers skip UpdateSeismic, so filling the
 * form from the project does not recompute at every step. OnCounty clears the town, li and fault
 * inputs, and OnTown rebuilds the fault rows, so a county must be chosen before a town.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace HydroStudio;

// Fill reference parameters from the government data the tools read — comparison input. It writes
// only named project fields; running, filing, and the design's other inputs stay yours.

internal sealed partial class RefWizardDialog : Window
{
    /// <summary>
    /// Adds one checkbox that targets a Horner station at path. It is enabled only when section is
    /// a JSON object, and it shows the current station id and distribution when path already holds
    /// an object. Each (box, path) pair goes into HornerTargets.
    /// </summary>
    void AddHornerTarget(StackPanel p, string section, string path, string label)
    {
        bool project = At_(section) is JsonObject;
        string before = At_(path) is JsonObject cur
            ? RefWizardText.CurrentHornerStation(Num(cur["id"]), Num(cur["distribution"])) : "";
        var box = new CheckBox
        {
            Content = Plain(RefWizardText.WriteTarget(label, before)),
            IsEnabled = project,
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = project ? null : RefWizardText.ProjectLacksSection(section),
        };
        if (!project) box.Content = Plain(RefWizardText.WriteTargetNotApplicable(label, section));
        HornerTargets.Add((box, path));
        p.Children.Add(box);

        // A return-level target may carry an explicit return.horner array. Our writer only edits
        // the station; the explicit rows would keep winning silently, so offer to drop them. Opt-in
        // and linked to the target, because switching rows away is a data deletion.
        string retSection = path[..path.LastIndexOf('.')];      // "...return" or "...return.3h"
        // The removal option appears only for an applicable project whose return section holds a
        // non-empty horner array; an empty array gets no extra checkbox.
        if (project && At_($"{retSection}.horner") is JsonArray hrows && hrows.Count > 0)
        {
            var rm = new CheckBox
            {
                Content = Plain(RefWizardText.RemoveExplicitHorner(hrows.Count, retSection)),
                IsChecked = true,
                Margin = new Thickness(22, 2, 0, 0),
            };
            // The removal box follows the target box: it is enabled only while the target is
            // checked.
            rm.SetBinding(IsEnabledProperty, new Binding("IsChecked") { Source = box });
            // Keyed by path, so a second call with the same path replaces the earlier removal box.
            HornerRemoveExplicit[path] = rm;
            p.Children.Add(rm);
        }
    }

    /// <summary>
    /// Builds the warning text for an unqualified station. Ge15 false and Ge15 null give different
    /// reasons, and Ge15 true adds none; the QA code adds its own reason. With Ge15 true and any
    /// other QA code the result is an empty string.
    /// </summary>
    static string RainReason(RainNear r)
    {
        var reasons = new List<string>();
        if (r.Ge15 == false) reasons.Add(RefWizardText.RainReasonUnder15);
        else if (r.Ge15 == null) reasons.Add(RefWizardText.RainReasonNoYears);
        if (r.Qa == "MIN_LT_25PCT_OF_MEAN") reasons.Add(RefWizardText.RainReasonMinLow);
        return string.Join(RefWizardText.ListSep, reasons);
    }

    void BuildRain(StackPanel p)
    {
        p.Children.Add(Muted(RefWizardText.RainNote));
        // With no stations, only a warning is shown and RainApply is never added to the panel.
        if (Rain.Count == 0)
        {
            p.Children.Add(Warn(RefWizardText.RainNone));
            return;
        }

        foreach (RainNear r in Rain)
        {
            var header = new StackPanel();
            // Amounts are formatted with the invariant culture, so 1234.56 shows as "1,234.6"
            // whatever the user's locale is.
            header.Children.Add(new TextBlock
            {
                Text = RefWizardText.RainStationLine(r.Id, r.NameShown,
                    r.PMm.ToString("#,0.#", CultureInfo.InvariantCulture), Km(r.DistanceM), r.Qualified),
                FontWeight = FontWeights.SemiBold,
                Foreground = r.Qualified ? Theme.Ink : Theme.Warning
            });
            // The year count is what the qualification bar rests on, so show it with the source.
            string years = RefWizardText.RainYears(r.NYears, r.Period);
            header.Children.Add(Muted(RefWizardText.RainSourceLine(r.SourceName, years, r.Qualified ? null : RainReason(r)), 11.5));
            // A shared GroupName makes the station buttons exclusive, and Tag carries the RainNear
            // so the chosen station can be read back from RainPick.
            var rb = new RadioButton { Content = header, GroupName = "rain", Tag = r, Margin = new Thickness(0, 4, 0, 0), ToolTip = r.Tip };
            RainPick.Add(rb);
            p.Children.Add(rb);
        }

        // Preselects the first qualified station, or the first station if none qualifies; the
        // early return above guarantees that index 0 exists.
        int first = Rain.FindIndex(r => r.Qualified);
        RainPick[first >= 0 ? first : 0].IsChecked = true;

        bool hasNode = At_("swc") is JsonObject;
        // The current-value text prefers annual_rainfall_mm, then annual_rainfall_station, and is
        // empty when neither is set.
        string cur = At_("swc.rainfall.annual_rainfall_mm") is JsonValue cv
            ? RefWizardText.CurrentValue("annual_rainfall_mm", Num(cv))
            : At_("swc.rainfall.annual_rainfall_station") is JsonValue sv
                ? RefWizardText.CurrentValue("annual_rainfall_station", Num(sv)) : "";
        RainApply.Content = Plain(hasNode ? RefWizardText.RainApply(cur) : RefWizardText.RainApplyNotApplicable);
        RainApply.IsEnabled = hasNode;
        p.Children.Add(RainApply);
        foreach (RadioButton t in new[] { RainAsValue, RainAsStation })
        {
            // Each write mode is enabled only while RainApply is checked.
            t.SetBinding(IsEnabledProperty, new Binding("IsChecked") { Source = RainApply });
            p.Children.Add(t);
        }
    }


    // Treat the common variant characters alike, so a query matches whichever form the data uses.
    static string NormPlace(string s) => s.Replace('台', '臺').Replace('恒', '恆');

    /// <summary>
    /// Matches a row either by RefNames.Matches on its SearchKey or by the variant-normalized
    /// region plus place containing the normalized query. An empty or blank query lists every row.
    /// </summary>
    void FilterRm()
    {
        string q = RmSearch.Text.Trim();
        object? keep = RmList.SelectedItem;
        // ToList materializes the filter, which the List<RmRow> cast on the next line depends on.
        RmList.ItemsSource = (q.Length > 0
            ? RmRows.Where(r => RefNames.Matches(r.SearchKey, q) || NormPlace(r.Region + r.Place).Contains(NormPlace(q)))
            : RmRows).ToList();
        // Re-filtering must not drop the reach the user already picked off-screen.
        if (keep is not null && ((List<RmRow>)RmList.ItemsSource).Contains<object>(keep)) RmList.SelectedItem = keep;
    }

    // A station name's parenthetical part is dropped, so the bare name can serve as a search key
    // offered next to the search box.
    static string StationKey(string name)
    {
        // Cuts at the first ASCII or full-width opening parenthesis, so "Abc（x）" gives "Abc". A
        // parenthesis at index 0 leaves the name whole.
        int i = name.IndexOfAny(new[] { '(', '（' });
        return (i > 0 ? name[..i] : name).Trim();
    }

    void BuildRm(StackPanel p)
    {
        p.Children.Add(Warn(RefWizardText.RmNoCoordWarn));
        p.Children.Add(Muted(RefWizardText.SourceWithUnit(RmSource, RmUnit)));
        p.Children.Add(Warn(RefWizardText.Limitation(RmCaveat)));

        var search = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        search.Children.Add(new TextBlock { Text = RefWizardText.RmSearchLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        search.Children.Add(RmSearch);
        // At most two chips: the first Horner station's key and the first rain station's key.
        // Blank keys are dropped and a shared key gives one chip.
        foreach (string key in Horner.Take(1).Select(h => StationKey(h.NameShown))
            .Concat(Rain.Take(1).Select(r => StationKey(r.NameShown)))
            .Where(k => k.Length > 0).Distinct())
        {
            var chip = new Button
            {
                Content = RefWizardText.RmSearchBy(key),
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(6, 0, 6, 0),
                ToolTip = RefWizardText.RmSearchByTip
            };
            // Setting the text raises TextChanged, and that runs FilterRm through the handler
            // subscribed below.
            chip.Click += (_, _) => RmSearch.Text = key;
            search.Children.Add(chip);
        }
        p.Children.Add(search);
        // No TextChanged event fires while the panel is built, so FilterRm is called once
        // explicitly to fill the list.
        RmSearch.TextChanged += (_, _) => FilterRm();
        var ttStyle = new Style(typeof(ListBoxItem));
        // Each list item's tooltip binds to the row's Tip property.
        ttStyle.Setters.Add(new Setter(ToolTipProperty, new Binding("Tip")));
        RmList.ItemContainerStyle = ttStyle;
        p.Children.Add(RmList);
        FilterRm();

        // One checkbox per swc.usle entry. The label uses the slot's name, or its 1-based position
        // when the name is empty, so the second unnamed slot reads "2".
        var slots = At_("swc.usle") as JsonArray;
        if (slots != null && slots.Count > 0)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                string? nm = Num(slots[i]?["name"]);
                string label = nm is { Length: > 0 } ? nm : $"{i + 1}";
                var box = new CheckBox
                {
                    Content = Plain(RefWizardText.RmWriteUsle(label, Num(slots[i]?["rm"]))),
                    Margin = new Thickness(0, 4, 0, 0)
                };
                // The slot index is stored, not the name, so slots with the same name stay
                // distinct.
                RmTargets.Add((box, i));
                p.Children.Add(box);
            }
        }
        else
            p.Children.Add(Muted(RefWizardText.RmNoUsle));
    }

    void BuildSeismic(StackPanel p)
    {
        p.Children.Add(Warn(RefWizardText.SeisNoBoundaryWarn));
        var sel = new WrapPanel();
        sel.Children.Add(new TextBlock { Text = RefWizardText.CountyLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        sel.Children.Add(SeisCounty);
        sel.Children.Add(new TextBlock { Text = RefWizardText.TownLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        sel.Children.Add(SeisTown);
        sel.Children.Add(new TextBlock { Text = RefWizardText.LiLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        sel.Children.Add(SeisLi);
        sel.Children.Add(new TextBlock { Text = "VS30 (m/s)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        sel.Children.Add(Vs30Box);
        p.Children.Add(sel);
        p.Children.Add(FaultPanel);           // filled when a town is chosen
        p.Children.Add(SeisResult);

        SeisCounty.ItemsSource = Counties;
        SeisCounty.SelectionChanged += (_, _) => OnCounty();
        SeisTown.SelectionChanged += (_, _) => OnTown();
        // The li selection update is queued on the dispatcher, so it runs after the selection
        // change has been handled rather than inside it.
        SeisLi.SelectionChanged += (_, _) => { if (!_seisBusy) Dispatcher.BeginInvoke(new Action(UpdateSeismic)); };
        SeisLi.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => { if (!_seisBusy) UpdateSeismic(); }));
        Vs30Box.TextChanged += (_, _) => { if (!_seisBusy) UpdateSeismic(); };

        bool hasNode = At_("geotech.liquefaction") is JsonObject;
        SeisApply.Content = Plain(hasNode ? RefWizardText.SeisApply : RefWizardText.SeisApplyNotApplicable);
        SeisApply.IsEnabled = false;                // a result first
        p.Children.Add(SeisApply);

        var projectLiq = At_("geotech.liquefaction") as JsonObject;
        // Lists each of sds, sms and taipei_basin that the project sets, as "key = value". The
        // removal box appears only if any are set and is enabled only while SeisApply is checked.
        var explicitSeis = new[] { "sds", "sms", "taipei_basin" }.Where(k => projectLiq?[k] is not null).Select(k => $"{k} = {Num(projectLiq![k])}").ToList();
        if (explicitSeis.Count > 0)
        {
            SeisRemoveSds.Content = Plain(RefWizardText.SeisRemoveExplicit(explicitSeis));
            SeisRemoveSds.SetBinding(IsEnabledProperty, new Binding("IsChecked") { Source = SeisApply });
            p.Children.Add(SeisRemoveSds);
        }

        // The acceleration keys are not rewritten, but an explicit value still outranks the
        // computed one; say so.
        var explicitAcc = new[] { "a_minor_g", "a_design_g", "a_mce_g" }.Where(k => projectLiq?[k] is not null).ToList();
        if (explicitAcc.Count > 0) p.Children.Add(Warn(RefWizardText.SeisExplicitAccel(explicitAcc)));

        p.Children.Add(Muted(RefWizardText.Source(SeismicSource)));

        // The busy flag keeps the programmatic selections and text writes below from triggering
        // UpdateSeismic; finally clears it even if a lookup throws.
        _seisBusy = true;
        try
        {
            string? pc = RefNames.Normalize(Num(projectLiq?["county"]));
            string? pt = RefNames.Normalize(Num(projectLiq?["township"]));
            // Project names and list names are both normalized, and a county matches on either its
            // original or its shown name.
            var c = Counties.FirstOrDefault(c => RefNames.Normalize(c.Name) == pc || RefNames.Normalize(c.NameShown) == pc);
            if (c is not null)
            {
                SeisCounty.SelectedItem = c;
                OnCounty();
                var t = c.Towns.FirstOrDefault(t => RefNames.Normalize(t.Name) == pt || RefNames.Normalize(t.NameShown) == pt);
                if (t is not null)
                {
                    SeisTown.SelectedItem = t;
                    OnTown();                   // li + faults, shown and original names kept apart
                    string? li = Num(projectLiq?["li"]);
                    if (li is { Length: > 0 })
                    {
                        // The project's li is mapped to its original name, and its position in Li
                        // picks the shown form from LiShown. If it is not found, the raw value is
                        // shown.
                        string orig = t.LiOriginal(li);
                        int i = t.Li.IndexOf(orig);
                        SeisLi.Text = i >= 0 && i < t.LiShown.Count ? t.LiShown[i] : li;
                    }
                }
            }
            if (projectLiq?["vs30"] is JsonValue vv) Vs30Box.Text = Num(vv);
            if (projectLiq?["fault_distances"] is JsonArray fd)
            {
                foreach (JsonObject r in fd.OfType<JsonObject>())
                {
                    // FaultBoxes was just rebuilt by OnTown. An unmatched fault yields a default
                    // tuple whose Box is null, so that entry is skipped.
                    var box = FaultBoxes.FirstOrDefault(b => b.Fault == Num(r["fault"])).Box;
                    if (box is not null) box.Text = Num(r["r_km"]);
                }
            }
        }
        finally { _seisBusy = false; }
    }

    void OnCounty()
    {
        // The previous flag is saved and restored, so a call made while BuildSeismic is busy does
        // not recompute; only an outermost call runs UpdateSeismic.
        bool was = _seisBusy;
        _seisBusy = true;
        try
        {
            var c = SeisCounty.SelectedItem as County;
            SeisTown.ItemsSource = c?.Towns;
            // Clearing the town and li and disabling li means a stale town from another county can
            // never stay selected.
            SeisTown.SelectedIndex = -1;
            SeisLi.ItemsSource = null;
            SeisLi.Text = "";
            SeisLi.IsEnabled = false;
            FaultPanel.Children.Clear();
            FaultBoxes.Clear();
        }
        finally { _seisBusy = was; }
        if (!was) UpdateSeismic();
    }

    void OnTown()
    {
        bool was = _seisBusy;
        _seisBusy = true;
        try
        {
            var c = SeisCounty.SelectedItem as County;
            var t = SeisTown.SelectedItem as Town;
            SeisLi.ItemsSource = t?.LiShown;
            SeisLi.Text = "";                       // user picks; some towns have no LI at all
            // Li input is enabled only for a Taipei county whose town requires a li. The tooltip
            // picks one of three texts: not Taipei, town needs no li, or li listed.
            SeisLi.IsEnabled = c?.Taipei == true && t?.LiRequired == true;
            SeisLi.ToolTip = c?.Taipei != true ? RefWizardText.LiTipNotTaipei
                : t?.LiRequired == false ? RefWizardText.LiTipAllLi
                : RefWizardText.LiTipListed;
            FaultPanel.Children.Clear();
            FaultBoxes.Clear();
            if (t?.Faults is { Count: > 0 })
            {
                FaultPanel.Children.Add(Muted(RefWizardText.FaultNote));
                for (int i = 0; i < t.Faults.Count; i++)
                {
                    string fault = t.Faults[i];
                    // FaultsShown may be shorter than Faults, in which case the original name is
                    // shown; the tooltip pairs both forms.
                    string shown = i < t.FaultsShown.Count ? t.FaultsShown[i] : fault;   // original in tip
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
                    row.Children.Add(new TextBlock
                    {
                        Text = RefWizardText.FaultDistanceLabel(shown),
                        VerticalAlignment = VerticalAlignment.Center,
                        MinWidth = 160,
                        ToolTip = RefNames.Tip((shown, fault))
                    });
                    var box = new TextBox { Width = 70, Margin = new Thickness(6, 0, 4, 0) };
                    box.TextChanged += (_, _) => { if (!_seisBusy) UpdateSeismic(); };
                    row.Children.Add(box);
                    row.Children.Add(new TextBlock { Text = "km", VerticalAlignment = VerticalAlignment.Center });
                    // The original fault name is stored, since that is what BuildSeismic matches
                    // against the project's fault_distances.
                    FaultBoxes.Add((fault, box));
                    FaultPanel.Children.Add(row);
                }
            }
        }
        finally { _seisBusy = was; }
        if (!was) UpdateSeismic();
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" gives 1.5 while "1,5" and blank text give null.
    /// NaN and infinities are rejected as well.
    /// </summary>
    static double? ParseNum(string s) =>
        double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d) ? d : null;
}
