/*
 * Handles three reference-lookup tasks of the wizard dialog and turns the user's choices into a
 * plan of config edits. QueryLandUse fetches the land-use survey for the clicked point over HTTP,
 * then selects the matching crosswalk entry in LuiCodeCombo. UpdateSeismic sends the county, town,
 * Li, Vs30 and fault-distance boxes to Native.Seismic, then renders the answer into SeisResult. It
 * keeps the answer in SeisLast, or the reason in SeisError. TryAccept reads those selections and
 * SeisLast, so a seismic apply only succeeds after UpdateSeismic has produced a result. It then
 * builds ordered set/unset operations, touched paths and summary lines into Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace HydroStudio;

sealed partial class RefWizardDialog : Window
{
    /// <summary>
    /// Builds a client with a 20-second timeout on the public hydro-geo data channel, identified by
    /// the basemap's user agent; the caller owns and disposes it.
    /// </summary>
    static HttpClient CreateLuiHttp()
    {
        var http = NetGuard.CreateClient(TimeSpan.FromSeconds(20), OutboundChannelKind.PublicHydroGeoDataQuery);
        http.DefaultRequestHeaders.UserAgent.ParseAdd(XyzBasemap.UserAgent);
        return http;
    }

    /// <summary>The NLSC open API (COM_017): the current land-use survey at a TWD97 TM2 point.</summary>
    const string LuiQueryUrl = "https://api.nlsc.gov.tw/other/LandUsePointQuery/{0:0.###}/{1:0.###}";

    /// <summary>Looks up the land use at the clicked point and preselects its crosswalk entry; sealed
    /// mode closes the public-data channel, and the lookup then says so.</summary>
    async void QueryLandUse(TextBlock status)
    {
        status.Foreground = Theme.Muted;
        status.Text = RefWizardText.LuiQuerying;
        // The channel gate is checked before any request is made; when it refuses, its reason
        // string is shown in the danger colour and nothing is sent.
        if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.PublicHydroGeoDataQuery, out string blocked))
        {
            status.Foreground = Theme.Danger; status.Text = RefWizardText.LuiQueryFailed(blocked); return;
        }
        try
        {
            using var http = CreateLuiHttp();
            // Invariant culture keeps the decimal separator a dot in the URL, and "0.###" keeps at
            // most three decimals, so an X of 250123.45678 is sent as 250123.457.
            string body = await http.GetStringAsync(string.Format(CultureInfo.InvariantCulture, LuiQueryUrl, _at.X, _at.Y));
            // A null match leaves the status muted and shows the no-data text, and the combo
            // selection is left as it was.
            if (MatchLandUse(body, Crosswalk) is not ({ } entry, { } year)) { status.Text = RefWizardText.LuiNoData; return; }
            LuiFilter.Text = "";
            LuiCodeCombo.SelectedItem = entry;
            status.Foreground = Theme.Success;
            status.Text = RefWizardText.LuiFound(year, entry.Code93, entry.Name93.Text);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            status.Foreground = Theme.Danger; status.Text = RefWizardText.LuiQueryFailed(ex.Message);
        }
    }

    /// <summary>The crosswalk entry of the first current 93-class code in the answer, and the
    /// survey's ROC year (the first three-digit number before it); null when no code is known.</summary>
    internal static (CrosswalkEntryUi Entry, string Year)? MatchLandUse(string body, IReadOnlyList<CrosswalkEntryUi> crosswalk)
    {
        // The lookarounds accept only standalone six-digit runs, checked in order of appearance,
        // and the first one equal to some entry's Code93 wins. In {"y":"110","c":"050101"},
        // "050101" is tested, while a seven-digit run yields no match at all.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(body, @"(?<!\d)\d{6}(?!\d)"))
            if (crosswalk.FirstOrDefault(c => c.Code93 == m.Value) is { } e)
            {
                // Only the text before the matched code is searched, and the first standalone two-
                // or three-digit number there becomes the year; in the example above that is
                // "110", and the year is empty when there is none.
                var y = System.Text.RegularExpressions.Regex.Match(body[..m.Index], @"(?<!\d)(\d{2,3})(?!\d)");
                return (e, y.Success ? y.Groups[1].Value : "");
            }
        // Reached when no six-digit number in the body, including an empty body, is a known
        // crosswalk code.
        return null;
    }

    // ---------- boundary seismic ---------------------------------------------

    // The SEISMIC call takes its parameters from these boxes, not from the stored configuration; an empty Vs30 box
    // passes NaN and the server decides.
    internal void UpdateSeismic()
    {
        // Formats up to three decimals with a dot, so 0.5 gives "0.5" and 1.23456 gives "1.235".
        string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        // GetProperty throws when any of ss_d, s1_d, ss_m or s1_m is missing, so every coefficient
        // object rendered here must carry all four.
        string CoefText(JsonElement co) => RefWizardText.Coefs(F(co.GetProperty("ss_d").GetDouble()),
            F(co.GetProperty("s1_d").GetDouble()), F(co.GetProperty("ss_m").GetDouble()), F(co.GetProperty("s1_m").GetDouble()));

        // Clearing both first means TryAccept can never apply a result left over from an earlier
        // lookup.
        SeisLast = null; SeisError = null;
        SeisResult.Inlines.Clear();
        var ct = SeisCounty.SelectedItem as County;
        var tn = SeisTown.SelectedItem as Town;
        // Without both a county and a town, no call is made; the apply box is disabled and
        // unchecked.
        if (ct == null || tn == null)
        {
            SeisResult.Inlines.Add(new Run(RefWizardText.SeisPickPrompt) { Foreground = Theme.Muted });
            SeisApply.IsEnabled = false; SeisApply.IsChecked = false; return;
        }
        var vs = ParseNum(Vs30Box.Text);
        var faults = new JsonArray();
        // Blank fault boxes are skipped; the first unparsable or negative distance stops the loop
        // with an error, while zero is accepted.
        foreach (var (fault, box) in FaultBoxes)
        {
            if (box.Text.Trim().Length == 0) continue;
            var r = ParseNum(box.Text);
            if (r is null or < 0) { SeisError = RefWizardText.FaultDistanceInvalid(FaultShown(fault)); break; }
            faults.Add(new JsonObject { ["fault"] = fault, ["r_km"] = JsonNum.Of(r.Value) });
        }
        // A blank Vs30 box is allowed; a non-blank one that fails to parse or is zero or below is
        // an error, and this message replaces any fault-distance error.
        if (Vs30Box.Text.Trim().Length > 0 && vs is null or <= 0) SeisError = RefWizardText.Vs30Invalid;
        if (SeisError == null)
        {
            // A Li is sent only when its box is enabled, converted through the town's LiOriginal;
            // an empty result is passed as null.
            string li = SeisLi.IsEnabled ? tn.LiOriginal(SeisLi.Text) : "";
            using var doc = JsonDocument.Parse(Native.Seismic(ct.Name, tn.Name, li.Length > 0 ? li : null, vs ?? double.NaN,
                faults.Count > 0 ? faults.ToJsonString() : null));
            // Clone is required because doc is disposed when this scope ends; the cloned element
            // stays valid after that.
            if (doc.RootElement.GetProperty("ok").GetBoolean()) SeisLast = doc.RootElement.Clone();
            else SeisError = S(doc.RootElement, "error");
        }
        // Reached when validation or the native call failed, so only the error text is shown and
        // the apply box is turned off.
        if (SeisLast is not JsonElement w)
        {   // no result: show why
            SeisResult.Inlines.Add(new Run(SeisError ?? "") { Foreground = Theme.Danger });
            SeisApply.IsEnabled = false; SeisApply.IsChecked = false; return;
        }
        var site = w.GetProperty("site");
        var lines = new List<(string Text, Brush Brush, bool Bold)>();
        // The printable Li from RefNames.Pick is preferred, and the raw string under "li" is used
        // only when the printable one is empty.
        var liOrigin = site.TryGetProperty("li", out var origEl) && origEl.ValueKind == JsonValueKind.String
            ? origEl.GetString() ?? "" : "";
        var liForPrint = RefNames.Pick(site, "li");
        var liRaw = liForPrint is { Length: > 0 } ? liForPrint : liOrigin;
        lines.Add((RefWizardText.SiteLine(RefNames.Pick(site, "county"), RefNames.Pick(site, "township"), liRaw,
            S(site, "zone"), RefNames.Pick(site, "table"), site.GetProperty("pdf_page").GetInt32()), Theme.Ink, true));
        // The plain table coefficients are shown only when the answer carries them as an object.
        if (site.TryGetProperty("table_coefs", out var tc) && tc.ValueKind == JsonValueKind.Object)
            lines.Add((RefWizardText.TableCoefs(CoefText(tc)), Theme.Ink, false));   // plain 公告係數
        // One line is shown per near-fault entry, and the adopted coefficients follow only when at
        // least one such entry exists.
        var ad = site.GetProperty("near_fault_values");
        foreach (var a in ad.EnumerateArray())
            lines.Add((RefWizardText.NearFaultInterp(RefNames.Pick(a, "fault"), F(a.GetProperty("r_km").GetDouble()),
                CoefText(a.GetProperty("coefs"))), Theme.Ink, false));
        if (ad.GetArrayLength() > 0 && site.TryGetProperty("coefs", out var ad0) && ad0.ValueKind == JsonValueKind.Object)
            lines.Add((RefWizardText.AdoptedCoefs(CoefText(ad0)), Theme.Ink, false));
        var missing = RefNames.PickList(site, "missing_distance").Select(x => x).ToList();
        if (missing.Count > 0) lines.Add((RefWizardText.MissingFaultDistance(missing), Theme.Warning, false));
        // With a spectrum, a single bold line shows it; the Vs30 part appears only when the user
        // gave a Vs30 and "basin" is null. Without a spectrum, a warning asks for Vs30 when
        // need_vs30 is true.
        if (w.TryGetProperty("spectrum", out var sp) && sp.ValueKind == JsonValueKind.Object)
        {
            string factors = sp.TryGetProperty("fa_d", out var jfa) && jfa.ValueKind == JsonValueKind.Number
                ? RefWizardText.SpectrumFactors(F(jfa.GetDouble()), F(sp.GetProperty("fa_m").GetDouble()),
                    F(sp.GetProperty("fv_d").GetDouble()), F(sp.GetProperty("fv_m").GetDouble())) : "";
            string sd1 = sp.TryGetProperty("sd1", out var jsd1) && jsd1.ValueKind == JsonValueKind.Number
                ? RefWizardText.SpectrumSd1(F(jsd1.GetDouble()), F(sp.GetProperty("sm1").GetDouble())) : "";
            string vs30Text = vs is double v30 && site.GetProperty("basin").ValueKind == JsonValueKind.Null
                ? RefWizardText.SpectrumVs30(F(v30)) : "";
            lines.Add((RefWizardText.SpectrumLine(RefNames.Pick(w, "site_class_label"), vs30Text, factors,
                F(sp.GetProperty("sds").GetDouble()), F(sp.GetProperty("sms").GetDouble()), sd1,
                F(sp.GetProperty("t0d").GetDouble())), Theme.Success, true));
            lines.Add((RefWizardText.Basis(RefNames.Pick(sp, "basis")), Theme.Muted, false));
        }
        else if (w.GetProperty("need_vs30").GetBoolean())
            lines.Add((RefWizardText.NeedVs30, Theme.Warning, false));
        // Each site note is shown muted as a bullet after all other lines.
        foreach (var n in RefNames.PickList(site, "notes")) lines.Add(("• " + CoreText.Pick(n), Theme.Muted, false));
        // Line breaks go only between runs, so there is no trailing empty line.
        for (int i = 0; i < lines.Count; i++)
        {
            if (i > 0) SeisResult.Inlines.Add(new LineBreak());
            SeisResult.Inlines.Add(new Run(lines[i].Text) { Foreground = lines[i].Brush, FontWeight = lines[i].Bold ? FontWeights.SemiBold : FontWeights.Normal });
        }
        // Apply is offered only when the config has a geotech.liquefaction object and SeisSds
        // holds a value.
        bool ok = At_("geotech.liquefaction") is JsonObject && SeisSds is not null;
        SeisApply.IsEnabled = ok;
        if (!ok) SeisApply.IsChecked = false;           // a disabled-but-checked box would lie to the TryAccept gate
    }

    // ---------- model (boundary horner) ---------------------------------------

    internal HornerNear? PickedHorner => HornerPick.FirstOrDefault(r => r.IsChecked == true)?.Tag as HornerNear;
    /// <summary>
    /// The first checked radio's Tag is used; the result is null when none is checked or its tag is
    /// another type, as with PickedHorner.
    /// </summary>
    internal RainNear? PickedRain => RainPick.FirstOrDefault(r => r.IsChecked == true)?.Tag as RainNear;

    /// <summary>
    /// Sections (a) to (e) append operations in that order, and each returns false with a message
    /// at its first missing choice, leaving Result untouched. True is returned only when at least
    /// one operation was built.
    /// </summary>
    internal bool TryAccept()
    {
        var ops = new List<JsonObject>();
        var paths = new List<string>();
        var done = new List<string>();
        // Put and Unset both record their path, so paths lists every touched key, removals
        // included.
        void Put(string path, JsonNode value) { ops.Add(new JsonObject { ["op"] = "set", ["path"] = path, ["value"] = value }); paths.Add(path); }
        void Unset(string path) { ops.Add(new JsonObject { ["op"] = "unset", ["path"] = path }); paths.Add(path); }

        // (a) 雨水下水道 — one near-station entry per checked destination.
        var dests = HornerTargets.Where(t => t.Box.IsChecked == true).ToList();
        if (dests.Count > 0)
        {
            var site = PickedHorner;
            if (site == null) { UiRefWizard(RefWizardText.ErrHornerStation); return false; }
            // A missing distribution moves focus to its box so the user can pick one.
            if (HornerDist.SelectedItem is not string dist) { UiRefWizard(RefWizardText.ErrHornerDist); HornerDist.Focus(); return false; }
            foreach (var (_, key) in dests)
            {
                var near = new JsonObject { ["id"] = site.Id, ["distribution"] = dist };
                // Existing return_periods at the destination (its near entry's, else the station's
                // own) are copied into the new near entry, because replacing .near would otherwise
                // lose them. DeepClone is needed because a JsonNode can have only one parent.
                if ((At_(key + ".near.return_periods") ?? At_(key + ".return_periods")) is JsonArray rp) near["return_periods"] = rp.DeepClone();
                Put(key + ".near", near);
                // The destination is the key minus its last segment, so "a.b.c" gives "a.b", whose
                // horner array may be removed below.
                var dest = key[..key.LastIndexOf('.')];
                string note = "";
                // The explicit horner array is removed only when its remove box is checked and the
                // array is non-empty, and the summary notes how many entries went.
                if (HornerRemoveExplicit.TryGetValue(key, out var rm) && rm.IsChecked == true
                    && At_(dest + ".horner") is JsonArray h && h.Count > 0) { Unset(dest + ".horner"); note = RefWizardText.RemovedExplicit(h.Count); }
                done.Add(RefWizardText.SumHorner(site.Id, site.NameShown, dist, HornerEditionShown, Km(site.DistanceM), key, note));
            }
        }
        // (b) 日雨量 — either the station or its value; setting one unsets the other.
        if (RainApply.IsChecked == true)
        {
            var site = PickedRain;
            if (site == null) { UiRefWizard(RefWizardText.ErrRainStation); return false; }
            if (RainAsStation.IsChecked == true)
            {
                Put("swc.rainfall.annual_rainfall_station", site.Id);
                Unset("swc.rainfall.annual_rainfall_mm");
                done.Add(RefWizardText.SumRainStation(site.Id, site.NameShown, site.PMm, site.SourceName));
            }
            else
            {
                Put("swc.rainfall.annual_rainfall_mm", JsonNum.Of(site.PMm));
                Unset("swc.rainfall.annual_rainfall_station");
                done.Add(RefWizardText.SumRainValue(site.Id, site.NameShown, site.PMm, site.SourceName));
            }
        }
        // (c) R_m — the picked region's value and its source note for every checked target.
        var rmDests = RmTargets.Where(t => t.Box.IsChecked == true).ToList();
        if (rmDests.Count > 0)
        {
            if (RmList.SelectedItem is not RmRow row) { UiRefWizard(RefWizardText.ErrRmPlace); return false; }
            foreach (var (_, sid) in rmDests)
            {
                // Each checked target gets the same value. The source note uses the English or
                // Japanese names when ContentLang is "en" or "ja", and the default names for any
                // other language.
                Put($"swc.usle.{sid}.rm", JsonNum.Of(row.Value));
                Put($"swc.usle.{sid}.rm_source", RefWizardText.RmSourceNote(ContentLang,
                    ContentLang == "en" ? row.RegionEn : (ContentLang == "ja" ? row.RegionJa : row.Region),
                    ContentLang == "en" ? row.PlaceEn : (ContentLang == "ja" ? row.PlaceJa : row.Place)));
            }
            done.Add(RefWizardText.SumRm(row.Value, row.RegionShown, row.PlaceShown, rmDests.Count));
        }
        // (d) 震度 — site, Vs30 and fault distances from the last lookup.
        if (SeisApply.IsChecked == true)
        {
            // Both a kept lookup answer and SeisSds are required; the message includes SeisError,
            // which may be null.
            if (SeisLast is not JsonElement w || SeisSds is null)
            { UiRefWizard(RefWizardText.ErrSeisNotReady(SeisError)); return false; }
            var site = w.GetProperty("site");
            Put("geotech.liquefaction.county", RefNames.PickFor(ContentLang, site, "county"));
            Put("geotech.liquefaction.township", RefNames.PickFor(ContentLang, site, "township"));
            // Li is written in the content language only when the answer has a string Li, through
            // the selected town's LiFor when a town is selected; otherwise any stored Li is
            // removed.
            if (site.TryGetProperty("li", out var liEl) && liEl.ValueKind == JsonValueKind.String)
                Put("geotech.liquefaction.li", SeisTown.SelectedItem is Town town ? town.LiFor(ContentLang, liEl.GetString() ?? "") : RefNames.PickFor(ContentLang, site, "li"));
            else Unset("geotech.liquefaction.li");
            // Vs30 is read from the box at accept time; blank or unparsable text removes the
            // stored value.
            if (ParseNum(Vs30Box.Text) is double v) Put("geotech.liquefaction.vs30", JsonNum.Of(v)); else Unset("geotech.liquefaction.vs30");
            // Fault distances come from the server's near_fault_values, not from the boxes, and an
            // empty list removes the key.
            var fd = new JsonArray(site.GetProperty("near_fault_values").EnumerateArray().Select(a => (JsonNode)new JsonObject { ["fault"] = RefNames.Pick(a, "fault"), ["r_km"] = JsonNum.Of(a.GetProperty("r_km").GetDouble()) }).ToArray());
            if (fd.Count > 0) Put("geotech.liquefaction.fault_distances", fd); else Unset("geotech.liquefaction.fault_distances");
            if (SeisRemoveSds.IsChecked == true)
                foreach (var k in new[] { "sds", "sms", "taipei_basin" }) Unset("geotech.liquefaction." + k);
            // When "li" was absent, liEl is default with kind Undefined, so the summary gets an
            // empty Li.
            done.Add(RefWizardText.SumSeismic(RefNames.Pick(site, "county"), RefNames.Pick(site, "township"),
                liEl.ValueKind == JsonValueKind.String ? RefNames.Pick(site, "li") : "",
                S(site, "zone"), SeisSds!.Value, SeisSms));
        }
        // (e) land use — the chosen candidate's CN for the picked soil group, written to every checked target.
        var luiDests = LuiCnTargets.Where(t => t.Box.IsChecked == true).ToList();
        if (luiDests.Count > 0)
        {
            if (LuiCodeCombo.SelectedItem is not CrosswalkEntryUi entry) { UiRefWizard(RefWizardText.ErrLuiEntry); return false; }
            if (LuiCandidatePicks.FirstOrDefault(r => r.IsChecked == true)?.Tag is not LegacyCandidateUi cand)
            { UiRefWizard(RefWizardText.ErrLuiCandidate); return false; }
            // Clamping maps "nothing selected" (index -1) to 0, so the CN for group A is used.
            int hsg = Math.Clamp(LuiHsgCombo.SelectedIndex, 0, 3);
            string hsgName = RefWizardText.HsgName(hsg);
            double cn = cand.CnForGroup(hsg);
            // Every checked land-use target receives the same CN.
            foreach (var (_, key, _) in luiDests) Put(key, JsonNum.Of(cn));
            done.Add(RefWizardText.SumLandUse(entry.Code93, entry.Name93.Text, cand.LegacyCode, cand.LegacyName.Text, cand.ScsClass, hsgName, cn, luiDests.Select(t => t.Key).ToList()));
        }
        if (ops.Count == 0) { UiRefWizard(RefWizardText.ErrNothingChecked); return false; }
        Result = new Plan(ops, paths, done);
        return true;
    }

    // A land-use candidate with the four CNs (groups A–D) of its SCS class and an optional annex-4 value.
    static LegacyCandidateUi Cand(string code, T3 name, int scs, bool rec, T3 rat, double? CnOverride = null)
    {
        // scs must be a valid index into ScsAbcdTable, and its row is read as the CNs for groups A
        // to D in that order.
        var b = ScsAbcdTable[scs];
        return new LegacyCandidateUi(code, name, scs, b[0], b[1], b[2], b[3], CnOverride, rec, rat);
    }
}
