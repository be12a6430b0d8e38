/*
 * Redirects mouse-wheel input away from controls that would otherwise consume it, so outer scroll
 * containers keep scrolling. Class handlers on every ComboBox and Slider, plus a per-grid DataGrid
 * handler, decide whether to forward. Forwarding marks the original event handled and raises a
 * fresh MouseWheel event on the nearest UIElement ancestor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 滚轮穿透：
///   · ComboBox（收起态）→ 滚轮原样上交给父级，绝不改它的值；
///   · Slider 始终上交；
///   · DataGrid 场景在列表已滚到顶/底时把滚轮自动转交给外层滚动条。
/// </summary>
internal static class WheelGuard
{
    /// <summary>
    /// Guards against registering class handlers twice, which would forward every wheel event
    /// twice.
    /// </summary>
    private static bool _registered;

    /// <summary>幂等地注册全局类级滚轮处理器。</summary>
    public static void RegisterGlobalHandlers()
    {
        if (_registered) return;
        _registered = true;
        // Class handlers cover every instance of the type application-wide, including controls
        // created later.
        EventManager.RegisterClassHandler(typeof(ComboBox), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnComboBoxPreviewMouseWheel));
        EventManager.RegisterClassHandler(typeof(Slider), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnSliderPreviewMouseWheel));
    }

    /// <summary>收起态时滚轮一律视为外层滚动；下拉展开时下拉列表自身处理滚动。</summary>
    internal static bool ShouldForwardComboBoxWheel(ComboBox cb) => !cb.IsDropDownOpen;

    internal static void OnComboBoxPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not ComboBox cb) return;
        if (!ShouldForwardComboBoxWheel(cb)) return;
        ForwardWheelToParent(cb, e);
    }

    internal static void OnSliderPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not Slider slider) return;
        ForwardWheelToParent(slider, e);
    }

    /// <summary>以新滚轮事件在视觉树父级上抛，让外层滚动容器独立执行自己的逐档滚动。</summary>
    internal static bool ForwardWheelToParent(DependencyObject source, MouseWheelEventArgs e)
    {
        // Set before the parent lookup, so the control ignores the wheel even when no ancestor
        // exists and false is returned.
        e.Handled = true;

        UIElement? parent = FindParentUiElement(source);
        if (parent is null) return false;

        // MouseWheel bubbles from the parent upward, so the nearest scroll container handles it
        // with the original delta.
        var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = source
        };
        parent.RaiseEvent(forwarded);
        return true;
    }

    /// <summary>
    /// DataGrid 场景：列表已滚到顶/底时把滚轮转交给外层页面滚动条；
    /// 列表未触顶时滚轮只滚动列表。
    /// </summary>
    internal static void AttachDataGridWheelPassThrough(DataGrid grid)
    {
        // Runs in the preview phase, before the grid's own ScrollViewer sees the bubbling wheel
        // event.
        grid.PreviewMouseWheel += (sender, e) =>
        {
            if (e.Handled || sender is not DataGrid dg) return;
            ScrollViewer? sv = FindDescendantScrollViewer(dg);
            // 滚轮落在展开的下拉或可滚动的内部编辑器上 → 由其自身处理
            if (IsOverInnerScrollable(dg, sv, e.OriginalSource)) return;
            // 没有可滚动内容（无 ScrollViewer 或内容装得下）→ 滚轮交给外层
            if (sv is null || sv.ScrollableHeight <= 0.5)
            {
                ForwardWheelToParent(dg, e);
                return;
            }

            // e.Delta > 0 = 向上滚；触顶后继续向上 → 交给外层
            // e.Delta < 0 = 向下滚；触底后继续向下 → 交给外层
            if ((e.Delta > 0 && sv.VerticalOffset <= 0.5) ||
                (e.Delta < 0 && sv.VerticalOffset >= sv.ScrollableHeight - 0.5))
            {
                ForwardWheelToParent(dg, e);
            }
            // 否则不设 Handled，让冒泡的 MouseWheel 自然滚动列表
        };
    }

    /// <summary>
    /// Climbs from the hit element until it reaches the grid or its viewer. Non-visual elements
    /// such as text content fall back to the logical parent. An open dropdown or a scrollable
    /// nested viewer stops forwarding.
    /// </summary>
    private static bool IsOverInnerScrollable(DataGrid dg, ScrollViewer? gridSv, object? originalSource)
    {
        DependencyObject? current = originalSource as DependencyObject;
        while (current is not null && current != dg && current != gridSv)
        {
            if (current is ComboBox { IsDropDownOpen: true }) return true;
            if (current is ScrollViewer inner && inner.ScrollableHeight > 0.5) return true;
            current = (current is Visual ? VisualTreeHelper.GetParent(current) : null)
                      ?? LogicalTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>深度优先查找第一个子级 ScrollViewer。</summary>
    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root)
    {
        // Pre-order search returns the first ScrollViewer found; before the template is applied
        // there are no children and the result is null.
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv) return sv;
            ScrollViewer? found = FindDescendantScrollViewer(child);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Skips ancestors that are not UIElements, so the forwarded event can be raised on the nearest
    /// one.
    /// </summary>
    private static UIElement? FindParentUiElement(DependencyObject current)
    {
        DependencyObject? parent = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        while (parent is not null)
        {
            if (parent is UIElement ui) return ui;
            parent = VisualTreeHelper.GetParent(parent) ?? LogicalTreeHelper.GetParent(parent);
        }
        return null;
    }
}
