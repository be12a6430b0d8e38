/*
 * Builds a modeless rule-pack coach window and keeps its controls as fields of one panel object so
 * that the handlers can reach them. The window has a toolbar of buttons and an agency combo box, a
 * header line, and a four-column list bound to CoachAdvice properties. The first load runs from
 * the window's Loaded event. SelectedAgency turns the combo box text into the agency filter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace HydroStudio;

public partial class MainWindow
{
    // The rule-pack coach window's state: the window (owner), its toolbar, header, advice list and
    // agency picker. Its handlers are in MainWindow.PanelClosures.cs.
    private sealed partial class RuleCoachPanel
    {
        /// <summary>
        /// Set by the object initializer in OpenRulePackCoach before Show runs; Show uses it as the
        /// window's Owner.
        /// </summary>
        public MainWindow owner = null!;
        public Window win = null!;
        public WrapPanel bar = null!;
        public TextBlock head = null!;
        public ListView list = null!;
        public ComboBox agencyBox = null!;
        /// <summary>
        /// The sentinel entry that SelectedAgency treats as no filter.
        /// </summary>
        public string anyAgency = RuleCoachText.AnyAgency;
        public bool agencyBusy;

        /// <summary>The picked agency; the "any agency" entry and a blank box mean none.</summary>
        internal string? SelectedAgency()
        {
            // Text of an editable ComboBox can be typed free-form, so it is trimmed and a null
            // text becomes empty. For example, "  X  " yields "X", while blank text or the
            // anyAgency text yields null.
            string text = agencyBox.Text?.Trim() ?? "";
            return text.Length == 0 || text == anyAgency ? null : text;
        }

        /// <summary>Builds the modeless coach window owned by owner and loads the current pack.</summary>
        internal void Show()
        {
            win = new Window
            {
                Title = RuleCoachText.WindowTitle, Owner = owner, Width = 980, Height = 640,
                MinWidth = 720, MinHeight = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            // Resource references rather than fixed brushes, so the window follows a later change
            // of the "Bg" and "Ink" resources.
            win.SetResourceReference(BackgroundProperty, "Bg");
            win.SetResourceReference(ForegroundProperty, "Ink");
            var root = new DockPanel { Margin = new Thickness(12) };
            win.Content = root;

            // DockPanel docks children in the order they are added: the toolbar takes the top, the
            // header goes under it, and the list, added last without a dock, fills the rest.
            bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            head = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);

            var gv = new GridView();
            // Bindings use nameof, so a renamed CoachAdvice property is caught at compile time
            // instead of leaving an empty column.
            foreach (var (header, path, width) in new[]
            {
                (RuleCoachText.ColKind, nameof(CoachAdvice.KindLabel), 80.0),
                (RuleCoachText.ColTopic, nameof(CoachAdvice.Title), 150.0),
                (RuleCoachText.ColSubject, nameof(CoachAdvice.Subject), 300.0),
                (RuleCoachText.ColAdvice, nameof(CoachAdvice.Body), 400.0),
            })
                gv.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path), Width = width });
            list = new ListView { View = gv };
            root.Children.Add(list);

            // Buttons go into the wrap panel before the agency label and box, which keeps them
            // first on the toolbar.
            AddButton(RuleCoachText.LoadButton, OnLoadPack);
            AddButton(RuleCoachText.StatutoryButton, OnClearPack);
            AddButton(RuleCoachText.RefreshButton, OnRefresh);
            AddButton(RuleCoachText.CodeListButton, OnShowCodes);
            bar.Children.Add(new TextBlock { Text = RuleCoachText.AgencyLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) });
            agencyBox = new ComboBox { IsEditable = true, MinWidth = 240, VerticalAlignment = VerticalAlignment.Center, ToolTip = RuleCoachText.AgencyTip };
            agencyBox.SelectionChanged += OnAgencySelectionChanged;
            agencyBox.LostKeyboardFocus += OnAgencyLostFocus;
            agencyBox.KeyDown += OnAgencyKeyDown;
            bar.Children.Add(agencyBox);

            // Loaded is hooked before Show, so the pack loads once the window exists on screen.
            win.Loaded += OnReload;
            win.Show();
        }
    }
}

public partial class MainWindow
{
    /// <summary>Opens the rule-pack coach window (load/clear pack, check codes, agency filter).</summary>
    internal void OpenRulePackCoach() => new RuleCoachPanel { owner = this }.Show();
}
