/*
 * Runs the custom library panel and a shared read-only text window. Each action builds a JSON op
 * object, sends it through owner.CustomLibOp, and on a null reply shows the returned error in the
 * message line. A successful reply refreshes the record, target or pick lists. libPath holds the
 * opened library: OpenCustomLib sets it after a successful check and clears it when the check
 * fails, and most actions refuse to run without it. Opening a library also adds its path to the
 * saved mount list. Changes to mounts or picks end by refreshing the update bar.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// One row of the record list, filled from a library's "records" array.
    /// </summary>
    internal sealed record LibRecordRow(string Code, string Title, string Basis);

    internal sealed partial record LibTargetRow(string Path, string Label)
    {
        /// <summary>
        /// ToString returns Label, so a list showing the row as plain text displays the label
        /// rather than the path.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Shows a text (usually Markdown) in a read-only window that can save it under the given file name.</summary>
    internal static void ShowTextWindow(Window owner, string title, string text, string fileName)
    {
        var w = new Window { Title = title, Owner = owner, Width = 860, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Resource references make the window's brushes follow changes to the "Bg" and "Ink"
        // resources.
        w.SetResourceReference(Control.BackgroundProperty, "Bg");
        w.SetResourceReference(Control.ForegroundProperty, "Ink");
        var root = new DockPanel { Margin = new Thickness(10) };
        var bar = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The bar is docked at the bottom and added before the text box, so the text box, added
        // last, fills the remaining space.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        AddButton(bar, UiI18n.Pick("另存新檔…", "Save as…", "名前を付けて保存…"), (_, _) =>
        {
            var dlg = new SaveFileDialog { FileName = fileName, Filter = "Markdown (*.md)|*.md|Text (*.txt)|*.txt" };
            // Text is written only when the dialog returns true; UTF8Encoding(true) writes a byte
            // order mark.
            if (UiFileDialogs.Show(dlg, w) == true) File.WriteAllText(dlg.FileName, text, new UTF8Encoding(true));
        });
        AddButton(bar, UiI18n.Pick("關閉", "Close", "閉じる"), (_, _) => w.Close());
        root.Children.Add(new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas, Microsoft JhengHei UI"),
        });
        w.Content = root;
        // Show is non-modal, so the owner window stays usable while this one is open.
        w.Show();
    }

    private sealed partial class LibraryManager
    {
        /// <summary>
        /// Wraps the library JSON element so LibString can take it by ref.
        /// </summary>
        private struct LibScope { internal JsonElement lib; }

        private static string LibString(string k, ref LibScope s) => ReadLibString(k, s.lib);

        /// <summary>Show the update bar for mounted libraries whose source has changed.</summary>
        internal void RefreshUpdateBar()
        {
            var updates = owner.MountedLibUpdates();
            updText.Text = LibUpdateHint(updates);
            // The bar is visible only when at least one mounted library reports an update.
            updBar.Visibility = updates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            owner.NotifyLibUpdates();
        }

        internal void SetCustomLibMsg(string text, bool ok)
        {
            msg.Text = (ok ? "✓ " : "✗ ") + text;
            msg.Foreground = ok ? Theme.Success : Theme.Danger;
        }

        /// <summary>Fill the pick list from the given statuses, or ask the module for them.</summary>
        internal void RefreshPicks(JsonElement? statuses = null)
        {
            // When statuses are passed in, for example from a pick reply, the list is filled
            // without another call to the module.
            if (statuses is { } s)
            {
                pickList.ItemsSource = ParseLibPicks(s);
                return;
            }
            var arr = new JsonObject { ["op"] = "status" };
            // lib_path is sent only while a library is open.
            if (libPath is not null) arr["lib_path"] = libPath;
            using var j = owner.CustomLibOp(arr, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            pickList.ItemsSource = ParseLibPicks(j.RootElement.GetProperty("statuses"));
        }

        /// <summary>Check and open a library file, show its records and mount it.</summary>
        internal void OpenCustomLib(string path)
        {
            using var j = owner.CustomLibOp(new JsonObject { ["op"] = "check", ["lib_path"] = path }, out string err);
            if (j is null)
            {
                // Clearing libPath makes later actions that need an open library refuse until a
                // check succeeds.
                libPath = null;
                recList.ItemsSource = null;
                targetList.ItemsSource = null;
                libInfo.Text = CustomLibText.LibFile(path);
                // The check errors open in their own window so they can be read in full and saved.
                ShowTextWindow(win, CustomLibText.ImportCheckFailedTitle, err, "customlib_errors.md");
                SetCustomLibMsg(CustomLibText.ImportCheckFailed, false);
                return;
            }
            libPath = path;
            var scope = new LibScope { lib = j.RootElement.GetProperty("library") };
            string approval = CustomLibText.ApprovalNone;
            // The approval text changes only when "approval" is an object: a valid one gives
            // approver, production and licensee, plus a witness suffix when "witness" is a string;
            // otherwise it gives a warning with the problem.
            if (scope.lib.TryGetProperty("approval", out var ap) && ap.ValueKind == JsonValueKind.Object)
            {
                approval = ap.GetProperty("valid").GetBoolean()
                    ? CustomLibText.ApprovalValid(ap.GetProperty("approved_by").GetString() ?? "",
                        ap.GetProperty("produced").GetString() ?? "", ap.GetProperty("licensee").GetString() ?? "",
                        ap.TryGetProperty("witness", out var w) && w.ValueKind == JsonValueKind.String
                            ? CustomLibText.WitnessSuffix(w.GetString() ?? "") : "")
                    : "⚠ " + ap.GetProperty("problem").GetString();
            }
            // Confidential text appears only for a non-empty string value.
            string confidential = scope.lib.TryGetProperty("confidential", out var conf)
                && conf.ValueKind == JsonValueKind.String && conf.GetString()!.Length > 0
                ? CustomLibText.Confidential(conf.GetString()!) : "";
            libInfo.Text = CustomLibText.LibInfo(LibString("name", ref scope), LibString("version", ref scope),
                LibString("kind_label", ref scope), scope.lib.GetProperty("count").GetInt32(),
                LibString("encoding", ref scope), approval, confidential, path);
            // Missing strings in a record become empty, so every row has all three fields.
            recList.ItemsSource = scope.lib.GetProperty("records").EnumerateArray()
                .Select(r => new LibRecordRow(r.GetProperty("code").GetString() ?? "",
                    r.GetProperty("title").GetString() ?? "", r.GetProperty("basis").GetString() ?? "")).ToList();
            // Targets are cleared because no record is selected yet in the new list.
            targetList.ItemsSource = null;
            SetCustomLibMsg(CustomLibText.Opened(scope.lib.GetProperty("count").GetInt32()), true);
            // Called without statuses, so it asks the module for them, now with lib_path set.
            RefreshPicks();
            var mounted = MountedLibs();
            // Paths are compared case-insensitively, so the same file is mounted only once.
            if (!mounted.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                mounted.Add(path);
                SaveMountedLibs(mounted);
            }
            // RefreshMounts gets the path here, while unmount, refresh and other calls pass null.
            RefreshMounts(path);
            RefreshUpdateBar();
        }

        internal void BtnOpenLib_Click(object? sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = CustomLibText.LibFilter, Title = CustomLibText.OpenLibTitle };
            if (UiFileDialogs.Show(dlg, win) != true) return;
            OpenCustomLib(dlg.FileName);
        }

        /// <summary>Remove the selected library from the mount set (the file itself is untouched).</summary>
        internal void BtnUnmountLib_Click(object? sender, RoutedEventArgs e)
        {
            if (mountBox.SelectedItem is not string sel) { SetCustomLibMsg(CustomLibText.SelectMountedFirst, false); return; }
            // Every mounted path equal to the selection, ignoring case, is dropped; the library
            // file itself is not touched.
            SaveMountedLibs(MountedLibs().Where(p => !string.Equals(p, sel, StringComparison.OrdinalIgnoreCase)));
            RefreshMounts(null);
            RefreshUpdateBar();
            SetCustomLibMsg(CustomLibText.Unmounted, true);
        }

        /// <summary>"Preview update" button: source diff for the first mounted library with an update.</summary>
        internal void BtnNotifyPreview_Click(object? sender, RoutedEventArgs e)
        {
            var ups = owner.MountedLibUpdates();
            // ups[0].Item1 is the library path sent to the diff op.
            if (ups.Count == 0) { RefreshUpdateBar(); return; }   // resolved meanwhile
            var arr = new JsonObject { ["op"] = "diff", ["lib_path"] = ups[0].Item1, ["with_results"] = true };
            using var j = owner.CustomLibOp(arr, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            ShowTextWindow(win, CustomLibText.PreviewUpdateTitle,
                j.RootElement.GetProperty("markdown").GetString() ?? "", "customlib_diff.md");
        }

        /// <summary>Save a template for the chosen record kind.</summary>
        internal void BtnTemplate_Click(object? sender, RoutedEventArgs e)
        {
            // Math.Max maps SelectedIndex -1, no selection, to the first kind.
            string kind = CustomLibKinds[Math.Max(0, kindBox.SelectedIndex)].key;
            var arr = new JsonObject { ["op"] = "template", ["kind"] = kind };
            using var j = owner.CustomLibOp(arr, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            // The suggested file name is the kind plus ".hylib.csv".
            var dlg = new SaveFileDialog { Filter = CustomLibText.TemplateFilter, FileName = kind + ".hylib.csv" };
            if (UiFileDialogs.Show(dlg, win) != true) return;
            File.WriteAllText(dlg.FileName, j.RootElement.GetProperty("csv").GetString() ?? "", new UTF8Encoding(true));
            SetCustomLibMsg(CustomLibText.TemplateSaved(dlg.FileName), true);
        }

        /// <summary>Approve the opened library.</summary>
        internal void BtnApprove_Click(object? sender, RoutedEventArgs e)
        {
            if (libPath is null) { SetCustomLibMsg(CustomLibText.OpenLibFirst, false); return; }
            if (!owner.CanPublishApprovedLib)
            {
                // Checks run in order: library open, then publish permission (licensed but not in
                // the plan versus trial), then approver name, then confirmation.
                SetCustomLibMsg(owner.Licensed ? CustomLibText.ApproveNotInPlan : CustomLibText.ApproveTrial, false);
                return;
            }
            if (byBox.Text.Trim().Length == 0) { SetCustomLibMsg(CustomLibText.ApproverNameRequired, false); return; }
            if (UiMessageBox.Show(win, CustomLibText.ApproveConfirm(libPath, byBox.Text.Trim()),
                CustomLibText.ApproveCaption, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            var arr = new JsonObject { ["op"] = "approve", ["lib_path"] = libPath, ["by"] = byBox.Text.Trim() };
            using var j = owner.CustomLibOp(arr, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            // Reopening reads the library again so the info text shows the new approval.
            OpenCustomLib(libPath); // reload shows the approval status
            SetCustomLibMsg(CustomLibText.Approved, true);
        }

        internal void RecList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Targets are cleared first, so a missing selection or a failed call leaves the list
            // empty.
            targetList.ItemsSource = null;
            if (libPath is null || recList.SelectedItem is not LibRecordRow row) return;
            var arr = new JsonObject { ["op"] = "targets", ["lib_path"] = libPath, ["code"] = row.Code };
            using var j = owner.CustomLibOp(arr, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            var targets = j.RootElement.GetProperty("targets").EnumerateArray()
                .Select(t => new LibTargetRow(t.GetProperty("path").GetString() ?? "", t.GetProperty("label").GetString() ?? "")).ToList();
            targetList.ItemsSource = targets;
            rightHead.Text = targets.Count > 0 ? CustomLibText.TargetsAvailable(targets.Count) : CustomLibText.NoTargets;
        }

        internal void BtnPick_Click(object? sender, RoutedEventArgs e)
        {
            if (libPath is null || recList.SelectedItem is not LibRecordRow row) { SetCustomLibMsg(CustomLibText.SelectRecordFirst, false); return; }
            if (targetList.SelectedItem is not LibTargetRow targ) { SetCustomLibMsg(CustomLibText.SelectTarget, false); return; }
            // _signoffBy keeps the trimmed name even if the pick op then fails.
            _signoffBy = byBox.Text.Trim();
            var arr = new JsonObject
            {
                ["op"] = "pick", ["lib_path"] = libPath, ["code"] = row.Code, ["target"] = targ.Path,
                ["by"] = byBox.Text.Trim(), ["today"] = DateTime.Now.ToString("yyyy-MM-dd"),
            };
            using var j = owner.CustomLibOp(arr, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            // The pick reply carries the statuses, so the pick list refreshes without another
            // status call.
            RefreshPicks(j.RootElement.GetProperty("statuses"));
            RefreshUpdateBar();
            SetCustomLibMsg(CustomLibText.Picked(targ.Path, row.Code), true);
        }

        /// <summary>Show the open library's diff report.</summary>
        internal void BtnCompare_Click(object? sender, RoutedEventArgs e)
        {
            if (libPath is null) { SetCustomLibMsg(CustomLibText.OpenNewLibFirst, false); return; }
            var arr = new JsonObject { ["op"] = "diff", ["lib_path"] = libPath, ["with_results"] = true };
            using var j = owner.CustomLibOp(arr, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            string md = j.RootElement.GetProperty("markdown").GetString() ?? "";
            ShowTextWindow(win, CustomLibText.CompareTitle, md, "customlib_diff.md");
        }

        /// <summary>Record a deviation for the selected pick, with the entered reason.</summary>
        internal void BtnDeviation_Click(object? sender, RoutedEventArgs e)
        {
            if (pickList.SelectedItem is not LibPickRow pick) { SetCustomLibMsg(CustomLibText.SelectPickFirst, false); return; }
            // The reason is sent as typed, without trimming, and the pick is named by its Index.
            var arr = new JsonObject { ["op"] = "deviation", ["index"] = pick.Index, ["reason"] = reasonBox.Text };
            using var j = owner.CustomLibOp(arr, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            RefreshPicks();
            SetCustomLibMsg(CustomLibText.DeviationRecorded, true);
        }

        internal void BtnUnpick_Click(object? sender, RoutedEventArgs e)
        {
            if (pickList.SelectedItem is not LibPickRow pick) { SetCustomLibMsg(CustomLibText.SelectPickFirst, false); return; }
            var arr = new JsonObject { ["op"] = "unpick", ["index"] = pick.Index };
            using var j = owner.CustomLibOp(arr, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            RefreshPicks();
            RefreshUpdateBar();
            SetCustomLibMsg(CustomLibText.PickRemoved, true);
        }

        /// <summary>Send the brand mode and "or equivalent" setting to the module.</summary>
        internal void ApplyBrand()
        {
            var arr = new JsonObject
            {
                ["op"] = "brand", ["internal"] = brandBox.IsChecked == true, ["or_equivalent"] = equivBox.IsChecked == true,
            };
            using var j = owner.CustomLibOp(arr, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            RefreshPicks();
            SetCustomLibMsg(brandBox.IsChecked == true ? CustomLibText.BrandInternalOn : CustomLibText.BrandInternalOff, true);
        }

        /// <summary>
        /// Both check boxes call ApplyBrand, so each change sends both settings together.
        /// </summary>
        internal void BrandBox_Changed(object? sender, RoutedEventArgs e) => ApplyBrand();

        internal void EquivBox_Changed(object? sender, RoutedEventArgs e) => ApplyBrand();

        internal void BtnRefreshStatus_Click(object? sender, RoutedEventArgs e)
        {
            // This status call sends no lib_path, unlike RefreshPicks while a library is open.
            using var j = owner.CustomLibOp(new JsonObject { ["op"] = "status" }, out string err);
            if (j is null) { SetCustomLibMsg(err, false); return; }
            var root = j.RootElement;
            // Brand mode is checked only when "brand_mode" exists and equals "internal".
            brandBox.IsChecked = root.TryGetProperty("brand_mode", out var bm) && bm.GetString() == "internal";
            // "Or equivalent" stays checked unless the reply holds an explicit false: missing or
            // true give checked, false gives unchecked.
            equivBox.IsChecked = !root.TryGetProperty("or_equivalent", out var oe) || oe.ValueKind != JsonValueKind.False;
            pickList.ItemsSource = ParseLibPicks(root.GetProperty("statuses"));
            RefreshMounts(null);
            RefreshUpdateBar();
        }

        internal void MountBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Selections are ignored while mountBusy is set or when the item is not a string path.
            if (mountBusy || mountBox.SelectedItem is not string sel) return;
            // A mounted path whose file is missing is reported and stays in the mount list.
            if (!File.Exists(sel)) { SetCustomLibMsg(CustomLibText.MountedMissing(sel), false); return; }
            OpenCustomLib(sel);
        }
    }
}
