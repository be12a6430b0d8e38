/*
 * Converts a double into a JSON number node whose text is culture-invariant and always carries a
 * decimal point or exponent.
 */
using System;
using System.Globalization;
using System.Text.Json.Nodes;

namespace HydroStudio;

internal static class JsonNum
{
    /// <summary>使用 <b>invariant</b> 数字文本，避免 北/欧 区域小数点 <c>,</c> 进入 JSON。</summary>
    public static JsonNode? Of(double v)
    {
        if (!double.IsFinite(v))
        {
            // NaN and infinities are replaced by 0.
            v = 0;
        }

        string t = v.ToString("R", CultureInfo.InvariantCulture);
        if (!t.Contains('.', StringComparison.Ordinal)
            && !t.Contains('E', StringComparison.Ordinal)
            && !t.Contains('e', StringComparison.Ordinal))
        {
            // A whole value such as 3 becomes "3.0".
            t += ".0";
        }

        return JsonNode.Parse(t);
    }
}
