/*
 * Builds the section view's right-click menu afresh each time it opens, based on where the click
 * landed and what the section shows. Groups are added in a fixed order: the clicked world
 * coordinate, support actions when the click hits a support of a slope element, actions on the
 * selected element, and trial-surface options in slope-analysis mode, each followed by a
 * separator. Reset view and copy figure always come last. Handlers that capture no per-click
 * values are cached in fields with ??=, so the same delegate is reused across openings.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

public partial class MainWindow
{
    private sealed partial class SectionMenuScope
    {
        /// <summary>
        /// A non-null checkState makes the item checkable and sets its tick; null leaves it a plain
        /// command. The click ignores its arguments and only runs the action.
        /// </summary>
        internal MenuItem AddItem(string header, Action click, bool enabled = true, bool? checkState = null)
        {
            var i = new MenuItem { Header = header, IsEnabled = enabled };
            if (checkState is {} cs)
            {
                i.IsCheckable = true;
                i.IsChecked = cs;
            }
            i.Click += (_, _) => click();
            secMenu.Items.Add(i);
            return i;
        }
        internal void OnSectionMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Clearing first keeps items from earlier openings from piling up.
            secMenu.Items.Clear();
            var wc = owner.Section.LastRightClickWorld;
            var sp = owner.Section.LastRightClickScreen;
            if (wc is {} c)
            {
                // The coordinate header is disabled, so it serves only as a label.
                secMenu.Items.Add(new MenuItem { Header = MapToolText.SecCoordHeader(c.X, c.Y), IsEnabled = false });
                secMenu.Items.Add(new Separator());
            }
            string? secElem = owner.SectionElementPath();
            // Support actions appear only when the right-click screen point hits a support and the
            // section shows a path under swc.slopes. The index sidx is shown one-based in the
            // fallback label, so index 0 reads as support 1.
            if (owner.Section.HitSupportAt(sp) is { } sidx && secElem is not null && secElem.StartsWith("swc.slopes.", StringComparison.Ordinal))
            {
                string supPrefix = $"{secElem}.model.supports.{sidx}";
                var supEl = owner._allParams.FirstOrDefault(p => p.Path == supPrefix);
                string supLabel = owner.ElementLabel(supPrefix, MapToolText.SupportFallback(sidx + 1));
                AddItem(MapToolText.SecEditSupport(supLabel), () =>
                {
                    // Opens the inspector when it exists but is not checked, so the selection is
                    // visible.
                    if (owner.InspectorToggle is { IsChecked: not true })
                        owner.InspectorToggle.IsChecked = true;
                    owner.SelectPrefix(supPrefix, supLabel, null, "剖面選取");
                });
                AddItem(MapToolText.SecOpenSupportTable, () => owner.OpenElementTable($"{secElem}.model.supports", new[] { sidx }));
                // Copy and delete need an actual parameter at the support path, so they are
                // skipped when none exists.
                if (supEl is not null)
                {
                    AddItem(MapToolText.SecCopy(supLabel), () => owner.OnItemAction(supEl, "copy"));
                    AddItem(MapToolText.SecDelete(supLabel), () => owner.OnItemAction(supEl, "delete"));
                }
                secMenu.Items.Add(new Separator());
            }
            // Element actions require at least one parameter at or under the element path.
            if (!string.IsNullOrEmpty(secElem) && owner._allParams.Any(p => p.Path == secElem || p.Path.StartsWith(secElem + ".", StringComparison.Ordinal)))
            {
                string elemLabel = owner.ElementLabel(secElem, owner.SlopeBox.SelectedItem as string ?? secElem);
                AddItem(MapToolText.SecEditElement(elemLabel), () =>
                {
                    if (owner.InspectorToggle is { IsChecked: not true })
                        owner.InspectorToggle.IsChecked = true;
                    owner.SelectPrefix(secElem, elemLabel, null, "剖面選取");
                });
                // Copy is offered only for a parameter at exactly the element path that allows
                // copying.
                var mainEl = owner._allParams.FirstOrDefault(p => p.Path == secElem && p.CanCopy);
                if (mainEl is not null)
                    AddItem(MapToolText.SecCopyElement(mainEl.Label), () => owner.OnItemAction(mainEl, "copy"));
                if (owner.SectionEdit is not null)
                    AddItem(MapToolText.SecEditGeometry, toggleSectionEditAction ??= ToggleSectionEdit, true, owner.SectionEdit.IsChecked == true);
                secMenu.Items.Add(new Separator());
            }
            if (owner.Section.IsSlopeAnalysisMode && owner.Section.HasTrialGrid)
            {
                // The pin action captures sp, this click's screen point, so it is built anew at
                // each opening instead of being cached.
                AddItem(MapToolText.SecPinTrial, () => owner.Section.TryPinNearestTrialAt(sp));
                // Unpin is greyed out when no trial surface is pinned.
                AddItem(MapToolText.SecUnpinTrial, clearPinnedTrialAction ??= ClearPinnedTrial, owner.Section.HasPinnedTrialSurface);
                AddItem(MapToolText.SecShowEnvelope, toggleTrialEnvelopeAction ??= ToggleTrialEnvelope,
                    true, owner.Section.ShowTrialEnvelope);
                AddItem(MapToolText.SecShowFsMap, toggleFsMapAction ??= ToggleFsMap,
                    true, owner.Section.ShowFsMap);
                secMenu.Items.Add(new Separator());
            }
            AddItem(MapToolText.SecResetView, resetViewAction ??= ResetView);
            AddItem(MapToolText.SecCopyFigure, copyFigureAction ??= CopyFigure);
            // Copies the coordinate with two decimals in the current culture's number format, e.g.
            // 12.3 and 6.789 become "12.30, 6.79".
            if (wc is {} c2)
                AddItem(MapToolText.SecCopyCoord, () => owner.CopyTextSafe($"{c2.X:0.00}, {c2.Y:0.00}", MapToolText.SecCoordCopied(c2.X, c2.Y)));
        }
        internal void ToggleSectionEdit()
        {
            // Flips the checkbox and then calls the toggle handler itself with a new event args
            // object.
            owner.SectionEdit.IsChecked = owner.SectionEdit.IsChecked != true;
            owner.OnSectionEditToggle(owner.SectionEdit, new RoutedEventArgs());
        }
        internal void ClearPinnedTrial() => owner.Section.ClearPinnedTrialSurface();
        internal void ToggleTrialEnvelope()
        {
            owner.Section.ShowTrialEnvelope = !owner.Section.ShowTrialEnvelope;
            // Keeps the chip toggle in step with the new envelope flag when the chip exists.
            if (owner._secChipTrialEnv is not null)
                owner._secChipTrialEnv.IsChecked = owner.Section.ShowTrialEnvelope;
        }
        internal void ToggleFsMap()
        {
            // Without the toggle button nothing changes; otherwise the button's new state sets
            // ShowFsMap.
            if (owner.FsMapToggle is not null)
            {
                owner.FsMapToggle.IsChecked = owner.FsMapToggle.IsChecked != true;
                owner.Section.ShowFsMap = owner.FsMapToggle.IsChecked == true;
            }
        }
        internal void ResetView() => owner.Section.ResetView();
        /// <summary>
        /// Reuses the report image copy handler, with a button tagged "section" to select the
        /// figure.
        /// </summary>
        internal void CopyFigure() => owner.OnCopyReportImage(new Button { Tag = "section" }, new RoutedEventArgs());
    }
}
