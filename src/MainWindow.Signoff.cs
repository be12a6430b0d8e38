/*
 * Builds two modeless windows, the parameter sign-off/QC window and the snapshot browser. Each one
 * keeps its controls on a panel object (SignoffPanel, SnapshotBrowser) whose fields are filled
 * while the layout is built. Both builders finish by calling Reload and then Show.
 * ParseSnapshotNodes turns the engine's snapshot node JSON into list rows. FocusParamPath lets the
 * sign-off window jump to a parameter in the main parameter list.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

/// <summary>The parameter sign-off / QC window and the submission version tree (their handlers are in
/// MainWindow.SignoffSnapshotPanels.cs and MainWindow.ValidateGate.cs).</summary>
public partial class MainWindow
{
    /// <summary>The diagnostics list that the ditch-cycle search (DitchCycleFinder.Visit) writes into.</summary>
    private struct DitchCycleSink
    {
        /// <summary>
        /// A List is a reference type, so every copy of this struct writes into the same list.
        /// </summary>
        public List<PreflightDiagDto> diags;
    }

    /// <summary>Snapshot nodes of the engine's "list" reply as rows; a node whose id is in <paramref name="archived"/>
    /// is marked archived. Fields that are absent read as "".</summary>
    internal static List<SnapshotRow> ParseSnapshotNodes(JsonElement nodes, JsonElement archived)
    {
        // Archived entries may be plain id strings or objects carrying an "id"; any other entry
        // adds "" to the set. A non-array value gives an empty set. For example, ["a1",
        // {"id":"b2"}, 5] gives {"a1", "b2", ""}.
        var arch = archived.ValueKind == JsonValueKind.Array
            ? archived.EnumerateArray().Select(a => a.ValueKind == JsonValueKind.String ? a.GetString() ?? ""
                : a.ValueKind == JsonValueKind.Object && a.TryGetProperty("id", out var ai) ? ai.GetString() ?? "" : "").ToHashSet()
            : new HashSet<string>();
        var rows = new List<SnapshotRow>();
        // nodes must be a JSON array; EnumerateArray is only valid on one.
        foreach (var n in nodes.EnumerateArray())
        {
            // Absent keys read as "", strings as their value, and numbers as their raw JSON text
            // (7 reads "7", 1.50 reads "1.50"). Booleans, null, objects and arrays read as "".
            string S(string k) => !n.TryGetProperty(k, out var v) ? ""
                : v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
                : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "";
            // A row is archived when its id is in the set; because absent ids read as "", a node
            // without an id matches a "" entry from the archived list.
            rows.Add(new SnapshotRow(S("id"), S("parent"), S("kind"), S("created_at"), S("author"),
                S("ref_no"), S("reason"), S("engine"), S("pending")) { Archived = arch.Contains(S("id")) });
        }
        return rows;
    }

    /// <summary>Selects the parameter at <paramref name="path"/> in the parameter list (the sign-off "Go to parameter").</summary>
    internal void FocusParamPath(string path)
    {
        // Matching uses exact, case-sensitive string equality on Path, and only the first match is
        // used.
        var hit = _allParams.FirstOrDefault(p => p.Path == path);
        if (hit is null)
        {
            SetStatus(QualityText.ParamNotFound(path), Theme.Warning);
            return;
        }
        SelectPrefix(path, hit.DisplayLabel, null, SignoffText.WindowTitle);
        ParamList.SelectedItem = hit;
        ParamList.ScrollIntoView(hit);
        SetStatus(QualityText.ParamFocused(path, hit.DisplayLabel), Theme.Success);
    }

    private void OnSignoffDialog(object sender, RoutedEventArgs e)
    {
        // A null Editor or blank editor text both count as no open project.
        if (string.IsNullOrWhiteSpace(Editor?.Text))
        {
            SetStatus(QualityText.OpenProjectFirst, Theme.Warning);
            return;
        }
        // The row lists start empty; Reload at the end of this method fills them.
        var p = new SignoffPanel { Owner = this, rows = new List<SignoffRow>(), allRawRows = new List<SignoffRow>() };
        p.win = new Window
        {
            Title = SignoffText.WindowTitle, Owner = this, Width = 1180, Height = 800, MinWidth = 900, MinHeight = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        p.win.SetResourceReference(Control.BackgroundProperty, "Bg");
        p.win.SetResourceReference(Control.ForegroundProperty, "Ink");
        var root = new DockPanel { Margin = new Thickness(12) };
        p.win.Content = root;

        p.inputs = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // Even columns are Auto-width label columns and odd columns split the leftover width
        // equally, which gives three label/input pairs starting at columns 0, 2 and 4.
        for (var i = 0; i < 6; i++)
            p.inputs.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        // The confirmer box is prefilled with the last sign-off name kept by the window.
        p.byBox = p.AddInput(0, SignoffText.ConfirmerLabel, _signoffBy);
        p.basisBox = p.AddInput(2, SignoffText.BasisLabel, "");
        p.reasonBox = p.AddInput(4, SignoffText.ReasonLabel, "");
        DockPanel.SetDock(p.inputs, Dock.Top);
        root.Children.Add(p.inputs);

        p.buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        p.AddButton(SignoffText.NextPendingButton, p.NextPendingClick);
        p.AddButton(SignoffText.ConfirmSelectedButton, p.ConfirmSelectedClick);
        p.AddButton(SignoffText.ConfirmAllButton, p.ConfirmAllClick);
        p.AddButton(SignoffText.LockSelectedButton, p.LockSelectedClick);
        p.AddButton(SignoffText.GoToParamButton, p.FocusParamClick);
        p.AddButton(SignoffText.PruneButton, p.PruneClick);
        DockPanel.SetDock(p.buttons, Dock.Top);
        root.Children.Add(p.buttons);

        p.enforce = new CheckBox { Content = SignoffText.EnforceGate, Margin = new Thickness(0, 0, 0, 4) };
        p.enforce.Click += p.EnforceClick;
        DockPanel.SetDock(p.enforce, Dock.Top);
        root.Children.Add(p.enforce);
        // IsChecked is set in the initializer before the Checked/Unchecked handlers are attached,
        // so the initial check does not trigger OnFilterChanged.
        p.perspectiveFilter = new CheckBox
        {
            Content = SignoffText.PerspectiveFilter(ProjectPerspectiveManager.GetTitle(ProjectPerspectiveManager.CurrentKind)),
            ToolTip = SignoffText.PerspectiveFilterTip, IsChecked = true, Margin = new Thickness(0, 0, 0, 4)
        };
        p.perspectiveFilter.Checked += p.OnFilterChanged;
        p.perspectiveFilter.Unchecked += p.OnFilterChanged;
        DockPanel.SetDock(p.perspectiveFilter, Dock.Top);
        root.Children.Add(p.perspectiveFilter);

        p.summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) };
        DockPanel.SetDock(p.summary, Dock.Top);
        root.Children.Add(p.summary);
        var legend = new TextBlock
        {
            Text = "■ " + SignoffText.FailedLegend + "　□ " + SignoffText.LibWarningLegend,
            FontSize = 11, Margin = new Thickness(0, 0, 0, 6)
        };
        legend.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        DockPanel.SetDock(legend, Dock.Top);
        root.Children.Add(legend);

        // The message line is docked to the bottom before the body grid is added; the body is the
        // last child, so it fills the space between the top bands and this line.
        p.msg = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(p.msg, Dock.Bottom);
        root.Children.Add(p.msg);

        // The row list sits on the left; the honeycomb and the QC notes share the right side as tabs.
        var body = new Grid();
        // Two equal star columns: the row list in column 0 and the tab control in column 1.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(body);
        var tabs = new TabControl { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(tabs, 1);
        body.Children.Add(tabs);

        // Extended selection allows several rows to be selected for the confirm-selected and
        // lock-selected actions.
        p.list = new ListView { SelectionMode = SelectionMode.Extended };
        var gv = new GridView();
        // The binding paths are plain strings, so a misspelled property name gives an empty column
        // rather than a compile error.
        void Col(GridView g, string header, string path, double w)
            => g.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new System.Windows.Data.Binding(path), Width = w });
        Col(gv, SignoffText.ColPath, "Path", 300);
        Col(gv, SignoffText.ColValue, "Value", 140);
        Col(gv, SignoffText.ColStatus, "StatusText", 220);
        Col(gv, SignoffText.ColBasis, "Basis", 220);
        Col(gv, SignoffText.ColConfirmer, "By", 90);
        Col(gv, SignoffText.ColConfirmedAt, "At", 160);
        p.list.View = gv;
        p.list.SelectionChanged += p.ParamSelectionChanged;
        body.Children.Add(p.list);

        p.comb = new Canvas();
        // The honeycomb canvas sits in a scroll viewer, and the viewer's size changes are passed
        // to CombSizeChanged.
        p.combHost = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = p.comb };
        p.combHost.SizeChanged += p.CombSizeChanged;
        tabs.Items.Add(new TabItem { Header = SignoffText.HoneycombTab, Content = p.combHost });

        var qcPanel = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        p.qcInputs = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        for (var i = 0; i < 6; i++)
            p.qcInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        p.AddQcLabel(SignoffText.QcTargetLabel, 0);
        p.qcTarget = new TextBox { MinWidth = 120 };
        Grid.SetColumn(p.qcTarget, 1);
        p.qcInputs.Children.Add(p.qcTarget);
        p.AddQcLabel(SignoffText.QcRoleLabel, 2);
        // Index 1 selects the checker role item by default.
        p.qcRole = new ComboBox
        {
            ItemsSource = new[] { SignoffText.RoleItemDesigner, SignoffText.RoleItemChecker, SignoffText.RoleItemApprover },
            SelectedIndex = 1
        };
        Grid.SetColumn(p.qcRole, 3);
        p.qcInputs.Children.Add(p.qcRole);
        p.AddQcLabel(SignoffText.QcTextLabel, 4);
        p.qcText = new TextBox { MinWidth = 160 };
        Grid.SetColumn(p.qcText, 5);
        p.qcInputs.Children.Add(p.qcText);
        DockPanel.SetDock(p.qcInputs, Dock.Top);
        qcPanel.Children.Add(p.qcInputs);
        p.qcButtons = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        p.AddQcButton(SignoffText.AddNoteButton, p.AddNoteClick);
        p.AddQcButton(SignoffText.ReplyButton, p.ReplyNoteClick);
        p.AddQcButton(SignoffText.CloseNoteButton, p.CloseNoteClick);
        DockPanel.SetDock(p.qcButtons, Dock.Top);
        qcPanel.Children.Add(p.qcButtons);
        // QC notes allow single selection, so reply and close act on one note at a time.
        p.qcList = new ListView { SelectionMode = SelectionMode.Single };
        var qgv = new GridView();
        Col(qgv, SignoffText.ColQcId, "Id", 60);
        Col(qgv, SignoffText.ColQcTarget, "Target", 200);
        Col(qgv, SignoffText.ColQcAuthor, "AuthorLabel", 160);
        Col(qgv, SignoffText.ColQcText, "Text", 300);
        Col(qgv, SignoffText.ColQcReply, "Reply", 220);
        Col(qgv, SignoffText.ColQcStatus, "StatusLabel", 100);
        p.qcList.View = qgv;
        p.qcList.SelectionChanged += p.QcSelectionChanged;
        qcPanel.Children.Add(p.qcList);
        tabs.Items.Add(new TabItem { Header = SignoffText.QcTab, Content = qcPanel });

        // Reload fills the rows before the window is first shown.
        p.Reload();
        p.win.Show();
    }

    private void OnSnapshotDialog(object sender, RoutedEventArgs e)
    {
        // Snapshots are taken of the project file on disk, so an unsaved project has none.
        if (string.IsNullOrWhiteSpace(_projectPath))
        {
            SetStatus(SnapshotText.SaveProjectFirst, Theme.Warning);
            return;
        }
        // The project path is captured here, and the window title uses its file name.
        var b = new SnapshotBrowser { owner = this, proj = _projectPath };
        b.win = new Window
        {
            Title = SnapshotText.WindowTitle(Path.GetFileName(_projectPath)), Owner = this, Width = 1180, Height = 720,
            MinWidth = 860, MinHeight = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        b.win.SetResourceReference(Control.BackgroundProperty, "Bg");
        b.win.SetResourceReference(Control.ForegroundProperty, "Ink");
        var root = new DockPanel { Margin = new Thickness(12) };
        b.win.Content = root;

        var note = new TextBlock { Text = SnapshotText.Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        note.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        b.inputs = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        b.inputs.Children.Add(new TextBlock { Text = SnapshotText.KindLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        // Index 1 makes the working kind the default for a new node.
        b.kindBox = new ComboBox
        {
            ItemsSource = new[] { SnapshotText.KindItemStart, SnapshotText.KindItemWorking, SnapshotText.KindItemSubmitted, SnapshotText.KindItemAbandoned },
            SelectedIndex = 1, Width = 170, Margin = new Thickness(0, 0, 12, 0)
        };
        b.inputs.Children.Add(b.kindBox);
        b.reasonBox = b.AddInput(SnapshotText.ReasonLabel, "", 300);
        b.refBox = b.AddInput(SnapshotText.RefNoLabel, "", 120);
        b.byBox = b.AddInput(SnapshotText.AuthorLabel, _signoffBy, 110);
        DockPanel.SetDock(b.inputs, Dock.Top);
        root.Children.Add(b.inputs);

        b.buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        b.AddButton(SnapshotText.CreateNodeButton, b.CreateClick);
        b.AddButton(SnapshotText.ArchiveSelectedButton, b.ArchiveClick);
        b.AddButton(SnapshotText.VerifyArchiveButton, b.VerifyCapsuleClick);
        b.AddButton(SnapshotText.ReprintButton, b.ReprintClick);
        b.AddButton(SnapshotText.VerifyIntegrityButton, b.VerifyChainClick);
        b.AddButton(SnapshotText.CompareButton, b.DiffClick);
        b.AddButton(SnapshotText.HandoverButton, b.HandoverClick);
        b.AddButton(SnapshotText.OpenFolderButton, b.OpenFolderClick);
        DockPanel.SetDock(b.buttons, Dock.Top);
        root.Children.Add(b.buttons);

        b.msg = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(b.msg, Dock.Bottom);
        root.Children.Add(b.msg);

        b.list = new ListView { SelectionMode = SelectionMode.Extended };
        // The grid view is stored on the browser before the AddColumn calls, which add their
        // columns to b.gv.
        b.gv = new GridView();
        b.AddColumn(SnapshotText.ColNode, "Short", 90);
        b.AddColumn(SnapshotText.ColParent, "ParentShort", 90);
        b.AddColumn(SnapshotText.ColKind, "KindLabel", 80);
        b.AddColumn(SnapshotText.ColCreated, "CreatedAt", 170);
        b.AddColumn(SnapshotText.ColAuthor, "Author", 90);
        b.AddColumn(SnapshotText.ColRefNo, "RefNo", 110);
        b.AddColumn(SnapshotText.ColReason, "Reason", 240);
        b.AddColumn(SnapshotText.ColEngine, "Engine", 90);
        b.AddColumn(SnapshotText.ColPending, "Pending", 80);
        b.AddColumn(SnapshotText.ColArchive, "ArchivedLabel", 90);
        b.list.View = b.gv;
        root.Children.Add(b.list);

        // Reload loads the node list before the window is shown.
        b.Reload();
        b.win.Show();
    }
}
