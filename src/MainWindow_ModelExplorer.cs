/*
 * Rebuilds the parameter area of the main window so that the existing ParamList sits below a
 * collapsible, resizable model tree, and builds that tree. EnsureModelExplorerUI runs once,
 * guarded by _modelExplorerMounted. It lifts ParamList out of its DockPanel and puts in its place
 * a three-row grid: a tree card with header buttons and a filter box, a splitter, and the element
 * detail cards followed by ParamList. BuildModelExplorerTreeView creates the TreeView over
 * _modelTreeRoots with a hierarchical template for ModelTreeNode items. Two-way bindings keep
 * expansion and selection in step, and per-node buttons, right-clicks, double-clicks and selection
 * changes go to handlers in the same class. Header texts are re-applied through a callback
 * registered for language changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>挂载可折叠的模型管理树</summary>
    internal void EnsureModelExplorerUI()
    {
        // Returns at once if the tree is already mounted or ParamList is absent. This keeps
        // repeated calls from stacking a second tree into the panel.
        if (_modelExplorerMounted || ParamList is null) return;
        // ParamList must sit directly in a DockPanel, because it is removed from that panel and
        // the new root is added back into it. If the parent is anything else, nothing is built and
        // the flag stays false, so a later call can try again.
        if (ParamList.Parent is not DockPanel paramDock) return;

        // The flag is set only after both preconditions hold, just before the layout is built.
        _modelExplorerMounted = true;

        var root = new Grid();
        // The tree row starts at _savedModelTreeHeight, and MinHeight 32 keeps the header visible
        // when the row is dragged small. The tree row and splitter row are kept in fields rather
        // than locals, so they stay reachable after this method returns.
        _modelTreeRowDef = new RowDefinition { Height = _savedModelTreeHeight, MinHeight = 32 };
        _modelTreeSplitterRowDef = new RowDefinition { Height = new GridLength(5) };
        // The star row takes whatever height the tree and splitter leave over. MinHeight 140 stops
        // the splitter from squeezing the detail form away.
        var formRowDef = new RowDefinition
        {
            Height = new GridLength(1, GridUnitType.Star),
            MinHeight = 140
        };
        // The order of these adds fixes the row indices 0, 1 and 2 that Grid.SetRow uses below:
        // tree, splitter, form.
        root.RowDefinitions.Add(_modelTreeRowDef);
        root.RowDefinitions.Add(_modelTreeSplitterRowDef);
        root.RowDefinitions.Add(formRowDef);

        // ── 树面板（头部折叠 + 正文滤镜与树）──
        var dpHost = new DockPanel { Margin = new Thickness(8, 2, 8, 2) };

        var header = new Border
        {
            CornerRadius = new CornerRadius(6, 6, 0, 0),
            Padding = new Thickness(8, 5, 8, 5),
            BorderThickness = new Thickness(1)
        };
        // Resource references rather than fixed brushes, so the colours follow later changes to
        // the SurfaceAlt and Line resources.
        header.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
        header.SetResourceReference(Border.BorderBrushProperty, "Line");

        var headerDock = new DockPanel();

        var treeActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Docked right and added to headerDock before leftSide, so leftSide, added last, fills the
        // remaining width under the DockPanel's default last-child fill.
        DockPanel.SetDock(treeActions, Dock.Right);

        // Starts collapsed. A click calls ClearSelection.
        _modelTreeShowAllBtn = new Button
        {
            Content = ParamOpsText.ShowAll,
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 4, 0),
            FontSize = 11.5,
            Visibility = Visibility.Collapsed,
            ToolTip = ParamOpsText.ShowAllTip
        };
        _modelTreeShowAllBtn.Click += (_, _) => ClearSelection();
        treeActions.Children.Add(_modelTreeShowAllBtn);

        // 工程变更对比按钮
        var compareProjBtn = new Button
        {
            Content = ParamOpsText.CompareButton,
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 4, 0),
            FontSize = 11.5,
            ToolTip = ParamOpsText.CompareButtonTip
        };
        compareProjBtn.Click += (_, _) => OpenChangeCompareDialog();
        treeActions.Children.Add(compareProjBtn);

        // The expand and collapse buttons show glyphs, so the language callback below refreshes
        // only their tooltips.
        var expandAllBtn = new Button
        {
            Content = "⊞",
            Padding = new Thickness(5, 0, 5, 0),
            Margin = new Thickness(0, 0, 2, 0),
            FontSize = 12,
            ToolTip = ParamOpsText.ExpandTreeTip
        };
        expandAllBtn.Click += (_, _) => SetAllModelTreeExpanded(true);
        treeActions.Children.Add(expandAllBtn);

        var collapseAllBtn = new Button
        {
            Content = "⊟",
            Padding = new Thickness(5, 0, 5, 0),
            FontSize = 12,
            ToolTip = ParamOpsText.CollapseTreeTip
        };
        collapseAllBtn.Click += (_, _) => SetAllModelTreeExpanded(false);
        treeActions.Children.Add(collapseAllBtn);

        // Starts checked to match an open tree. Each click passes the new checked state to
        // SetModelExplorerOpen, so the toggle and the panel state move together.
        _modelTreeCollapseBtn = new ToggleButton
        {
            Content = ParamOpsText.TreeToggle(true),
            IsChecked = true,
            FontWeight = FontWeights.SemiBold,
            FontSize = 12.5,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = ParamOpsText.TreeToggleTip
        };
        _modelTreeCollapseBtn.SetResourceReference(Control.ForegroundProperty, "Ink");
        _modelTreeCollapseBtn.Click += (_, _) =>
            SetModelExplorerOpen(_modelTreeCollapseBtn.IsChecked == true);

        // The badge is created with no text.
        _modelTreeSummaryBadge = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        };
        _modelTreeSummaryBadge.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
        var badgeHost = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeHost.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
        badgeHost.Child = _modelTreeSummaryBadge;

        var leftSide = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        leftSide.Children.Add(_modelTreeCollapseBtn);
        leftSide.Children.Add(badgeHost);

        headerDock.Children.Add(treeActions);
        headerDock.Children.Add(leftSide);
        header.Child = headerDock;
        DockPanel.SetDock(header, Dock.Top);
        dpHost.Children.Add(header);

        // Top border thickness 0 and rounded bottom corners only, so header and body draw as one
        // card with the header's rounded top.
        _modelTreeBodyBorder = new Border
        {
            CornerRadius = new CornerRadius(0, 0, 6, 6),
            BorderThickness = new Thickness(1, 0, 1, 1),
            Padding = new Thickness(4)
        };
        _modelTreeBodyBorder.SetResourceReference(Border.BackgroundProperty, "Surface");
        _modelTreeBodyBorder.SetResourceReference(Border.BorderBrushProperty, "Line");

        var bodyDock = new DockPanel();
        var filterRow = new Grid { Margin = new Thickness(2, 0, 2, 4) };

        // Left and right padding of 22 keep typed text clear of the search icon and clear button,
        // which overlay the box in the same grid cell.
        _modelTreeFilterBox = new TextBox
        {
            Padding = new Thickness(22, 3, 22, 3),
            FontSize = 12,
            ToolTip = ParamOpsText.TreeFilterTip
        };
        // Not hit-testable, so clicks on the placeholder fall through to the TextBox underneath.
        var treePlaceholder = new TextBlock
        {
            Text = ParamOpsText.TreeFilterPlaceholder,
            FontSize = 11.5,
            Margin = new Thickness(24, 0, 22, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        treePlaceholder.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var clearTreeFilterBtn = new Button
        {
            Content = "×",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 0, 4, 0),
            Margin = new Thickness(0, 0, 2, 0),
            FontSize = 11,
            Visibility = Visibility.Collapsed,
            ToolTip = ParamOpsText.TreeFilterClearTip
        };
        // Only empties the text. The TextChanged handler below then updates the placeholder, the
        // clear button and the tree.
        clearTreeFilterBtn.Click += (_, _) =>
        {
            if (_modelTreeFilterBox is not null) _modelTreeFilterBox.Text = "";
        };
        // Runs on every edit. The placeholder shows only while the box is empty, and the clear
        // button only while it has text. The cached _lastModelTreeSignature is reset before
        // RefreshModelExplorer is called.
        _modelTreeFilterBox.TextChanged += (_, _) =>
        {
            bool empty = string.IsNullOrEmpty(_modelTreeFilterBox.Text);
            treePlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            clearTreeFilterBtn.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            _lastModelTreeSignature = "";
            RefreshModelExplorer();
        };

        var treeSearchIcon = new TextBlock
        {
            Text = "🔍",
            FontSize = 10.5,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // All four children share one grid cell and stack in the order added: box at the bottom,
        // then placeholder, icon, and clear button on top.
        filterRow.Children.Add(_modelTreeFilterBox);
        filterRow.Children.Add(treePlaceholder);
        filterRow.Children.Add(treeSearchIcon);
        filterRow.Children.Add(clearTreeFilterBtn);
        DockPanel.SetDock(filterRow, Dock.Top);
        bodyDock.Children.Add(filterRow);

        // Added last to bodyDock, so the tree fills the height left under the filter row.
        _modelTreeView = BuildModelExplorerTreeView();
        bodyDock.Children.Add(_modelTreeView);

        _modelTreeBodyBorder.Child = bodyDock;
        dpHost.Children.Add(_modelTreeBodyBorder);

        Grid.SetRow(dpHost, 0);
        root.Children.Add(dpHost);

        // Lives in row 1, the 5-pixel row between the tree and the form, and resizes those two
        // neighbours. ShowsPreview false means the rows resize live while dragging.
        var splitter = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            ShowsPreview = false,
            ToolTip = ParamOpsText.SplitterTip
        };
        // A resource reference, so the splitter colour follows the Line resource like the card
        // borders.
        splitter.SetResourceReference(Control.BackgroundProperty, "Line");
        Grid.SetRow(splitter, 1);
        root.Children.Add(splitter);

        // ── 要素详情区 ──
        var paramDockInner = new DockPanel();
        // The header, slope filter card and SWCC chart card dock to the top in this order, one
        // under another. ParamList is added after them and fills the rest.
        _elementFormHeader = BuildElementFormHeaderControl();
        DockPanel.SetDock(_elementFormHeader, Dock.Top);
        paramDockInner.Children.Add(_elementFormHeader);

        _slopeFilterCard = BuildSlopeFilterCardControl();
        DockPanel.SetDock(_slopeFilterCard, Dock.Top);
        paramDockInner.Children.Add(_slopeFilterCard);

        _swccChartCard = BuildSwccChartCardControl();
        DockPanel.SetDock(_swccChartCard, Dock.Top);
        paramDockInner.Children.Add(_swccChartCard);

        // A WPF element can have only one parent, so ParamList must leave paramDock before
        // paramDockInner can take it. Adding it first would throw.
        paramDock.Children.Remove(ParamList);
        paramDockInner.Children.Add(ParamList);
        Grid.SetRow(paramDockInner, 2);
        root.Children.Add(paramDockInner);

        // The new root takes ParamList's former place in the original DockPanel.
        paramDock.Children.Add(root);

        // The lambda captures the local buttons, placeholder and splitter, so those controls are
        // retranslated even though no field holds them. The toggle label uses _modelExplorerOpen
        // so it matches the current open or closed state.
        RegisterParamOpsLanguageRefresh(() =>
        {
            if (_modelTreeShowAllBtn is not null)
            {
                _modelTreeShowAllBtn.Content = ParamOpsText.ShowAll;
                _modelTreeShowAllBtn.ToolTip = ParamOpsText.ShowAllTip;
            }

            compareProjBtn.Content = ParamOpsText.CompareButton;
            compareProjBtn.ToolTip = ParamOpsText.CompareButtonTip;
            expandAllBtn.ToolTip = ParamOpsText.ExpandTreeTip;
            collapseAllBtn.ToolTip = ParamOpsText.CollapseTreeTip;
            if (_modelTreeCollapseBtn is not null)
            {
                _modelTreeCollapseBtn.Content = ParamOpsText.TreeToggle(_modelExplorerOpen);
                _modelTreeCollapseBtn.ToolTip = ParamOpsText.TreeToggleTip;
            }
            if (_modelTreeFilterBox is not null)
                _modelTreeFilterBox.ToolTip = ParamOpsText.TreeFilterTip;
            treePlaceholder.Text = ParamOpsText.TreeFilterPlaceholder;
            clearTreeFilterBtn.ToolTip = ParamOpsText.TreeFilterClearTip;
            splitter.ToolTip = ParamOpsText.SplitterTip;
        });

        if (SlopeBox is not null)
        {
            // Each change in the slope selection re-syncs the engineering widgets, passing a null
            // context.
            SlopeBox.SelectionChanged += (_, _) => SyncEngineeringWidgetsWithContext(null);
        }
    }

    /// <summary>
    /// Builds the TreeView over _modelTreeRoots, with a container style, an item template, and
    /// selection and context-menu handlers attached.
    /// </summary>
    private TreeView BuildModelExplorerTreeView()
    {
        var tree = new TreeView
        {
            ItemsSource = _modelTreeRoots,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0)
        };
        // With horizontal scrolling off, items are limited to the tree's width. The trimmed title
        // and the right-docked buttons then stay in view instead of scrolling off.
        ScrollViewer.SetHorizontalScrollBarVisibility(tree, ScrollBarVisibility.Disabled);

        // Builds on the implicit TreeViewItem style when one is found, so the theme's look is kept
        // and only these setters are added.
        var containerStyle = new Style(typeof(TreeViewItem));
        if (TryFindResource(typeof(TreeViewItem)) is Style baseStyle)
            containerStyle.BasedOn = baseStyle;
        // Two-way bindings link each container's IsExpanded and IsSelected to the same-named
        // properties of its node, so a change on either side reaches the other.
        containerStyle.Setters.Add(new Setter(
            TreeViewItem.IsExpandedProperty,
            new Binding("IsExpanded") { Mode = BindingMode.TwoWay }));
        containerStyle.Setters.Add(new Setter(
            TreeViewItem.IsSelectedProperty,
            new Binding("IsSelected") { Mode = BindingMode.TwoWay }));
        containerStyle.Setters.Add(new Setter(
            Control.PaddingProperty,
            new Thickness(2, 2, 4, 2)));
        containerStyle.Setters.Add(new Setter(
            FrameworkElement.HorizontalAlignmentProperty,
            System.Windows.HorizontalAlignment.Stretch));
        // Event setters attach the right-click and double-click handlers to every generated item
        // container, including nested ones.
        containerStyle.Setters.Add(new EventSetter(
            PreviewMouseRightButtonDownEvent,
            new System.Windows.Input.MouseButtonEventHandler(OnModelTreeItemPreviewRightDown)));
        containerStyle.Setters.Add(new EventSetter(
            Control.MouseDoubleClickEvent,
            new System.Windows.Input.MouseButtonEventHandler(OnModelTreeItemDoubleClick)));
        tree.ItemContainerStyle = containerStyle;

        // Builds one per-node button factory. The tag names the action for the shared
        // OnModelTreeNodeActionClick handler. Visibility binds to a node property, so each node
        // decides which buttons appear. The tooltip is a dynamic resource reference under the key
        // from ModelTreeTipKey.
        FrameworkElementFactory MakeMiniBtn(string text, string actionTag, string visProp, string tip)
        {
            var b = new FrameworkElementFactory(typeof(Button));
            b.SetValue(Button.ContentProperty, text);
            b.SetValue(FrameworkElement.TagProperty, actionTag);
            b.SetValue(Control.PaddingProperty, new Thickness(4, 0, 4, 0));
            b.SetValue(FrameworkElement.MarginProperty, new Thickness(1, 0, 1, 0));
            b.SetValue(Control.FontSizeProperty, 10.5);
            b.SetResourceReference(FrameworkElement.ToolTipProperty, ModelTreeTipKey(actionTag));
            b.SetBinding(FrameworkElement.VisibilityProperty, new Binding(visProp));
            b.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnModelTreeNodeActionClick));
            return b;
        }

        // The row template. Each docked-right child is placed to the left of the previous one, so
        // actions sit at the far right, the badge to their left, and content fills the rest.
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 2, 1));
        panel.SetValue(Panel.BackgroundProperty, Brushes.Transparent);

        var actions = new FrameworkElementFactory(typeof(StackPanel));
        actions.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        actions.SetValue(DockPanel.DockProperty, Dock.Right);
        actions.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        actions.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        // Called before the mini buttons are built, since their tooltips are resource references
        // by key.
        RefreshModelTreeTipResources();
        // The horizontal panel shows these left to right in this order: focus, add, table, copy,
        // delete.
        actions.AppendChild(MakeMiniBtn("🎯", "focus", "FocusButtonVisibility",
            ModelTreeMiniButtonTip("focus")));
        actions.AppendChild(MakeMiniBtn("＋", "add", "AddButtonVisibility",
            ModelTreeMiniButtonTip("add")));
        actions.AppendChild(MakeMiniBtn("📊", "table", "TableButtonVisibility",
            ModelTreeMiniButtonTip("table")));
        actions.AppendChild(MakeMiniBtn("📋", "copy", "CopyButtonVisibility",
            ModelTreeMiniButtonTip("copy")));
        actions.AppendChild(MakeMiniBtn("🗑", "delete", "DeleteButtonVisibility",
            ModelTreeMiniButtonTip("delete")));
        panel.AppendChild(actions);

        // The count badge is shown or hidden per node through BadgeVisibility, and its text comes
        // from BadgeText.
        var badge = new FrameworkElementFactory(typeof(Border));
        badge.SetValue(DockPanel.DockProperty, Dock.Right);
        badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        badge.SetValue(Border.PaddingProperty, new Thickness(5, 0, 5, 0));
        badge.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 0));
        badge.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        badge.SetValue(Border.BackgroundProperty, Theme.SurfaceAlt);
        badge.SetBinding(FrameworkElement.VisibilityProperty, new Binding("BadgeVisibility"));
        var badgeText = new FrameworkElementFactory(typeof(TextBlock));
        badgeText.SetBinding(TextBlock.TextProperty, new Binding("BadgeText"));
        badgeText.SetValue(TextBlock.FontSizeProperty, 10.5);
        badgeText.SetValue(TextBlock.ForegroundProperty, Theme.Muted);
        badge.AppendChild(badgeText);
        panel.AppendChild(badge);

        var content = new FrameworkElementFactory(typeof(StackPanel));
        content.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        // A 6×6 dot whose colour and visibility come from the node, drawn before the icon.
        var statusDot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
        statusDot.SetValue(FrameworkElement.WidthProperty, 6.0);
        statusDot.SetValue(FrameworkElement.HeightProperty, 6.0);
        statusDot.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
        statusDot.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        statusDot.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding("StatusDotBrush"));
        statusDot.SetBinding(FrameworkElement.VisibilityProperty, new Binding("StatusDotVisibility"));
        content.AppendChild(statusDot);

        var icon = new FrameworkElementFactory(typeof(TextBlock));
        icon.SetBinding(TextBlock.TextProperty, new Binding("Icon"));
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
        icon.SetValue(TextBlock.FontSizeProperty, 12.0);
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.AppendChild(icon);

        // The title is capped at 120 pixels and the subtitle at 72, both trimmed with an ellipsis.
        // Each binds its tooltip to the same text, so the full value stays readable on hover.
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new Binding("Title"));
        // Font weight is bound per node through TitleWeight, so nodes can stand out without a
        // different template.
        title.SetBinding(TextBlock.FontWeightProperty, new Binding("TitleWeight"));
        title.SetValue(TextBlock.FontSizeProperty, 12.2);
        title.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        title.SetValue(FrameworkElement.MaxWidthProperty, 120.0);
        title.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Title"));
        content.AppendChild(title);

        var subtitle = new FrameworkElementFactory(typeof(TextBlock));
        subtitle.SetBinding(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.SetBinding(FrameworkElement.VisibilityProperty, new Binding("SubtitleVisibility"));
        subtitle.SetValue(TextBlock.FontSizeProperty, 11.0);
        subtitle.SetValue(TextBlock.ForegroundProperty, Theme.Muted);
        subtitle.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        subtitle.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        subtitle.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        subtitle.SetValue(FrameworkElement.MaxWidthProperty, 72.0);
        subtitle.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Subtitle"));
        content.AppendChild(subtitle);

        panel.AppendChild(content);

        // Typed to ModelTreeNode, with Children as the item source, so the same template applies
        // recursively at every depth.
        var template = new HierarchicalDataTemplate(typeof(ModelTreeNode))
        {
            ItemsSource = new Binding("Children"),
            VisualTree = panel
        };
        tree.ItemTemplate = template;
        tree.SelectedItemChanged += OnModelTreeSelectedChanged;
        // The menu starts empty. OnModelTreeContextMenuOpening is hooked to run each time it is
        // about to open.
        tree.ContextMenu = new ContextMenu();
        tree.ContextMenuOpening += OnModelTreeContextMenuOpening;

        return tree;
    }
}
