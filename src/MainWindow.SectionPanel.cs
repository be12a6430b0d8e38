using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

public partial class MainWindow
{
    private sealed partial class nh
    {
        /// <summary>
        /// Checkable only when a check state is given; a null state leaves a plain command item.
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
            // The menu is rebuilt from scratch on every opening, so it always reflects the latest
            // right-click hit and the current toggles.
            secMenu.Items.Clear();
            var wc = fhs.Section.LastRightClickWorld;
            var sp = fhs.Section.LastRightClickScreen;
            // Without a world coordinate there is no coordinate header, and no copy-coordinate
            // item at the end.
            if (wc is {} c)
            {
                secMenu.Items.Add(new MenuItem { Header = MapToolText.SecCoordHeader(c.X, c.Y), IsEnabled = false });
                secMenu.Items.Add(new Separator());
            }
            string? secElem = fhs.SectionElementPath();
            // Support actions are offered only for slope elements, and only when the click
            // actually hit a support.
            if (fhs.Section.HitSupportAt(sp) is { } sidx && secElem is not null && secElem.StartsWith("swc.slopes.", StringComparison.Ordinal))
            {
                string supPrefix = $"{secElem}.model.supports.{sidx}";
                var supEl = fhs._allParams.FirstOrDefault(p => p.Path == supPrefix);
                // The fallback label is one-based, while sidx and the table index stay zero-based.
                string supLabel = fhs.ElementLabel(supPrefix, MapToolText.SupportFallback(sidx + 1));
                AddItem(MapToolText.SecEditSupport(supLabel), () =>
                {
                    if (fhs.InspectorToggle is { IsChecked: not true })
                        fhs.InspectorToggle.IsChecked = true;
                    fhs.SelectPrefix(supPrefix, supLabel, null, "剖面選取");
                });
                AddItem(MapToolText.SecOpenSupportTable, () => fhs.OpenElementTable($"{secElem}.model.supports", new[] { sidx }));
                // Copy and delete need a matching parameter item, so they are left out when the
                // support path has no exact entry.
                if (supEl is not null)
                {
                    AddItem(MapToolText.SecCopy(supLabel), () => fhs.OnItemAction(supEl, "copy"));
                    AddItem(MapToolText.SecDelete(supLabel), () => fhs.OnItemAction(supEl, "delete"));
                }
                secMenu.Items.Add(new Separator());
            }
            // An element qualifies if its own path or any child path (prefix plus ".") exists, so
            // "a.b" does not match "a.bc".
            if (!string.IsNullOrEmpty(secElem) && fhs._allParams.Any(p => p.Path == secElem || p.Path.StartsWith(secElem + ".", StringComparison.Ordinal)))
            {
                string elemLabel = fhs.ElementLabel(secElem, fhs.SlopeBox.SelectedItem as string ?? secElem);
                AddItem(MapToolText.SecEditElement(elemLabel), () =>
                {
                    if (fhs.InspectorToggle is { IsChecked: not true })
                        fhs.InspectorToggle.IsChecked = true;
                    fhs.SelectPrefix(secElem, elemLabel, null, "剖面選取");
                });
                var mainEl = fhs._allParams.FirstOrDefault(p => p.Path == secElem && p.CanCopy);
                if (mainEl is not null)
                    AddItem(MapToolText.SecCopyElement(mainEl.Label), () => fhs.OnItemAction(mainEl, "copy"));
                if (fhs.SectionEdit is not null)
                    AddItem(MapToolText.SecEditGeometry, fht ??= ToggleSectionEdit, true, fhs.SectionEdit.IsChecked == true);
                secMenu.Items.Add(new Separator());
            }
            if (fhs.Section.IsSlopeAnalysisMode && fhs.Section.HasTrialGrid)
            {
                AddItem(MapToolText.SecPinTrial, () => fhs.Section.TryPinNearestTrialAt(sp));
                // Unpinning is shown but disabled when nothing is pinned.
                AddItem(MapToolText.SecUnpinTrial, fhu ??= ClearPinnedTrial, fhs.Section.HasPinnedTrialSurface);
                AddItem(MapToolText.SecShowEnvelope, fhv ??= ToggleTrialEnvelope,
                    true, fhs.Section.ShowTrialEnvelope);
                AddItem(MapToolText.SecShowFsMap, fhw ??= ToggleFsMap,
                    true, fhs.Section.ShowFsMap);
                secMenu.Items.Add(new Separator());
            }
            AddItem(MapToolText.SecResetView, fhx ??= ResetView);
            AddItem(MapToolText.SecCopyFigure, fhy ??= CopyFigure);
            if (wc is {} c2)
                AddItem(MapToolText.SecCopyCoord, () => fhs.CopyTextSafe($"{c2.X:0.00}, {c2.Y:0.00}", MapToolText.SecCoordCopied(c2.X, c2.Y)));
        }
        internal void ToggleSectionEdit()
        {
            // Flips the toggle first, then runs the same handler the toggle's own click uses, so
            // both paths behave alike.
            fhs.SectionEdit.IsChecked = fhs.SectionEdit.IsChecked != true;
            fhs.OnSectionEditToggle(fhs.SectionEdit, new RoutedEventArgs());
        }
        internal void ClearPinnedTrial() => fhs.Section.ClearPinnedTrialSurface();
        internal void ToggleTrialEnvelope()
        {
            fhs.Section.ShowTrialEnvelope = !fhs.Section.ShowTrialEnvelope;
            // Keeps the chip in step with the section's flag, since this toggle can come from the
            // menu instead of the chip.
            if (fhs._secChipTrialEnv is not null)
                fhs._secChipTrialEnv.IsChecked = fhs.Section.ShowTrialEnvelope;
        }
        internal void ToggleFsMap()
        {
            // The FS map flag follows the toggle button; with no button, the menu item does
            // nothing.
            if (fhs.FsMapToggle is not null)
            {
                fhs.FsMapToggle.IsChecked = fhs.FsMapToggle.IsChecked != true;
                fhs.Section.ShowFsMap = fhs.FsMapToggle.IsChecked == true;
            }
        }
        internal void ResetView() => fhs.Section.ResetView();
        /// <summary>
        /// The Tag "section" tells the shared report-image handler which figure to copy.
        /// </summary>
        internal void CopyFigure() => fhs.OnCopyReportImage(new Button { Tag = "section" }, new RoutedEventArgs());
    }
}
