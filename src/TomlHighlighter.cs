using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>TOML 单行着色工具：供 <see cref="TomlSyntaxBackdrop"/> 复用。
/// 仅用于只读编辑器（TOML 预览框），故不需要光标定位/重着色边界等高级 API。</summary>
internal static class TomlHighlighter
{
    /// <summary>把一行 TOML 切成着色区段。</summary>
    public static List<SpanToken> TokenizeLine(string line)
    {
        var tokens = new List<SpanToken>();
        if (string.IsNullOrEmpty(line)) return tokens;

        int length = line.Length;
        int commentStart = FindCommentStart(line);
        int contentEnd = commentStart >= 0 ? commentStart : length;

        int i = 0;
        while (i < contentEnd && char.IsWhiteSpace(line[i])) i++;

        if (i < contentEnd && line[i] == '[')
        {
            // Search backwards from just before any comment, so a "]" inside a trailing comment is
            // never taken as the header's end.
            int end = line.LastIndexOf(']', contentEnd - 1, contentEnd - i);
            if (end > i) tokens.Add(new SpanToken(i, end - i + 1, TomlTokenKind.Section));
        }
        else if (i < contentEnd)
        {
            // An "=" inside a quoted string or an inline table/array does not split key from
            // value; only the first top-level one does.
            int eq = FindTopLevelEquals(line, i, contentEnd);
            // eq == i means the line starts with "=", and -1 means there is none; both cases fall
            // through and colour the whole line as a value.
            if (eq > i)
            {
                int keyEnd = eq;
                while (keyEnd > i && char.IsWhiteSpace(line[keyEnd - 1])) keyEnd--;
                tokens.Add(new SpanToken(i, keyEnd - i, TomlTokenKind.Key));
                TokenizeValueRegion(line, eq + 1, contentEnd, tokens);
            }
            else
            {
                TokenizeValueRegion(line, i, contentEnd, tokens);
            }
        }

        // The comment token is added last, so tokens stay in ascending start order across the
        // line.
        if (commentStart >= 0)
            tokens.Add(new SpanToken(commentStart, length - commentStart, TomlTokenKind.Comment));

        return tokens;
    }

    private static int FindCommentStart(string s)
    {
        bool inDouble = false, inSingle = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Skip the escaped character, so \" inside a basic string does not close it. Literal
            // single-quoted strings have no escapes.
            if (c == '\\' && inDouble) { i++; continue; }
            if (c == '"' && !inSingle) { inDouble = !inDouble; continue; }
            if (c == '\'' && !inDouble) { inSingle = !inSingle; continue; }
            if (c == '#' && !inDouble && !inSingle) return i;
        }
        return -1;
    }

    private static int FindTopLevelEquals(string s, int start, int end)
    {
        bool inDouble = false, inSingle = false;
        int bracketDepth = 0;
        for (int i = start; i < end; i++)
        {
            char c = s[i];
            if (c == '\\' && inDouble) { i++; continue; }
            if (c == '"' && !inSingle) { inDouble = !inDouble; continue; }
            if (c == '\'' && !inDouble) { inSingle = !inSingle; continue; }
            if (inDouble || inSingle) continue;
            if (c == '[' || c == '{') { bracketDepth++; continue; }
            // Clamped at zero so a stray closing bracket cannot make the depth negative and hide a
            // later "=".
            if (c == ']' || c == '}') { bracketDepth = Math.Max(0, bracketDepth - 1); continue; }
            if (c == '=' && bracketDepth == 0) return i;
        }
        return -1;
    }

    private static void TokenizeValueRegion(string s, int start, int end, List<SpanToken> outTokens)
    {
        int i = start;
        while (i < end)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c) || c == ',' || c == '[' || c == ']' || c == '{' || c == '}')
            { i++; continue; }

            if (c == '"' || c == '\'')
            {
                char quote = c;
                int j = i + 1;
                while (j < end)
                {
                    // A trailing backslash can push j past end; the Min below keeps the token
                    // length within the region.
                    if (quote == '"' && s[j] == '\\') { j += 2; continue; }
                    if (s[j] == quote) { j++; break; }
                    j++;
                }
                // An unterminated string runs to the end of the region, for example to the start
                // of a trailing comment.
                outTokens.Add(new SpanToken(i, Math.Min(j, end) - i, TomlTokenKind.String));
                i = j;
                continue;
            }

            if (c == '=') { i++; continue; }

            int wordStart = i;
            while (i < end && !char.IsWhiteSpace(s[i]) && s[i] is not (',' or '=' or '[' or ']' or '{' or '}')) i++;
            var word = s.AsSpan(wordStart, i - wordStart);
            // Only lowercase true/false count, matching TOML; "True" stays uncoloured.
            if (word.Equals("true", StringComparison.Ordinal) || word.Equals("false", StringComparison.Ordinal))
            {
                outTokens.Add(new SpanToken(wordStart, i - wordStart, TomlTokenKind.Bool));
            }
            else if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                outTokens.Add(new SpanToken(wordStart, i - wordStart, TomlTokenKind.Number));
            }
            else if (i < end)
            {
                int probe = i;
                while (probe < end && char.IsWhiteSpace(s[probe])) probe++;
                if (probe < end && s[probe] == '=')
                    outTokens.Add(new SpanToken(wordStart, i - wordStart, TomlTokenKind.Key));
            }
        }
    }

    public readonly record struct SpanToken(int Start, int Length, TomlTokenKind Kind);
}

/// <summary>TOML 预览区左侧行号栏：跟随 <see cref="TomlSyntaxBackdrop"/> 的可视行绘制，
/// 当前光标行高亮（蓝），错误行标红（红底 + "!" 前缀）。</summary>
public sealed class TomlLineNumberMargin : FrameworkElement
{
    public TextBox? TargetEditor { get; set; }
    /// <summary>错误行号（1 起）；≤0 表示无。</summary>
    public int ErrorLine { get; set; } = -1;
    /// <summary>当前光标行号（1 起）。 </summary>
    public int CaretLine { get; set; } = -1;

    protected override Size MeasureOverride(Size availableSize)
    {
        // 行号宽度随总行数自适应：最少 3 位。
        int lines = Math.Max(1, TargetEditor?.LineCount ?? 1);
        // With a minimum of 3 digits the width is 18 + 3*8 = 42; a 1000-line document needs 4
        // digits and 50.
        int digits = Math.Max(3, lines.ToString(CultureInfo.InvariantCulture).Length);
        return new Size(18 + digits * 8, 0);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // 点击行号即选中该行正文（IDE 惯例）。
        var editor = TargetEditor;
        if (editor is null) return;
        double y = e.GetPosition(this).Y;
        int first = Math.Max(0, editor.GetFirstVisibleLineIndex());
        int last = Math.Max(first, editor.GetLastVisibleLineIndex());
        // The last visible index can exceed the line count on an empty final line, hence the extra
        // bound.
        for (int li = first; li <= last && li < editor.LineCount; li++)
        {
            int ci = editor.GetCharacterIndexFromLineIndex(li);
            if (ci < 0) continue;
            var rect = editor.GetRectFromCharacterIndex(ci);
            // The hit band is widened slightly above and below so clicks in the gaps between lines
            // still land on a line.
            if (y >= rect.Top - 1 && y <= rect.Bottom + 2)
            {
                int lineLen = editor.GetLineLength(li);
                editor.Focus();
                editor.Select(ci, Math.Max(0, lineLen));
                e.Handled = true;
                return;
            }
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var faint = (Brush)Application.Current.FindResource("SurfaceAlt");
        var line = (Brush)Application.Current.FindResource("Line");
        var muted = (Brush)Application.Current.FindResource("Muted");
        var primary = (Brush)Application.Current.FindResource("Primary");
        dc.DrawRectangle(faint, null, new Rect(0, 0, ActualWidth, ActualHeight));
        dc.DrawLine(new Pen(line, 1), new Point(ActualWidth - 0.5, 0), new Point(ActualWidth - 0.5, ActualHeight));

        var editor = TargetEditor;
        if (editor is null || editor.LineCount <= 0) return;
        int first = Math.Max(0, editor.GetFirstVisibleLineIndex());
        // Clamp to the final line, because the last visible index can run past the document while
        // it is being laid out.
        int last = Math.Min(editor.LineCount - 1, Math.Max(first, editor.GetLastVisibleLineIndex()));
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(editor.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var boldTypeface = new Typeface(editor.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        for (int li = first; li <= last; li++)
        {
            int ci = editor.GetCharacterIndexFromLineIndex(li);
            if (ci < 0) continue;
            var rect = editor.GetRectFromCharacterIndex(ci);
            // Lines not yet laid out return an infinite or NaN rect; drawing at such a position
            // would fail.
            if (double.IsInfinity(rect.Top) || double.IsNaN(rect.Top)) continue;

            int lineNo = li + 1;
            bool isError = lineNo == ErrorLine;
            bool isCaret = lineNo == CaretLine;
            if (isError)
            {
                // 整行淡红底，行号与编辑区视觉对齐。
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(65, 0xE5, 0x39, 0x35)), null,
                    new Rect(0, rect.Top, ActualWidth - 1, Math.Max(16, rect.Height)));
            }
            // The "!" prefix marks the error line even where the red fill is hard to see.
            string text = isError ? $"!{lineNo}" : lineNo.ToString(CultureInfo.InvariantCulture);
            var numBrush = isError
                ? new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28))
                : (isCaret ? primary : muted);
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                (isError || isCaret) ? boldTypeface : typeface, 11.5, numBrush, pixelsPerDip);
            // Right-aligned with a 7px gap before the separator, but never closer than 4px to the
            // left edge.
            dc.DrawText(ft, new Point(Math.Max(4, ActualWidth - ft.Width - 7), rect.Top + 1));
        }
        dc.Pop();
    }
}

/// <summary>
/// Draws behind a TextBox with transparent text: line backgrounds, search hits and coloured TOML
/// text, aligned to the editor's own character rects.
/// </summary>
public sealed class TomlSyntaxBackdrop : FrameworkElement
{
    public TextBox? TargetEditor { get; set; }
    public int ErrorLine { get; set; } = -1;
    public int CaretLine { get; set; } = -1;
    public string HighlightQuery { get; set; } = "";
    /// <summary>著色总开关：关闭后仅保留行底与搜索命中，不绘制 TOML 高亮。</summary>
    public bool SyntaxOverlayActive { get; set; } = true;

    protected override void OnRender(DrawingContext dc)
    {
        var editor = TargetEditor;
        // Below 4px in either direction nothing useful fits, so the pass is skipped.
        if (editor is null || editor.LineCount <= 0 || ActualWidth <= 4 || ActualHeight <= 4) return;

        int firstLine = Math.Max(0, editor.GetFirstVisibleLineIndex());
        int lastLine = Math.Min(editor.LineCount - 1, Math.Max(firstLine, editor.GetLastVisibleLineIndex()));
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        bool dark = MainWindow.DarkTheme;
        var match = (Brush)Application.Current.FindResource("Ink");
        var sectionBrush = new SolidColorBrush(dark ? Color.FromRgb(0x64, 0xB5, 0xF6) : Color.FromRgb(0x0D, 0x47, 0xA1));
        var keyBrush = new SolidColorBrush(dark ? Color.FromRgb(0x80, 0xDE, 0xEA) : Color.FromRgb(0x00, 0x60, 0x64));
        var stringBrush = new SolidColorBrush(dark ? Color.FromRgb(0xA5, 0xD6, 0xA7) : Color.FromRgb(0x1B, 0x5E, 0x20));
        var numberBrush = new SolidColorBrush(dark ? Color.FromRgb(0xFF, 0xCC, 0x80) : Color.FromRgb(0xBF, 0x36, 0x0C));
        var boolBrush = new SolidColorBrush(dark ? Color.FromRgb(0xCE, 0x93, 0xD8) : Color.FromRgb(0x6A, 0x1B, 0x9A));
        var commentBrush = new SolidColorBrush(dark ? Color.FromRgb(0x78, 0x90, 0x9C) : Color.FromRgb(0x60, 0x7D, 0x8B));
        var typeface = new Typeface(editor.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));

        for (int li = firstLine; li <= lastLine; li++)
        {
            int ci = editor.GetCharacterIndexFromLineIndex(li);
            if (ci < 0) continue;
            var lineRect = editor.GetRectFromCharacterIndex(ci);
            if (double.IsInfinity(lineRect.Top) || double.IsNaN(lineRect.Top)) continue;
            // A minimum row height of 17 keeps the backgrounds visible when the rect reports a
            // smaller height.
            double rowH = Math.Max(17, lineRect.Height);

            // 错误行/光标行铺底（1 起编号）。
            int lineNo = li + 1;
            // The error background takes precedence over the caret background when both fall on
            // the same line.
            if (lineNo == ErrorLine)
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(dark ? 65 : 45), 229, 57, 53)), null,
                    new Rect(0, lineRect.Top, ActualWidth, rowH));
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(229, 57, 53)), 2.5), new Point(1.5, lineRect.Top), new Point(1.5, lineRect.Top + rowH));
            }
            else if (lineNo == CaretLine)
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(dark ? 28 : 18), 25, 118, 210)), null,
                    new Rect(0, lineRect.Top, ActualWidth, rowH));
            }

            string raw = editor.GetLineText(li);
            // GetLineText includes the line break, which would shift search offsets and tokenizing
            // at the end of the line.
            string text = raw.TrimEnd('\r', '\n');
            if (text.Length == 0) continue;

            if (!string.IsNullOrEmpty(HighlightQuery))
            {
                int searchFrom = 0;
                while ((searchFrom = text.IndexOf(HighlightQuery, searchFrom, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    var h1 = editor.GetRectFromCharacterIndex(ci + searchFrom);
                    // The rect of the character just after the match gives the right edge, so the
                    // width tracks proportional fonts; the minimum of 6 keeps very narrow hits
                    // visible.
                    var h2 = editor.GetRectFromCharacterIndex(ci + searchFrom + HighlightQuery.Length);
                    double hw = Math.Max(6, h2.Left - h1.Left);
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(110, 0xFF, 0xD5, 0x4F)), null,
                        new Rect(h1.Left, h1.Top, hw, rowH), 2, 2);
                    // Advance by the whole query so overlapping matches are not highlighted twice.
                    searchFrom += HighlightQuery.Length;
                }
            }

            // 着色关闭时只保留行底与搜索命中。
            if (!SyntaxOverlayActive) continue;

            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, editor.FontSize, match, pixelsPerDip);
            foreach (var (start, length, kind) in TomlHighlighter.TokenizeLine(text))
            {
                // A guard against tokens past the trimmed text, because SetForegroundBrush throws
                // on out-of-range spans.
                if (start < 0 || start + length > text.Length) continue;
                Brush brush = kind switch
                {
                    TomlTokenKind.Section => sectionBrush,
                    TomlTokenKind.Key => keyBrush,
                    TomlTokenKind.String => stringBrush,
                    TomlTokenKind.Number => numberBrush,
                    TomlTokenKind.Bool => boolBrush,
                    TomlTokenKind.Comment => commentBrush,
                    _ => match,
                };
                ft.SetForegroundBrush(brush, start, length);
                if (kind == TomlTokenKind.Section) ft.SetFontWeight(FontWeights.Bold, start, length);
                else if (kind == TomlTokenKind.Comment) ft.SetFontStyle(FontStyles.Italic, start, length);
            }
            // Drawn at the editor's own left offset so the coloured glyphs sit exactly under the
            // editor's transparent text.
            dc.DrawText(ft, new Point(lineRect.Left, lineRect.Top));
        }
        dc.Pop();
    }
}
