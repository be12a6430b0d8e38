/*
 * Event handlers and helpers for two WPF tool windows, plus a few small closure-style helper
 * classes. The sign-off panel builds JSON operation objects for parameter confirmation, locking,
 * gate enforcement and QC notes, and hands each one to RunOp together with the text to show on
 * success. The snapshot browser sends its operations through Native.SnapshotJson for the project
 * path `proj` and reports every outcome in its `msg` TextBlock. Both set the shared `_signoffBy`
 * from their name box before writing operations. The remaining classes label result rows, test
 * point ordering, detect cycles in the ditch graph, and read the rule-coach agency filter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
        private sealed partial class SignoffPanel
        {
            /// <summary>
            /// Finds the next pending row after the current selection and wraps around to the
            /// start. With 5 rows and index 2 selected, `from` is 3 and the search order is 3, 4,
            /// 0, 1, 2. With no selection SelectedIndex is -1, so the search starts at row 0.
            /// </summary>
            internal void NextPendingClick(object a, RoutedEventArgs b)
            {
                var from = list.SelectedIndex + 1;
                var next = rows.Skip(from).Concat(rows.Take(from)).FirstOrDefault(r => r.Pending);
                if (next is null) { msg.Text = SignoffText.NoPending; return; }

                // Clears the selection first so that in a multi-select list only the found row
                // stays selected.
                list.SelectedItems.Clear();
                list.SelectedItem = next;
                list.ScrollIntoView(next);
            }

            internal void ConfirmSelectedClick(object a, RoutedEventArgs b)
            {
                // At least one row must be selected; the selected paths go to the back end through
                // ConfirmOp.
                if (list.SelectedItems.Count == 0) { msg.Text = SignoffText.SelectParamsFirst; return; }
                RunOp(ConfirmOp(SelectedPaths()), SignoffText.ConfirmedSelected);
            }

            internal void ConfirmAllClick(object a, RoutedEventArgs b)
            {
                // Counts the pending rows so the prompt can show the number. Cancel, or closing
                // the message box, leaves every row unconfirmed.
                var pending = rows.Where(r => r.Pending).ToList();
                if (pending.Count == 0) { msg.Text = SignoffText.NoPending; return; }
                if (UiMessageBox.Show(win, SignoffText.ConfirmAllPrompt(pending.Count), SignoffText.ConfirmAllCaption,
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                // The cast to JsonNode? gives the array constructor a JsonNode?[] holding one
                // string value per pending path.
                RunOp(ConfirmOp(new JsonArray(pending.Select(r => (JsonNode?)JsonValue.Create(r.Path)).ToArray())), SignoffText.ConfirmedAll);
            }

            internal void LockSelectedClick(object a, RoutedEventArgs b)
            {
                if (list.SelectedItems.Count == 0) { msg.Text = SignoffText.SelectParamsFirst; return; }
                // `_signoffBy` keeps the trimmed name, while the "by" field carries the box text
                // exactly as typed.
                _signoffBy = byBox.Text.Trim();
                RunOp(new JsonObject
                {
                    ["op"] = "lock", ["paths"] = SelectedPaths(),
                    ["by"] = byBox.Text, ["at"] = NowIso()
                }, SignoffText.LockedSelected);
            }

            internal void FocusParamClick(object a, RoutedEventArgs b)
            {
                // Does nothing unless a SignoffRow is selected. After the main window focuses the
                // path, `win` is activated again so the panel returns to the foreground.
                if (list.SelectedItem is SignoffRow row)
                {
                    Owner.FocusParamPath(row.Path);
                    win.Activate();
                }
            }

            internal void PruneClick(object a, RoutedEventArgs b)
                => RunOp(new JsonObject { ["op"] = "prune" }, SignoffText.Pruned);

            /// <summary>
            /// `IsChecked == true` maps both unchecked and indeterminate to false, and the same
            /// test chooses the status text, so the message matches the value sent.
            /// </summary>
            internal void EnforceClick(object a, RoutedEventArgs b)
                => RunOp(new JsonObject { ["op"] = "enforce", ["on"] = enforce.IsChecked == true },
                    enforce.IsChecked == true ? SignoffText.GateEnabled : SignoffText.GateDisabled);

            internal void AddQcButton(string text, RoutedEventHandler h)
            {
                var btn = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
                btn.Click += h;
                qcButtons.Children.Add(btn);
            }

            /// <summary>
            /// Takes the first space-separated word of the selected role entry, or "checker" when
            /// no string is selected. For example, "reviewer (final)" gives "reviewer". Split with
            /// a count of 2 always returns at least one element, so index 0 is always present.
            /// </summary>
            internal string QcRoleKey()
                => (qcRole.SelectedItem as string ?? "checker").Split(' ', 2)[0];

            internal void AddNoteClick(object a, RoutedEventArgs b)
            {
                _signoffBy = byBox.Text.Trim();
                // No check is made here that the target or the note text is non-empty; the values
                // go to the back end as they are.
                RunOp(new JsonObject
                {
                    ["op"] = "qc_add", ["target"] = qcTarget.Text,
                    ["by"] = byBox.Text, ["role"] = QcRoleKey(),
                    ["text"] = qcText.Text, ["at"] = NowIso()
                }, SignoffText.NoteAdded);
            }

            internal void ReplyNoteClick(object a, RoutedEventArgs b)
            {
                // Both reply and close act on the selected QC note's Id, so a note must be
                // selected first.
                if (qcList.SelectedItem is not QcRow q) { msg.Text = SignoffText.SelectNoteFirst; return; }
                RunOp(new JsonObject
                {
                    ["op"] = "qc_reply", ["id"] = q.Id, ["text"] = qcText.Text,
                    ["by"] = byBox.Text, ["at"] = NowIso()
                }, SignoffText.Replied);
            }

            internal void CloseNoteClick(object a, RoutedEventArgs b)
            {
                if (qcList.SelectedItem is not QcRow q) { msg.Text = SignoffText.SelectNoteFirst; return; }
                RunOp(new JsonObject
                {
                    ["op"] = "qc_close", ["id"] = q.Id, ["by"] = byBox.Text,
                    ["role"] = QcRoleKey(), ["at"] = NowIso()
                }, SignoffText.NoteClosed);
            }

            internal void QcSelectionChanged(object a, SelectionChangedEventArgs b)
            {
                // Copies the note's target only when the target box is empty, so a target the user
                // has typed is not overwritten.
                if (qcList.SelectedItem is QcRow sel && qcTarget.Text.Length == 0)
                    qcTarget.Text = sel.Target;
            }

            internal void ParamSelectionChanged(object a, SelectionChangedEventArgs b)
            {
                // Selecting a parameter always overwrites the target box, so it takes precedence
                // over the fill from the note list.
                if (list.SelectedItem is SignoffRow parameter)
                    qcTarget.Text = parameter.Path;
            }

            internal void Reload()
            {
                // Asks for the current status. On failure the error is shown in the danger colour
                // and the list stays as it was.
                using var doc = Owner.SignoffOp(new JsonObject { ["op"] = "status" }, out var err);
                if (doc is null) { msg.Text = "✗ " + err; msg.Foreground = Theme.Danger; return; }
                // Load runs before `doc` is disposed at the end of the method; any JsonElement it
                // kept would be unusable after disposal.
                Load(doc.RootElement.GetProperty("report"));
            }

            internal void RefreshClick(object a, RoutedEventArgs b) => Reload();

            internal void CombSizeChanged(object a, SizeChangedEventArgs b)
            {
                // Redraws only when rows exist. Width and height are floored at 200 and 120 after
                // removing padding, so a 180-wide host gives 156, which becomes 200. The `??=`
                // creates the click delegate once and reuses it on every resize.
                if (rows.Count > 0)
                    DrawHoneycomb(comb, rows, Math.Max(200, combHost.ActualWidth - 24), Math.Max(120, combHost.ActualHeight - 8), selectRowAction ??= SelectRow);
            }

            /// <summary>
            /// Used as the honeycomb's click callback; scrolling keeps the chosen row visible in
            /// the list.
            /// </summary>
            internal void SelectRow(SignoffRow row)
            {
                list.SelectedItem = row;
                list.ScrollIntoView(row);
            }
        }

        /// <summary>
        /// Holds the controls and project path that the snapshot browser's handlers share.
        /// </summary>
        private sealed class SnapshotBrowser
        {
            public WrapPanel inputs;

            public GridView gv;

            /// <summary>
            /// Project file path. It is passed with every snapshot operation and is also the base
            /// for the ".history" folder name.
            /// </summary>
            public string proj;

            public TextBlock msg;

            public ListView list;

            public WrapPanel buttons;

            public MainWindow owner;

            public TextBox byBox;

            public ComboBox kindBox;

            public TextBox reasonBox;

            public TextBox refBox;

            public Window win;

            /// <summary>
            /// Adds a label and a text box to the `inputs` panel and returns the box so the caller
            /// can read its value later.
            /// </summary>
            internal TextBox AddInput(string label, string value, double w)
            {
                inputs.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
                var box = new TextBox { Text = value, Width = w, Margin = new Thickness(0, 0, 12, 0) };
                inputs.Children.Add(box);
                return box;
            }

            internal void AddColumn(string header, string path, double w)
            {
                gv.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new System.Windows.Data.Binding(path), Width = w });
            }

            /// <summary>
            /// Serialises the operation, calls the native layer synchronously and parses the reply.
            /// Only a reply whose "ok" is the JSON literal true is returned; the caller owns that
            /// document and must dispose it. Any other reply, such as "ok" given as a string, shows
            /// its "error" text, is disposed and yields null. Exceptions are also shown and yield
            /// null.
            /// </summary>
            internal JsonDocument? SnapshotOp(JsonObject op)
            {
                try
                {
                    var doc = JsonDocument.Parse(Native.SnapshotJson(proj, op.ToJsonString()));
                    if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True) return doc;
                    msg.Text = "✗ " + (doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : QualityText.UnknownError);
                    msg.Foreground = Theme.Danger;
                    doc.Dispose();
                }
                catch (Exception ex) { msg.Text = "✗ " + OsErrorText.Describe(ex); msg.Foreground = Theme.Danger; }
                return null;
            }

            internal void Reload()
            {
                using var doc = SnapshotOp(new JsonObject { ["op"] = "list" });
                if (doc is null) return;
                // When "archived" is absent, a default JsonElement with ValueKind Undefined is
                // passed instead.
                list.ItemsSource = MainWindow.ParseSnapshotNodes(doc.RootElement.GetProperty("nodes"),
                    doc.RootElement.TryGetProperty("archived", out var arch) ? arch : default);
            }

            /// <summary>
            /// Runs the native archive call on the thread pool so the window stays responsive. The
            /// code after the await resumes on the UI thread, where it updates `msg` and reloads.
            /// The `[..8]` range expects an id of at least 8 characters.
            /// </summary>
            internal async void Archive(string id)
            {
                msg.Text = SnapshotText.Archiving(id[..8]);
                msg.Foreground = Theme.Warning;
                string json;
                try { json = await Task.Run(() => Native.SnapshotJson(proj, new JsonObject { ["op"] = "archive", ["id"] = id }.ToJsonString())); }
                catch (Exception ex) { msg.Text = "✗ " + OsErrorText.Describe(ex); msg.Foreground = Theme.Danger; return; }
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                if (r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    // A successful reply must contain a capsule with files, licensee and
                    // license_no; GetProperty throws if any of them is missing.
                    var cap = r.GetProperty("capsule");
                    msg.Text = SnapshotText.ArchiveCreated(id[..8], cap.GetProperty("files").GetInt32(),
                        cap.GetProperty("licensee").GetString() ?? "", cap.GetProperty("license_no").GetString() ?? "");
                    msg.Foreground = Theme.Success;
                }
                else
                {
                    msg.Text = SnapshotText.ArchiveFailed((r.TryGetProperty("error", out var e) ? e.GetString() : QualityText.UnknownError) ?? "");
                    msg.Foreground = Theme.Danger;
                }
                // Reloads after both success and failure so the list shows the node's current
                // archive state.
                Reload();
            }

            internal Button AddButton(string text, RoutedEventHandler h)
            {
                var btn = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
                btn.Click += h;
                buttons.Children.Add(btn);
                return btn;
            }

            internal void CreateClick(object a, RoutedEventArgs b)
            {
                // Refuses to create a snapshot while the owner has unsaved changes.
                if (owner.HasPendingChanges)
                {
                    msg.Text = SnapshotText.UnsavedChanges;
                    msg.Foreground = Theme.Danger;
                    return;
                }
                MainWindow._signoffBy = byBox.Text.Trim();
                // The kind is the first word of the selected entry, or "working" when nothing is
                // selected.
                var req = new JsonObject
                {
                    ["op"] = "create",
                    ["kind"] = (kindBox.SelectedItem as string ?? "working").Split(' ', 2)[0],
                    ["reason"] = reasonBox.Text,
                    ["ref_no"] = refBox.Text,
                    ["by"] = byBox.Text,
                    ["at"] = NowIso()
                };
                // A parent is set only when exactly one row is selected; with none or several, the
                // new node has no parent.
                if (list.SelectedItems.Count == 1 && list.SelectedItem is SnapshotRow parent)
                    req["parent"] = parent.Id;
                using var doc = SnapshotOp(req);
                if (doc is null) return;
                var newId = doc.RootElement.GetProperty("node").GetProperty("id").GetString() ?? "";
                msg.Text = SnapshotText.NodeCreated(newId[..8]);
                msg.Foreground = Theme.Success;
                Reload();
                // A "submitted" node is archived straight away when licensed. Archive then
                // overwrites the creation message with its own progress text.
                if ((req["kind"]?.GetValue<string>() ?? "") == "submitted")
                {
                    if (owner.Licensed) Archive(newId);
                    else msg.Text += SnapshotText.TrialNoArchive;
                }
            }

            internal void ArchiveClick(object a, RoutedEventArgs b)
            {
                // Archiving needs exactly one selected row whose Kind is "submitted".
                if (list.SelectedItems.Count != 1 || list.SelectedItem is not SnapshotRow r) { msg.Text = SnapshotText.SelectOneSubmitted; return; }
                if (r.Kind != "submitted") { msg.Text = SnapshotText.OnlySubmitted; return; }
                Archive(r.Id);
            }

            internal void VerifyCapsuleClick(object a, RoutedEventArgs b)
            {
                if (list.SelectedItems.Count != 1 || list.SelectedItem is not SnapshotRow r) { msg.Text = SnapshotText.SelectOneNode; return; }
                using var doc = SnapshotOp(new JsonObject { ["op"] = "capsule", ["id"] = r.Id });
                if (doc is null) return;
                // "valid" decides the colour. The info text is built only when "info" is an
                // object, and the witness suffix is added only when "witness" is a string.
                var found = doc.RootElement.GetProperty("check");
                var ok = found.GetProperty("valid").GetBoolean();
                string info = "";
                if (found.TryGetProperty("info", out var inf) && inf.ValueKind == JsonValueKind.Object)
                    info = SnapshotText.ArchiveInfo(inf.GetProperty("produced").GetString() ?? "",
                        inf.GetProperty("licensee").GetString() ?? "", inf.GetProperty("license_no").GetString() ?? "",
                        inf.GetProperty("files").GetInt32(),
                        inf.TryGetProperty("witness", out var w) && w.ValueKind == JsonValueKind.String
                            ? SnapshotText.WitnessSuffix(w.GetString() ?? "") : "");
                msg.Text = ok
                    ? SnapshotText.VerifyPassed(r.Short, info)
                    : SnapshotText.VerifyFailed(r.Short, info, string.Join(QualityText.Separator, found.GetProperty("problems").EnumerateArray().Select(x => x.GetString())));
                msg.Foreground = ok ? Theme.Success : Theme.Danger;
            }

            internal void ReprintClick(object a, RoutedEventArgs b)
            {
                if (list.SelectedItems.Count != 1 || list.SelectedItem is not SnapshotRow r) { msg.Text = SnapshotText.SelectArchivedNode; return; }
                var dlg = new Microsoft.Win32.OpenFolderDialog { Title = SnapshotText.ReprintFolderTitle };
                // Cancelling the folder dialog ends the handler without changing the message.
                if (UiFileDialogs.Show(dlg, win) != true) return;
                // ReprintArchived returns a success flag and a message, shown with a ✓ or ✗
                // prefix.
                var (ok, m) = owner.ReprintArchived(r.Id, dlg.FolderName);
                msg.Text = (ok ? "✓ " : "✗ ") + m;
                msg.Foreground = ok ? Theme.Success : Theme.Danger;
            }

            internal void VerifyChainClick(object a, RoutedEventArgs b)
            {
                using var doc = SnapshotOp(new JsonObject { ["op"] = "verify" });
                if (doc is null) return;
                var issues = doc.RootElement.GetProperty("issues");
                // An empty "issues" array means the chain is intact. Otherwise each issue is shown
                // as the first 8 characters of its node id plus its problem text.
                if (issues.GetArrayLength() == 0) { msg.Text = SnapshotText.IntegrityOk; msg.Foreground = Theme.Success; }
                else { msg.Text = SnapshotText.IntegrityFailed(string.Join(QualityText.Separator,
                    issues.EnumerateArray().Select(i => SnapshotText.IntegrityIssue((i.GetProperty("node").GetString() ?? "")[..8], i.GetProperty("problem").GetString() ?? "")))); msg.Foreground = Theme.Danger; }
            }

            internal void DiffClick(object a, RoutedEventArgs b)
            {
                // Exactly two rows must be selected. pair[0] is sent as "a" and pair[1] as "b", in
                // the order SelectedItems yields them.
                var pair = list.SelectedItems.Cast<SnapshotRow>().ToList();
                if (pair.Count != 2) { msg.Text = SnapshotText.SelectTwoNodes; return; }
                using var doc = SnapshotOp(new JsonObject { ["op"] = "diff", ["a"] = pair[0].Id, ["b"] = pair[1].Id });
                if (doc is null) return;
                MainWindow.ShowTextWindow(win, SnapshotText.DiffTitle(pair[0].Short, pair[1].Short),
                    doc.RootElement.GetProperty("markdown").GetString() ?? "", $"diff_{pair[0].Short}_{pair[1].Short}.md");
            }

            internal void HandoverClick(object a, RoutedEventArgs b)
            {
                // The handover markdown is shown in a text window with "handover.md" as the
                // suggested file name.
                using var doc = SnapshotOp(new JsonObject { ["op"] = "handover" });
                if (doc is null) return;
                MainWindow.ShowTextWindow(win, SnapshotText.HandoverTitle,
                    doc.RootElement.GetProperty("markdown").GetString() ?? "", "handover.md");
            }

            internal void OpenFolderClick(object a, RoutedEventArgs b)
            {
                // The history folder sits beside the project file, so "work/site.proj" maps to
                // "work/site.history". Errors from opening it are ignored, and a missing folder
                // only shows a message.
                var dir = Path.Combine(Path.GetDirectoryName(proj) ?? "", Path.GetFileNameWithoutExtension(proj) + ".history");
                if (Directory.Exists(dir))
                    try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); } catch { }
                else msg.Text = SnapshotText.NoNodesYet;
            }

            internal void RefreshClick(object a, RoutedEventArgs b)
                => Reload();
        }

        /// <summary>
        /// Builds display labels from a JSON array of rows that each have a "file" property.
        /// </summary>
        private sealed class RowNumberLabel
        {
            public JsonElement rows;

            public Func<JsonElement, string> labelFunc;

            internal string Label(JsonElement i)
            {
                // Turns a zero-based index into a one-based label with the file name. For index 0
                // with file "in/a.csv", the label is "編號 1（a.csv）".
                return $"編號 {i.GetInt32() + 1}（{Path.GetFileName(rows[i.GetInt32()].GetProperty("file").GetString())}）";
            }
        }

        private sealed class PointSeries
        {
            public List<Point> gPts;

            /// <summary>
            /// Returns true when point k+1 is not more than 1e-9 to the right of point k, so equal
            /// and decreasing X both count as not rising. It needs k+1 to be less than gPts.Count.
            /// </summary>
            internal bool NotRising(int k)
            {
                return gPts[k + 1].X <= gPts[k].X + 0.000000001;
            }
        }

        /// <summary>
        /// Depth-first search over the ditch graph using three colours: 0 is unvisited, 1 is on the
        /// current path and 2 is finished. An edge to a colour-1 node closes a cycle.
        /// </summary>
        private sealed class DitchCycleFinder
        {
            public int[] color;

            /// <summary>
            /// Holds the nodes of the current search path in visiting order; Visit pushes on entry
            /// and pops on exit.
            /// </summary>
            public List<int> stack;

            public List<int>[] adj;

            public List<string> dNames;

            public Func<int, string> nameFunc;

            /// <summary>
            /// Recursion depth equals the length of the current path. Finished nodes are never
            /// entered again, so each node is expanded at most once.
            /// </summary>
            internal void Visit(int u, ref MainWindow.DitchCycleSink sink)
            {
                color[u] = 1;
                stack.Add(u);
                foreach (int x in adj[u])
                {
                    if (color[x] == 1)
                    {
                        // LastIndexOf finds where x sits on the path, and Math.Max guards against
                        // -1. With stack [0, 2, 5] and an edge 5 → 2, the path printed is names 2
                        // → 5 → 2.
                        int cycleStart = stack.LastIndexOf(x);
                        string cyclePath = string.Join(" → ", stack.Skip(Math.Max(0, cycleStart)).Select(nameFunc ??= NameAt).Append(dNames[x]));
                        // Each back edge adds one error diagnostic that points at the "from" field
                        // of ditch x in the parameter view.
                        PreflightDiagDto preflightDiagDto = new PreflightDiagDto();
                        preflightDiagDto.Code = "TOPO-SWC-002";
                        preflightDiagDto.Severity = "error";
                        preflightDiagDto.Category = "network_topology";
                        preflightDiagDto.Title = RadarText.DitchCycleTitle(dNames[x]);
                        preflightDiagDto.Message = RadarText.DitchCycleMessage(cyclePath);
                        preflightDiagDto.ElementPath = $"swc.ditches.{x}.from";
                        preflightDiagDto.TargetView = "param";
                        sink.diags.Add(preflightDiagDto);
                    }
                    else if (color[x] == 0)
                    {
                        Visit(x, ref sink);
                    }
                }

                // Pops u and marks it finished only after all its edges are handled, so later
                // edges into u are not treated as cycles.
                stack.RemoveAt(stack.Count - 1);
                color[u] = 2;
            }

            internal string NameAt(int x)
            {
                return dNames[x];
            }
        }

        private sealed partial class RuleCoachDialogScope
        {
            public GridView gv;

            public ComboBox agencyBox;

            public string anyAgency;

            public ListView list;

            public TextBlock head;

            public bool agencyBusy;

            public MainWindow owner;

            public WrapPanel bar;

            public Window win;

            /// <summary>
            /// Adds a list column bound to the given property path.
            /// </summary>
            internal void AddColumn(string header, string path, double w)
            {
                gv.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new System.Windows.Data.Binding(path), Width = w });
            }

            /// <summary>
            /// Returns the trimmed agency text, or null when the box is blank or its text equals
            /// `anyAgency`. The comparison uses the untrimmed text.
            /// </summary>
            internal string? SelectedAgency()
            {
                string t = agencyBox.Text;
                if (t != null && t.Trim().Length > 0 && t != anyAgency)
                    return t.Trim();
                return null;
            }
        }
    }
}
