/*
 * Wraps a flow document's paginator so that every printed page gets a header, a footer and an
 * optional watermark drawn over its original content. The constructor sizes the inner paginator
 * from the print options and computes its page count up front, and the count, size and source
 * members simply forward to it. GetPage fetches the inner page, paints it into one visual through
 * a visual brush, draws header and footer text and rules into a second visual, and stacks them in
 * a container. The container, with any watermark on top, is returned as a new page of the options'
 * page size.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace HydroStudio;

internal sealed class ReportDocumentPaginator : DocumentPaginator
{
    private readonly DocumentPaginator _inner;
    private readonly ReportPrintOptions _options;
    private readonly Typeface _typeface;

    public ReportDocumentPaginator(FlowDocument document, ReportPrintOptions options)
    {
        _options = options;
        _typeface = new Typeface(
            options.Layout.FontFamily,
            FontStyles.Normal,
            FontWeights.Normal,
            FontStretches.Normal);
        _inner = ((IDocumentPaginatorSource)document).DocumentPaginator;
        // The page size must be set before ComputePageCount, so the count reflects print-sized
        // pages; the footer's page text depends on that count.
        _inner.PageSize = options.PageSize;
        _inner.ComputePageCount();
    }

    public override bool IsPageCountValid => _inner.IsPageCountValid;

    public override int PageCount => _inner.PageCount;

    public override Size PageSize
    {
        get => _inner.PageSize;
        set => _inner.PageSize = value;
    }

    public override IDocumentPaginatorSource? Source => _inner.Source;

    public override DocumentPage GetPage(int pageNumber)
    {
        var page = _inner.GetPage(pageNumber);
        // A missing page passes straight through, with no header or footer drawn.
        if (ReferenceEquals(page, DocumentPage.Missing))
            return DocumentPage.Missing;

        var size = _options.PageSize;
        // These fixed offsets are in device-independent units; for a page 1000 high, footerY is
        // 956 and the footer rule sits at 951.
        double margin = 62;
        double headerY = 34;
        double footerY = size.Height - 44;

        var container = new ContainerVisual();

        var chromeVisual = new DrawingVisual();
        using (var ctx = chromeVisual.RenderOpen())
        {
            var rule = new Pen(new SolidColorBrush(Color.FromRgb(192, 204, 218)), 0.75);
            var ink = new SolidColorBrush(Color.FromRgb(85, 101, 117));

            // A blank header title falls back to the default. The width keeps clear of both
            // margins plus 110 for the right-aligned text; on an 800-wide page that is 800 - 124 -
            // 110 = 566. The floor of 120 stops very narrow pages from producing a zero or
            // negative width.
            var titleText = new FormattedText(
                string.IsNullOrWhiteSpace(_options.HeaderTitle) ? ReportViewText.DefaultHeaderTitle : _options.HeaderTitle,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                _typeface,
                9.5,
                ink,
                1)
            {
                MaxTextWidth = Math.Max(120, size.Width - margin * 2 - 110),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            ctx.DrawText(titleText, new Point(margin, headerY));

            var brand = new FormattedText(
                "DalleRen",
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                _typeface,
                9.5,
                ink,
                1);
            // Subtracting the measured text width right-aligns the text against the right margin.
            ctx.DrawText(brand, new Point(size.Width - margin - brand.Width, headerY));

            // The header rule sits 16 below the header text origin. The footer rule sits 5 above
            // the footer text.
            ctx.DrawLine(rule, new Point(margin, headerY + 16), new Point(size.Width - margin, headerY + 16));
            ctx.DrawLine(rule, new Point(margin, footerY - 5), new Point(size.Width - margin, footerY - 5));

            string footerLeft;
            // Both branches pick the date the same way: the supplied text if it is not blank,
            // otherwise today's date as yyyy-MM-dd. Only the prefix differs.
            if (!string.IsNullOrWhiteSpace(_options.FooterLeft))
            {
                var date = !string.IsNullOrWhiteSpace(_options.PrintDateText)
                    ? _options.PrintDateText
                    : DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                footerLeft = _options.FooterLeft + " · " + date;
            }
            else
            {
                var date = !string.IsNullOrWhiteSpace(_options.PrintDateText)
                    ? _options.PrintDateText
                    : DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                footerLeft = "DalleRen · " + date;
            }

            // It leaves 130 units free on the right for the page number text.
            var footerText = new FormattedText(
                footerLeft,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                _typeface,
                9,
                ink,
                1)
            {
                MaxTextWidth = Math.Max(120, size.Width - margin * 2 - 130),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            ctx.DrawText(footerText, new Point(margin, footerY));

            // PageText receives GetPage's zero-based page number and the forwarded page count.
            var pageText = new FormattedText(
                _options.Layout.PageText(pageNumber, PageCount),
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                _typeface,
                9,
                ink,
                1);
            ctx.DrawText(pageText, new Point(size.Width - margin - pageText.Width, footerY));
        }

        var originalVisual = new DrawingVisual();
        using (var ctx = originalVisual.RenderOpen())
        {
            // Stretch None with top-left alignment keeps the original page at its own scale and
            // position, instead of fitting it to the rectangle.
            var brush = new VisualBrush(page.Visual)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            ctx.DrawRectangle(brush, null, new Rect(new Point(0, 0), page.Size));
        }

        // Add order is draw order: content first, header and footer over it, and any watermark
        // last on top of both.
        container.Children.Add(originalVisual);
        container.Children.Add(chromeVisual);

        if (_options.ShowTrialWatermark)
        {
            var wmVisual = new DrawingVisual();
            using (var ctx = wmVisual.RenderOpen())
            {
                MarkdownView.DrawDiagonalWatermarkOverlay(
                    ctx,
                    size.Width,
                    size.Height,
                    ReportViewText.TrialWatermark,
                    isPrintPage: true);
            }

            container.Children.Add(wmVisual);
        }

        // The bleed box and content box both cover the whole page.
        return new DocumentPage(container, size, new Rect(new Point(0, 0), size), new Rect(new Point(0, 0), size));
    }
}
