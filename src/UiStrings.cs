using System.Globalization;

namespace HydroStudio;

/// <summary>Small text helpers for the window's self-tests.</summary>
internal static class UiStrings
{
    /// <summary>A number text normalised to at most four decimals ("0.20" → "0.2"); non-numbers stay as they are.</summary>
    internal static string N4(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v.ToString("0.####", CultureInfo.InvariantCulture) : s;
}
