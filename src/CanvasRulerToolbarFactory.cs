/*
 * Builds a rounded overlay bar with a ruler toggle, an optional profile edit-lock toggle and a
 * cursor readout, and returns the toggle and readout through out parameters so the caller can wire
 * and update them. Each bar goes into a static weak list and a weak-keyed table that maps it to a
 * refresh closure. RefreshLanguage can then re-apply localized captions to every bar still alive
 * without keeping closed ones in memory. The same closure is also attached through
 * UiLanguageWatch. The string overload wraps its hint in a provider so both overloads share one
 * build path.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace HydroStudio;

public static class CanvasRulerToolbarFactory
{
    // Weak references so closed dialogs cannot leak their toolbars.
    private static readonly List<WeakReference<Border>> _bars = new();
    /// <summary>
    /// Keyed by the bar itself, so each refresh closure lives only as long as its Border; the table
    /// does not keep the key alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Border, Action> _barRefresh = new();

    public static void RefreshLanguage()
    {
        // Collected entries are pruned first so the list does not grow with every dialog that is
        // opened and closed.
        _bars.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var weak in _bars)
        {
            // The target is checked again, because a bar can be collected between the prune and
            // this point.
            if (weak.TryGetTarget(out var bar) && _barRefresh.TryGetValue(bar, out var refresh))
            {
                refresh();
            }
        }
    }

    public static Border CreateFloatingOverlayBar(
        string modeHint,
        Action<bool> onRulerToggled,
        out ToggleButton rulerToggle,
        out TextBlock coordReadoutText,
        bool includeProfileEditLock = false,
        Action<bool>? onEditLockChanged = null,
        ToggleButton? externalLockRef = null)
    {
        // The fixed hint is captured in a lambda, so this overload's tooltip hint is the same on
        // every refresh.
        return CreateFloatingOverlayBar(
            () => modeHint,
            onRulerToggled,
            out rulerToggle,
            out coordReadoutText,
            includeProfileEditLock,
            onEditLockChanged,
            externalLockRef);
    }

    /// <summary>
    /// The provider is called once at build time and again on every refresh, so the tooltip shows
    /// the hint current at refresh time.
    /// </summary>
    public static Border CreateFloatingOverlayBar(
        Func<string> modeHintProvider,
        Action<bool> onRulerToggled,
        out ToggleButton rulerToggle,
        out TextBlock coordReadoutText,
        bool includeProfileEditLock = false,
        Action<bool>? onEditLockChanged = null,
        ToggleButton? externalLockRef = null)
    {
        var toggle = new ToggleButton
        {
            Content = CanvasRulerText.RulerToggle,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(9, 3, 9, 3),
            Cursor = Cursors.Hand,
            ToolTip = CanvasRulerText.RulerToggleTip(modeHintProvider())
        };
        toggle.Checked += (_, _) => onRulerToggled(true);
        toggle.Unchecked += (_, _) => onRulerToggled(false);

        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(toggle);

        ToggleButton? lockToggle = null;
        // The lock button exists only when the flag is set and a callback is supplied; setting the
        // flag alone adds nothing.
        if (includeProfileEditLock && onEditLockChanged != null)
        {
            var lockBtn = new ToggleButton
            {
                Content = CanvasRulerText.ProfileLockOff,
                FontSize = 11.5,
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(9, 3, 9, 3),
                Cursor = Cursors.Hand,
                IsChecked = false,
                ToolTip = CanvasRulerText.ProfileLockTip
            };
            // The caption follows the checked state, so the button reads as locked or unlocked
            // without outside help.
            lockBtn.Checked += (_, _) =>
            {
                lockBtn.Content = CanvasRulerText.ProfileLockOn;
                onEditLockChanged(true);
            };
            lockBtn.Unchecked += (_, _) =>
            {
                lockBtn.Content = CanvasRulerText.ProfileLockOff;
                onEditLockChanged(false);
            };
            lockToggle = lockBtn;
            row.Children.Add(lockBtn);
        }

        var readout = new TextBlock
        {
            Text = CanvasRulerText.CursorReadoutIdle,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 4, 0)
        };
        // Resource references instead of fixed brushes let the bar follow changes to the "Ink",
        // "Surface" and "Line" resources.
        readout.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        row.Children.Add(readout);

        rulerToggle = toggle;
        coordReadoutText = readout;

        var border = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8, 4, 10, 4),
            Margin = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            BorderThickness = new Thickness(1),
            Child = row
        };
        border.SetResourceReference(Border.BackgroundProperty, "Surface");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        // Z-index 30 lifts the bar above siblings in the same panel that have a lower z-index.
        Panel.SetZIndex(border, 30);
        // Only a weak reference is kept here; the closure below is stored against the same border.
        _bars.Add(new WeakReference<Border>(border));
        Action refreshBar = () =>
        {
            toggle.Content = CanvasRulerText.RulerToggle;
            toggle.ToolTip = CanvasRulerText.RulerToggleTip(modeHintProvider());
            if (lockToggle != null)
            {
                // The caption is rebuilt from IsChecked, so after a language change the wording
                // still matches the lock state.
                lockToggle.Content = lockToggle.IsChecked == true
                    ? CanvasRulerText.ProfileLockOn
                    : CanvasRulerText.ProfileLockOff;
                lockToggle.ToolTip = CanvasRulerText.ProfileLockTip;
            }

            // A readout containing '=' is taken as live coordinates and left for the next cursor
            // update; any other text is treated as idle and replaced with the idle string in the
            // new language.
            string cur = readout.Text ?? string.Empty;
            if (!cur.Contains('='))
            {
                readout.Text = CanvasRulerText.CursorReadoutIdle;
            }
        };
        // AddOrUpdate does not throw if this border already has an entry.
        _barRefresh.AddOrUpdate(border, refreshBar);
        UiLanguageWatch.Attach(border, refreshBar);
        return border;
    }
}
