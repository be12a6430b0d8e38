using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfBrush = System.Windows.Media.Brush;

namespace HydroStudio;

public partial class MainWindow : Window
{
    internal sealed partial record LibTargetRow;

    /// <summary>
    /// One row of the library pick list. <see cref="StateLabel"/> shows the notes when
    /// present, otherwise the normal state text.
    /// </summary>
    internal sealed record LibPickRow(
        int Index,
        string KindLabel,
        string Lib,
        string Item,
        string Target,
        string Approved,
        string Notes,
        bool Flagged)
    {
        public string StateLabel
        {
            get
            {
                // An empty Notes string counts as absent, so the normal state text is shown; a
                // non-empty note always wins over the state.
                if (Notes.Length != 0)
                    return Notes;
                return CustomLibText.StateNormal;
            }
        }
    }

    /// <summary>
    /// A draft-section entry with the original list index, plus a precomputed UI
    /// label.
    /// </summary>
    internal readonly record struct DraftSectionEntry(string Kind, int Index, string Path, string Label);

    /// <summary>
    /// Recovery envelope payload: the original project path, the save time, the
    /// project text and any unmerged operations.
    /// </summary>
    internal sealed record AutosavePayload(
        string? OriginalPath,
        string SavedAtIso,
        string ProjectText,
        string? UnmergedOps = null);

    /// <summary>
    /// One flux result line: name, optional time axis and flow series, and the
    /// optional peak, time of peak and net volume.
    /// </summary>
    internal sealed record FluxRes(
        string Name,
        double[]? TS,
        double[]? Q,
        double? Peak,
        double? TPeakS,
        double? NetVolM3);

    /// <summary>
    /// All flux results from a single case run.
    /// </summary>
    internal sealed record FluxCase(
        string Case,
        System.Collections.Generic.List<FluxRes> Lines);

    /// <summary>
    /// Minimal non-null presentation source for rendering a detached visual.
    /// </summary>
    private sealed class FakePresentationSource : System.Windows.PresentationSource
    {
        /// <summary>
        /// The setter ignores every value, so the root is always the private Border and callers
        /// cannot swap it.
        /// </summary>
        public override Visual? RootVisual { get => _root; set { } }
        public override bool IsDisposed => false;
        /// <summary>
        /// Returning null means there is no composition target, so anything drawn through this
        /// source gets no target-specific transforms.
        /// </summary>
        protected override CompositionTarget? GetCompositionTargetCore() => null;
        /// <summary>
        /// Created once per instance so RootVisual is never null, which is what lets a detached
        /// visual find a source.
        /// </summary>
        private readonly Visual _root = new System.Windows.Controls.Border();
    }

    /// <summary>
    /// One named hidden-test assertion outcome — id, engine, plain-English name, pass/fail,
    /// and the result / blocker detail.
    /// </summary>
    internal sealed record Gen2Wave3AssertionResult(
        string Id,
        string Engine,
        string Name,
        bool Passed,
        string Detail);

    /// <summary>
    /// One parsed network node entry: its index, optional position and optional
    /// invert, rim and depth values.
    /// </summary>
    private sealed partial class ParsedNetNode
    {
        public int Index;
        public Point At;
        /// <summary>
        /// At is a struct and can't be null, so this flag tells a real position apart from the
        /// default (0,0); check it before reading At.
        /// </summary>
        public bool HasAt;
        /// <summary>
        /// Null means the value was not given, as distinct from a real zero.
        /// </summary>
        public double? Invert;
        public double? Rim;
        public double? DepthM;
    }
}
