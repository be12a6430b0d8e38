/*
 * Builds a modal sign-off gate that lists each flagged placeholder item as a card with a jump
 * button and a tick box, and keeps a confirm button disabled until every box is ticked. The
 * constructor lays out the header, the bottom bar and the scrolling list, and records each item's
 * check box in a shared list. Each tick or untick reruns UpdateProgress, which recounts that list
 * and updates the confirm button and the progress line together. The gate ends in one of three
 * ways: back or Esc gives a false result, confirm gives true, and a jump gives false with
 * JumpedTarget set to the clicked item before the optional callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// Gating sign-off dialog used by the drawing-bound exports (DXF /
/// structure profile). The export only proceeds once the user has ticked
/// every backfill item: the confirm button stays DISABLED until every
/// item carries a sign-off tick.
///
/// "Jump" closes with the clicked item so the window can select the field
/// and return here for the re-check.
/// </summary>
public sealed class PlaceholderSignOffGateDialog : Window
{
    /// <summary>
    /// These are held as fields because UpdateProgress rewrites the confirm button's enabled state
    /// and the progress line each time a tick changes.
    /// </summary>
    private readonly Button _confirmBtn;
    private readonly TextBlock _progressText;

    /// <summary>The item whose jump button was clicked, which in turn closed
    /// this window; null when the gate ended another way.</summary>
    public UnconfirmedPlaceholderItem? JumpedTarget { get; private set; }

    /// <summary>The flagged items, in list order.</summary>
    public IReadOnlyList<UnconfirmedPlaceholderItem> Items { get; }

    /// <summary>
    /// Items is kept as passed. An empty list gives a header count of zero, no cards, and a confirm
    /// button that stays disabled, because UpdateProgress requires at least one box. The handlers
    /// below set DialogResult, which WPF allows only on a window shown as a dialog, so this window
    /// must be opened with ShowDialog.
    /// </summary>
    public PlaceholderSignOffGateDialog(
        IReadOnlyList<UnconfirmedPlaceholderItem> items,
        string exportActionLabel,
        Action<UnconfirmedPlaceholderItem>? onJumpToField)
    {
        Items = items;

        Title = PlaceholderGateText.WindowTitle;
        Width = 860;
        Height = 600;
        MinWidth = 700;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.Resources["Bg"];
        Foreground = (Brush)Application.Current.Resources["Ink"];
        FontFamily = (FontFamily)Application.Current.Resources["UiFont"];

        // The header and bottom bar are docked before the scroll viewer is added, so the list, as
        // the last child, fills the space between them.
        var root = new DockPanel();

        var header = new Border
        {
            // A sign-off gate states requirements, so the header reads
            // dark orange like a hard-stop warning.
            Background = new SolidColorBrush(Color.FromRgb(0x9A, 0x34, 0x12)),
            Padding = new Thickness(18, 13, 18, 13)
        };
        var headerStack = new StackPanel();
        headerStack.Children.Add(new TextBlock
        {
            Text = PlaceholderGateText.Header(items.Count, exportActionLabel),
            Foreground = Brushes.White,
            FontSize = 15.5,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = PlaceholderGateText.Intro,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xED, 0xD5)),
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
            Padding = new Thickness(16, 11, 16, 11)
        };
        var bottomGrid = new DockPanel();

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        DockPanel.SetDock(buttonRow, Dock.Right);

        var backButton = new Button
        {
            Content = PlaceholderGateText.BackButton,
            IsCancel = true,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // IsCancel also routes Esc to this button, so Esc and Back both end with a false result
        // and JumpedTarget left null.
        backButton.Click += (_, _) =>
        {
            DialogResult = false;
            Close();
        };

        _confirmBtn = new Button
        {
            Content = PlaceholderGateText.ConfirmButton,
            // Starts disabled: confirming is not possible until every
            // backfill item carries a sign-off tick.
            IsEnabled = false,
            Padding = new Thickness(16, 6, 16, 6),
            Style = (Style)Application.Current.Resources["PrimaryButton"]
        };
        _confirmBtn.Click += (_, _) =>
        {
            DialogResult = true;
            Close();
        };

        buttonRow.Children.Add(backButton);
        buttonRow.Children.Add(_confirmBtn);
        bottomGrid.Children.Add(buttonRow);

        _progressText = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["Danger"]
        };
        // It is added after the right-docked button row, so as the last child the progress text
        // takes the remaining width to the left of the buttons.
        bottomGrid.Children.Add(_progressText);

        bottomBar.Child = bottomGrid;
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        root.Children.Add(bottomBar);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(14, 12, 14, 12)
        };
        var listStack = new StackPanel();

        for (int i = 0; i < items.Count; i++)
        {
            // The item goes into a local declared inside the loop body, so each jump handler
            // captures its own item rather than a shared loop variable.
            var item = items[i];

            var row = new Border
            {
                Style = (Style)Application.Current.Resources["Card"],
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(14, 11, 14, 11),
                // Amber border marks each row as a blocking item.
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
                BorderThickness = new Thickness(1)
            };

            var rowStack = new StackPanel();

            var titleRow = new DockPanel();
            var jumpBtn = new Button
            {
                Content = PlaceholderGateText.JumpButton,
                Style = (Style)Application.Current.Resources["SmallButton"],
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Jump closes this window so the caller can select the field and
            // re-open the gate for a recheck.
            jumpBtn.Click += (_, _) =>
            {
                // JumpedTarget is set before closing so the caller can read it once ShowDialog
                // returns. The callback runs only after Close has been called.
                JumpedTarget = item;
                DialogResult = false;
                Close();
                onJumpToField?.Invoke(item);
            };
            DockPanel.SetDock(jumpBtn, Dock.Right);
            titleRow.Children.Add(jumpBtn);

            var titleInfo = new WrapPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };

            // Numbering is one-based and taken from i when the card is built, so the third item's
            // badge reads "3. " followed by its category.
            var categoryBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF7, 0xED)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xFD, 0xBA, 0x74)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 1, 7, 1),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = $"{i + 1}. {item.Category}",
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xC2, 0x41, 0x0C))
                }
            };
            titleInfo.Children.Add(categoryBadge);

            // When LineNumber is null the path is shown alone; when it holds a value such as 42,
            // LineSuffix(42) is appended to the path.
            titleInfo.Children.Add(new TextBlock
            {
                Text = item.FieldPath + (item.LineNumber is { } ln ? PlaceholderGateText.LineSuffix(ln) : ""),
                FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            titleInfo.Children.Add(new TextBlock
            {
                Text = PlaceholderGateText.CurrentValue(item.CurrentValue),
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09)),
                VerticalAlignment = VerticalAlignment.Center
            });

            titleRow.Children.Add(titleInfo);

            rowStack.Children.Add(titleRow);

            rowStack.Children.Add(new TextBlock
            {
                Text = item.RiskDescription,
                Style = (Style)Application.Current.Resources["Caption"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 8)
            });

            var itemCheck = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = PlaceholderGateText.ItemCheck,
                    TextWrapping = TextWrapping.Wrap
                },
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // Toggle-only: deliberately no write back to the draft.
            itemCheck.Checked += (_, _) => UpdateProgress();
            // Because Unchecked is handled as well as Checked, unticking any box disables confirm
            // again.
            itemCheck.Unchecked += (_, _) => UpdateProgress();
            _itemChecks.Add(itemCheck);
            rowStack.Children.Add(itemCheck);

            row.Child = rowStack;
            listStack.Children.Add(row);
        }

        scroll.Content = listStack;
        root.Children.Add(scroll);

        Content = root;

        // Runs once after the list is built, to fill the progress line, which is empty until then,
        // and to set the confirm button for the initial all-unticked state.
        UpdateProgress();
    }

    /// <summary>
    /// Although it is declared after the constructor, this initializer runs before the constructor
    /// body, so the list already exists when the loop adds each box to it.
    /// </summary>
    private readonly List<CheckBox> _itemChecks = new();

    /// <summary>
    /// Recounts the ticks on every call rather than keeping a running total. With three items and
    /// two ticked, acknowledged is 2 and total is 3, so confirm stays disabled and Progress(2, 3)
    /// shows in the Danger brush. Ticking the third box gives AllConfirmed(3, 3) in the Success
    /// brush.
    /// </summary>
    private void UpdateProgress()
    {
        int total = _itemChecks.Count;
        // IsChecked is a nullable bool, so a box in the indeterminate (null) state counts as
        // unticked.
        int acknowledged = _itemChecks.Count(c => c.IsChecked == true);
        bool allChecked = total > 0 && acknowledged == total;

        _confirmBtn.IsEnabled = allChecked;
        _progressText.Text = allChecked
            ? PlaceholderGateText.AllConfirmed(acknowledged, total)
            : PlaceholderGateText.Progress(acknowledged, total);
        _progressText.Foreground = allChecked
            ? (Brush)Application.Current.Resources["Success"]
            : (Brush)Application.Current.Resources["Danger"];
    }

    /// <summary>
    /// Test entry: sets every item's tick exactly as a user ticking each one
    /// would, then re-runs the same progress refresh the toggle handlers run,
    /// keeping the confirm button and the count line in step with the ticks.
    /// </summary>
    public void SetAllCheckedForTesting(bool isChecked)
    {
        foreach (var itemCheck in _itemChecks)
            itemCheck.IsChecked = isChecked;
        // Setting IsChecked to the value it already holds raises no Checked or Unchecked event, so
        // this call refreshes the state even when no box changed.
        UpdateProgress();
    }
}
