/*
 * Small helper objects hold captured values in fields and expose the lambdas and event handlers
 * that the main window passes to LINQ queries, JSON lookups and WPF events. Each one is filled by
 * setting its public fields before any method is called, and the fields marked null! must be
 * assigned first. Several read the window's own state through an owner field, such as the
 * parameter list, the current head step or the slope-filter flags, so they see changes made after
 * they were built. The JSON-based ones find an array entry by the position of an id in a parallel
 * id list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using HydroStudio.Runner;

namespace HydroStudio;

public partial class MainWindow : Window
{
    private sealed class ParamPathMatch { public string spPath = null!;
        /// <summary>
        /// Matches a parameter at the path itself or anywhere beneath it. The added dot keeps
        /// "swc.slopes.1" from matching "swc.slopes.10" while still matching "swc.slopes.1.model".
        /// </summary>
        internal bool Matches(ParamItem p) => p.Path == spPath || p.Path.StartsWith(spPath + ".", StringComparison.Ordinal); }

    private sealed class LayerMatch
    {
        public string[] parts = null!;
        /// <summary>
        /// Layer must equal parts[0], and the group is compared only when a second part exists:
        /// {"L1"} matches every group of layer L1, while {"L1","G2"} matches only that group. parts
        /// needs at least one entry.
        /// </summary>
        internal bool Matches((string Layer, string Group, JsonElement Coord, JsonElement Dim, int Idx) c) =>
            c.Layer == parts[0] && (parts.Length < 2 || c.Group == parts[1]);
    }
    private sealed class TimeAxis
    {
        public double dt;
        /// <summary>
        /// Builds n evenly spaced times starting at zero, e.g. dt 0.5 and n 4 give 0, 0.5, 1, 1.5.
        /// An n of zero gives an empty array, and a negative n makes Enumerable.Range throw.
        /// </summary>
        internal double[] Steps(int n) => Enumerable.Range(0, n).Select(k => k * dt).ToArray();
    }

    /// <summary>
    /// Holds the slope-filter section's controls and routes their events to the window, which keeps
    /// the pinned, collapsed and threshold state.
    /// </summary>
    private sealed class SlopeFilterPanel
    {
        public MainWindow owner = null!; public Grid rowDepth = null!, rowVol = null!; public DockPanel headDock = null!;
        public ToggleButton collapseBtn = null!; public TextBlock titleTxt = null!, lblD = null!, lblV = null!;

        internal void OnSwccPinToggled(object a, RoutedEventArgs b)
        {
            // Reads the pin state from the window's button rather than the sender, then resyncs
            // the engineering widgets, passing null as the context.
            owner._swccManualPinned = owner._toggleSwccPinBtn.IsChecked == true;
            owner.SyncEngineeringWidgetsWithContext(null);
        }
        internal void OnMinDepthCommit(object a, RoutedEventArgs b) => owner.CommitMinDepthTextBox();
        /// <summary>
        /// Enter commits the typed value and is marked handled so it goes no further; other keys
        /// pass through untouched.
        /// </summary>
        internal void OnMinDepthKeyDown(object a, KeyEventArgs e) { if (e.Key == Key.Enter) { owner.CommitMinDepthTextBox(); e.Handled = true; } }
        internal void OnMinVolumeCommit(object a, RoutedEventArgs b) => owner.CommitMinVolumeTextBox();
        internal void OnMinVolumeKeyDown(object a, KeyEventArgs e) { if (e.Key == Key.Enter) { owner.CommitMinVolumeTextBox(); e.Handled = true; } }

        internal void ApplyCollapsed()
        {
            // Collapsing hides both threshold rows and drops the header's bottom margin from 5 to
            // 0; the arrow glyph and the button's checked state mirror the same flag.
            var vis = owner._slopeFilterCollapsed ? Visibility.Collapsed : Visibility.Visible;
            rowDepth.Visibility = vis;
            rowVol.Visibility = vis;
            headDock.Margin = new Thickness(0, 0, 0, owner._slopeFilterCollapsed ? 0 : 5);
            collapseBtn.Content = owner._slopeFilterCollapsed ? "▸" : "▾";
            collapseBtn.IsChecked = !owner._slopeFilterCollapsed;
        }
        internal void OnCollapseToggled(object a, RoutedEventArgs b)
        {
            // Checked means expanded, so the stored flag is the inverse of the button state.
            owner._slopeFilterCollapsed = collapseBtn.IsChecked != true;
            ApplyCollapsed();
            // The choice is saved only in normal runs; when a snapshot, self-test or UX-test
            // directory is set, it stays in memory.
            if (owner._snapshotDir == null && owner._selftestDir == null && owner._uxTestDir == null)
                SaveSetting("slope_filter_collapsed", owner._slopeFilterCollapsed ? "1" : "0");
        }
        internal void ApplyTexts()
        {
            // The pin button and the sliders may not exist yet, so each is null-checked, while the
            // panel's own controls are expected to be assigned. The collapse tooltip also becomes
            // the control's automation name.
            if (owner._toggleSwccPinBtn is not null) { owner._toggleSwccPinBtn.Content = ParamOpsText.SwccToggle; owner._toggleSwccPinBtn.ToolTip = ParamOpsText.SwccToggleTip; }
            collapseBtn.ToolTip = ParamOpsText.SlopeFilterCollapseTip;
            System.Windows.Automation.AutomationProperties.SetName(collapseBtn, ParamOpsText.SlopeFilterCollapseTip);
            titleTxt.Text = ParamOpsText.SlopeFilterTitle; lblD.Text = ParamOpsText.MinDepthLabel; lblV.Text = ParamOpsText.MinVolumeLabel;
            if (owner._minDepthSlider is not null) owner._minDepthSlider.ToolTip = ParamOpsText.MinDepthTip;
            if (owner._minVolumeSlider is not null) owner._minVolumeSlider.ToolTip = ParamOpsText.MinVolumeTip;
        }
    }

    private sealed class SoilLayerLookup
    {
        public MainWindow owner = null!;
        public string femLayerPrefix = null!, baseSlope = null!;
        public double thR, thS, alpha, vgN;

        internal bool IsInLayer(ParamItem p) => p.Path.StartsWith(femLayerPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Prefers the exact path under the FEM layer prefix. Failing that, it takes the first
        /// parameter under the base slope whose path ends with the same suffix. It returns null
        /// when neither exists.
        /// </summary>
        internal ParamItem? FindParam(string suffix) =>
            owner._allParams.FirstOrDefault(p => p.Path == femLayerPrefix + "." + suffix)
            ?? owner._allParams.FirstOrDefault(p => p.Path.StartsWith(baseSlope + ".", StringComparison.Ordinal) && p.Path.EndsWith("." + suffix, StringComparison.Ordinal));

        internal bool IsBaseTexture(ParamItem p) => p.Path.StartsWith(baseSlope + ".", StringComparison.Ordinal) && p.Path.EndsWith(".infiltration.texture", StringComparison.Ordinal);

        /// <summary>
        /// A texture matches only when ThetaR and ThetaS are within 0.001 of thR and thS, and
        /// AlphaPerM and VgN are within 0.01 of alpha and vgN.
        /// </summary>
        internal bool MatchesTexture(UsdaSoilTexture t) => Math.Abs(t.ThetaR - thR) < 0.001 && Math.Abs(t.ThetaS - thS) < 0.001 && Math.Abs(t.AlphaPerM - alpha) < 0.01 && Math.Abs(t.VgN - vgN) < 0.01;
    }

    private sealed class SectionShapeScope
    {
        public JsonObject s = null!;
        public double invert;
        /// <summary>
        /// Returns the key's value as a double, or 0 when the key is absent, null or not a numeric
        /// value.
        /// </summary>
        internal double Num(string k) => s[k] is JsonValue v && v.TryGetValue<double>(out var x) ? x : 0d;
    }
    private sealed class CircleSection
    {
        public double d;
        public SectionShapeScope shape = null!;
        /// <summary>
        /// Traces the circle's outline by angle t: t = 0 is the bottom point (0, invert) and t = π
        /// is the top (0, invert + d). For example, d 2 and t π/2 give (1, invert + 1).
        /// </summary>
        internal double X(double t) => d / 2 * Math.Sin(t);
        internal double Y(double t) => shape.invert + d / 2 - d / 2 * Math.Cos(t);
    }
    private sealed class NetworkNodes
    {
        public MainWindow owner = null!;
        public JsonElement net0;
        public List<string> nodeIds = null!;
        public Func<string, JsonElement> nodeOf = null!;
        /// <summary>
        /// Finds a node by the position of its id in nodeIds, so the id must be present in that
        /// list.
        /// </summary>
        internal JsonElement NodeOf(string id) => net0.GetProperty("nodes")[nodeIds.IndexOf(id)];
        /// <summary>
        /// Goes through the nodeOf delegate rather than NodeOf and reads the rim of the node named
        /// by the tuple's second item; the first item is ignored.
        /// </summary>
        internal double RimOf((double, string) n) => nodeOf(n.Item2).GetProperty("rim").GetDouble();
    }
    private sealed class HeadIndex
    {
        public List<string> ids0 = null!;
        public JsonElement heads0;
        internal int IndexOf((double, string) n) => ids0.IndexOf(n.Item2);
        /// <summary>
        /// Guards an index from IndexOf: -1 or any index past the end of the heads array gives
        /// false.
        /// </summary>
        internal bool HasHead(int idx) => idx >= 0 && idx < heads0.GetArrayLength();
    }
    private sealed class ProfileHeads
    {
        public List<string> ids = null!;
        public JsonElement net, heads;
        public NetworkNodes nodes = null!;
        internal double MaxHead((double, string) n)
        {
            int i = ids.IndexOf(n.Item2);
            // An unknown id gives NaN rather than throwing.
            if (i < 0) return double.NaN;
            return net.GetProperty("nodes")[i].GetProperty("max_head").GetDouble();
        }
        internal bool ReachesRim((double, string) n)
        {
            int i = ids.IndexOf(n.Item2);
            if (i >= 0)
            {
                var node = net.GetProperty("nodes")[i];
                // The node counts as full when its peak head is above the rim or within 1e-6 below
                // it.
                return node.GetProperty("max_head").GetDouble() >= node.GetProperty("rim").GetDouble() - 1e-6;
            }
            return false;
        }
        internal bool ReachesRimAtStep((double, string) n)
        {
            int i = ids.IndexOf(n.Item2);
            // Checks the head at the window's current step _hglStep, with a looser 1e-5 tolerance.
            // A node or step outside the arrays gives false, and nodes must be assigned to reach
            // the owner.
            if (i >= 0 && i < heads.GetArrayLength() && nodes.owner._hglStep < heads[i].GetArrayLength())
                return heads[i][nodes.owner._hglStep].GetDouble() >= net.GetProperty("nodes")[i].GetProperty("rim").GetDouble() - 1e-5;
            return false;
        }
    }
    private sealed class IdMatch
    {
        public string id = null!;
        /// <summary>
        /// A missing id yields null and so never equals a non-null id.
        /// </summary>
        internal bool Matches(JsonObject s) => s["id"]?.GetValue<string>() == id;
    }
    private sealed class ProfileRowMatch
    {
        public string id = null!;
        public int k;
        internal bool Matches(JsonObject s) => s["id"]?.GetValue<string>() == id;
        /// <summary>
        /// Reads the wsel value of row k in the profile's rows, so k must be within the row count.
        /// </summary>
        internal double Wsel(JsonElement r) => r.GetProperty("profile").GetProperty("rows")[k].GetProperty("wsel").GetDouble();
    }
    private sealed class PreparedExport
    {
        public Native.PreparedRun prepared = null!;
        public string dir = null!;
        internal string Export() => prepared.Export(dir);
    }
}
