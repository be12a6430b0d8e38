using System;

namespace HydroStudio;

/// <summary>Path strings as users paste them: quoted, or wrapped in the Win32 long-path prefix.</summary>
internal static class DittoStylePath
{
    /// <summary>Drops surrounding quotes and a leading \\?\ (or \\?\UNC\) prefix; other text is returned as is.</summary>
    internal static string StripWrapDirective(string path)
    {
        var s = path.Trim();
        if (s.Length >= 2 && (s[0] == '"' && s[^1] == '"' || s[0] == '\'' && s[^1] == '\''))
            s = s[1..^1];
        if (s.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + s[8..];
        if (s.StartsWith(@"\\?\", StringComparison.Ordinal)) return s[4..];
        return s;
    }
}
