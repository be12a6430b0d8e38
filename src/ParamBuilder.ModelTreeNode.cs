/*
 * Helpers on ParamBuilder read the "element" and "kind" strings from a schema JsonElement, and
 * rank a parameter item by the first segment of its dotted path against a fixed list of top-level
 * names. ModelTreeNode is a tree node for a WPF view. Its identity, titles and links to a list
 * item and an element item are fixed when it is created. Expand and select state raise
 * PropertyChanged. Computed properties turn badge count, status flags and item capabilities into
 * visibility, font weight and brush values for binding.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HydroStudio;

/// <summary>
/// 从 ListSchema / MapSchema 得到的 JsonElement 构建视图参数。
/// </summary>
internal static partial class ParamBuilder
{
    // 顶层路径的显示顺序
    private static readonly string[] Order =
    {
        "basinId", "iCalcType", "iKinematic", "iRoute", "iSourceSink",
        "flood",
        "basin", "subbasin_cat", "subbasin",
        "reach_A", "reach_R", "reach",
        "module",
        "hydrogragh_pro",
        "objectParam",
        "gate", "pipe", "pump", "sluice", "weir", "embankment", "mine", "sewer", "ditch",
        "inverseBarrier", "receiveAreaSinkCriteria", "receiveAreaSinkCriteriaLand"
    };

    // 取 element 字段
    internal static string GetElement(JsonElement l)
        => l.TryGetProperty("element", out var e) && e.ValueKind == JsonValueKind.String
            ? (e.GetString() ?? "") : "";

    // 获取 kind
    internal static string GetKind(JsonElement l) => l.GetProperty("kind").GetString() ?? "";

    // 按路径首段取排序序号
    internal static int GetOrderIndex(ParamItem p)
    {
        // A path with no dot is used whole as its head. For example, "reach.width" gives "reach",
        // which is index 11 in Order.
        var head = p.Path.Split('.')[0];
        var i = Array.IndexOf(Order, head);
        // Any head not in Order gets Order.Length (27), so all unlisted paths share one rank after
        // every listed one.
        return i >= 0 ? i : Order.Length;
    }
}

public sealed class ModelTreeNode : System.ComponentModel.INotifyPropertyChanged
{
    public string Key { get; init; } = "";
    public ModelNodeKind NodeKind { get; init; }
    public string Icon { get; init; } = "•";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string? Prefix { get; init; }
    public string? ArrayPath { get; init; }
    public ParamItem? ListItem { get; init; }
    public ParamItem? ElementItem { get; init; }
    /// <summary>
    /// Only a positive count shows the badge; zero or a negative count leaves BadgeText empty and
    /// the badge collapsed.
    /// </summary>
    public int BadgeCount { get; set; }
    public bool HasModifiedParams { get; set; }
    public bool HasErrorParams { get; set; }

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        // The equality check means PropertyChanged is raised only on a real change, not on every
        // assignment.
        set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(); } }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// The collection instance cannot be replaced; children are added to or removed from it, and
    /// bound views see those changes.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ModelTreeNode> Children { get; }
        = new System.Collections.ObjectModel.ObservableCollection<ModelTreeNode>();

    // 显示数值，整数
    public string BadgeText => BadgeCount > 0 ? $"{BadgeCount}" : "";

    public System.Windows.Visibility BadgeVisibility =>
        BadgeCount > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility SubtitleVisibility =>
        string.IsNullOrEmpty(Subtitle) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    public System.Windows.Visibility AddButtonVisibility =>
        ListItem == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    public System.Windows.Visibility TableButtonVisibility =>
        ListItem?.CanOpenTable == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility CopyButtonVisibility =>
        ElementItem?.CanCopy == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// A delete button shows for any element-kind item, and also for an item of another kind that
    /// is flagged Deletable.
    /// </summary>
    public System.Windows.Visibility DeleteButtonVisibility =>
        ElementItem != null &&
        (ElementItem.Kind == ParamKind.Element || ElementItem.Deletable)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Focus needs a non-empty Prefix and either an element item or a Section node.
    /// </summary>
    public System.Windows.Visibility FocusButtonVisibility =>
        (ElementItem != null || NodeKind == ModelNodeKind.Section) && !string.IsNullOrEmpty(Prefix)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    /// <summary>
    /// Root nodes are always semi-bold; other nodes are semi-bold only while selected or modified.
    /// </summary>
    public System.Windows.FontWeight TitleWeight =>
        NodeKind == ModelNodeKind.Root ? System.Windows.FontWeights.SemiBold
        : (IsSelected || HasModifiedParams) ? System.Windows.FontWeights.SemiBold
        : System.Windows.FontWeights.Normal;

    /// <summary>
    /// An error outranks a modification, so a node with both flags shows the danger colour.
    /// </summary>
    public System.Windows.Media.Brush StatusDotBrush =>
        HasErrorParams ? Theme.Danger
        : HasModifiedParams ? Theme.Warning
        : System.Windows.Media.Brushes.Transparent;

    public System.Windows.Visibility StatusDotVisibility =>
        (HasErrorParams || HasModifiedParams) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the IsExpanded setter raises
    /// "IsExpanded".
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
