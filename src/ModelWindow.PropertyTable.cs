/*
 * Fills the model tree's context menu for the node under the pointer. The opening handler climbs
 * from the clicked visual to its TreeViewItem and builds a ModelTreeMenu that holds the menu, the
 * window, the node and the node's list parameter. Small helper objects carry the extra values each
 * action needs, so each item's click calls back into the window with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using HydroStudio.Runner;

namespace HydroStudio;

public partial class MainWindow
{
    sealed class ModelTreeMenu
    {
        public ContextMenu menu = null!; public MainWindow owner = null!;
        public ModelTreeNode node = null!;
        public ParamItem listItem = null!;

        internal MenuItem AddItem(string header, Action click, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
            return item;
        }

        internal void SelectElement() => owner.SelectElementFromModelTree(node);
        internal void FocusInView() => owner.FocusModelElementInView(node.Prefix);

        internal bool IsListOfNode(ParamItem p) => p.ArrayPath == node.ArrayPath && p.Kind is ParamKind.List or ParamKind.Map;

        internal void AddToList() => owner.OnItemAction(listItem, "add");

        internal void CopyNode() => owner.ExecuteModelNodeAction(node, "copy");
        internal void ReverseDirection() => owner.ReverseElementDirection(node.Prefix);

        internal void DeleteNode() => owner.ExecuteModelNodeAction(node, "delete");
    }
    /// <summary>
    /// Fills the model tree's menu for the node under the pointer: show its form, focus it,
    /// add to or tabulate its list, copy, reverse, rename, save as template and delete, as far as
    /// the node allows each.
    /// </summary>
    private void OnModelTreeContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Only a TreeView that already has a ContextMenu is handled.
        if (sender is not TreeView tree || tree.ContextMenu is not ContextMenu cm) return;
        cm.Items.Clear();
        // The original source is often an inner element of the row, so the loop climbs the visual
        // tree until it reaches the enclosing TreeViewItem or runs out of parents.
        var hit = (e.OriginalSource as DependencyObject);
        while (hit != null && hit is not TreeViewItem) hit = System.Windows.Media.VisualTreeHelper.GetParent(hit);
        // A click outside any node marks the event handled, which keeps the emptied menu from
        // opening.
        if ((hit as TreeViewItem)?.DataContext is not ModelTreeNode node) { e.Handled = true; return; }

        var m = new ModelTreeMenu { menu = cm, owner = this, node = node };
        m.AddItem(ParamOpsText.CtxShowForm, m.SelectElement);
        if (!string.IsNullOrEmpty(node.Prefix)) m.AddItem(ParamOpsText.CtxFocus, m.FocusInView);
        // Uses the node's own list item, or else the first List or Map parameter that shares the
        // node's array path. The null-forgiving operator lets listItem hold null, which the next
        // check handles.
        m.listItem = node.ListItem ?? (node.ArrayPath != null ? _allParams.FirstOrDefault(m.IsListOfNode) : null)!;
        if (m.listItem != null)
        {
            cm.Items.Add(new Separator());
            m.AddItem(ParamOpsText.CtxAdd(m.listItem.DisplayElementName), m.AddToList);
            // The table opens with this element preselected when its index is non-negative;
            // otherwise no row is preselected.
            var table = new ModelTreeTableOpen { menu = m, preIdx = node.ElementItem is { ElementIndex: >= 0 } el ? el.ElementIndex : null };
            // The item stays disabled when the list can't open a table.
            m.AddItem(ParamOpsText.CtxTable(m.listItem.DisplayElementName), table.OpenTable, m.listItem.CanOpenTable);
        }
        if (node.ElementItem is { } element)
        {
            var acts = new ModelTreeElementActions { el = element, menu = m };
            cm.Items.Add(new Separator());
            m.AddItem(ParamOpsText.CtxCopy, m.CopyNode, element.CanCopy);
            // Reverse appears only for an element with a prefix whose direction can be reversed.
            if (!string.IsNullOrEmpty(node.Prefix) && CanReverseElementDirection(node.Prefix)) m.AddItem(ParamOpsText.CtxReverse, m.ReverseDirection);
            m.AddItem(ParamOpsText.CtxRename, acts.Rename, element.CanRename);
            m.AddItem(ParamOpsText.CtxSavePreset, acts.SaveAsPreset);
            // Delete is always enabled for an element, unlike copy and rename, which follow the
            // element's flags.
            m.AddItem(ParamOpsText.CtxDelete, m.DeleteNode);
        }
    }

    sealed class ModelTreeTableOpen
    {
        public int? preIdx;
        public ModelTreeMenu menu = null!;
        /// <summary>
        /// Wraps the preselected index in a one-item array, or passes null when there is none.
        /// </summary>
        internal void OpenTable() => menu.owner.OpenElementTable(menu.listItem.ArrayPath, preIdx is { } idx ? new[] { idx } : null);
    }
    sealed class ModelTreeElementActions { public ParamItem el = null!; public ModelTreeMenu menu = null!;
        internal void Rename() => menu.owner.OnItemAction(el, "rename");
        internal void SaveAsPreset() => menu.owner.SaveAsPreset(el, null); }
}
