/*
 * Turns reference-data JSON entries and target tuples into rows for the reference picker dialog.
 * RmKmRowBuilder formats one entry's value, region and place into the row text, a source note, and
 * search and tooltip text. TargetRow and TargetRowWide build plain rows whose value is only the
 * item's position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

public partial class MainWindow
{
    sealed class RmKmRowBuilder
    {
        public bool rm; public string contentLang = null!;
        internal RefPickerDialog.Row ToRow(JsonElement x)
        {
            var d = x.GetProperty("value").GetDouble();
            // The 2005 edition note is added only when value_2005 is a number that differs from
            // value by more than 1e-9; otherwise that text stays empty.
            var x2005 = x.TryGetProperty("value_2005", out var x5) && x5.ValueKind == JsonValueKind.Number && Math.Abs(x5.GetDouble() - d) > 1e-9
                        ? RefPickText.Edition2005(x5.GetDouble()) : "";
            var r = RefNames.Pick(x, "region");
            var p = RefNames.Pick(x, "place");
            // With rm set, the value is rounded to a whole number, so 12.6 shows as "13";
            // otherwise it keeps up to four decimals, so 12.34567 shows as "12.3457". The row's
            // stored value uses round-trip format so it parses back exactly.
            var rmS = rm ? d.ToString("0", CultureInfo.InvariantCulture) : d.ToString("0.####", CultureInfo.InvariantCulture);
            var src = RefWizardText.RmKmSourceNote(contentLang, rm ? 4 : 5, RefNames.PickFor(contentLang, x, "region"), RefNames.PickFor(contentLang, x, "place"));
            return new RefPickerDialog.Row(RefPickText.RmKmRow(r, p, rmS, x2005), d.ToString("R", CultureInfo.InvariantCulture), null,
                           src, RefNames.SearchKey(x, "region", "place"),
                           RefNames.Tip((r, x.GetProperty("region").GetString() ?? ""), (p, x.GetProperty("place").GetString() ?? "")),
                           UiI18n.IsEn ? RefWizardText.EnPlace(r, p) : r + p);
        }
    }

    sealed class TargetRow { public List<string> targets = null!;
        /// <summary>
        /// The row's value is the index as invariant text. Every row gets the same targets list
        /// object, and the remaining fields stay empty.
        /// </summary>
        internal RefPickerDialog.Row ToRow((string k, string k2005, double d) pr, int idx) =>
            new(pr.k, idx.ToString(CultureInfo.InvariantCulture), targets, "", "", null, ""); }
    sealed class TargetRowWide {
        public List<string> targets = null!;
        internal RefPickerDialog.Row ToRow((string k, double rm, double mm, double t, double m, string k2005) pr, int idx) =>
            new(pr.k, idx.ToString(CultureInfo.InvariantCulture), targets, "", "", null, ""); }
}
