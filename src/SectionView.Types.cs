/*
 * Defines SectionView's nested data shapes for surfaces, slices, supports and force vectors, plus
 * a shared helper that scans one JSON object for boundary-hit signals. FlagFromSource only ever
 * raises the caller's flag and fills an unset warning, so calling it over several sources folds
 * them into one combined result.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    /// <summary>boundary_warning 的共用判定。<c>el</c> 是含 <c>grid_boundary_hit</c> /
    /// <c>boundary_warning</c> / <c>notes</c> 的物件。只會把 <c>hit</c> 改成 true；
    /// <c>warn</c> 僅在仍為 null 時填入第一則警告文字。</summary>
    internal static void FlagFromSource(JsonElement el, ref bool hit, ref string? warn)
    {
        // Non-object input, such as an array or null kind, leaves both refs untouched.
        if (el.ValueKind != JsonValueKind.Object) return;
        if (el.TryGetProperty("grid_boundary_hit", out var gb) && gb.ValueKind == JsonValueKind.True) hit = true;
        // A non-empty warning string counts as a hit by itself, while an empty string is ignored
        // entirely.
        if (el.TryGetProperty("boundary_warning", out var bw2) && bw2.ValueKind == JsonValueKind.String
            && (bw2.GetString() is { Length: > 0 } bwt)) { hit = true; warn ??= bwt; }
        // A note containing any of the four listed phrases sets the hit, but warn keeps earlier
        // text; for example, an existing boundary_warning still wins over a matching note.
        if (el.TryGetProperty("notes", out var nts) && nts.ValueKind == JsonValueKind.Array)
            foreach (var n in nts.EnumerateArray())
                if (n.ValueKind == JsonValueKind.String && n.GetString() is { Length: > 0 } ns
                    && (ns.Contains("搜尋格網邊緣") || ns.Contains("搜尋框邊界") || ns.Contains("擴大圓心搜尋範圍") || ns.Contains("擴大搜尋範圍")))
                { hit = true; warn ??= ns; }
    }

    /// <summary>
    /// Kind, Method and Pts start as empty values, so readers see non-null defaults until the
    /// fields are assigned.
    /// </summary>
    sealed class Surf
    {
        public double Fs;
        public bool Acceptable;
        public bool Governing;
        public Point? Center;
        public string Kind = "";
        public string Method = "";
        public Point[] Pts = System.Array.Empty<Point>();
    }

    sealed record Slice(double XL, double XR, double ZBase, double ZTop, double Alpha,
        double W, double U, double N, double S, double Strength, string Soil,
        double? EL, double? ER, double? XLeft, double? XRight, double Support);

    sealed record SupportDef(string Name, string Kind, Point Head, Point End, double Bond);
    sealed record SupportAct(string Name, bool Crossed, Point At, double Force,
        string Mode, string Governing, double Ts, double Tn);
    internal sealed partial record ForceVec(string Name, Point From, Point To, double Value, Color Color);

}
