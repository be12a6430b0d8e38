/*
 * Holds the nested helper classes MainWindow uses for its rule coach panel, placeholder scan,
 * self-tests, tool sketch variants, custom tile dialog, drawn sketches and library manager, each
 * carrying the fields its handlers share. The rule coach panel keeps its pack path and agency in
 * static MainWindow fields, and each of its handlers ends in Reload, which rebuilds the list and
 * header from them. The three self-test classes count PASS and FAIL lines. Their settle methods
 * wait on the dispatcher so layout and rendering have caught up before the next check reads the
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using HydroStudio.Contracts;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow : Window
{
    // Rule-pack coach window: agency picker, advice list and toolbar.
    private sealed partial class RuleCoachPanel
    {
        /// <summary>
        /// Reads the pack from disk again on each call, so Refresh and Reload pick up edits to the
        /// file. Any exception from loading or advising is caught and shown in the header.
        /// </summary>
        internal void Reload()
        {
            // Without a pack, the list is emptied and the header says only statutory checks apply.
            if (MainWindow._rulePackPath == null)
            {
                list.ItemsSource = null;
                head.Text = RuleCoachText.StatutoryOnly;
                return;
            }
            try
            {
                var pack = RulePack.Load(MainWindow._rulePackPath);
                // Raised while the agency box is refilled, so ApplyAgency and the lost-focus
                // handler ignore the changes Reload makes itself.
                agencyBusy = true;
                var agencies = pack.AgencyNames();
                // Null means a new pack whose agency hasn't been looked for yet. The project
                // location is matched once, and "" records that nothing matched, so detection
                // isn't repeated until OnLoadPack resets it.
                if (MainWindow._ruleAgency == null)
                    MainWindow._ruleAgency = RuleCoach.DetectAgency(pack, owner.ProjectLocation()) ?? "";
                // The any-agency entry always comes first, ahead of the pack's own agency names.
                agencyBox.ItemsSource = new[] { anyAgency }.Concat(agencies).ToList();
                // An empty stored agency shows the any-agency entry.
                agencyBox.Text = MainWindow._ruleAgency.Length > 0 ? MainWindow._ruleAgency : anyAgency;
                agencyBusy = false;
                var agency = SelectedAgency();
                var advice = RuleCoach.Advise(pack, owner._checks, owner.CoachNumbers(), agency);
                // Counts the rules, bands and ranges the chosen agency filters out. For example, 2
                // rules and 1 band not applying give 3.
                int hidden = pack.Rules.Count(r => !RuleCoach.AgencyApplies(r.Agencies, agency))
                    + pack.Bands.Count(b => !RuleCoach.AgencyApplies(b.Agencies, agency))
                    + pack.Ranges.Count(g => !RuleCoach.AgencyApplies(g.Agencies, agency));
                list.ItemsSource = advice;
                // Checks with verdict "NG" count as failing.
                int failing = owner._checks.Count(c => c.Verdict == "NG");
                // The version gets a leading space only when it is non-empty. The agency note is
                // added only when the pack names agencies, and it uses the not-selected wording
                // when SelectedAgency gives null.
                head.Text = RuleCoachText.PackSummary(pack.Name,
                        pack.Version.Length > 0 ? " " + pack.Version : "", pack.Author,
                        failing, advice.Count,
                        advice.Count(a => a.Kind == "rule"),
                        advice.Count(a => a.Kind == "band"),
                        advice.Count(a => a.Kind == "range"),
                        advice.Count(a => a.Kind == "memo"))
                    + (agencies.Count == 0 ? ""
                        : agency == null ? RuleCoachText.AgencyNotSelected(hidden)
                        : RuleCoachText.AgencySelected(agency, hidden));
            }
            catch (Exception ex)
            {
                // The stored path is kept on failure, so Refresh retries the same file.
                list.ItemsSource = null;
                head.Text = RuleCoachText.LoadFailed(OsErrorText.Describe(ex));
            }
        }

        /// <summary>
        /// Buttons line up in the toolbar in call order, with an 8-pixel gap on the right of each.
        /// </summary>
        internal Button AddButton(string text, RoutedEventHandler handler)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
            button.Click += handler;
            bar.Children.Add(button);
            return button;
        }

        /// <summary>
        /// The path changes only when the dialog is confirmed. The agency is reset to null so
        /// Reload detects it again for the new pack.
        /// </summary>
        internal void OnLoadPack(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = RuleCoachText.PackFilter,
                Title = RuleCoachText.PackDialogTitle
            };
            if (UiFileDialogs.Show(dlg, win) == true)
            {
                MainWindow._rulePackPath = dlg.FileName;
                MainWindow._ruleAgency = null;
                Reload();
            }
        }

        /// <summary>
        /// Clearing the pack leaves the stored agency as it is.
        /// </summary>
        internal void OnClearPack(object sender, RoutedEventArgs e)
        {
            MainWindow._rulePackPath = null;
            Reload();
        }

        internal void OnRefresh(object sender, RoutedEventArgs e) => Reload();

        internal void OnShowCodes(object sender, RoutedEventArgs e)
        {
            MainWindow.ShowTextWindow(win, RuleCoachText.CodeListTitle,
                owner._checks.Count == 0 ? RuleCoachText.NoChecksYet : RuleCoach.CodeCatalog(owner._checks),
                "check_codes.md");
        }

        /// <summary>
        /// Stores the current choice, or "" for none, then rebuilds. It does nothing while Reload
        /// itself is filling the box.
        /// </summary>
        internal void ApplyAgency()
        {
            if (agencyBusy) return;
            MainWindow._ruleAgency = SelectedAgency() ?? "";
            Reload();
        }

        internal void OnAgencySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Queued on the dispatcher rather than run inline, so it runs after the selection
            // change has finished.
            owner.Dispatcher.BeginInvoke(new Action(ApplyAgency));
        }

        internal void OnAgencyLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Applies only when the box differs from the stored agency, with null and "" treated
            // alike, so moving focus away without an edit doesn't reload.
            if (!agencyBusy && (SelectedAgency() ?? "") != (MainWindow._ruleAgency ?? ""))
                ApplyAgency();
        }

        internal void OnAgencyKeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits an agency typed into the box.
            if (e.Key == Key.Enter) ApplyAgency();
        }

        internal void OnReload(object sender, RoutedEventArgs e) => Reload();
    }

    // Collects unconfirmed placeholder values, one entry per field path.
    private sealed class PlaceholderScan
    {
        public HashSet<string> seenPaths;
        public List<UnconfirmedPlaceholderItem> items;
        public Dictionary<string, int> fieldLineHints;
        public string[] lines;

        /// <summary>
        /// Only the first entry for each trimmed path is kept, even if later calls bring another
        /// value. For example, " site.name " with "TBD " gives path "site.name" and key
        /// "site.name=TBD". A blank path is filed under "project".
        /// </summary>
        internal void Add(string category, string fieldPath, string currentVal, string riskDesc, int? lineNo, string? keyVal)
        {
            var path = fieldPath.Trim();
            if (path.Length == 0) path = "project";
            var key = path + "=" + (keyVal ?? currentVal).Trim();
            if (!seenPaths.Add(path)) return;
            items.Add(new UnconfirmedPlaceholderItem(key, category, path, currentVal.Trim(), riskDesc.Trim(), lineNo));
        }

        /// <summary>
        /// Tries the exact path hint first, then the hint for its last dotted part, then the first
        /// text line containing that part, ignoring case. Line numbers are 1-based. For "site.name"
        /// the fallback looks for "name".
        /// </summary>
        internal int? LineOf(string path)
        {
            if (fieldLineHints.TryGetValue(path, out var hint)) return hint;
            var leaf = path.Split('.').LastOrDefault() ?? "";
            if (leaf.Length > 0 && fieldLineHints.TryGetValue(leaf, out var leafHint)) return leafHint;
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].Contains(leaf, StringComparison.OrdinalIgnoreCase)) return i + 1;
            return null;
        }
    }

    // Wiring self-check: counts passes and failures with a log line each.
    private sealed class WiringSelfTest
    {
        public MainWindow owner;
        public int wiringPassed;
        public List<string> wiringLogs;
        public int wiringFailed;

        /// <summary>
        /// Awaiting empty work items at Render and then ApplicationIdle priority lets queued layout
        /// and render work run first. The optional delay allows for timers, and the final
        /// UpdateLayout picks up changes made during the wait. Passing 0 skips the delay.
        /// </summary>
        internal async Task SettleAsync(int ms = 80)
        {
            owner.UpdateLayout();
            await owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            await owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            if (ms > 0) await Task.Delay(ms);
            owner.UpdateLayout();
        }

        /// <summary>
        /// Each call adds one log line and raises exactly one of the two counters.
        /// </summary>
        internal void Check(bool cond, string msg)
        {
            if (cond)
            {
                wiringPassed++;
                wiringLogs.Add("PASS | " + msg);
                return;
            }
            wiringFailed++;
            wiringLogs.Add("FAIL | " + msg);
        }
    }

    // Screen self-check: all checks must pass.
    private sealed class UiSelfTest
    {
        public bool allPassed;
        public List<string> logs;
        public MainWindow owner;

        internal void Check(bool ok, string title)
        {
            // allPassed defaults to false, so it must be set true before the first Check. After
            // that, one failure keeps it false.
            allPassed &= ok;
            logs.Add((ok ? "PASS" : "FAIL") + " | " + title);
        }

        internal async Task SettleAsync(int delayMs = 80)
        {
            owner.UpdateLayout();
            await owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            await owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            if (delayMs > 0) await Task.Delay(delayMs);
            owner.UpdateLayout();
        }
    }

    private sealed class SmokeTest
    {
        public int passed;
        public List<string> logs;
        public int failed;
        public MainWindow owner;

        internal void Check(bool ok, string detail)
        {
            if (ok)
            {
                passed++;
                logs.Add("[PASS] " + detail);
                return;
            }
            failed++;
            logs.Add("[FAIL] " + detail);
        }

        /// <summary>
        /// Waits only until the dispatcher reaches ContextIdle priority, with no fixed delay, so it
        /// settles faster than the other self-tests.
        /// </summary>
        internal async Task SettleAsync()
        {
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            owner.UpdateLayout();
        }
    }

    // Switches the tool sketch between its plain, "rebar" and "moment" drawings.
    internal void SetToolSketchVariant(string variant)
    {
        // The variant is stored first, since ApplyToolSketchVariant draws from the stored field.
        _toolSketchVariant = variant;
        ApplyToolSketchVariant();
    }

    // Tool sketch check: renders each variant and reports its shape count.
    private sealed class SketchVariantTest
    {
        public MainWindow owner;
        public Func<Task> Settle;

        /// <summary>
        /// Takes the first value with a matching key. No output yet, or no such key, also gives
        /// null.
        /// </summary>
        internal double? ToolValue(string key)
        {
            var dto = owner._toolOutputDto;
            if (dto == null) return null;
            // Values come as display strings such as "201.6"; one that doesn't parse reads as none.
            return double.TryParse(dto.Values.FirstOrDefault(v => v.Key == key)?.Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var d) ? d : null;
        }

        /// <summary>
        /// Renders the plain, rebar and moment drawings in that order, settling before each render
        /// so the count matches the variant just set. The sketch is left on "moment" afterwards.
        /// </summary>
        internal async Task<(int, int, int)> RenderVariantsAsync(string toolName)
        {
            owner.SetToolSketchVariant("");
            await Settle();
            owner._toolSketch.RenderPng(96);
            var plain = owner._toolSketch.RenderedShapeCount;
            owner.SetToolSketchVariant("rebar");
            await Settle();
            owner._toolSketch.RenderPng(96);
            var rebar = owner._toolSketch.RenderedShapeCount;
            owner.SetToolSketchVariant("moment");
            await Settle();
            owner._toolSketch.RenderPng(96);
            var moment = owner._toolSketch.RenderedShapeCount;
            return (plain, rebar, moment);
        }
    }

    // Custom XYZ tile source dialog.
    private sealed class CustomTilesForm
    {
        public StackPanel sp;
        public TextBox zoomBox;
        public TextBox urlBox;
        public TextBox attrBox;
        public TextBlock err;
        public TextBox nameBox;
        public MainWindow owner;
        public Window dlg;

        /// <summary>
        /// Appends a wrapped label and then a text box to the form, and returns the box so the
        /// caller can read it on save.
        /// </summary>
        internal TextBox AddField(string label, string value)
        {
            sp.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2), TextWrapping = TextWrapping.Wrap });
            var box = new TextBox { Text = value };
            sp.Children.Add(box);
            return box;
        }

        internal void OnSave(object sender, RoutedEventArgs e)
        {
            // A zoom that doesn't parse becomes -1 and is passed to Validate, which decides the
            // message.
            var zoom = int.TryParse(zoomBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var z) ? z : -1;
            var error = XyzBasemap.Validate(urlBox.Text, attrBox.Text, zoom);
            // On a validation error the dialog stays open and shows the message.
            if (error != null)
            {
                err.Text = error;
                return;
            }
            var json = new JsonObject
            {
                ["name"] = string.IsNullOrWhiteSpace(nameBox.Text) ? MapToolText.CustomTilesDefaultName : nameBox.Text.Trim(),
                ["url"] = urlBox.Text.Trim(),
                ["attribution"] = attrBox.Text.Trim(),
                ["max_zoom"] = zoom
            };
            // Saves the source as one JSON setting and drops the cached "custom" entry from
            // _basemaps. Setting DialogResult closes the dialog.
            MainWindow.SaveSetting("custom_tiles", json.ToJsonString());
            owner._basemaps.Remove("custom");
            dlg.DialogResult = true;
        }
    }

    private sealed class DrawnSketch
    {
        public MainWindow owner;
        public MapView.Tool tool;
        public IReadOnlyList<Point> pts;
        public IReadOnlyList<MapView.SnapTarget> snaps;

        /// <summary>
        /// Hands the stored tool, points and snap targets to ApplyDrawn unchanged.
        /// </summary>
        internal void Apply() => owner.ApplyDrawn(tool, pts, snaps);
    }

    private sealed class RefWizardRequest
    {
        public Point at;
        public DrawnSketch sketch;

        internal void Open()
        {
            // The wizard opens at the stored point first, then the sketch still in progress on the
            // map is cancelled.
            sketch.owner.OpenRefWizard(at);
            sketch.owner.Map.SketchCancel();
        }
    }

    // Library manager window: mounted libraries, picks and records.
    private sealed partial class LibraryManager
    {
        public GridView pgv;
        public GridView rgv;
        public bool mountBusy;
        public ComboBox mountBox;
        public MainWindow owner;
        public TextBlock updText;
        public WrapPanel updBar;
        public TextBlock msg;
        public ListView pickList;
        public string libPath;
        public ListView recList;
        public ListBox targetList;
        public TextBlock libInfo;
        public Window win;
        public ComboBox kindBox;
        public TextBox byBox;
        public TextBlock rightHead;
        public TextBox reasonBox;
        public CheckBox brandBox;
        public CheckBox equivBox;

        internal void AddPickColumn(string header, string path, double w)
        {
            // Each column shows the bound property at the given path, with a fixed width.
            pgv.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path), Width = w });
        }

        internal void AddRecordColumn(string header, string path, double w)
        {
            rgv.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path), Width = w });
        }

        internal void RefreshMounts(string? select)
        {
            // Raised while the mount box is refilled, so selection handlers can ignore changes
            // made here.
            mountBusy = true;
            var mounted = MainWindow.MountedLibs();
            mountBox.ItemsSource = mounted;
            // The selection is matched ignoring case and set to the list's own string. A null
            // request, or one not found, leaves nothing selected.
            mountBox.SelectedItem = select != null
                ? mounted.FirstOrDefault(p => string.Equals(p, select, StringComparison.OrdinalIgnoreCase))
                : null;
            mountBusy = false;
        }
    }
}
