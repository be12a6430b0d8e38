using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Runtime.CompilerServices;

namespace HydroStudio
{
    public partial class MainWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector, global::System.Windows.Markup.IStyleConnector
    {
        private Border BuildElementFormHeaderControl()
        {
            global::System.Windows.Controls.Border border = new Border();
            border.Visibility = global::System.Windows.Visibility.Collapsed;
            border.Margin = new global::System.Windows.Thickness(8, 4, 8, 4);
            border.Padding = new global::System.Windows.Thickness(10, 7, 10, 7);
            border.CornerRadius = new global::System.Windows.CornerRadius(6);
            border.BorderThickness = new global::System.Windows.Thickness(1, 1, 1, 2);
            border.SetResourceReference(global::System.Windows.Controls.Border.BackgroundProperty, "AccentSoft");
            border.SetResourceReference(global::System.Windows.Controls.Border.BorderBrushProperty, "Primary");
            global::System.Windows.Controls.StackPanel stackPanel = new StackPanel();
            global::System.Windows.Controls.DockPanel dockPanel = new DockPanel();
            global::System.Windows.Controls.Button button = new Button();
            button.Content = global::HydroStudio.ParamOpsText.ShowAllParams;
            button.Padding = new global::System.Windows.Thickness(8, 2, 8, 2);
            button.FontSize = 11.5;
            button.FontWeight = global::System.Windows.FontWeights.SemiBold;
            button.ToolTip = global::HydroStudio.ParamOpsText.ShowAllParamsTip;
            button.Click += (global::System.Object sender, global::System.Windows.RoutedEventArgs e) => { this.ClearSelection(); };
            global::System.Windows.Controls.DockPanel.SetDock(button, global::System.Windows.Controls.Dock.Right);
            dockPanel.Children.Add(button);
            global::System.Windows.Controls.StackPanel stackPanel2 = new StackPanel();
            stackPanel2.Margin = new global::System.Windows.Thickness(0.0, 0.0, 8.0, 0.0);
            global::System.Windows.Controls.StackPanel stackPanel3 = stackPanel2;
            global::System.Windows.Controls.TextBlock textBlock = _elementFormTitle = new TextBlock();
            textBlock.FontWeight = global::System.Windows.FontWeights.Bold;
            textBlock.FontSize = 13.0;
            textBlock.TextTrimming = global::System.Windows.TextTrimming.CharacterEllipsis;
            textBlock.SetResourceReference(global::System.Windows.Controls.TextBlock.ForegroundProperty, "Primary");
            global::System.Windows.Controls.TextBlock textBlock2 = _elementFormSubtitle = new TextBlock();
            textBlock2.FontSize = 11.0;
            textBlock2.Margin = new global::System.Windows.Thickness(0.0, 1.0, 0.0, 0.0);
            textBlock2.TextTrimming = global::System.Windows.TextTrimming.CharacterEllipsis;
            textBlock2.SetResourceReference(global::System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
            textBlock2.SetBinding(global::System.Windows.FrameworkElement.ToolTipProperty, new global::System.Windows.Data.Binding("Text")
            {
                RelativeSource = global::System.Windows.Data.RelativeSource.Self
            });
            textBlock.SetBinding(global::System.Windows.FrameworkElement.ToolTipProperty, new global::System.Windows.Data.Binding("Text")
            {
                RelativeSource = global::System.Windows.Data.RelativeSource.Self
            });
            stackPanel3.Children.Add(textBlock);
            stackPanel3.Children.Add(textBlock2);
            dockPanel.Children.Add(stackPanel2);
            stackPanel.Children.Add(dockPanel);
            global::System.Windows.Controls.DockPanel dockPanel2 = new DockPanel();
            dockPanel2.Margin = new global::System.Windows.Thickness(0.0, 6.0, 0.0, 0.0);
            global::System.Windows.Controls.DockPanel dockPanel3 = dockPanel2;
            this._elementFormActions = new WrapPanel();
            _elementFormActions.VerticalAlignment = global::System.Windows.VerticalAlignment.Center;
            global::System.Windows.Controls.DockPanel.SetDock(_elementFormActions, global::System.Windows.Controls.Dock.Right);
            dockPanel3.Children.Add(_elementFormActions);
            global::System.Windows.Controls.Grid grid = new Grid();
            grid.Margin = new global::System.Windows.Thickness(0.0, 0.0, 6.0, 0.0);
            grid.MinWidth = 120.0;
            global::System.Windows.Controls.Grid grid2 = grid;
            global::System.Windows.Controls.TextBox textBox = _elementFieldFilterBox = new TextBox();
            textBox.Padding = new global::System.Windows.Thickness(6.0, 2.0, 20.0, 2.0);
            textBox.FontSize = 11.5;
            textBox.ToolTip = global::HydroStudio.ParamOpsText.FieldFilterTip;
            global::System.Windows.Controls.TextBlock textBlock3 = new TextBlock();
            textBlock3.Text = global::HydroStudio.ParamOpsText.FieldFilterPlaceholder;
            textBlock3.FontSize = 11.0;
            textBlock3.Margin = new global::System.Windows.Thickness(8.0, 0.0, 20.0, 0.0);
            textBlock3.VerticalAlignment = global::System.Windows.VerticalAlignment.Center;
            textBlock3.IsHitTestVisible = false;
            global::System.Windows.Controls.TextBlock elementFieldPlaceholder = textBlock3;
            elementFieldPlaceholder.SetResourceReference(global::System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
            global::System.Windows.Controls.Button button2 = new Button();
            button2.Content = "×";
            button2.HorizontalAlignment = global::System.Windows.HorizontalAlignment.Right;
            button2.VerticalAlignment = global::System.Windows.VerticalAlignment.Center;
            button2.Padding = new global::System.Windows.Thickness(4.0, 0.0, 4.0, 0.0);
            button2.Margin = new global::System.Windows.Thickness(0.0, 0.0, 2.0, 0.0);
            button2.FontSize = 10.5;
            button2.Visibility = global::System.Windows.Visibility.Collapsed;
            global::System.Windows.Controls.Button clearBtn = button2;
            clearBtn.Click += (global::System.Object sender, global::System.Windows.RoutedEventArgs e) => { if (_elementFieldFilterBox is not null) { _elementFieldFilterBox.Text = ""; } };
            textBox.TextChanged += (global::System.Object sender, global::System.Windows.Controls.TextChangedEventArgs e) =>
            {
                _elementFieldFilter = _elementFieldFilterBox.Text.Trim();
                global::System.Boolean isEmpty = _elementFieldFilter.Length == 0;
                elementFieldPlaceholder.Visibility = isEmpty ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed;
                clearBtn.Visibility = isEmpty ? global::System.Windows.Visibility.Collapsed : global::System.Windows.Visibility.Visible;
                ApplyFilter();
            };
            grid2.Children.Add(textBox);
            grid2.Children.Add(elementFieldPlaceholder);
            grid2.Children.Add(clearBtn);
            dockPanel3.Children.Add(grid2);
            stackPanel.Children.Add(dockPanel3);
            border.Child = stackPanel;
            RegisterParamOpsLanguageRefresh(() =>
            {
                button.Content = global::HydroStudio.ParamOpsText.ShowAllParams;
                button.ToolTip = global::HydroStudio.ParamOpsText.ShowAllParamsTip;
                if (_elementFieldFilterBox is not null) { _elementFieldFilterBox.ToolTip = global::HydroStudio.ParamOpsText.FieldFilterTip; }
                elementFieldPlaceholder.Text = global::HydroStudio.ParamOpsText.FieldFilterPlaceholder;
            });
            return border;
        }

        internal void SetModelExplorerOpen(global::System.Boolean open)
        {
            _modelExplorerOpen = open;
            if (_modelTreeCollapseBtn != null)
            {
                _modelTreeCollapseBtn.IsChecked = open;
                _modelTreeCollapseBtn.Content = global::HydroStudio.ParamOpsText.TreeToggle(open);
            }
            if (_modelTreeRowDef == null || _modelTreeSplitterRowDef == null || _modelTreeBodyBorder == null) return;
            if (open)
            {
                _modelTreeBodyBorder.Visibility = global::System.Windows.Visibility.Visible;
                _modelTreeRowDef.MinHeight = 110;
                _modelTreeRowDef.Height = _savedModelTreeHeight.Value > 80 ? _savedModelTreeHeight : new global::System.Windows.GridLength(DefaultModelTreeHeight);
                _modelTreeSplitterRowDef.Height = new global::System.Windows.GridLength(5);
            }
            else
            {
                if (_modelTreeRowDef.ActualHeight > 80) _savedModelTreeHeight = new global::System.Windows.GridLength(_modelTreeRowDef.ActualHeight);
                _modelTreeBodyBorder.Visibility = global::System.Windows.Visibility.Collapsed;
                _modelTreeRowDef.MinHeight = 0;
                _modelTreeRowDef.Height = global::System.Windows.GridLength.Auto;
                _modelTreeSplitterRowDef.Height = new global::System.Windows.GridLength(0);
            }
        }

        private void SetAllModelTreeExpanded(global::System.Boolean expanded)
        {
            void Walk(global::System.Collections.Generic.IEnumerable<ModelTreeNode> nodes)
            {
                foreach (ModelTreeNode node in nodes)
                {
                    if (node.Children.Count <= 0) continue;
                    node.IsExpanded = expanded;
                    if (expanded) _modelTreeExpandedKeys.Add(node.Key);
                    else _modelTreeExpandedKeys.Remove(node.Key);
                    Walk(node.Children);
                }
            }
            Walk(_modelTreeRoots);
        }

        private void CaptureExpandedModelTreeKeys(global::System.Collections.Generic.IEnumerable<ModelTreeNode> nodes)
        {
            foreach (ModelTreeNode node in nodes)
            {
                if (node.IsExpanded) _modelTreeExpandedKeys.Add(node.Key);
                else _modelTreeExpandedKeys.Remove(node.Key);
                if (node.Children.Count > 0) CaptureExpandedModelTreeKeys(node.Children);
            }
        }

        internal void RefreshModelExplorer()
        {
            if (_modelTreeView is null)
                return;
            var changedCount = _allParams.Count(p => p.IsChanged);
            var errorCount = _allParams.Count(p => p.HasInputError);
            var elementCountForSig = _allParams.Count(p => p.Kind == ParamKind.Element || p.Kind == ParamKind.Table && p.Deletable);
            var filter = _modelTreeFilterBox?.Text.Trim() ?? "";
            var perspectiveSig = $"{ProjectPerspectiveManager.CurrentKind}:{ProjectPerspectiveManager.CustomModuleIds.Count}:{ProjectPerspectiveManager.NonEmptyModuleIds.Count}";
            var signature = $"{_projectGen}|{_allParams.Count}|{elementCountForSig}|{_ops.Count}|{changedCount}|{errorCount}|{filter}|{perspectiveSig}|{UiI18n.CurrentLanguage}";
            if (signature != _lastModelTreeSignature)
            {
                _lastModelTreeSignature = signature;
                if (_modelTreeRoots.Count > 0) CaptureExpandedModelTreeKeys(_modelTreeRoots);
                var source = string.IsNullOrEmpty(filter) && ProjectPerspectiveManager.CurrentKind != ProjectPerspectiveKind.FullExpert
                    ? _allParams.Where(p => ProjectPerspectiveManager.ShouldShowPath(p.Path, true)).ToList()
                    : _allParams;
                var roots = ModelTreeBuilder.Build(source, WorkingJson(),
                    _modelTreeExpandedKeys.Count > 0 ? _modelTreeExpandedKeys : null,
                    filter);
                if (string.IsNullOrEmpty(filter) && ProjectPerspectiveManager.CurrentKind != ProjectPerspectiveKind.FullExpert)
                    roots = DecorateAndPruneModelTreeForPerspective(roots);
                _syncingModelTree = true;
                try
                {
                    _modelTreeRoots.Clear();
                    foreach (var root in roots) _modelTreeRoots.Add(root);
                }
                finally
                {
                    _syncingModelTree = false;
                }
                var elementCount = source.Count(p => p.Kind == ParamKind.Element || p.Kind == ParamKind.Table && p.Deletable);
                if (_modelTreeSummaryBadge != null)
                    _modelTreeSummaryBadge.Text = elementCount > 0
                        ? global::HydroStudio.ParamOpsText.TreeBadgeElements(elementCount)
                        : global::HydroStudio.ParamOpsText.TreeBadgeParams(source.Count);
            }
            SyncModelTreeSelection();
        }

        private static global::System.Collections.Generic.List<ModelTreeNode> DecorateAndPruneModelTreeForPerspective(
            global::System.Collections.Generic.List<ModelTreeNode> cats)
        {
            var result = new global::System.Collections.Generic.List<ModelTreeNode>();
            foreach (var cat in cats)
            {
                var children = new global::System.Collections.Generic.List<ModelTreeNode>();
                foreach (var child in cat.Children)
                {
                    var prefix = child.Prefix ?? child.ArrayPath;
                    if (string.IsNullOrEmpty(prefix) || ProjectPerspectiveManager.ShouldShowPath(prefix, true))
                    {
                        if (!string.IsNullOrEmpty(prefix) && ProjectPerspectiveManager.IsPathRetainedByNonEmptyProtection(prefix))
                        {
                            var badge = global::HydroStudio.ParamOpsText.RetainedBadge(ProjectPerspectiveManager.RetainedBadgeText);
                            var subtitle = string.IsNullOrEmpty(child.Subtitle) ? badge : child.Subtitle + " · " + badge;
                            var annotated = new ModelTreeNode
                            {
                                Key = child.Key, NodeKind = child.NodeKind, Icon = child.Icon, Title = child.Title,
                                Subtitle = subtitle, Prefix = child.Prefix, ArrayPath = child.ArrayPath,
                                ListItem = child.ListItem, ElementItem = child.ElementItem,
                                BadgeCount = child.BadgeCount,
                                HasModifiedParams = child.HasModifiedParams, HasErrorParams = child.HasErrorParams,
                                IsExpanded = child.IsExpanded, IsSelected = child.IsSelected,
                            };
                            foreach (var c in child.Children) annotated.Children.Add(c);
                            children.Add(annotated);
                            continue;
                        }
                        children.Add(child);
                    }
                }
                if (children.Count > 0) { cat.Children.Clear(); foreach (var c in children) cat.Children.Add(c); result.Add(cat); }
            }
            return result;
        }

        internal void SyncModelTreeSelection()
        {
            if (_modelTreeView is null)
                return;
            var targetPrefix = _selPrefix;
            _syncingModelTree = true;
            try
            {
                Walk(_modelTreeRoots);
            }
            finally
            {
                _syncingModelTree = false;
            }
            if (_modelTreeShowAllBtn != null)
                _modelTreeShowAllBtn.Visibility = targetPrefix != null || MultiSelectedCount > 1
                    ? global::System.Windows.Visibility.Visible
                    : global::System.Windows.Visibility.Collapsed;

            bool Walk(global::System.Collections.Generic.IEnumerable<ModelTreeNode> nodes)
            {
                var branchContainsTarget = false;
                foreach (var node in nodes)
                {
                    var selected = targetPrefix != null && node.Prefix == targetPrefix && node.NodeKind != ModelNodeKind.Category;
                    var childSelected = node.Children.Count > 0 && Walk(node.Children);
                    node.IsSelected = selected;
                    if (childSelected && !node.IsExpanded) { node.IsExpanded = true; _modelTreeExpandedKeys.Add(node.Key); }
                    if (selected || childSelected) branchContainsTarget = true;
                }
                return branchContainsTarget;
            }
        }

        internal void RefreshElementFormHeader()
        {
            AttachParamAssistHooks();
            SyncEngineeringWidgetsWithContext(null);
            if (_elementFormHeader is null || _elementFormTitle is null || _elementFormSubtitle is null || _elementFormActions is null)
                return;
            if (MultiSelectedCount > 1)
            {
                _elementFormHeader.Visibility = global::System.Windows.Visibility.Visible;
                _elementFormTitle.Text = global::HydroStudio.ParamOpsText.MultiSelectTitle(MultiSelectedCount);
                _elementFormSubtitle.Text = DescribeMultiSelectionSummary();
                _elementFormActions.Children.Clear();
                var batchBtn = new Button
                {
                    Content = global::HydroStudio.ParamOpsText.BatchTableButton,
                    Padding = new global::System.Windows.Thickness(7, 2, 7, 2),
                    Margin = new global::System.Windows.Thickness(0, 0, 4, 0),
                    FontSize = 11.5,
                    FontWeight = global::System.Windows.FontWeights.SemiBold,
                    ToolTip = global::HydroStudio.ParamOpsText.BatchTableTip,
                };
                batchBtn.Click += (_, _) => OpenBatchTableForMultiSelection();
                _elementFormActions.Children.Add(batchBtn);
                var deleteBtn = new Button
                {
                    Content = global::HydroStudio.ParamOpsText.BatchDeleteButton(MultiSelectedCount),
                    Padding = new global::System.Windows.Thickness(7, 2, 7, 2),
                    FontSize = 11.5,
                    ToolTip = global::HydroStudio.ParamOpsText.BatchDeleteTip,
                };
                deleteBtn.Click += (_, _) => DeleteMultiSelectedElements();
                _elementFormActions.Children.Add(deleteBtn);
                return;
            }
            if (string.IsNullOrEmpty(_selPrefix))
            {
                _elementFormHeader.Visibility = global::System.Windows.Visibility.Collapsed;
                if (_elementFieldFilterBox is not null && _elementFieldFilterBox.Text.Length > 0)
                    _elementFieldFilterBox.Text = "";
                return;
            }
            var prefix = _selPrefix;
            _elementFormHeader.Visibility = global::System.Windows.Visibility.Visible;
            var elItem = _allParams.FirstOrDefault(p => p.Path == prefix
                && (p.Kind == ParamKind.Element || p.Deletable));
            var listItem = _allParams.FirstOrDefault(p => p.Path == prefix
                && p.Kind is ParamKind.List or ParamKind.Map)
                ?? (elItem != null
                    ? _allParams.FirstOrDefault(p => p.ArrayPath == elItem.ArrayPath
                        && p.Kind is ParamKind.List or ParamKind.Map)
                    : null);
            global::System.Windows.Controls.Button MakeBtn(global::System.String label, global::System.String tip, global::System.Action onClick)
            {
                var b = new global::System.Windows.Controls.Button
                {
                    Content = label,
                    Padding = new global::System.Windows.Thickness(6, 2, 6, 2),
                    Margin = new global::System.Windows.Thickness(2, 0, 0, 0),
                    FontSize = 11.0,
                    ToolTip = tip,
                };
                b.Click += (_, _) => onClick();
                return b;
            }
            var display = elItem?.DisplayLabel
                ?? listItem?.DisplayLabel
                ?? ParamBuilder.GroupLabelText(prefix);
            var headerTitle = ElementDisplayLabel(prefix, display);
            _elementFormTitle.Text = "🎯 " + headerTitle;
            _elementFormSubtitle.Text = global::HydroStudio.ParamOpsText.ElementFormSubtitle(_params.Count, prefix);
            _elementFormActions.Children.Clear();
            _elementFormActions.Children.Add(MakeBtn(global::HydroStudio.ParamOpsText.LocateButton, global::HydroStudio.ParamOpsText.LocateTip, () => FocusModelElementInView(prefix)));
            if (listItem != null && listItem.Path == prefix)
                _elementFormActions.Children.Add(MakeBtn(global::HydroStudio.ParamOpsText.AddButton, global::HydroStudio.ParamOpsText.AddElementTip(listItem.DisplayElementName), () => OnItemAction(listItem, "add")));
            if (listItem != null && listItem.CanOpenTable)
            {
                var preIdx = elItem?.ElementIndex >= 0 ? (int?)elItem.ElementIndex : null;
                _elementFormActions.Children.Add(MakeBtn(global::HydroStudio.ParamOpsText.TableButton, global::HydroStudio.ParamOpsText.TableTip,
                    () => OpenElementTable(listItem.ArrayPath, preIdx.HasValue ? new[] { preIdx.Value } : null)));
            }
            if (elItem != null && elItem.CanCopy)
                _elementFormActions.Children.Add(MakeBtn(global::HydroStudio.ParamOpsText.CopyButton, global::HydroStudio.ParamOpsText.TreeCopyTip, () => OnItemAction(elItem, "copy")));
            if (CanReverseElementDirection(prefix))
                _elementFormActions.Children.Add(MakeBtn(global::HydroStudio.ParamOpsText.ReverseButton, global::HydroStudio.ParamOpsText.ReverseTip, () => ReverseElementDirection(prefix)));
            if (elItem != null)
            {
                if (elItem.Kind == ParamKind.Element || elItem.Deletable)
                    _elementFormActions.Children.Add(MakeBtn(global::HydroStudio.ParamOpsText.DeleteButton, global::HydroStudio.ParamOpsText.DeleteTip, () =>
                    {
                        ClearSelection();
                        OnItemAction(elItem, "delete");
                    }));
            }
        }

        private void OnModelTreeSelectedChanged(global::System.Object sender, global::System.Windows.RoutedPropertyChangedEventArgs<global::System.Object> e)
        {
            if (_syncingModelTree) return;
            var node = e.NewValue as ModelTreeNode;
            if (node is null) return;
            if (!string.IsNullOrEmpty(node.Prefix) && node.Prefix == _selPrefix && node.NodeKind != ModelNodeKind.Category)
                return;
            if (node.NodeKind == ModelNodeKind.Category || string.IsNullOrEmpty(node.Prefix))
            {
                node.IsExpanded = !node.IsExpanded;
                return;
            }
            SelectElementFromModelTree(node);
        }

        internal void SelectElementFromModelTree(ModelTreeNode node)
        {
            if (string.IsNullOrEmpty(node.Prefix))
                return;
            var prefix = node.Prefix;
            foreach (var grp in _allParams.Where(p => p.Path == prefix || p.Path.StartsWith(prefix + ".", global::System.StringComparison.Ordinal)).Select(p => p.Group).Distinct())
            {
                ParamGroupState.Collapsed.Remove(grp);
            }
            if (_section.Length > 0 && !prefix.StartsWith(_section + ".", global::System.StringComparison.Ordinal) && prefix != _section)
                _section = "";
            if (ParamFilter != null && ParamFilter.Text.Length > 0)
            {
                _settingFilter = true;
                ParamFilter.Text = "";
                _settingFilter = false;
            }
            var hl = TryBuildMapHighlightForPrefix(prefix);
            SelectPrefix(prefix, node.Title, hl, global::HydroStudio.ParamOpsText.TreeSelectSource);
            ParamListScrollViewer()?.ScrollToTop();
        }

        private void OnModelTreeItemPreviewRightDown(global::System.Object sender, global::System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is global::System.Windows.Controls.TreeViewItem tvi)
            {
                tvi.IsSelected = true;
                tvi.Focus();
            }
        }

        private void OnModelTreeItemDoubleClick(global::System.Object sender, global::System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not global::System.Windows.Controls.TreeViewItem tvi || !tvi.IsSelected) return;
            var node = tvi.DataContext as ModelTreeNode;
            if (node is null || string.IsNullOrEmpty(node.Prefix)) return;
            if (node.NodeKind == ModelNodeKind.Section || node.NodeKind == ModelNodeKind.Element)
            {
                FocusModelElementInView(node.Prefix);
                e.Handled = true;
            }
        }

        private void OnModelTreeNodeActionClick(global::System.Object sender, global::System.Windows.RoutedEventArgs e)
        {
            if (sender is not global::System.Windows.FrameworkElement fe) return;
            if (fe.Tag is not global::System.String action) return;
            if (fe.DataContext is not ModelTreeNode node) return;
            e.Handled = true;
            ExecuteModelNodeAction(node, action);
        }
    }
}
