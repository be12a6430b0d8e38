using System.IO;
using System.Linq;
using System.Windows;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// Offers the newest scratchpad draft left behind by a session that ended without closing its
    /// scratchpad: Yes reopens it as the active scratchpad, No deletes its folder.
    /// </summary>
    internal void OfferOrphanScratchpadRecovery()
    {
        if (!ShouldAskUser || IsUnattendedTestMode) return;
        _pendingOrphanScratchpad = ScratchpadManager.FindOrphanedSessions(_activeScratchpad?.PadDirectory).FirstOrDefault();
        if (_pendingOrphanScratchpad is not { } orphan) return;
        if (UiMessageBox.Show(this, AutosaveText.OrphanScratchpadFound(orphan.Title, orphan.UpdatedAtIso), Title,
                              MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            ScratchpadManager.DeleteSessionDirectory(orphan.PadDirectory);
            _pendingOrphanScratchpad = null;
            return;
        }
        _pendingOrphanScratchpad = null;
        EnterScratchpadSession(orphan, 2, autoRun: false);
        SetStatus(AutosaveText.OrphanRestored(orphan.Title), Theme.Success);
    }
}
