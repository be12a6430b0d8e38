/*
 * Small handler objects serve the results context menu and its language, zoom and unit choices.
 * ResultsContextMenu adds items to the menu or to its QA submenu. Each choice object keeps the
 * picked value and forwards it through the menu's owner, passing true as the second argument.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using HydroStudio.Runner;

namespace HydroStudio;

public partial class MainWindow
{
    sealed class ResultsContextMenu
    {
        public ContextMenu cm = null!; public MainWindow owner = null!; public MenuItem? qaMenu;

        internal void AddItem(string header, RoutedEventHandler handler, bool enabled = true, string? gesture = null)
        {
            // A null gesture becomes empty text, so no shortcut is shown.
            var mi = new MenuItem { Header = header, IsEnabled = enabled, InputGestureText = gesture ?? "" };
            mi.Click += handler;
            cm.Items.Add(mi);
        }
        internal void AddSubItem(string header, RoutedEventHandler handler, bool enabled = true)
        {
            var mi = new MenuItem { Header = header, IsEnabled = enabled };
            mi.Click += handler;
            // Sub-items go under qaMenu, which must be assigned before this is called.
            qaMenu!.Items.Add(mi);
        }

        internal void OnCompareChanges(object a, RoutedEventArgs b) => owner.OpenChangeCompareDialog();

        internal void OnRaftPumpWizard(object a, RoutedEventArgs b) => owner.OpenRaftPumpWizard();
    }
    sealed class LanguageChoice
    {
        public string c = null!;
        public ResultsContextMenu menu = null!;

        /// <summary>
        /// The choice forwards through menu.owner, so menu must be set as well as the value.
        /// </summary>
        internal void OnSelect(object a, RoutedEventArgs b) => menu.owner.SetUiLanguage(c, true);
    }
    sealed class ZoomChoice
    {
        public double scale;
        public ResultsContextMenu menu = null!;

        internal void OnSelect(object a, RoutedEventArgs b) => menu.owner.SetUiZoom(scale, true);
    }

    sealed class UnitChoice
    {
        public string c = null!;
        public ResultsContextMenu menu = null!;
        internal void OnSelect(object a, RoutedEventArgs b) => menu.owner.SetDisplayUnitSystem(c, true);
    }
}
