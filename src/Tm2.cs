/*
 * Converts between longitude/latitude and TWD97 TM2 through Native.CrsTransform with a fixed
 * EPSG:3826 code, independent of MapProjection's current CRS, which lets MapProjection use it as a
 * fixed pivot; failed single-point calls return NaN.
 */
using System.Windows;

namespace HydroStudio;

/// <summary>
/// TWD97 TM2（EPSG:3826）的薄殼，大地測量交由 <see cref="Native"/>。
/// </summary>
internal static class Tm2
{
    static readonly byte[] CodeUtf8 = System.Text.Encoding.UTF8.GetBytes("EPSG:3826\0");

    public static Point Forward(double lon, double lat)
    {
        var a = new[] { lon, lat };
        // Results are read back from the array the native call rewrote.
        return Native.CrsTransform(CodeUtf8, inverse: false, a) ? new Point(a[0], a[1]) : new Point(double.NaN, double.NaN);
    }

    public static (double lon, double lat) Inverse(double e, double n)
    {
        var a = new[] { e, n };
        return Native.CrsTransform(CodeUtf8, inverse: true, a) ? (a[0], a[1]) : (double.NaN, double.NaN);
    }

    /// <summary>整批 (lon,lat) → (e,n)，就地改寫陣列。</summary>
    public static bool ForwardBatch(double[] lonLat) => Native.CrsTransform(CodeUtf8, inverse: false, lonLat);

    /// <summary>整批 (e,n) → (lon,lat)。</summary>
    public static bool InverseBatch(double[] en) => Native.CrsTransform(CodeUtf8, inverse: true, en);
}
