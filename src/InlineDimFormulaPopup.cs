/*
 * Small popup editor for one section dimension. Open binds the popup to a dimension and a commit
 * callback, fills the box with the current value and places the popup near the dimension's screen
 * anchor. As the user types, EngineeringInput.TryEvaluate drives a green preview or a red error.
 * Enter or the confirm button commits, and Escape closes without committing. One instance can be
 * reused: each Open replaces the active dimension and callback, which both preview and commit
 * read.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace HydroStudio;

public sealed class InlineDimFormulaPopup
{
    private readonly Popup _popup;
    private readonly TextBlock _titleBlock;
    private readonly TextBox _inputBox;
    private readonly TextBlock _previewBlock;
    private readonly Button _okBtn;
    /// <summary>
    /// Null until the first Open; preview and commit return early while it is null.
    /// </summary>
    private EditableSectionDim? _activeDim;
    private Action<EditableSectionDim, double, string>? _onCommit;

    public InlineDimFormulaPopup()
    {
        _titleBlock = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)),
            Margin = new Thickness(0, 0, 0, 4)
        };

        _inputBox = new TextBox
        {
            Width = 156,
            FontSize = 13,
            Padding = new Thickness(6, 3, 6, 3),
            VerticalContentAlignment = VerticalAlignment.Center
        };

        _previewBlock = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69)),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 210
        };

        _okBtn = new Button
        {
            Content = CanvasRulerText.PopupConfirm,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 11.5,
            Cursor = Cursors.Hand
        };
        _okBtn.Click += (_, _) => TryCommitCurrent();

        var inputRow = new StackPanel { Orientation = Orientation.Horizontal };
        inputRow.Children.Add(_inputBox);
        inputRow.Children.Add(_okBtn);

        var content = new StackPanel();
        content.Children.Add(_titleBlock);
        content.Children.Add(inputRow);
        content.Children.Add(_previewBlock);

        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8)),
            BorderThickness = new Thickness(1.6),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 8, 10, 8),
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 3, Opacity = 0.22 },
            Child = content
        };

        // With StaysOpen false, a click outside closes the popup without committing.
        _popup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = false,
            Placement = PlacementMode.RelativePoint,
            Child = card
        };

        _inputBox.TextChanged += (_, _) => UpdateLivePreview();
        // PreviewKeyDown catches Enter and Escape before the TextBox handles them, and marking
        // them handled stops further routing.
        _inputBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                TryCommitCurrent();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _popup.IsOpen = false;
            }
        };
    }

    public bool IsOpen => _popup.IsOpen;

    public void Open(UIElement targetElement, EditableSectionDim dim, Action<EditableSectionDim, double, string> onCommit)
    {
        _activeDim = dim;
        _onCommit = onCommit;
        _titleBlock.Text = CanvasRulerText.PopupTitle(dim.DisplayLabel, dim.CurrentValue);
        // The confirm caption is set again on each Open so it follows any language change since
        // construction.
        _okBtn.Content = CanvasRulerText.PopupConfirm;
        // Invariant culture with "0.###" always uses a point separator: 2.5 gives "2.5" and
        // 1.23456 gives "1.235".
        _inputBox.Text = dim.CurrentValue.ToString("0.###", CultureInfo.InvariantCulture);
        UpdateLivePreview();

        _popup.PlacementTarget = targetElement;
        // Offsets are relative to the target: 40 left of and 8 below the anchor, floored at 8. An
        // anchor at (20, 100) gives (8, 108).
        _popup.HorizontalOffset = Math.Max(8, dim.AnchorScreen.X - 40);
        _popup.VerticalOffset = Math.Max(8, dim.AnchorScreen.Y + 8);
        _popup.IsOpen = true;
        // Focus followed by SelectAll lets the first keystroke replace the old value.
        _inputBox.Focus();
        _inputBox.SelectAll();
    }

    public void Close()
    {
        _popup.IsOpen = false;
    }

    private void UpdateLivePreview()
    {
        if (_activeDim == null) return;
        if (EngineeringInput.TryEvaluate(_inputBox.Text, _activeDim.Unit, false, out double value, out _, out string error, out string hint, _activeDim.Key))
        {
            // The parser accepts zero and negatives, but they are shown as errors here to match
            // the commit check.
            if (value <= 0)
            {
                _previewBlock.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
                _previewBlock.Text = CanvasRulerText.PopupMustBePositive;
                return;
            }
            _previewBlock.Foreground = new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69));
            // For 1.2 in m with no hint, this reads "= 1.200 m" followed by the apply prompt; a
            // hint replaces the prompt after a separator.
            _previewBlock.Text = $"= {value:0.000} {_activeDim.Unit}" + (string.IsNullOrEmpty(hint) ? CanvasRulerText.PopupEnterToApply : " · " + hint);
        }
        else
        {
            _previewBlock.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
            _previewBlock.Text = error;
        }
    }

    private void TryCommitCurrent()
    {
        if (_activeDim == null) return;
        string raw = _inputBox.Text.Trim();
        // Commit uses the trimmed text and also rejects NaN and infinity. On failure it refreshes
        // the preview to show why, and the popup stays open.
        if (!EngineeringInput.TryEvaluate(raw, _activeDim.Unit, false, out double value, out _, out _) || !double.IsFinite(value) || value <= 0)
        {
            UpdateLivePreview();
            return;
        }

        // Local copies are taken and the popup is closed before the callback runs, so the callback
        // may call Open again for another dimension without affecting this commit.
        EditableSectionDim dim = _activeDim;
        var cb = _onCommit;
        _popup.IsOpen = false;
        cb?.Invoke(dim, value, raw);
    }
}
