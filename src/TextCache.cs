using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// Memoizes FormattedText objects for repeated text draws. Creating a
/// FormattedText lays out the string. A diagram redraws the same labels
/// many times, so reusing the cached objects replaces that layout pass
/// with a dictionary probe.
///
/// Built once per visual/host. The typefaces are fixed at construction,
/// so a different font family needs a fresh instance. The cache is not
/// trimmed for memory, only guarded against runaway growth.
/// </summary>
internal sealed class TextCache
{
    private readonly Typeface _normal;
    private readonly Typeface _bold;
    private readonly Dictionary<(string S, double Size, Color C, bool Bold), FormattedText> _map = new();
    /// <summary>
    /// A real PixelsPerDip is never -1, so the first Get always takes the clear branch and records
    /// the scale.
    /// </summary>
    private double _dip = -1;

    /// <summary>
    /// Hits and Misses count only solid-colour-brush requests.
    /// </summary>
    internal int Hits { get; private set; }
    internal int Misses { get; private set; }
    internal int Count => _map.Count;

    public TextCache(string family, FontWeight bold)
    {
        var fam = new FontFamily(family);
        _normal = new Typeface(fam, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        _bold = new Typeface(fam, FontStyles.Normal, bold, FontStretches.Normal);
    }

    /// <summary>
    /// A FormattedText for the given label. Text drawn with a solid colour
    /// brush is cached by text, size, colour and weight; any other brush
    /// yields a fresh, uncached object.
    /// </summary>
    public FormattedText Get(Visual v, string s, double size, Brush b, bool bold)
    {
        // Cached text is laid out for one PixelsPerDip; a change
        // invalidates every entry.
        double dip = VisualTreeHelper.GetDpi(v).PixelsPerDip;
        if (dip != _dip) { _map.Clear(); _dip = dip; }

        if (b is SolidColorBrush scb)
        {
            // The key holds the brush's colour rather than the brush, so different brushes of the
            // same colour share one entry and get the first one's frozen copy.
            var key = (s, size, scb.Color, bold);
            if (_map.TryGetValue(key, out var ft)) { Hits++; return ft; }
            Misses++;
            // Past 4000 entries everything is dropped rather than evicted singly, so the count
            // never exceeds 4001 and hits restart from zero.
            if (_map.Count > 4000) _map.Clear(); // runaway only
            ft = new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, bold ? _bold : _normal, size,
                scb.IsFrozen ? scb : Freeze(scb), dip);
            _map[key] = ft;
            return ft;
        }
        // Brushes other than a solid colour are not keyed, so each call lays the text out again
        // and leaves Hits and Misses unchanged.
        var made = new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, bold ? _bold : _normal, size, b, dip);
        return made;
    }

    private static Brush Freeze(SolidColorBrush b)
    {
        // A frozen copy keeps the cached text object immune to the
        // caller's mutable brush.
        var f = new SolidColorBrush(b.Color);
        f.Freeze();
        return f;
    }
}
