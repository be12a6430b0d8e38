using System;
using System.Collections.Generic;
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

        /// <summary>
        /// Each call adds to the shared menu in call order, so the order of calls sets the menu
        /// layout.
        /// </summary>
        internal MenuItem AddItem(string header, Action click, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
            return item;
        }

        internal void SelectElement() => owner.SelectElementFromModelTree(node);
        internal void FocusInView() => owner.FocusModelElementInView(node.Prefix);

        /// <summary>
        /// Finds the list or map parameter that owns this node's array, which is where "add" acts.
        /// </summary>
        internal bool IsListOfNode(ParamItem p) => p.ArrayPath == node.ArrayPath && p.Kind is ParamKind.List or ParamKind.Map;

        internal void AddToList() => owner.OnItemAction(listItem, "add");

        internal void CopyNode() => owner.ExecuteModelNodeAction(node, "copy");
        internal void ReverseDirection() => owner.ReverseElementDirection(node.Prefix);

        internal void DeleteNode() => owner.ExecuteModelNodeAction(node, "delete");
    }
    sealed class ModelTreeTableOpen
    {
        public int? preIdx;
        public ModelTreeMenu menu = null!;
        /// <summary>
        /// With a preset index the table opens with that row selected; null opens it with no
        /// preselection.
        /// </summary>
        internal void OpenTable() => menu.owner.OpenElementTable(menu.listItem.ArrayPath, preIdx is { } idx ? new[] { idx } : null);
    }
    sealed class ModelTreeElementActions { public ParamItem el = null!; public ModelTreeMenu menu = null!;
        internal void Rename() => menu.owner.OnItemAction(el, "rename");
        internal void SaveAsPreset() => menu.owner.SaveAsPreset(el, null); }
}
