/*
 * Masks business and quality-control content across the main window, its detached and floating
 * windows and every other application window while presentation mode is on.
 * ApplyPresentationMaskCore is the one entry point: RefreshPresentationMaskNow calls it with a
 * phrase rebuild, and a LayoutUpdated hook calls it without one, so masking is reapplied after
 * each layout pass. A run first gathers literal secret phrases from parameters, the working JSON
 * and a native sign-off report into _activeSecretPhrases. It then covers the editor with a notice,
 * rewrites flow documents and walks each visual tree, replacing text with PresentationMaskToken or
 * collapsing controls behind badges. Overwritten text goes to SaveOriginalStringOnce, and
 * collapsed elements are flagged with HiddenForMaskProperty.
 */
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
namespace HydroStudio;
public partial class MainWindow : Window
{
    /// <summary>Visibility of each element that presentation declutter hid, restored when it ends.</summary>
    private readonly Dictionary<UIElement, Visibility> _savedClutterVisibility = new();
    /// <summary>Literal phrases masked wherever they appear while presentation mode is on.</summary>
    private readonly HashSet<string> _activeSecretPhrases = new(StringComparer.Ordinal);

    /// <summary>
    /// With true, records each target's current visibility and then collapses it. With false,
    /// writes every recorded visibility back and calls RefreshWorkspace.
    /// </summary>
    private void ApplyPresentationDeclutter(bool declutter)
    { 
        UIElement[] hideTargets =
        {
            NewProjButton, OpenProjButton, RecentMenuButton, ExamplesButton,
            SaveAsButton, FastMode, WelcomeCard,
            NavEditor, NavFiles
        };

        if (declutter)
        {
            // Clearing first means the dictionary holds only the states recorded by the latest
            // declutter pass.
            _savedClutterVisibility.Clear();
            foreach (var el in hideTargets)
            {
                // Null targets are skipped and never recorded, so a later restore leaves them
                // alone.
                if (el != null)
                {
                    _savedClutterVisibility[el] = el.Visibility;
                    el.Visibility = Visibility.Collapsed;
                }
            }
            // The banner is hidden only while neither issue panel is visible, and a null panel
            // counts as not visible. When an issue panel is showing, the banner is neither hidden
            // nor recorded.
            if (ProjectStatusBanner != null &&
                (IssuePanel == null || IssuePanel.Visibility != Visibility.Visible) &&
                (ExportIssuePanel == null || ExportIssuePanel.Visibility != Visibility.Visible))
            {
                _savedClutterVisibility[ProjectStatusBanner] = ProjectStatusBanner.Visibility;
                ProjectStatusBanner.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            // Each element gets back exactly the visibility it had when recorded. Clearing
            // afterwards makes a second restore without a new declutter do nothing.
            foreach (var kv in _savedClutterVisibility)
                kv.Key.Visibility = kv.Value;
            _savedClutterVisibility.Clear();
            RefreshWorkspace();
        }
    }

    /// <summary>
    /// The _layoutHookAttached flag lets repeated calls attach only one handler. The handler is
    /// never detached; outside presentation mode it simply returns.
    /// </summary>
    private void EnsurePresentationLayoutHook()
    {
        if (_layoutHookAttached) return;
        _layoutHookAttached = true;

        LayoutUpdated += (_, _) =>
        {
            // Masking changes text and visibility, and WPF raises LayoutUpdated again after such
            // changes. Checking _applyingPresentationMask keeps the handler from re-entering while
            // a pass is still running.
            if (!_isPresentationMode || _applyingPresentationMask)
            {
                return;
            }
            // Layout passes reuse the current phrase set, so WorkingJson and Native.SignoffJson
            // are not re-queried on every layout pass.
            ApplyPresentationMaskCore(rebuildSecrets: false);
        };
    }

    /// <summary>
    /// Unlike the layout hook, this call rebuilds the secret phrases before masking. It does
    /// nothing outside presentation mode.
    /// </summary>
    public void RefreshPresentationMaskNow()
    {
        if (!_isPresentationMode) return;
        ApplyPresentationMaskCore(rebuildSecrets: true);
    }

    /// <summary>
    /// Checks run in order and the first match wins: qc paths, markup, price-index or costs
    /// segments, leaf names in SensitiveParamLeafKeys, currency units, cost and estimate prefixes,
    /// and note-like text holding a keyword. Take the path "swc.cost.items.0.quantity", whose leaf
    /// is "quantity". If that leaf is not in SensitiveParamLeafKeys and the unit names no currency,
    /// the path reaches the prefix block, where "quantity" is exempt, so the result is false.
    /// </summary>
    internal static bool IsSensitiveBusinessOrQcParam(ParamItem p)
    {
        if (p == null) return false;

        var path = p.Path ?? "";
        // A null or empty path is never sensitive, even when its unit is a currency.
        if (path.Length == 0) return false;

        // Matches "qc" itself and anything under "qc.", but not a path such as "qcx".
        if (path.Equals("qc", StringComparison.OrdinalIgnoreCase) || path.StartsWith("qc.", StringComparison.OrdinalIgnoreCase))
            return true;
        if (path.Contains(".markups", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("price_index", StringComparison.OrdinalIgnoreCase) ||
            path.Contains(".costs.", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".costs", StringComparison.OrdinalIgnoreCase))
            return true;

        // The leaf is the text after the last dot, or the whole path when it has no dot;
        // "a.b.rate" gives "rate".
        var leaf = path;
        var dot = path.LastIndexOf('.');
        if (dot >= 0) leaf = path[(dot + 1)..];

        foreach (var key in SensitiveParamLeafKeys)
        {
            if (string.Equals(leaf, key, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        var unit = p.Unit ?? "";
        if (unit.Contains('元') || unit.Contains("NT$", StringComparison.OrdinalIgnoreCase) ||
            unit.Contains("NTD", StringComparison.OrdinalIgnoreCase))
            return true;

        // Earlier checks have already run, so an exempt leaf below is still masked when the path
        // contains ".costs." or the leaf is listed in SensitiveParamLeafKeys.
        if (path.StartsWith("swc.cost.", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("cost.", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("swc.estimate.", StringComparison.OrdinalIgnoreCase))
        {
            // 分項工料的工程面欄位（數量／代碼／單位／名稱／係數／碳排係數）與公式、動作列不遮罩，
            // 其餘成本欄位仍屬業務機密。
            switch (leaf)
            {
                // These leaf comparisons are case-sensitive, unlike the case-insensitive
                // comparison against SensitiveParamLeafKeys above.
                case "quantity": case "pcc_code": case "unit": case "name": case "code":
                case "quantity_from": case "factor": case "carbon_kg_per_unit":
                    return false;
            }
            switch (p.Kind)
            {
                case ParamKind.FormulaDisplay: case ParamKind.FormulaResult: case ParamKind.Action:
                    return false;
            }
            return true;
        }
        // Outside the cost prefixes, note, remark, source and basis fields count only when they
        // are Text parameters whose text contains one of the keywords.
        if ((leaf == "note" || leaf == "remark" || leaf == "source" || leaf == "basis") &&
            p.Kind == ParamKind.Text && !string.IsNullOrWhiteSpace(p.Text) &&
            ContainsBusinessOrQcSecretKeyword(p.Text))
            return true;

        return false;
    }

    /// <summary>
    /// Text that already holds PresentationMaskToken is reported as clean, so output that has
    /// already been masked is not flagged as secret again.
    /// </summary>
    private static bool ContainsBusinessOrQcSecretKeyword(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Contains(PresentationMaskToken, StringComparison.Ordinal))
            return false;

        // Each keyword is matched as a case-insensitive substring anywhere in the text.
        string[] needles =
        {
            "訪價", "報價", "底價", "詢價", "廠商報價", "內部批註", "私密批註", "品管批註", "勿外流", "勿公開",
            "機密", "單價庫", "工料單價", "間接利潤", "利潤率", "管理費率"
        };
        foreach (var n in needles)
        {
            if (text.Contains(n, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds _activeSecretPhrases from scratch out of three independent sources. Each JSON
    /// source sits in its own try block, so a failure in one still keeps the phrases gathered from
    /// the others.
    /// </summary>
    private void CollectProjectSecrets()
    {
        _activeSecretPhrases.Clear();
        foreach (var p in _allParams)
        {
            // Library warnings become secret phrases whether or not the parameter itself is
            // sensitive.
            if (!string.IsNullOrWhiteSpace(p.LibWarning))
            {
                AddSecretPhrase(p.LibWarning);
            }
            if (IsSensitiveBusinessOrQcParam(p) && p.Kind == ParamKind.Text &&
                !string.IsNullOrWhiteSpace(p.Text))
            {
                AddSecretPhrase(p.Text);
            }
        }

        try
        {
            // Null-conditional indexing turns missing branches into null before they reach
            // CollectSecretPhrases. The project note is added only when it contains a keyword.
            var root = WorkingJson();
            CollectSecretPhrases(root?["qc"]);
            CollectSecretPhrases(root?["cost"]?["note"]);
            CollectSecretPhrases(root?["swc"]?["cost"]?["note"]);
            if (root?["project"]?["note"] is JsonValue pv && pv.TryGetValue<string>(out var pn) &&
                ContainsBusinessOrQcSecretKeyword(pn))
                AddSecretPhrase(pn);
        }
        catch
        {
        }

        try
        {
            // The status report is used only when "ok" is true and a "report" object exists. If
            // "ok" is not a boolean, GetBoolean throws and the catch ends this source.
            using var doc = JsonDocument.Parse(Native.SignoffJson(WorkingText(), "{\"op\":\"status\"}"));
            if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean() &&
                doc.RootElement.TryGetProperty("report", out var rep))
            {
                // Both the text and the reply of every qc entry are added as literal phrases.
                if (rep.TryGetProperty("qc", out var qcArr) && qcArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var q in qcArr.EnumerateArray())
                    {
                        if (q.TryGetProperty("text", out var qt)) AddSecretPhrase(qt.GetString());
                        if (q.TryGetProperty("reply", out var qr)) AddSecretPhrase(qr.GetString());
                    }
                }
                // Entries are read from "params", or from "items" when "params" is absent.
                if ((rep.TryGetProperty("params", out var pr) || rep.TryGetProperty("items", out pr)) &&
                    pr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var pe in pr.EnumerateArray())
                    {
                        var path = pe.TryGetProperty("path", out var pp) ? (pp.GetString() ?? "") : "";
                        var origin = pe.TryGetProperty("origin", out var og) ? (og.GetString() ?? "") : "";
                        // An origin is added only when it is non-empty and the path mentions cost
                        // or price, or the origin itself contains a keyword.
                        if (origin.Length > 0 &&
                            (path.Contains("cost", StringComparison.OrdinalIgnoreCase) ||
                             path.Contains("price", StringComparison.OrdinalIgnoreCase) ||
                             ContainsBusinessOrQcSecretKeyword(origin)))
                            AddSecretPhrase(origin);
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns whether the text needs changing and puts the replacement in maskedResult. When it
    /// returns false, maskedResult is the input, with null turned into an empty string.
    /// </summary>
    private bool ShouldMaskTextContent(string text, out string maskedResult)
    {
        maskedResult = text ?? "";
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Text that already carries the token is only patched, never replaced whole. The method
        // returns true only if a phrase or an amount was actually substituted, which keeps
        // repeated layout passes from reporting changes forever.
        if (text.Contains(PresentationMaskToken, StringComparison.Ordinal))
        {
            // 已含佔位符號的文字只替換其中殘留的秘密字串與金額，不再整段覆蓋。
            var result = text;
            var fromSecrets = false;
            foreach (var secret in _activeSecretPhrases)
            {
                if (!result.Contains(secret, StringComparison.Ordinal)) continue;
                result = result.Replace(secret, PresentationMaskToken, StringComparison.Ordinal);
                fromSecrets = true;
            }
            if (MonetaryValueRegex.IsMatch(result))
            {
                result = MonetaryValueRegex.Replace(result, PresentationMaskToken);
                fromSecrets = true;
            }
            maskedResult = result;
            return fromSecrets;
        }

        // Phrases are matched case-sensitively. A single hit replaces the whole text, and phrase
        // matches are checked before keywords and amounts.
        foreach (var secret in _activeSecretPhrases)
        {
            if (text.Contains(secret, StringComparison.Ordinal))
            {
                maskedResult = PresentationMaskToken;
                return true;
            }
        }

        if (ContainsBusinessOrQcSecretKeyword(text))
        {
            maskedResult = PresentationMaskToken;
            return true;
        }

        // When the text contains '、', '；' or '·', every regex match becomes the token and the
        // surrounding text stays. Without those separators, the whole text becomes the bare token.
        if (MonetaryValueRegex.IsMatch(text))
        {
            // 含列舉分隔符號的字串只替換其中的金額、保留其餘文字；否則整段以佔位符號取代。
            if (text.Contains('、') || text.Contains('；') || text.Contains('·'))
            {
                maskedResult = MonetaryValueRegex.Replace(text, PresentationMaskToken);
            }
            else
            {
                maskedResult = PresentationMaskToken;
            }
            return true;
        }

        return false;
    }
    /// <summary>
    /// The finally block clears _applyingPresentationMask even if a step throws. Without it, the
    /// layout hook would skip every later pass.
    /// </summary>
    private void ApplyPresentationMaskCore(bool rebuildSecrets)
    {
        if (!_isPresentationMode || _applyingPresentationMask) return;
        _applyingPresentationMask = true;
        try
        {
            if (rebuildSecrets) CollectProjectSecrets();
            MaskEditorIfNeeded();

            // Both the displayed report document and the parked one are masked, so a report that
            // is swapped back in is already covered.
            if (ReportView?.Document != null) MaskFlowDocument(ReportView.Document);
            if (_parkedReportDoc != null) MaskFlowDocument(_parkedReportDoc);

            // Windows are walked in a fixed order: the main window, the detached window, floating
            // slot windows, then any other open window.
            MaskVisualSubtree(this);
            if (_detachedWin != null) MaskVisualSubtree(_detachedWin);
            foreach (var slot in _floatingSlots.Values) MaskVisualSubtree(slot.Window);

            if (Application.Current != null)
            {
                foreach (Window w in Application.Current.Windows)
                {
                    // These windows were already walked above and are skipped to avoid a second
                    // pass over them.
                    if (w == this || w == _detachedWin) continue;
                    if (_floatingSlots.Values.Any(s => s.Window == w)) continue;
                    MaskVisualSubtree(w);
                }
            }
        }
        finally
        {
            _applyingPresentationMask = false;
        }
    }

    /// <summary>
    /// Collapses the editor and shows a notice overlay in its parent panel. The overlay is created
    /// once and then only re-shown. If the parent is not a Panel, no overlay is created and the
    /// editor is only hidden.
    /// </summary>
    private void MaskEditorIfNeeded()
    {
        if (Editor == null) return;
        if (Editor.Visibility == Visibility.Visible)
        {
            Editor.SetValue(HiddenForMaskProperty, true);
            Editor.Visibility = Visibility.Collapsed;
        }

        // The overlay carries the same badge tag, so the badge checks in
        // HideControlAndAttachMaskBadge and MaskDataGridSensitiveColumns treat its panel as
        // already badged.
        if (_editorMaskOverlay == null && Editor.Parent is Panel pan)
        {
            _editorMaskOverlay = new Border
            {
                Tag = "__PresentationMaskBadge",
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(24, 20, 24, 20),
                Margin = new Thickness(18),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Background = Theme.SurfaceAlt,
                BorderBrush = Theme.Warning,
                BorderThickness = new Thickness(1.5),
                Child = new TextBlock
                {
                    Text = PresentationText.EditorMaskNotice(PresentationMaskToken),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Theme.Ink
                }
            };
            pan.Children.Add(_editorMaskOverlay);
        }
        if (_editorMaskOverlay != null)
            _editorMaskOverlay.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Visits the tree breadth-first with an explicit queue. Every node is tested against each
    /// rule, so an element bound to a sensitive ParamItem is handled by the parameter rule and then
    /// also by the generic TextBlock rule.
    /// </summary>
    private void MaskVisualSubtree(DependencyObject root)
    {
        if (root == null) return;
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var obj = queue.Dequeue();

            if (obj is FrameworkElement fe && fe.DataContext is ParamItem p && IsSensitiveBusinessOrQcParam(p))
            {
                MaskSensitiveParamElement(fe);
            }

            if (obj is FrameworkElement feQc && feQc.DataContext is QcRow)
            {
                MaskQcRowVisualElement(feQc);
            }

            if (obj is DataGrid dg)
            {
                MaskDataGridSensitiveColumns(dg);
            }

            // Tagged badge text is skipped so badges are never rewritten. A TextBlock with at most
            // one inline is replaced through Text. Richer ones are handled run by run, so
            // unaffected runs keep their formatting.
            if (obj is TextBlock tb && !Equals(tb.Tag, "__PresentationMaskBadgeText"))
            {
                if (tb.Inlines.Count <= 1)
                {
                    var raw = tb.Text ?? "";
                    if (ShouldMaskTextContent(raw, out var masked))
                    {
                        SaveOriginalStringOnce(tb, raw);
                        tb.Text = masked;
                    }
                }
                else
                {
                    foreach (var run in tb.Inlines.OfType<Run>().ToList())
                    {
                        var raw = run.Text ?? "";
                        if (!ShouldMaskTextContent(raw, out var masked)) continue;
                        SaveOriginalStringOnce(run, raw);
                        run.Text = masked;
                    }
                }
            }
            else if (obj is TextBox tbox && tbox != ParamFilter && tbox != CheckSearch && tbox != FileSearch)
            {
                var raw = tbox.Text ?? "";
                if (tbox.Visibility == Visibility.Visible && ShouldMaskTextContent(raw, out _))
                {
                    HideControlAndAttachMaskBadge(tbox);
                }
            }
            else if (obj is FlowDocumentScrollViewer sv && sv.Document != null)
            {
                MaskFlowDocument(sv.Document);
            }
            // VisualTreeHelper throws for objects that are neither Visual nor Visual3D, such as a
            // Run, so only those objects have their children queued.
            if (obj is Visual || obj is System.Windows.Media.Media3D.Visual3D)
            {
                var count = VisualTreeHelper.GetChildrenCount(obj);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(obj, i);
                    if (child != null) queue.Enqueue(child);
                }
            }
        }
    }

    /// <summary>
    /// Inputs bound to a sensitive parameter are collapsed and badged. A TextBlock is masked only
    /// when its text looks like a value: a currency or percent sign, a keyword, or a number. With
    /// NumberStyles.Any, "1,200" and "12.5" parse and are masked. Text equal to the parameter's
    /// Label is kept, so the name stays readable.
    /// </summary>
    private static void MaskSensitiveParamElement(FrameworkElement fe)
    {
        if (fe is TextBox || fe is ComboBox)
        {
            if (fe.Visibility == Visibility.Visible)
                HideControlAndAttachMaskBadge(fe);
            return;
        }

        if (fe is TextBlock tb && !Equals(tb.Tag, "__PresentationMaskBadgeText"))
        {
            var raw = tb.Text ?? "";
            if (raw.Length == 0 || raw == PresentationMaskToken) return;

            if (fe.DataContext is ParamItem p && string.Equals(raw, p.Label, StringComparison.Ordinal)) return;

            if (raw.Contains('元') || raw.Contains('%') || raw.Contains("NT$", StringComparison.OrdinalIgnoreCase) ||
                ContainsBusinessOrQcSecretKeyword(raw) || double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
            {
                SaveOriginalStringOnce(tb, raw);
                tb.Text = PresentationMaskToken;
            }
        }
    }

    /// <summary>
    /// Only text blocks whose text exactly equals the row's Text or Reply are masked; other cells
    /// of the row, such as status, are left visible.
    /// </summary>
    private static void MaskQcRowVisualElement(FrameworkElement fe)
    {
        if (fe is TextBlock tb && !Equals(tb.Tag, "__PresentationMaskBadgeText"))
        {
            if (fe.DataContext is QcRow ctx)
            {
                var raw = tb.Text ?? "";
                if (raw.Length == 0 || raw == PresentationMaskToken) return;

                if (string.Equals(raw, ctx.Text, StringComparison.Ordinal) ||
                    string.Equals(raw, ctx.Reply, StringComparison.Ordinal))
                {
                    SaveOriginalStringOnce(tb, raw);
                    tb.Text = PresentationMaskToken;
                }
            }
        }
    }

    /// <summary>
    /// Flags and collapses the target, then adds a badge to its parent Panel only if no
    /// badge-tagged Border is already there. The result is one badge per panel however many
    /// controls are hidden.
    /// </summary>
    private static void HideControlAndAttachMaskBadge(FrameworkElement target)
    {
        target.SetValue(HiddenForMaskProperty, true);
        target.Visibility = Visibility.Collapsed;

        if (target.Parent is not Panel parentPanel) return;
        if (!parentPanel.Children.OfType<Border>().Any(b => Equals(b.Tag, "__PresentationMaskBadge")))
        {
            var badge = CreateMaskBadgeElement();

            // In a Grid the badge copies the target's row, column and spans so it takes the hidden
            // control's place. In a DockPanel it copies the dock side. Other panels simply append
            // it at the end.
            if (parentPanel is Grid)
            {
                Grid.SetRow(badge, Grid.GetRow(target));
                Grid.SetColumn(badge, Grid.GetColumn(target));
                Grid.SetRowSpan(badge, Grid.GetRowSpan(target));
                Grid.SetColumnSpan(badge, Grid.GetColumnSpan(target));
            }
            else if (parentPanel is DockPanel)
            {
                DockPanel.SetDock(badge, DockPanel.GetDock(target));
            }

            parentPanel.Children.Add(badge);
        }
    }

    /// <summary>
    /// Each call builds a new badge with fixed amber colours. The tag on the inner TextBlock lets
    /// the tree walker skip it.
    /// </summary>
    private static Border CreateMaskBadgeElement() => new Border
    {
        Tag = "__PresentationMaskBadge",
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(8, 2, 8, 2),
        Margin = new Thickness(2, 1, 2, 1),
        VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush(Color.FromRgb(255, 243, 224)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(217, 119, 6)),
        BorderThickness = new Thickness(1),
        Child = new TextBlock
        {
            Tag = "__PresentationMaskBadgeText",
            Text = PresentationMaskToken,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9))
        }
    };

    /// <summary>
    /// A column is sensitive when its header text or SortMemberPath names a price or rate. Columns
    /// that are already collapsed still count, so a badge is added whenever such a column exists.
    /// </summary>
    private static void MaskDataGridSensitiveColumns(DataGrid dg)
    {
        bool hasSensitiveColumn = false;
        foreach (var col in dg.Columns)
        {
            var headerObj = col.Header;
            // The header text is taken from a string, from a TextBlock's Text, from a string
            // DataContext, or else from ToString; a null header gives an empty string.
            string rawHeader = headerObj switch
            {
                string s => s,
                TextBlock tb => tb.Text ?? "",
                FrameworkElement fe when fe.DataContext is string s2 => s2,
                _ => headerObj?.ToString() ?? ""
            };

            var header = rawHeader;
            var member = col.SortMemberPath ?? "";

            if (IsSensitiveTableColumnHeader(header) ||
                header.Contains("unit_price", StringComparison.OrdinalIgnoreCase) ||
                header.Contains("price", StringComparison.OrdinalIgnoreCase) ||
                header.Contains("rate_pct", StringComparison.OrdinalIgnoreCase) ||
                member.Contains("unit_price", StringComparison.OrdinalIgnoreCase) ||
                member.Contains("price", StringComparison.OrdinalIgnoreCase) ||
                member.Contains("rate_pct", StringComparison.OrdinalIgnoreCase))
            {
                if (col.Visibility == Visibility.Visible)
                {
                    col.SetValue(HiddenForMaskProperty, true);
                    col.Visibility = Visibility.Collapsed;
                }
                hasSensitiveColumn = true;
            }
        }

        if (hasSensitiveColumn && dg.Parent is Panel parentPanel)
        {
            if (!parentPanel.Children.OfType<Border>().Any(b => Equals(b.Tag, "__PresentationMaskBadge")))
            {
                var badge = CreateMaskBadgeElement();
                // The grid badge goes at index 0 and, in a DockPanel, is docked to the top, so it
                // appears above the grid.
                if (parentPanel is DockPanel)
                    DockPanel.SetDock(badge, Dock.Top);
                parentPanel.Children.Insert(0, badge);
            }
        }
    }

    /// <summary>
    /// Blocks are snapshotted with ToList before they are walked; the same is done below for
    /// sections, lists and cells.
    /// </summary>
    private void MaskFlowDocument(FlowDocument doc)
    {
        foreach (var block in doc.Blocks.ToList())
        {
            MaskFlowBlock(block);
        }
    }

    /// <summary>
    /// Recurses through paragraphs, sections, lists and tables. Other block types are passed over
    /// unchanged.
    /// </summary>
    private void MaskFlowBlock(System.Windows.Documents.Block block)
    {
        if (block is Paragraph par)
        {
            MaskParagraphInlines(par);
        }
        else if (block is System.Windows.Documents.Section sec)
        {
            foreach (var sub in sec.Blocks.ToList()) MaskFlowBlock(sub);
        }
        else if (block is System.Windows.Documents.List list)
        {
            foreach (var li in list.ListItems.ToList())
                foreach (var sub in li.Blocks.ToList()) MaskFlowBlock(sub);
        }
        else if (block is Table table)
        {
            MaskFlowTable(table);
        }
    }

    /// <summary>
    /// The first row across all row groups is treated as the header. It is read only to find
    /// sensitive column indexes and is never masked itself.
    /// </summary>
    private void MaskFlowTable(Table table)
    {
        var allRows = table.RowGroups.SelectMany(rg => rg.Rows).ToList();
        if (allRows.Count == 0) return;

        var sensitiveColumns = new HashSet<int>();
        var headerRow = allRows[0];
        for (int i = 0; i < headerRow.Cells.Count; i++)
        {
            var colHeader = ExtractCellPlainText(headerRow.Cells[i]);
            if (IsSensitiveTableColumnHeader(colHeader))
                sensitiveColumns.Add(i);
        }

        for (int rIdx = 1; rIdx < allRows.Count; rIdx++)
        {
            var row = allRows[rIdx];
            // A row whose first cell names a cost total keeps that title and has every later cell
            // blanked, whatever its column.
            bool isMonetarySummaryRow = IsSummaryMonetaryRowTitle(row.Cells.Count > 0 ? ExtractCellPlainText(row.Cells[0]) : "");

            for (int cIdx = 0; cIdx < row.Cells.Count; cIdx++)
            {
                var cell = row.Cells[cIdx];
                if (sensitiveColumns.Contains(cIdx) || (isMonetarySummaryRow && cIdx > 0))
                {
                    MaskEntireTableCell(cell);
                }
                else
                {
                    // 其他儲存格不整格覆蓋，只遮罩其中的敏感片段。
                    foreach (var sub in cell.Blocks.ToList())
                    {
                        MaskFlowBlock(sub);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Quantity, carbon and safety-factor headers are checked first, so a header that contains one
    /// of these and a money word is not treated as sensitive.
    /// </summary>
    private static bool IsSensitiveTableColumnHeader(string header)
    {
        if (string.IsNullOrWhiteSpace(header)) return false;
        if (header.Contains("數量", StringComparison.Ordinal) ||
            header.Contains("碳排", StringComparison.Ordinal) ||
            header.Contains("安全係數", StringComparison.Ordinal))
            return false;

        string[] monetaryKeywords =
        {
            "單價", "複價", "金額", "總價", "小計", "工程費", "經費", "造價", "費率", "利潤", "管理費", "稅什費",
            "訪價", "報價", "價格"
        };
        foreach (var word in monetaryKeywords)
        {
            if (header.Contains(word, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Titles match as case-sensitive substrings, so a longer label that contains a listed title
    /// also counts.
    /// </summary>
    private static bool IsSummaryMonetaryRowTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return false;
        string[] rowTitles =
        {
            "直接工程費", "間接工程費", "間接費", "管理費", "利潤", "稅什費", "營業稅",
            "總工程費", "工程總價", "總經費", "發包工程費", "預算總計", "造價合計"
        };
        foreach (var t in rowTitles)
        {
            if (title.Contains(t, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the cell's plain text through a TextRange and trims it, so surrounding whitespace does
    /// not stop the keyword checks.
    /// </summary>
    private static string ExtractCellPlainText(System.Windows.Documents.TableCell cell)
    {
        var range = new System.Windows.Documents.TextRange(cell.ContentStart, cell.ContentEnd);
        return (range.Text ?? "").Trim();
    }

    /// <summary>
    /// In each paragraph the first non-empty run becomes the token and the later runs are emptied,
    /// leaving one token per paragraph. Empty runs are skipped and never saved.
    /// </summary>
    private static void MaskEntireTableCell(System.Windows.Documents.TableCell cell)
    {
        foreach (var para in cell.Blocks.ToList().OfType<Paragraph>())
        {
            bool first = true;
            foreach (var run in para.Inlines.OfType<Run>().ToList())
            {
                var raw = run.Text ?? "";
                if (raw.Length == 0) continue;
                SaveOriginalStringOnce(run, raw);
                run.Text = first ? PresentationMaskToken : "";
                first = false;
            }
        }
    }
}
