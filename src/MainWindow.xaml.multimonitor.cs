/*
 * Fixes the page indexes used by the float menu items and copies the model tree mini-button tips
 * into application resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

public partial class MainWindow
{
    private const int PageReport = 7;
    private const int PageSection = 3;
    private const int PageScene = 4;

    /// <summary>
    /// Does nothing without a running application, and overwrites all five tip resources on each
    /// call.
    /// </summary>
    internal static void RefreshModelTreeTipResources()
    {
        if (Application.Current == null) return;
        foreach (var action in new[] { "focus", "add", "table", "copy", "delete" })
            Application.Current.Resources[ModelTreeTipKey(action)] = ModelTreeMiniButtonTip(action);
    }
}
