using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// One flagged field that has to be backfilled and signed off before the
/// output can be treated as field-ready.
/// </summary>
public sealed record UnconfirmedPlaceholderItem(
    // Stable, machine-usable identifier.
    string Key,
    // Short human label shown in the bold heading.
    string Category,
    // The field path the item refers to.
    string FieldPath,
    // The field's current content, shown verbatim so the reviewer sees
    // which stand-in text / blank / out-of-range value is there right now.
    string CurrentValue,
    // Human-readable risk explanation for this item.
    string RiskDescription,
    // Optional line number shown after the field path; null when unknown.
    int? LineNumber = null);

/// <summary>
/// Trial-edition export dialog: offers the procurement pack and the 3D HTML
/// export as two cards, plus a button to enter a licence.
/// </summary>
public sealed class TrialExportBreakthroughDialog : Window
{
    /// <summary>
    /// Each action runs only after this window has closed, so the chosen export or the licence
    /// entry opens with no trial dialog still on screen.
    /// </summary>
    public TrialExportBreakthroughDialog(
        string projectTitle,
        int totalChecks,
        Action onExportProcurementPack,
        Action onExport3dHtml,
        Action onOpenLicense)
    {
        Title = TrialExportText.WindowTitle;
        Width = 660;
        // Height follows the content, while MinHeight keeps at least 430 when the two cards need
        // less.
        SizeToContent = SizeToContent.Height;
        MinHeight = 430;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // NoResize together with the fixed width keeps the two cards at one layout.
        ResizeMode = ResizeMode.NoResize;
        Background = (Brush)Application.Current.Resources["Bg"];
        Foreground = (Brush)Application.Current.Resources["Ink"];
        FontFamily = (FontFamily)Application.Current.Resources["UiFont"];

        var root = new DockPanel();

        var header = new Border
        {
            Background = (Brush)Application.Current.Resources["Primary"],
            Padding = new Thickness(18, 14, 18, 14)
        };
        var headerStack = new StackPanel();
        headerStack.Children.Add(new TextBlock
        {
            Text = TrialExportText.Headline,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
        // The intro text is built from the project title and the check count passed in; this
        // dialog does not check either one.
        headerStack.Children.Add(new TextBlock
        {
            Text = TrialExportText.Intro(projectTitle, totalChecks),
            Foreground = new SolidColorBrush(Color.FromRgb(0xD2, 0xE3, 0xF3)),
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        header.Child = headerStack;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var bottomBar = new Border
        {
            Background = (Brush)Application.Current.Resources["Surface"],
            BorderBrush = (Brush)Application.Current.Resources["Line"],
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 10, 16, 10)
        };
        var bottomGrid = new DockPanel();

        var closeBtn = new Button
        {
            Content = TrialExportText.LaterButton,
            IsCancel = true,
            Padding = new Thickness(14, 5, 14, 5)
        };
        // Close without setting DialogResult; shown modally, the result comes back as false, the
        // same as Escape through IsCancel.
        closeBtn.Click += (_, _) => Close();
        DockPanel.SetDock(closeBtn, Dock.Right);
        bottomGrid.Children.Add(closeBtn);

        // The license button sits beside close so both exits read on one
        // row; it closes this dialog first and then opens the key entry.
        var licenseBtn = new Button
        {
            Content = TrialExportText.LicenseButton,
            Padding = new Thickness(12, 5, 12, 5)
        };
        licenseBtn.Click += (_, _) =>
        {
            // Close comes first, then the callback, so a licence window it opens does not appear
            // over this one.
            Close();
            onOpenLicense();
        };
        // Added last without a dock side, so as the last DockPanel child it fills the space left
        // of the close button.
        bottomGrid.Children.Add(licenseBtn);

        bottomBar.Child = bottomGrid;
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        root.Children.Add(bottomBar);

        var listStack = new StackPanel { Margin = new Thickness(16, 14, 16, 10) };

        // Two exports, laid out as two cards: the procurement pack
        // (accented) and the self-contained 3D HTML export.
        var packCard = new Border
        {
            Style = (Style)Application.Current.Resources["Card"],
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(14, 11, 14, 11),
            BorderBrush = (Brush)Application.Current.Resources["Accent"],
            BorderThickness = new Thickness(1.5)
        };
        var packDock = new DockPanel();
        var packBtn = new Button
        {
            Content = TrialExportText.ProcButton,
            Style = (Style)Application.Current.Resources["PrimaryButton"],
            Padding = new Thickness(14, 7, 14, 7),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        packBtn.Click += (_, _) =>
        {
            // The same order as the licence button: the window closes, then the export runs.
            Close();
            onExportProcurementPack();
        };
        DockPanel.SetDock(packBtn, Dock.Right);
        packDock.Children.Add(packBtn);
        var packStack = new StackPanel();
        packStack.Children.Add(new TextBlock
        {
            Text = TrialExportText.Card1Title,
            FontWeight = FontWeights.Bold,
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap
        });
        packStack.Children.Add(new TextBlock
        {
            Text = TrialExportText.Card1Body,
            Style = (Style)Application.Current.Resources["Caption"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        packDock.Children.Add(packStack);
        packCard.Child = packDock;
        listStack.Children.Add(packCard);

        // Neutral card without an accent border.
        var html3dCard = new Border
        {
            Style = (Style)Application.Current.Resources["Card"],
            Margin = new Thickness(0),
            Padding = new Thickness(14, 11, 14, 11)
        };
        var card2Dock = new DockPanel();
        var html3dBtn = new Button
        {
            Content = ExportText.Html3dButton,
            Padding = new Thickness(14, 7, 14, 7),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        html3dBtn.Click += (_, _) =>
        {
            Close();
            onExport3dHtml();
        };
        DockPanel.SetDock(html3dBtn, Dock.Right);
        card2Dock.Children.Add(html3dBtn);
        var card2Stack = new StackPanel();
        card2Stack.Children.Add(new TextBlock
        {
            Text = TrialExportText.Card2Title,
            FontWeight = FontWeights.Bold,
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap
        });
        card2Stack.Children.Add(new TextBlock
        {
            Text = TrialExportText.Card2Body,
            Style = (Style)Application.Current.Resources["Caption"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        card2Dock.Children.Add(card2Stack);
        html3dCard.Child = card2Dock;
        listStack.Children.Add(html3dCard);

        // The card list is the last DockPanel child and takes the space between the header and the
        // bottom bar; it has no ScrollViewer, so it relies on SizeToContent for its height.
        root.Children.Add(listStack);

        Content = root;
    }
}
