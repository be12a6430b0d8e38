/*
 * Rewrites text in English mode so that a Chinese parenthetical after an English label is removed
 * and kept as a tooltip, and Chinese corner quotes become English quotes. Register hooks Loaded on
 * every TextBlock, through a class handler and wrapped application styles. Each loaded TextBlock
 * is then subscribed to its Text changes until it unloads, and every load or change runs Apply,
 * which calls Display. The thread-static _busy flag stops Apply's own writes from re-entering it.
 * Window titles are rewritten once when the window loads, and ApplyDocument rewrites the runs of a
 * given FlowDocument.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HydroStudio;

/// <summary>Rewrites what reaches the screen in English mode: a Chinese parenthetical after an English
/// label is removed and kept as a tooltip, and Chinese corner quotation marks become English quotes.
/// TextBlocks are hooked through class handlers and the application's TextBlock styles; window titles
/// and flow documents are rewritten as well.</summary>
internal static class UiEnglishDisplay
{
    /// <summary>A parenthetical the backend appended after an English label, replaced with nothing: kept as
    /// a tooltip on that label, so no information leaves the UI.</summary>
    private static readonly Regex Annotation = new("(?<=[A-Za-z0-9.,;:)\\]’”'\"%°²³]) \\(([^()A-Za-z]*[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF][^()A-Za-z]*)\\)(?=[^\\p{L}\\p{N}]|$)"
                                        , RegexOptions.CultureInvariant);

    /// <summary>「…」 becomes “…” and 『…』 becomes ‘…’, with a space inserted next to an adjoining letter or digit.</summary>
    private static readonly Regex Corner = new("([\\p{L}\\p{N}])?「([^「」]*)」([\\p{L}\\p{N}])?", RegexOptions.CultureInvariant);
    /// <summary>
    /// Works like Corner. Groups 1 and 3 capture a letter or digit touching the marks so that a
    /// space can be put between it and the new quote.
    /// </summary>
    private static readonly Regex WhiteCorner = new("([\\p{L}\\p{N}])?『([^『』]*)』([\\p{L}\\p{N}])?", RegexOptions.CultureInvariant);

    /// <summary>Prefix of each removed parenthetical in the tooltip.</summary>
    public const string OriginalPrefix = "Original: ";

    /// <summary>Opts an element and its descendants out of the rewrite.</summary>
    public static readonly DependencyProperty KeepProperty = DependencyProperty.RegisterAttached(
        "Keep", typeof(bool), typeof(UiEnglishDisplay),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Lets OnLoaded and OnUnloaded subscribe to and unsubscribe from Text changes on one
    /// TextBlock, which has no public changed event for Text.
    /// </summary>
    private static readonly DependencyPropertyDescriptor TextDescriptor =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

    /// <summary>
    /// Records which TextBlocks already hold a Text-change subscription, so a second Loaded does
    /// not add another one. The weak table does not keep a TextBlock alive, and Marker is only a
    /// placeholder value.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBlock, object> Hooked = new();
    private static readonly object Marker = new();

    /// <summary>
    /// Makes Register a no-op after its first call.
    /// </summary>
    private static bool _registered;

    /// <summary>
    /// Set while Apply writes a rewritten value. That write raises OnTextChanged on the same
    /// thread, which would otherwise re-enter Apply.
    /// </summary>
    [ThreadStatic]
    private static bool _busy;

    public static void SetKeep(DependencyObject d, bool v) => d.SetValue(KeepProperty, v);

    public static bool GetKeep(DependencyObject d) => (bool)d.GetValue(KeepProperty);

    private static bool HasHan(string s)
    {
        // Uses the same three Han ranges as the Annotation class, so this scan is a cheap
        // prefilter before that regex runs.
        foreach (var c in s)
        {
            if ((c >= '\u3400' && c <= '\u4DBF') || (c >= '\u4E00' && c <= '\u9FFF') || (c >= '\uF900' && c <= '\uFAFF'))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A false positive only costs the regex passes. A null or empty string never needs work.
    /// </summary>
    private static bool NeedsWork(string s)
        => !string.IsNullOrEmpty(s)
           && (s.IndexOf('「') >= 0 || s.IndexOf('『') >= 0 || (s.IndexOf('(') >= 0 && HasHan(s)));

    /// <summary>The English display form of a text; removed parentheticals are added to <paramref name="originals"/>.</summary>
    public static string Display(string text, List<string> originals = null)
    {
        // Callers always get a non-null string back.
        if (text == null) return "";
        // Outside English mode, or with no marker present, the same instance is returned
        // unchanged.
        if (!UiI18n.IsEn || !NeedsWork(text)) return text;

        // The leading space sits inside the match, so the label loses it too. For example, "Depth
        // (X) m" with Han text X becomes "Depth m", and X is recorded trimmed.
        var result = Annotation.Replace(text, m =>
        {
            originals?.Add(m.Groups[1].Value.Trim());
            return "";
        });
        // Example: "click「Run」now" matches with 'k' and 'n' in groups 1 and 3, giving "click “Run”
        // now".
        result = Corner.Replace(result, m =>
            (m.Groups[1].Success ? m.Groups[1].Value + " " : "") + "“" + m.Groups[2].Value + "”"
            + (m.Groups[3].Success ? " " + m.Groups[3].Value : ""));
        result = WhiteCorner.Replace(result, m =>
            (m.Groups[1].Success ? m.Groups[1].Value + " " : "") + "‘" + m.Groups[2].Value + "’"
            + (m.Groups[3].Success ? " " + m.Groups[3].Value : ""));
        return result;
    }

    /// <summary>The tooltips joined for a Run's ToolTip — null when there are none (a null ToolTip is no tip).</summary>
    public static string OriginalsTip(IEnumerable<string> originals)
    {
        // Empty entries are dropped, and duplicates are removed by ordinal comparison, keeping
        // first-seen order. For example, ["a", "", "a", "b"] gives "Original: a\nOriginal: b".
        var uniq = originals.Where(o => o.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        return uniq.Count == 0 ? null
             : string.Join("\n", uniq.Select(o => OriginalPrefix + o));
    }

    public static void AttachOriginals(FrameworkElement fe, IEnumerable<string> originals)
    {
        var tip = OriginalsTip(originals);
        if (tip == null) return;
        // Only a null or string ToolTip is changed. A string that already contains the tip stays
        // as it is, so repeated Apply calls do not grow it, and non-string tooltip content is
        // never touched.
        switch (fe.ToolTip)
        {
            case null:
                fe.ToolTip = tip;
                break;
            case string existing when !existing.Contains(tip, StringComparison.Ordinal):
                fe.ToolTip = existing + "\n" + tip;
                break;
        }
    }

    /// <summary>Hooks every TextBlock and Window once per process.</summary>
    public static void Register()
    {
        if (_registered) return;
        _registered = true;

        // Both this class handler and the style EventSetters below route to OnLoaded. Hooked keeps
        // the Text subscription single, and a second Apply finds nothing left to rewrite.
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnUnloaded));

        var app = Application.Current;
        if (app != null)
        {
            var loaded = new RoutedEventHandler(OnLoaded);
            var unloaded = new RoutedEventHandler(OnUnloaded);

            // Derives a style from an existing one and adds only the two EventSetters, so the
            // based-on style's setters still apply.
            Style Wrap(Style basedOn)
            {
                var style = new Style(typeof(TextBlock), basedOn);
                style.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, loaded));
                style.Setters.Add(new EventSetter(FrameworkElement.UnloadedEvent, unloaded));
                return style;
            }

            // Replaces the implicit TextBlock style with a wrapped copy of whatever one was found.
            // With none found, basedOn is null.
            app.Resources[typeof(TextBlock)] = Wrap(app.TryFindResource(typeof(TextBlock)) as Style);
            // Each named style is wrapped only if it exists and targets exactly TextBlock. The
            // wrapped style replaces it under the same key in the application resources.
            foreach (var key in new[] { "H1", "H2", "Caption", "KpiValue", "ResultCell", "SearchWatermark" })
            {
                if (app.TryFindResource(key) is Style style && style.TargetType == typeof(TextBlock))
                    app.Resources[key] = Wrap(style);
            }
        }

        // The title is rewritten only when the window loads. Display is called without a list, so
        // removed parentheticals are not kept for titles.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is Window window && UiI18n.IsEn && NeedsWork(window.Title))
                window.Title = Display(window.Title);
        }));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBlock tb) return;
        // The subscription is added once per TextBlock, while Apply runs on every load.
        if (!Hooked.TryGetValue(tb, out _))
        {
            Hooked.Add(tb, Marker);
            TextDescriptor.AddValueChanged(tb, OnTextChanged);
        }
        Apply(tb);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Dropping the record here lets the next Loaded subscribe again.
        if (sender is not TextBlock tb || !Hooked.TryGetValue(tb, out _)) return;
        Hooked.Remove(tb);
        TextDescriptor.RemoveValueChanged(tb, OnTextChanged);
    }

    private static void OnTextChanged(object sender, EventArgs e)
    {
        if (sender is TextBlock tb) Apply(tb);
    }

    /// <summary>
    /// Climbs visual parents where they exist and logical parents otherwise, for at most 400 steps.
    /// Any text inside a ToolTip, including the Original tips this class attaches, is therefore
    /// left as it is.
    /// </summary>
    private static bool InToolTip(DependencyObject d)
    {
        var current = d;
        for (var depth = 0; current != null && depth < 400; depth++)
        {
            if (current is ToolTip) return true;
            var parent = current is Visual || current is Visual3D ? VisualTreeHelper.GetParent(current) : null;
            current = parent ?? LogicalTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>Rewrites a TextBlock's text (or its runs) to the display form and attaches removed parentheticals as a tooltip.</summary>
    public static void Apply(TextBlock tb)
    {
        // The Keep check also sees a value inherited from an ancestor, because the property
        // inherits.
        if (_busy || !UiI18n.IsEn || GetKeep(tb)) return;
        var text = tb.Text;
        if (!NeedsWork(text) || InToolTip(tb)) return;

        var originals = new List<string>();
        _busy = true;
        try
        {
            var inlines = tb.Inlines;
            // Only Runs are handled here. With one inline, setting Text
            // directly also tells UiI18n the old and new strings. Any other inline, such as a Span
            // or a LineBreak, goes through the recursive walk instead.
            if (inlines.All(i => i is Run))
            {
                // Each run is rewritten separately here, because setting TextBlock.Text would
                // replace the runs with a single one. A parenthetical split across two runs is not
                // matched.
                if (inlines.Count > 1)
                {
                    foreach (var run in inlines.OfType<Run>().ToList())
                    {
                        var shown = Display(run.Text, originals);
                        if (!string.Equals(shown, run.Text, StringComparison.Ordinal))
                            run.SetCurrentValue(Run.TextProperty, shown);
                    }
                }
                else
                {
                    var shown = Display(text, originals);
                    if (!string.Equals(shown, text, StringComparison.Ordinal))
                    {
                        // SetCurrentValue changes the shown value without replacing a binding on
                        // Text.
                        tb.SetCurrentValue(TextBlock.TextProperty, shown);
                        UiI18n.NoteDisplayRewrite(tb, text, shown);
                    }
                }
            }
            else
            {
                ApplyInlines(inlines, originals);
            }
        }
        finally
        {
            // Cleared even if a rewrite throws, otherwise every later Apply on this thread would
            // return early.
            _busy = false;
        }

        // The tooltip is attached after _busy is cleared, and it collects parentheticals from
        // every rewritten run.
        if (originals.Count > 0)
            AttachOriginals(tb, originals);
    }

    /// <summary>
    /// Recurses into Spans such as Bold or Hyperlink. Other inlines, such as LineBreak, are
    /// skipped. Iterating a snapshot keeps the loop independent of changes to the collection.
    /// </summary>
    private static void ApplyInlines(InlineCollection inlines, List<string> originals)
    {
        foreach (var inline in inlines.ToList())
        {
            if (inline is Run run)
            {
                var shown = Display(run.Text, originals);
                if (!string.Equals(shown, run.Text, StringComparison.Ordinal))
                    run.SetCurrentValue(Run.TextProperty, shown);
            }
            else if (inline is Span span)
            {
                ApplyInlines(span.Inlines, originals);
            }
        }
    }

    /// <summary>Rewrites every run of a flow document; removed parentheticals become the run's tooltip.</summary>
    public static void ApplyDocument(FlowDocument doc)
    {
        // Unlike Apply, this path does not consult Keep or _busy.
        if (doc == null || !UiI18n.IsEn) return;
        Walk(doc.Blocks);

        // Handles Paragraph, Section, List and Table, the last by each row group, row and cell.
        // Any other block type is skipped.
        void Walk(TextElementCollection<Block> blocks)
        {
            foreach (var block in blocks.ToList())
            {
                switch (block)
                {
                    case Paragraph paragraph:
                        WalkInlines(paragraph.Inlines);
                        break;
                    case Section section:
                        Walk(section.Blocks);
                        break;
                    case List list:
                        foreach (var item in list.ListItems.ToList())
                            Walk(item.Blocks);
                        break;
                    case Table table:
                        foreach (var group in table.RowGroups.ToList())
                            foreach (var row in group.Rows.ToList())
                                foreach (var cell in row.Cells.ToList())
                                    Walk(cell.Blocks);
                        break;
                }
            }
        }

        void WalkInlines(InlineCollection inlines)
        {
            foreach (var inline in inlines.ToList())
            {
                if (inline is Run run)
                {
                    var originals = new List<string>();
                    var shown = Display(run.Text, originals);
                    // Unchanged runs keep their text and tooltip untouched.
                    if (string.Equals(shown, run.Text, StringComparison.Ordinal)) continue;
                    run.Text = shown;
                    var tip = OriginalsTip(originals);
                    // Each run gets its own tip, and an existing ToolTip on the run is never
                    // replaced or merged.
                    if (tip != null && run.ToolTip == null)
                        run.ToolTip = tip;
                }
                else if (inline is Span span)
                {
                    WalkInlines(span.Inlines);
                }
            }
        }
    }
}
