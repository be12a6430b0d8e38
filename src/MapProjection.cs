/*
 * Keeps one current map CRS as static state and converts between it and longitude/latitude by
 * passing a null-terminated UTF-8 code and a coordinate array to Native.CrsTransform. TrySet
 * validates a code through Describe, which parses the JSON from Native.CrsInfo, then stores the
 * metadata and raises Changed. FromTm2 and ToTm2 pass through longitude/latitude, with Tm2 on the
 * fixed side.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;

namespace HydroStudio;

/// <summary>
/// 投影層為嚴格單例：只有「目前 CRS」，不抽象化、不泛型化、不建 factory。
/// 呼叫點拿到的是一個 <see cref="Point"/>，而不是一個要被圖層瞭解的投影物件。
/// 大地測量全在 Rust 端（<see cref="Native"/>）。
/// </summary>
internal static class MapProjection
{
    /// <summary>
    /// TrySet falls back to this code on blank input, and IsTwd97 compares against it; the initial
    /// _codeUtf8 and Label describe the same system and must change with it.
    /// </summary>
    public const string DefaultCode = "EPSG:3826";
    public const string JpAutoCode = "JPRCS_AUTO";

    public static string Code { get; private set; } = DefaultCode;
    public static string Label { get; private set; } = "TWD97 / TM2 zone 121 (EPSG:3826)";
    public static string Unit { get; private set; } = "m";
    public static double UnitM { get; private set; } = 1.0;
    /// <summary>主選單一行字串。</summary>
    public static string DisplayLabel => CrsPickerText.CrsLabel(Label);
    public static double[]? Bounds { get; private set; }
    public static event Action? Changed;
    /// <summary>目前 CRS 是否為 TWD97 TM2。此時 FromTm2/ToTm2 是恆等。</summary>
    public static bool IsTwd97 => string.Equals(Code, DefaultCode, StringComparison.Ordinal);

    /// <summary>切換目前 CRS。code 經 <see cref="Describe"/> 驗證；UTM 自動帶與日本自動系統無法直接作為地圖 CRS，拒絕切換。</summary>
    public static bool TrySet(string? code, out string error)
    {
        error = "";
        var c = string.IsNullOrWhiteSpace(code) ? DefaultCode : code.Trim();
        // A case-insensitive match with the current code returns true without calling Describe or
        // raising Changed, so "epsg:3826" while on the default does nothing.
        if (string.Equals(c, Code, StringComparison.OrdinalIgnoreCase)) return true;
        var info = Describe(c, out error);
        if (info == null) return false;
        // These automatic codes pass Describe but are refused here, so all state stays unchanged.
        if (string.Equals(info.Code, "UTM_AUTO", StringComparison.Ordinal)) { error = CrsPickerText.UtmAutoNotAllowed; return false; }
        if (string.Equals(info.Code, JpAutoCode, StringComparison.Ordinal)) { error = CrsPickerText.JpAutoNeedsProject; return false; }
        Code = info.Code;
        // The code is encoded once per switch, with a trailing NUL, so each transform call reuses
        // the bytes.
        _codeUtf8 = System.Text.Encoding.UTF8.GetBytes(Code + "\0");
        Label = info.Label;
        Unit = info.Unit;
        UnitM = info.UnitM;
        Bounds = info.Bounds;
        // Raised only after every property is updated, so handlers read a consistent CRS.
        Changed?.Invoke();
        return true;
    }

    /// <summary>Rust 驗證 + 元資料（判定「這個 code 真的可用」）。</summary>
    public static CrsInfo? Describe(string code, out string error)
    {
        error = "";
        try
        {
            using var doc = JsonDocument.Parse(Native.CrsInfo(code));
            var r = doc.RootElement;
            if (!r.GetProperty("ok").GetBoolean())
                { error = r.TryGetProperty("error", out var e) ? (e.GetString() ?? CrsPickerText.CodeInvalid) : CrsPickerText.CodeInvalid; return null; }
            // Bounds is kept only when the JSON value is an array, and epsg only when it is a
            // number; otherwise each is null.
            var b = r.TryGetProperty("bounds", out var bd) && bd.ValueKind == JsonValueKind.Array ? bd.EnumerateArray().Select(v => v.GetDouble()).ToArray() : null;
            int? epsg = r.TryGetProperty("epsg", out var ep) && ep.ValueKind == JsonValueKind.Number ? ep.GetInt32() : null;
            // A missing key throws KeyNotFoundException and a value of the wrong kind throws
            // InvalidOperationException; these, bad JSON and a missing native library all become
            // an error message and a null result.
            return new CrsInfo(r.GetProperty("code").GetString() ?? code, r.GetProperty("label").GetString() ?? code,
                r.GetProperty("unit").GetString() ?? "m", r.GetProperty("unit_m").GetDouble(), b, epsg,
                r.GetProperty("datum").GetString() ?? "");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException
                                       or EntryPointNotFoundException or DllNotFoundException)
        { error = CrsPickerText.InfoFailed(ex.Message); return null; }
    }

    public sealed record CrsInfo(string Code, string Label, string Unit, double UnitM, double[]? Bounds, int? Epsg, string Datum);
    static byte[] _codeUtf8 = System.Text.Encoding.UTF8.GetBytes("EPSG:3826\0");

    /// <summary>Rust 正算。</summary>
    public static Point Forward(double lon, double lat)
    {
        var a = new[] { lon, lat };
        // The native call rewrites the array in place, so a[0] and a[1] hold the result; a false
        // return gives a NaN point.
        return Native.CrsTransform(_codeUtf8, inverse: false, a) ? new Point(a[0], a[1]) : new Point(double.NaN, double.NaN);
    }

    /// <summary>Rust 逆算（成功否由 bool 決定，失敗回 NaN）。</summary>
    public static (double lon, double lat) Inverse(double e, double n)
    {
        var a = new[] { e, n };
        return Native.CrsTransform(_codeUtf8, inverse: true, a) ? (a[0], a[1]) : (double.NaN, double.NaN);
    }

    /// <summary>整批 (lon,lat) ↔ (e,n)，就地改寫陣列。回傳是否成功。</summary>
    public static bool ForwardBatch(double[] lonLat) => Native.CrsTransform(_codeUtf8, inverse: false, lonLat);
    public static bool InverseBatch(double[] en) => Native.CrsTransform(_codeUtf8, inverse: true, en);

    public static Point FromTm2(Point p)
    {
        // On TWD97 the point is already TM2; otherwise Tm2 inverts it to lon/lat, and the result
        // is projected into the current CRS.
        if (IsTwd97) return p;
        (double lon, double lat) = Tm2.Inverse(p.X, p.Y);
        return Forward(lon, lat);
    }

    public static Point ToTm2(Point p)
    {
        if (IsTwd97) return p;
        (double lon, double lat) = Inverse(p.X, p.Y);
        return Tm2.Forward(lon, lat);
    }

    /// <summary>主畫面座標狀態列用：目前 CRS → 經緯度（非公尺單位時另附該單位的 E/N）。</summary>
    public static string Readout(double e, double n)
    {
        (double lon, double lat) = Inverse(e, n);
        if (!double.IsFinite(lon) || !double.IsFinite(lat)) return "";
        var dm = string.Create(CultureInfo.InvariantCulture, $"{lat:0.000000}°, {lon:0.000000}°");
        // Extra E/N appear only for non-metre units with a positive UnitM; for example, UnitM
        // 0.3048 and e 3048 show "E 10,000.00".
        return Unit == "m" || !(UnitM > 0) ? dm : dm + string.Create(CultureInfo.InvariantCulture, $"；{Unit} E {e / UnitM:#,0.00}, N {n / UnitM:#,0.00}");
    }
}
