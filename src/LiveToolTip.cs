using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

/// <summary>
/// Hover tips whose text follows the UI language.
/// The text is recomputed each time a tip opens, and RefreshAll updates every registered
/// element that is still alive after the user switches language.
/// </summary>
internal static class LiveToolTip
{
    /// <summary>
    /// Elements are held weakly so registration never keeps a closed window's controls alive. Dead
    /// entries are pruned lazily.
    /// </summary>
    private static readonly List<(WeakReference<FrameworkElement> Ref, Func<string> Text)> Registered = new();

    private static readonly ConditionalWeakTable<FrameworkElement, Func<string>> Texts = new();

    public static void Set(FrameworkElement fe, Func<string> text)
    {
        // The tip is set once now so it has text even before any opening event fires.
        fe.ToolTip = text();
        // This handler captures fe and text strongly for the element's lifetime. Calling Set twice
        // on one element adds a second handler and a second registry entry.
        fe.ToolTipOpening += (_, _) => fe.ToolTip = text();
        lock (Registered)
        {
            // Pruning runs only past 4000 entries so the scan cost is paid rarely. Below that,
            // dead references simply accumulate.
            if (Registered.Count > 4000)
                Registered.RemoveAll(r => !r.Ref.TryGetTarget(out _));
            var weak = new WeakReference<FrameworkElement>(fe);
            Texts.AddOrUpdate(fe, text);
            Registered.Add((weak, () => weak.TryGetTarget(out var e) && Texts.TryGetValue(e, out var t) ? t() : string.Empty));
        }
    }

    public static void RefreshAll()
    {
        lock (Registered)
        {
            // Dead entries are dropped first so the loop only touches elements that may still
            // exist.
            Registered.RemoveAll(r => !r.Ref.TryGetTarget(out _));
            foreach (var (r, text) in Registered)
                if (r.TryGetTarget(out var fe))
                    fe.ToolTip = text();
        }
    }
}
