/*
 * Shows solver diagnostic cards in a WPF bordered panel and reports, through CardLocateRequested,
 * which card the user wants to jump to. LoadCards replaces the held list, rebuilds one visual per
 * card, and sets the header count, or hides the panel when the list is empty. The constructor
 * hooks LayoutUpdated so that a change in UiI18n.CurrentLanguage triggers ApplyLanguage, which
 * relocalizes the held cards and passes them back through LoadCards. Clicking a card body, its
 * locate button or the header jump button raises the same event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 求解器诊断的「纯业务文字」面板：每张 <see cref="PlainDiagnosticCard"/> 展示出问题的位置、
/// 白话物理原因、建议处理和规则教练提示，卡片可一键定位到出问题的物件。
/// </summary>
public sealed class PlainDiagnosticPanel : Border
{
    private readonly StackPanel _cardsHost;
    private readonly TextBlock _headerBadge;
    private readonly Button _firstJumpBtn;
    /// <summary>
    /// Replaced as a whole by LoadCards and never edited in place; CurrentCards and the header jump
    /// button both read this list.
    /// </summary>
    private List<PlainDiagnosticCard> _cards = new();
    /// <summary>
    /// Holds the language the panel was last rendered in, so the LayoutUpdated handler can tell
    /// when the language has changed.
    /// </summary>
    private string _uiLanguage;

    public event Action<PlainDiagnosticCard>? CardLocateRequested;

    public IReadOnlyList<PlainDiagnosticCard> CurrentCards => _cards;

    public PlainDiagnosticPanel()
    {
        CornerRadius = new CornerRadius(10);
        BorderThickness = new Thickness(1.2);
        Padding = new Thickness(12, 10, 12, 10);
        Margin = new Thickness(0, 0, 0, 10);
        // The panel starts hidden and only becomes visible once LoadCards receives at least one
        // card.
        Visibility = Visibility.Collapsed;
        SetResourceReference(BackgroundProperty, "Surface");
        BorderBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));

        var root = new StackPanel();

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        _firstJumpBtn = new Button
        {
            Content = PlainDiagText.FirstJumpButton,
            Padding = new Thickness(10, 3, 10, 3),
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = Cursors.Hand,
        };
        DockPanel.SetDock(_firstJumpBtn, Dock.Right);
        _firstJumpBtn.Click += (_, _) =>
        {
            // The header button stays clickable when there are no cards, so an empty list is
            // ignored here instead of indexing past the end.
            if (_cards.Count > 0)
                CardLocateRequested?.Invoke(_cards[0]);
        };
        header.Children.Add(_firstJumpBtn);

        _headerBadge = new TextBlock
        {
            Text = PlainDiagText.HeaderIdle,
            FontSize = 13.5,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        header.Children.Add(_headerBadge);

        root.Children.Add(header);

        _cardsHost = new StackPanel();
        // The scroll viewer caps the card list at 250 units of height, and any cards beyond that
        // scroll.
        var scroll = new ScrollViewer
        {
            MaxHeight = 250,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _cardsHost,
        };
        root.Children.Add(scroll);

        Child = root;
        _uiLanguage = UiI18n.CurrentLanguage;
        // LayoutUpdated fires on many layout passes, so the ordinal string comparison returns
        // early unless the current language actually differs from the stored one.
        LayoutUpdated += (_, _) =>
        {
            if (string.Equals(_uiLanguage, UiI18n.CurrentLanguage, StringComparison.Ordinal))
                return;

            _uiLanguage = UiI18n.CurrentLanguage;
            ApplyLanguage();
        };
    }

    public void ApplyLanguage()
    {
        _firstJumpBtn.Content = PlainDiagText.FirstJumpButton;
        if (_cards.Count > 0)
        {
            // Each card is relocalized and the panel is rebuilt, and LoadCards also rewrites the
            // header with the count. The return keeps the idle header text from overwriting it.
            LoadCards(_cards.Select(PlainDiagnosticTranslator.Relocalize).ToList());
            return;
        }

        _headerBadge.Text = PlainDiagText.HeaderIdle;
    }

    public void LoadCards(IReadOnlyList<PlainDiagnosticCard> cards)
    {
        // A null argument is treated as an empty list. ToList makes a separate copy, so later
        // changes to the caller's list do not affect the panel.
        _cards = cards?.ToList() ?? new List<PlainDiagnosticCard>();
        _cardsHost.Children.Clear();

        if (_cards.Count == 0)
        {
            // The method returns before touching the header, so the badge keeps its previous text
            // while the panel is hidden.
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;
        // With three cards, for example, the header shows HeaderWithCount(3).
        _headerBadge.Text = PlainDiagText.HeaderWithCount(_cards.Count);

        foreach (var card in _cards)
            _cardsHost.Children.Add(CreateCardElement(card));
    }

    private UIElement CreateCardElement(PlainDiagnosticCard card)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(140, 239, 68, 68)),
            Background = new SolidColorBrush(Color.FromArgb(18, 239, 68, 68)),
            Padding = new Thickness(11, 8, 11, 8),
            Margin = new Thickness(0, 0, 0, 7),
            Cursor = Cursors.Hand,
            Tag = card,
        };
        // A left-button release anywhere on the card's border requests a locate for this card,
        // except when the release came from a button.
        border.MouseLeftButtonUp += (_, e) =>
        {
            // 不拦截卡片按钮本身的点击（下面的"定位"按钮自己会触发 click 事件，不冒泡到卡片）
            if (e.OriginalSource is Button)
                return;
            CardLocateRequested?.Invoke(card);
        };

        var stack = new StackPanel();

        // 位置 + 定位按钮
        var topRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var locateBtn = new Button
        {
            Content = PlainDiagText.LocateButton,
            Padding = new Thickness(9, 2, 9, 2),
            FontSize = 11,
            Cursor = Cursors.Hand,
        };
        DockPanel.SetDock(locateBtn, Dock.Right);
        // The button raises the event directly, so the card-level handler above skips
        // button-originated events to avoid a second request.
        locateBtn.Click += (_, _) => CardLocateRequested?.Invoke(card);
        topRow.Children.Add(locateBtn);

        topRow.Children.Add(new TextBlock
        {
            Text = PlainDiagText.LocationLine(card.LocationAndMember),
            FontWeight = FontWeights.Bold,
            FontSize = 12.5,
            Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(topRow);

        // 物理原因
        var reasonText = new TextBlock
        {
            Text = PlainDiagText.ReasonLine(card.PhysicalReasonPlain),
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 3),
            TextWrapping = TextWrapping.Wrap,
        };
        reasonText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        stack.Children.Add(reasonText);

        // 建议处理
        stack.Children.Add(new TextBlock
        {
            Text = PlainDiagText.ActionLine(card.SuggestedAction),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(4, 120, 87)),
            Margin = new Thickness(0, 1, 0, 2),
            TextWrapping = TextWrapping.Wrap,
        });

        // 规则教练提示（可为空）
        foreach (var note in card.RuleCoachNotes)
        {
            // Each coach note becomes its own indented line, and a card without notes adds no
            // lines.
            stack.Children.Add(new TextBlock
            {
                Text = "💡 " + note,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(3, 105, 161)),
                Margin = new Thickness(8, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // The finished border is returned to LoadCards, which appends it to _cardsHost in list
        // order.
        border.Child = stack;
        return border;
    }
}
