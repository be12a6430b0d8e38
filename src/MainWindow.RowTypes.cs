/*
 * Declares nested types that MainWindow uses for tool input rows, placeholder marks, undo
 * snapshots, edit batching, and the signoff, review-comment and snapshot panels. Signoff and
 * review rows hold raw engine strings and derive their labels, status text and brushes through
 * computed properties. EditBatch saves and restores the window's shared batch key and label, so
 * nested batches join the outermost one.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using HydroStudio.Contracts;
using Microsoft.Win32;
namespace HydroStudio;

public partial class MainWindow : Window
{
    private sealed partial record ToolDef;

    /// <summary>
    /// Ties one tool field to its row controls; the init-only members fix the controls at
    /// construction, while the settable ones carry values and notice text that can change
    /// afterwards.
    /// </summary>
    private sealed class ToolInputEntry
    {
        public required ToolField Field { get; init; }
        public required FrameworkElement Row { get; init; }
        public required Control Input { get; init; }
        public required TextBlock UnitBlock { get; init; }
        public required string RawUnit { get; init; }
        public double? NativeValue { get; set; }
        public string? NativeShownText { get; set; }
        public double? HeuristicEntityValue { get; set; }
        public string LastCommittedFormatted { get; set; } = "";
        public required Border ConvBox { get; init; }
        public required TextBlock ConvText { get; init; }
        public string LastConversionNotice { get; set; } = "";
        public required Border WarnBox { get; init; }
        public required TextBlock WarnText { get; init; }
    }

    private readonly record struct PlaceholderMark(string Path, string Value, string Reason);

    private sealed record EditSnapshot(string Text, string Ops, Dictionary<string, ParamItem.ParamState> Params, string Label);

    // Groups edits (typed table cells, the per-junction list) so each group undoes as one step.
    private sealed class EditBatch : IDisposable
    {
        private readonly MainWindow _w; private readonly string? _key, _label;
        /// <summary>
        /// Captures the current key and label first; only when no batch is open does it create a
        /// key of "batch:" plus 32 hex digits and adopt this label, so an inner batch keeps the
        /// outer key and label.
        /// </summary>
        public EditBatch(MainWindow w, string label)
        { _w = w; _key = w._batchKey; _label = w._batchLabel; if (w._batchKey == null) { w._batchKey = "batch:" + Guid.NewGuid().ToString("N"); w._batchLabel = label; } }
        /// <summary>
        /// Restores the captured values, so disposing an inner batch leaves the outer one open,
        /// while disposing the outermost puts the key back to null.
        /// </summary>
        public void Dispose() { _w._batchKey = _key; _w._batchLabel = _label; }
    }

    // One row of the signoff panel: field → value → state. Status text mirrors the engine's StatusText.
    internal sealed record SignoffRow(string Path, string Value, string State, string Basis, string By, string At, bool Locked)
    {
        /// <summary>
        /// Stale covers both changed-after-confirm and changed-after-lock, since Locked is not
        /// checked here.
        /// </summary>
        public bool Pending => State is "unconfirmed" or "stale";
        /// <summary>
        /// State strings not listed here are shown as they are.
        /// </summary>
        public string StateLabel => State switch
        {
            "unconfirmed" => SignoffText.StateUnconfirmed,
            "stale" => Locked ? SignoffText.StateChangedAfterLock : SignoffText.StateChangedAfterConfirm,
            "confirmed" => SignoffText.StateConfirmed,
            "locked" => SignoffText.StateLocked,
            _ => State,
        };
        public IReadOnlyList<string> Failed { get; init; } = Array.Empty<string>();   // failed/error gate rules
        public string Origin { get; init; } = "";                                     // engine conversion inversion
        public string Warning { get; init; } = "";                                     // from-evidence wording check
        /// <summary>
        /// For example, a stale, locked row with two failed rules, an empty Origin and an empty
        /// Warning gives StateWithFailed(changed-after-lock label, 2) with no suffixes.
        /// </summary>
        public string StatusText => (Failed.Count == 0 ? StateLabel : SignoffText.StateWithFailed(StateLabel, Failed.Count))
            + (Origin.Length > 0 ? SignoffText.FromOrigin(Origin) : "")
            + (Warning.Length > 0 ? QualityText.Separator + "⚠ " + Warning : "");
        // How the cell tints (mirrors the web UI): failed = crimson, stale = orange (red if locked),
        // unconfirmed = amber, locked = blue, confirmed = green. A warning takes a yellow outline instead.
        public Brush Stroke => Warning.Length > 0 ? MainWindow.SignoffYellow : Brushes.White;
        /// <summary>
        /// Failed rules outrank every state, so a confirmed row with one failed rule still fills
        /// crimson; unlisted states fill gray.
        /// </summary>
        public Brush Fill => Failed.Count > 0 ? MainWindow.SignoffCrimson
            : State switch
            {
                "unconfirmed" => MainWindow.SignoffAmber,
                "stale" => Locked ? MainWindow.SignoffRed : MainWindow.SignoffOrange,
                "confirmed" => MainWindow.SignoffGreen,
                "locked" => MainWindow.SignoffBlue,
                _ => Brushes.Gray,
            };
    }

    // One review comment row (mirrors Web/ui.js renderQc).
    internal sealed record QcRow(string Id, string Target, string Author, string Role, string Text, string Reply, string Status)
    {
        public string RoleLabel => Role switch
        {
            "designer" => SignoffText.RoleDesigner,
            "checker" => SignoffText.RoleChecker,
            "approver" => SignoffText.RoleApprover,
            _ => Role,
        };
        /// <summary>
        /// Any status other than closed or replied, including an empty one, reads as awaiting.
        /// </summary>
        public string StatusLabel => Status switch
        {
            "closed" => SignoffText.QcClosed,
            "replied" => SignoffText.QcReplied,
            _ => SignoffText.QcAwaiting,
        };
        public string AuthorLabel => SignoffText.AuthorWithRole(Author, RoleLabel);
    }

    // One snapshot in the tree (mirrors the engine's SnapshotView).
    internal sealed partial record SnapshotRow;

}
