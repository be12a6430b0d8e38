/*
 * Sign-off state is drawn from a report and marked with check failures and library warnings. It
 * can be filtered by perspective, summarised, and drawn as a honeycomb next to a list. A check
 * path marks the row with that path and every row below it. Paths that stand for a list with its
 * own numbered rows are dropped first, so a list-level failure does not mark every element.
 * SignoffPanel holds the dialog's controls and drives a fixed chain: RunOp sends an operation
 * through the owner, Load takes the returned report, and ApplyFilter redraws. ApplyFilter also
 * runs whenever the perspective box changes, reusing the summary that Load kept.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using HydroStudio.Contracts;
using HydroStudio.Services;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// A check path marks the row with the same path and every row below it, so a failing table
    /// marks its cells; a sibling that only shares a prefix (a.b vs a.bc) does not match.
    /// </summary>
    private static bool SignoffPathMatches(string rowPath, string checkPath)
        => rowPath == checkPath || rowPath.StartsWith(checkPath + ".", StringComparison.Ordinal);

    /// <summary>Marks sign-off rows whose paths failed a check.</summary>
    private sealed class SignoffFailureMarker
    {
        public IReadOnlyList<SignoffRow> rows = null!;
        public List<(CheckRow, List<string>)> usable = null!;

        /// <summary>True when the path is a list whose numbered entries have rows of their own.</summary>
        internal bool HasIndexedRows(string prefix)
            => rows.Any(r => r.Path.StartsWith(prefix + ".", StringComparison.Ordinal)
                             && char.IsDigit(r.Path[prefix.Length + 1]));

        internal (CheckRow, List<string>) UsablePaths(CheckRow c)
            => (c, c.Paths.Where(IsUsablePath).ToList());

        /// <summary>
        /// Drops list-level check paths whose elements have rows of their own; otherwise
        /// SignoffPathMatches would mark every element of the list.
        /// </summary>
        internal bool IsUsablePath(string p) => !HasIndexedRows(p);

        internal SignoffRow Mark(SignoffRow r)
        {
            // Collects each matching check as "group｜item". Duplicates are removed, so two paths
            // of one check that both match the row count once.
            var failed = usable.Where(x => x.Item2.Any(p => SignoffPathMatches(r.Path, p)))
                .Select(x => x.Item1.DisplayGroup + "｜" + x.Item1.DisplayItem)
                .Distinct()
                .ToList();
            // The row is copied only when something failed; otherwise the same instance is
            // returned.
            return failed.Count != 0 ? r with { Failed = failed } : r;
        }
    }

    /// <summary>The sign-off panel: inputs, row list, honeycomb view and QC list.</summary>
    private sealed partial class SignoffPanel
    {
        public Grid inputs = null!;
        public WrapPanel buttons = null!;
        public Grid qcInputs = null!;
        public List<SignoffRow> rows = null!;
        public List<SignoffRow> allRawRows = null!;
        public CheckBox perspectiveFilter = null!;
        public ListView list = null!;
        public JsonElement? lastSummaryElem;
        public CheckBox enforce = null!;
        public TextBlock summary = null!;
        public Canvas comb = null!;
        public ScrollViewer combHost = null!;
        public MainWindow Owner = null!;
        public ListView qcList = null!;
        public TextBlock msg = null!;
        public TextBox byBox = null!;
        public TextBox basisBox = null!;
        public TextBox reasonBox = null!;
        public Window win = null!;
        public WrapPanel qcButtons = null!;
        public ComboBox qcRole = null!;
        public TextBox qcTarget = null!;
        public TextBox qcText = null!;
        /// <summary>The honeycomb's row-click callback, made once on the first redraw after a resize.</summary>
        public Action<SignoffRow>? selectRowAction;

        /// <summary>
        /// Each input takes two grid columns, the caption at col and the box at col + 1, so col 2
        /// fills columns 2 and 3. Only the first caption has no left margin.
        /// </summary>
        internal TextBox AddInput(int col, string label, string value)
        {
            var caption = new TextBlock
            {
                Text = label, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(col == 0 ? 0 : ToolsPage, 0, 6, 0),
            };
            Grid.SetColumn(caption, col);
            inputs.Children.Add(caption);
            var box = new TextBox { Text = value, MinWidth = 120 };
            Grid.SetColumn(box, col + 1);
            inputs.Children.Add(box);
            return box;
        }

        /// <summary>
        /// Buttons appear in the wrap panel in the order they are added.
        /// </summary>
        internal Button AddButton(string text, RoutedEventHandler h)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
            b.Click += h;
            buttons.Children.Add(b);
            return b;
        }

        /// <summary>
        /// Adds only a caption; the QC input control for the next column is placed by the caller.
        /// </summary>
        internal void AddQcLabel(string t, int c)
        {
            var caption = new TextBlock
            {
                Text = t, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(c == 0 ? 0 : ToolsPage, 0, 6, 0),
            };
            Grid.SetColumn(caption, c);
            qcInputs.Children.Add(caption);
        }

        /// <summary>Applies the perspective filter and redraws the list, summary and honeycomb.</summary>
        internal void ApplyFilter()
        {
            // The failure and warning counts below come from the filtered rows, not from all rows.
            rows = FilterSignoffRowsByPerspective(allRawRows, perspectiveFilter.IsChecked.GetValueOrDefault());
            var failed = rows.Count(x => x.Failed.Count > 0);
            var warned = rows.Count(x => x.Warning.Length > 0);
            list.ItemsSource = rows;
            // The summary is rebuilt only after a report has been loaded; before that, only the
            // list and honeycomb refresh.
            if (lastSummaryElem is { } s)
            {
                // The enforce box is set from the report each time, so an unsaved click on it is
                // overwritten on redraw.
                var on = s.GetProperty("enforce").GetBoolean();
                var draft = s.GetProperty("draft").GetBoolean();
                enforce.IsChecked = on;
                var total = s.GetProperty("total").GetInt32();
                var hidden = Math.Max(0, allRawRows.Count - rows.Count);
                // The perspective summary is used only when the filter is on and actually hides
                // rows. Its state counts come from the visible rows, while the total still comes
                // from the report.
                var head = perspectiveFilter.IsChecked.GetValueOrDefault() && rows.Count < allRawRows.Count
                    ? SignoffText.SummaryPerspective(rows.Count, total,
                        rows.Count(x => x.State == "unconfirmed"), rows.Count(x => x.State == "stale"),
                        rows.Count(x => x.State == "confirmed"), rows.Count(x => x.State == "locked"), hidden)
                    : SignoffText.SummaryAll(total, s.GetProperty("unconfirmed").GetInt32(), s.GetProperty("stale").GetInt32(),
                        s.GetProperty("confirmed").GetInt32(), s.GetProperty("locked").GetInt32());
                var orphans = s.GetProperty("orphans").GetArrayLength();
                // Gate text: enforcement off gives GateOff; if enforcement is on, a draft gives
                // GateDraft, and otherwise GatePassed.
                summary.Text = head
                    + SignoffText.SummaryQcGate(s.GetProperty("qc_open").GetInt32(),
                        !on ? SignoffText.GateOff : draft ? SignoffText.GateDraft : SignoffText.GatePassed)
                    + (orphans > 0 ? SignoffText.SummaryOrphans(orphans) : "")
                    + (failed > 0 ? SignoffText.SummaryFailed(failed) : "")
                    + (warned > 0 ? SignoffText.SummaryLibWarnings(warned) : "");
            }
            // The honeycomb is at least 200 by 120, with a margin taken from the host size.
            // Clicking a cell selects that row in the list and scrolls to it.
            DrawHoneycomb(comb, rows, Math.Max(200, combHost.ActualWidth - 24), Math.Max(120, combHost.ActualHeight - 8), row =>
            {
                list.SelectedItem = row;
                list.ScrollIntoView(row);
            });
        }

        /// <summary>Loads a sign-off report; in presentation mode sensitive values are masked.</summary>
        internal void Load(JsonElement report)
        {
            // The owner's non-empty state is refreshed first, before the new rows are built and
            // filtered.
            ProjectPerspectiveManager.RefreshProjectNonEmptyState(Owner._allParams, Owner.WorkingJson());
            var (parsed, qc, summaryElem) = ParseSignoffReport(report);
            // The clone keeps the summary usable after RunOp disposes the JsonDocument that holds
            // the report, because ApplyFilter reads it later when the filter changes.
            lastSummaryElem = summaryElem.Clone();
            // Failures from the owner's checks are marked first, then library warnings for the
            // current working text.
            var marked = MarkLibWarnings(MarkFailed(parsed, Owner._checks), Owner.LibWarningsFor(Owner.WorkingText()));
            if (Owner.IsPresentationMode)
            {
                // For sensitive paths the value is always masked, but Origin and Basis only when
                // non-empty, so an empty field stays visibly empty.
                allRawRows = marked.Select(row => !IsSensitiveSignoffPath(row.Path)
                    ? row
                    : row with
                    {
                        Value = PresentationMaskToken,
                        Origin = row.Origin.Length > 0 ? PresentationMaskToken : "",
                        Basis = row.Basis.Length > 0 ? PresentationMaskToken : "",
                    }).ToList();
                // QC text and replies are masked on every entry, not only on sensitive ones.
                qcList.ItemsSource = qc.Select(q => q with
                {
                    Text = q.Text.Length > 0 ? PresentationMaskToken : "",
                    Reply = q.Reply.Length > 0 ? PresentationMaskToken : "",
                }).ToList();
            }
            else
            {
                allRawRows = marked;
                qcList.ItemsSource = qc;
            }
            ApplyFilter();
        }

        internal void OnFilterChanged(object sender, RoutedEventArgs e) => ApplyFilter();

        /// <summary>Runs one sign-off operation and shows its outcome.</summary>
        internal void RunOp(JsonObject op, string okText)
        {
            using var doc = Owner.SignoffOp(op, out var error);
            if (doc == null)
            {
                // On failure the message is shown in the danger colour and the report is not
                // reloaded.
                msg.Text = "✗ " + error;
                msg.Foreground = Theme.Danger;
                return;
            }
            var root = doc.RootElement;
            // A "count" in the result takes precedence over an "id"; with neither, only okText is
            // shown.
            var detail = root.TryGetProperty("count", out var count) ? SignoffText.RunCount(count.GetInt32())
                : root.TryGetProperty("id", out var id) ? SignoffText.RunId(id.GetString() ?? "")
                : "";
            msg.Text = "✓ " + okText + detail;
            msg.Foreground = Theme.Success;
            // The returned report replaces the loaded state, so the list reflects the operation
            // straight away.
            Load(root.GetProperty("report"));
        }

        internal JsonArray SelectedPaths()
            => new(list.SelectedItems.Cast<SignoffRow>().Select(r => (JsonNode?)JsonValue.Create(r.Path)).ToArray());

        internal JsonObject ConfirmOp(JsonArray paths)
        {
            // The trimmed name is remembered for later use, while the operation itself sends the
            // box text as typed.
            _signoffBy = byBox.Text.Trim();
            return new JsonObject
            {
                ["op"] = "confirm",
                ["paths"] = paths,
                ["basis"] = basisBox.Text,
                ["by"] = byBox.Text,
                ["at"] = NowIso(),
                ["reason"] = reasonBox.Text,
            };
        }
    }
}
