/*
 * Builds a WPF window that shows a generated security whitepaper as Markdown text. The window also
 * shows a header badge for the current network mode and buttons to copy the text or export it to a
 * file. Sealed mode counts as active when NetGuard.Sealed is set or
 * SealedModePolicyService.Evaluate reports it. That check runs again each time the Markdown is
 * built, so the badge and the text reflect the state at the moment each was produced. Export goes
 * through PromptSaveWhitepaper, which asks for a path and then calls the static
 * ExportWhitepaperToFile; that method picks HTML or Markdown from the path's extension. The
 * outcome of a copy or export, including failures, appears in the status line rather than escaping
 * the click handlers.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace HydroStudio;

/// <summary>
/// 安全架構白皮書對話框。
///
/// 目的：
///   讓工程師 / 決策者看完就知道：
///      - 什麼時候系統會連線 (Normal Mode)
///      - 什麼時候會刻意不連線 (Sealed Mode)
///      - 哪些事「一定不會做」
///   內容可複製，或匯出為 Markdown / 可列印的 HTML。
/// </summary>
internal sealed class SecurityWhitepaperDialog : Window
{
    /// <summary>
    /// Holds the Markdown built once at construction; Copy All reads from it, but exports rebuild
    /// the text, so a file can differ from what is shown if the mode changed while the window was
    /// open.
    /// </summary>
    private readonly TextBox _contentBox;
    /// <summary>
    /// Shows the result of the latest copy or export; it starts empty and is exposed through
    /// LastStatusMessage.
    /// </summary>
    private readonly TextBlock _statusText;

    public SecurityWhitepaperDialog()
    {
        Title  = SecurityWhitepaperText.WindowTitle;
        Width  = 760;
        Height = 660;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource references are resolved dynamically, so the window follows the "Bg" and "Ink"
        // theme brushes if they are replaced at runtime.
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Ink");

        var root = new DockPanel { Margin = new Thickness(18, 14, 18, 14) };

        // ---- 標題列 (含狀態徽章 + 標題) ----
        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(headerRow, Dock.Top);

        // 徽章：目前模式
        var sealedEval = SealedModePolicyService.Evaluate();
        // This is the same rule BuildWhitepaperMarkdown uses, so the badge and the body text agree
        // when both are evaluated in the same state.
        bool sealedActive = NetGuard.Sealed || sealedEval.IsSealedActive;
        // Sealed mode gets a solid green pill with white text; normal mode gets a mostly
        // transparent blue fill (alpha 0x22, about 13%) with the theme's primary colour for the
        // text.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(11),
            Padding      = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Background   = sealedActive
                ? new SolidColorBrush(Color.FromRgb(0x06, 0x5F, 0x46))
                : new SolidColorBrush(Color.FromArgb(0x22, 0x25, 0x63, 0xEB)),
            BorderBrush  = sealedActive
                ? new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99))
                : new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xFA)),
            BorderThickness = new Thickness(1),
        };
        badge.Child = new TextBlock
        {
            Text = sealedActive ? SealedModePolicyService.TitleShieldText : SecurityWhitepaperText.ModeNormal,
            Foreground = sealedActive ? Brushes.White : Theme.Primary,
            FontSize   = 11.5,
            FontWeight = FontWeights.Bold,
        };
        // The badge must be added before titleStack, because a DockPanel gives the remaining space
        // to its last child, and that child must be the title.
        DockPanel.SetDock(badge, Dock.Right);
        headerRow.Children.Add(badge);

        var titleStack = new StackPanel();
        titleStack.Children.Add(new TextBlock
        {
            Text = SecurityWhitepaperText.Heading,
            FontSize = 17, FontWeight = FontWeights.Bold,
        });
        var sub = new TextBlock
        {
            Text = SecurityWhitepaperText.Subtitle,
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        titleStack.Children.Add(sub);
        headerRow.Children.Add(titleStack);

        root.Children.Add(headerRow);

        // ---- 狀態 ----
        _statusText = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0, 6, 0),
        };
        _statusText.SetResourceReference(TextBlock.ForegroundProperty, "Success");

        // ---- 內容盒 ----
        _contentBox = new TextBox
        {
            Text = BuildWhitepaperMarkdown(),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Microsoft JhengHei UI, Consolas"),
            FontSize = 12.5,
            Padding = new Thickness(14, 12, 14, 12),
        };
        _contentBox.SetResourceReference(BackgroundProperty, "Surface");
        _contentBox.SetResourceReference(ForegroundProperty, "Ink");

        // ---- 底部按鈕列 ----
        var footerRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The footer is docked before _contentBox is added, so the content box, as the last child
        // of root, fills the space between header and footer.
        DockPanel.SetDock(footerRow, Dock.Bottom);

        // 關閉
        var closeBtn = new Button
        {
            Content = SecurityWhitepaperText.CloseButton,
            IsCancel = true,
            MinWidth = 86,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(8, 0, 0, 0),
        };
        // IsCancel also routes the Escape key to this button, so both paths close the window.
        closeBtn.Click += (_, _) => Close();
        DockPanel.SetDock(closeBtn, Dock.Right);
        footerRow.Children.Add(closeBtn);

        // 工具按鈕組 (靠左)
        var toolbar = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        ExportHtmlButton = new Button
        {
            Content = SecurityWhitepaperText.ExportHtmlButton,
            Padding = new Thickness(12, 6, 12, 6),
            Margin  = new Thickness(0, 0, 8, 0),
            ToolTip = SecurityWhitepaperText.ExportHtmlTip,
        };
        // The shared style is applied only when the application defines "PrimaryButton"; with no
        // such resource, or no current Application, the button keeps its default look.
        if (Application.Current?.TryFindResource("PrimaryButton") is Style primaryStyle)
        {
            ExportHtmlButton.Style = primaryStyle;
        }
        // The flag chooses only the dialog's title, filter and suggested name; the file format is
        // decided later from whatever extension the user ends up with.
        ExportHtmlButton.Click += (_, _) => PromptSaveWhitepaper(asHtml: true);
        toolbar.Children.Add(ExportHtmlButton);

        ExportMarkdownButton = new Button
        {
            Content = SecurityWhitepaperText.ExportMarkdownButton,
            Padding = new Thickness(12, 6, 12, 6),
            Margin  = new Thickness(0, 0, 8, 0),
            ToolTip = SecurityWhitepaperText.ExportMarkdownTip,
        };
        ExportMarkdownButton.Click += (_, _) => PromptSaveWhitepaper(asHtml: false);
        toolbar.Children.Add(ExportMarkdownButton);

        CopyAllButton = new Button
        {
            Content = SecurityWhitepaperText.CopyAllButton,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0),
        };
        // Clipboard access can throw, for example when another process holds the clipboard, so the
        // error is caught and shown in the status line.
        CopyAllButton.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(_contentBox.Text);
                _statusText.Text = SecurityWhitepaperText.Copied;
            }
            catch (Exception ex)
            {
                _statusText.Text = SecurityWhitepaperText.CopyFailed(OsErrorText.Describe(ex));
            }
        };
        toolbar.Children.Add(CopyAllButton);
        DockPanel.SetDock(toolbar, Dock.Left);
        footerRow.Children.Add(toolbar);
        // Added last, the status text takes the width left between the toolbar and the Close
        // button, and long messages such as full paths are trimmed with an ellipsis.
        footerRow.Children.Add(_statusText);

        root.Children.Add(footerRow);

        // ---- 內容盒填滿中段 ----
        root.Children.Add(_contentBox);

        Content = root;
    }

    /// <summary>
    /// These internal members let other code in the assembly trigger the buttons and read the shown
    /// text and the last status message.
    /// </summary>
    internal Button ExportHtmlButton { get; }
    internal Button ExportMarkdownButton { get; }
    internal Button CopyAllButton { get; }
    internal string WhitepaperMarkdownText => _contentBox.Text;
    internal string LastStatusMessage => _statusText.Text;

    private void PromptSaveWhitepaper(bool asHtml)
    {
        var sfd = new SaveFileDialog
        {
            Title  = asHtml ? SecurityWhitepaperText.SaveTitleHtml : SecurityWhitepaperText.SaveTitleMarkdown,
            Filter = asHtml ? SecurityWhitepaperText.FilterHtml : SecurityWhitepaperText.FilterMarkdown,
            FileName = asHtml ? SecurityWhitepaperText.FileNameHtml : SecurityWhitepaperText.FileNameMarkdown,
        };
        // Any result other than true, whether the user cancelled or no result came back, leaves
        // the status line unchanged.
        if (UiFileDialogs.Show(sfd, this) != true) return;

        try
        {
            // Failures from creating the folder or writing the file are caught below and reported
            // with the OS error description.
            ExportWhitepaperToFile(sfd.FileName);
            _statusText.Text = SecurityWhitepaperText.Exported(sfd.FileName);
        }
        catch (Exception ex)
        {
            _statusText.Text = SecurityWhitepaperText.ExportFailed(OsErrorText.Describe(ex));
        }
    }

    /// <summary>
    /// Static, so it can export without a dialog; an existing file at outputPath is overwritten.
    /// </summary>
    public static void ExportWhitepaperToFile(string outputPath)
    {
        // 確保父資料夾存在
        var dir = Path.GetDirectoryName(outputPath);
        // For a bare file name such as "whitepaper.md" the directory is empty, and for a root path
        // it is null; both skip folder creation, and the file is written relative to the current
        // directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // 副檔名決定內容格式：.html 直出可列印的格式化 HTML，其餘存為 markdown
        var content = outputPath.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
            || outputPath.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)
            ? BuildWhitepaperPrintableHtml()
            : BuildWhitepaperMarkdown();
        // The extension check ignores case, so "C:\out\wp.HTM" gets the printable HTML while
        // "wp.txt" or "wp.md" gets Markdown; either way the text is UTF-8 with a byte-order mark.
        File.WriteAllText(outputPath, content, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    public static string BuildWhitepaperMarkdown()
    {
        // Evaluated on every call, so each export reflects the policy in force at that moment
        // rather than when the dialog opened.
        var policy = SealedModePolicyService.Evaluate();
        bool sealedActive = NetGuard.Sealed || policy.IsSealedActive;

        // The capacity is only an initial size hint; the builder grows if the text is longer.
        var sb = new System.Text.StringBuilder(capacity: 3600);
        sb.AppendLine("# " + SecurityWhitepaperText.DocTitle);
        sb.AppendLine(SecurityWhitepaperText.DocSubtitle);
        sb.AppendLine();
        sb.AppendLine(sealedActive
            ? SecurityWhitepaperText.ModeLineSealed(SealedModePolicyService.TitleShieldText, policy.StatusSummaryText)
            : SecurityWhitepaperText.ModeLineNormal);
        // The diagnostics line follows the shared telemetry opt-in flag as it is at build time.
        sb.AppendLine(PrivacyTelemetryManager.Shared.OptIn ? SecurityWhitepaperText.DiagLineOn : SecurityWhitepaperText.DiagLineOff);
        sb.AppendLine();
        sb.AppendLine(SecurityWhitepaperText.Section1);
        sb.AppendLine(SecurityWhitepaperText.Commit1);
        sb.AppendLine(SecurityWhitepaperText.Commit2);
        sb.AppendLine(SecurityWhitepaperText.Commit3);
        sb.AppendLine(SecurityWhitepaperText.Commit4);
        sb.AppendLine();
        sb.AppendLine(SecurityWhitepaperText.Section2);
        sb.AppendLine(SecurityWhitepaperText.TableHeader);
        // The alignment row declares five left-aligned columns; a Markdown renderer needs it
        // directly under the header line to treat the lines as a table.
        sb.AppendLine("| :--- | :--- | :--- | :--- | :--- |");
        sb.AppendLine(SecurityWhitepaperText.Row1);
        sb.AppendLine(SecurityWhitepaperText.Row2);
        sb.AppendLine(SecurityWhitepaperText.Row3);
        sb.AppendLine(SecurityWhitepaperText.Row4);
        sb.AppendLine(SecurityWhitepaperText.Row5);
        sb.AppendLine(SecurityWhitepaperText.Row6);
        sb.AppendLine();
        sb.AppendLine(SecurityWhitepaperText.Section3);
        sb.AppendLine(SecurityWhitepaperText.Route1);
        sb.AppendLine(SecurityWhitepaperText.Route2);
        sb.AppendLine(SecurityWhitepaperText.Route3);
        // Unlike the other route lines, this one is formatted with the sealed-mode shield text.
        sb.AppendLine(SecurityWhitepaperText.Route4(SealedModePolicyService.TitleShieldText));
        return sb.ToString();
    }

    /// <summary>可列印的 HTML 版白皮書：標題、模式徽章與 markdown 全文。</summary>
    public static string BuildWhitepaperPrintableHtml()
    {
        // The whole Markdown is HTML-encoded and placed in a pre block, so its syntax prints
        // literally rather than being rendered, and characters such as < and & cannot break the
        // page markup.
        var mdContent = System.Net.WebUtility.HtmlEncode(BuildWhitepaperMarkdown());
        var htmlLang = SecurityWhitepaperText.HtmlLang;
        var htmlTitle = System.Net.WebUtility.HtmlEncode(SecurityWhitepaperText.HtmlTitle);
        var docTitle = System.Net.WebUtility.HtmlEncode(SecurityWhitepaperText.DocTitle);
        var subtitle = System.Net.WebUtility.HtmlEncode(SecurityWhitepaperText.HtmlSubtitle);
        // The HTML badge is built from the shield text whatever the current mode; the actual mode
        // appears only in the Markdown body.
        var badge = System.Net.WebUtility.HtmlEncode(SecurityWhitepaperText.HtmlBadge(SealedModePolicyService.TitleShieldText));

        // In this verbatim interpolated string, doubled quotes produce literal quotes and doubled
        // braces produce CSS braces; the print media block drops the page background, border and
        // shadow for printing.
        return $@"<!DOCTYPE html>
<html lang=""{htmlLang}"">
<head>
<meta charset=""utf-8"" />
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"" />
<title>{htmlTitle}</title>
<style>
  body {{ font-family: ""Microsoft JhengHei UI"", ""PingFang TC"", sans-serif; color: #0f172a; background: #f8fafc; margin: 0; padding: 24px; line-height: 1.55; }}
  .sheet {{ max-width: 960px; margin: 0 auto; background: #ffffff; border: 1px solid #cbd5e1; border-radius: 8px; padding: 28px 34px; box-shadow: 0 2px 10px rgba(15,23,42,0.05); }}
  .header {{ display: flex; justify-content: space-between; align-items: center; border-bottom: 2px solid #065f46; padding-bottom: 12px; margin-bottom: 16px; }}
  .title {{ font-size: 21px; font-weight: 700; color: #064e3b; margin: 0; }}
  .badge {{ background: #065f46; color: #ecfdf5; border: 1px solid #34d399; padding: 4px 12px; border-radius: 999px; font-size: 12.5px; font-weight: 700; }}
  pre {{ white-space: pre-wrap; word-break: break-word; font-family: ""Microsoft JhengHei UI"", Consolas, monospace; font-size: 13px; background: #f8fafc; border: 1px solid #e2e8f0; border-radius: 6px; padding: 16px; margin: 0; }}
  @media print {{ body {{ background: #fff; padding: 0; }} .sheet {{ border: none; box-shadow: none; padding: 10px; }} }}
</style>
</head>
<body>
  <div class=""sheet"">
    <div class=""header"">
      <div>
        <h1 class=""title"">{docTitle}</h1>
        <div style=""font-size:12.5px;color:#475569;"">{subtitle}</div>
      </div>
      <div class=""badge"">{badge}</div>
    </div>
    <pre>{mdContent}</pre>
  </div>
</body>
</html>";
    }
}
