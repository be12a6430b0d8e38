/*
 * A WPF modal window filters a fixed set of palette entries as the user types and lets them pick
 * one with the arrow keys. It then either returns the entry, jumps to it, or writes a new
 * parameter value in place. Each keystroke runs FilterEntries, which drops any typed assignment
 * part, scores every entry per token and keeps only entries that match all tokens, best first.
 * While the inline edit bar is visible, _inlineEditingEntry holds its target, Enter commits the
 * value box and the arrow keys stop moving the list. Before DialogResult closes the window, the
 * result is reported through SelectedEntry, HandledByInlineEdit and InlineEditStatusMessage. The
 * static FilterEntries and TryExecuteInlineEditHeadless run the same matching and commit path with
 * no window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 全域命令 / 工程文件搜尋 / 參數原地直改面板（仿 VSCode Ctrl+P / Command Palette）。
/// 上方搜尋打字、方向鍵上下選擇、Enter 觸發。
/// Enter 原地改值 / Ctrl+Enter 跳轉展開右側參數面板、支援 phi = 32 / n=7 / 大底厚度=120cm 等直改。
/// </summary>
internal sealed class CommandPaletteDialog : Window
{
    /// <summary>
    /// Snapshot of the constructor's entries, enumerated once there, so that each refresh filters a
    /// stable list rather than re-enumerating the caller's sequence.
    /// </summary>
    private readonly List<PaletteEntry> _all;
    private readonly TextBox _searchBox;
    private readonly ListBox _listBox;
    private readonly TextBlock _countText;

    private readonly Border _inlineEditBar;
    private readonly TextBlock _inlineTargetLabel;
    private readonly TextBox _inlineValueBox;
    private readonly TextBlock _inlineErrorText;
    /// <summary>
    /// Target of the inline edit bar. It is set only by EnterInlineEditMode and cleared by
    /// ExitInlineEditMode, and JumpToSelectedEntry prefers it over the list selection.
    /// </summary>
    private PaletteEntry? _inlineEditingEntry;

    /// <summary>
    /// Returns one of the three language variants; UiI18n.Pick decides which one applies.
    /// </summary>
    private static string L(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// Maps the internal category keys to display labels, returning the key itself as the Chinese
    /// label. Unknown categories pass through unchanged. ScoreToken also uses this, so a category
    /// can be found by its translated name.
    /// </summary>
    internal static string CategoryDisplay(string category) => category switch
    {
        "視圖頁" => L(category, "View", "ビュー"),
        "工程工具" => L(category, "Tool", "ツール"),
        "動作" => L(category, "Action", "操作"),
        "參數" => L(category, "Parameter", "パラメータ"),
        "標案視角" => L(category, "Perspective", "案件ビュー"),
        _ => category
    };

    /// <summary>
    /// Set only just before DialogResult becomes true, so it stays null when the user closes with
    /// Esc.
    /// </summary>
    public PaletteEntry? SelectedEntry { get; private set; }
    /// <summary>為 true 時表示在命令面板內部已直接執行原地數值修改（不需外層再彈窗）。</summary>
    public bool HandledByInlineEdit { get; private set; }
    /// <summary>原地直改後的成功結果文字。</summary>
    public string InlineEditStatusMessage { get; private set; } = "";

    /// <summary>
    /// Builds the whole layout in code. Application.FindResource throws if a named resource such as
    /// "Surface" or "Line" is missing, so the application must define these keys before the dialog
    /// opens.
    /// </summary>
    public CommandPaletteDialog(IEnumerable<PaletteEntry> entries)
    {
        _all = entries.ToList();
        Title = L("全域工程符號搜尋與原地直改面板（Ctrl+K）", "Parameter Search & Inline Edit (Ctrl+K)", "パラメータ横断検索・その場編集（Ctrl+K）");
        Width = 740;
        Height = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = (Brush)Application.Current.FindResource("Surface");
        Foreground = (Brush)Application.Current.FindResource("Ink");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");

        var dock = new DockPanel { Margin = new Thickness(14) };

        // 上方搜尋區
        var searchBox = new Border
        {
            Background = (Brush)Application.Current.FindResource("SurfaceAlt"),
            BorderBrush = (Brush)Application.Current.FindResource("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var searchPanel = new DockPanel();
        var icon = new TextBlock
        {
            Text = "🔍",
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        DockPanel.SetDock(icon, Dock.Left);
        _countText = new TextBlock
        {
            FontSize = 11.5,
            Foreground = (Brush)Application.Current.FindResource("Muted"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        DockPanel.SetDock(_countText, Dock.Right);
        _searchBox = new TextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = (Brush)Application.Current.FindResource("Ink"),
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Shares the search box's grid cell as an overlay hint. Because it is not hit-test
        // visible, clicks fall through to the TextBox underneath.
        var placeholder = new TextBlock
        {
            Text = L("輸入力學符號（phi, c, fc', fy, n, CN, N）、俗稱（大底厚度、保護層、出水高）或 phi = 32 直改…", "Symbol (phi, c, fc', fy, n, CN, N), name (base slab, cover, freeboard) or phi = 32 to edit…", "記号（phi, c, fc', fy, n, CN, N）・通称（底版厚、かぶり、余裕高）を入力、または phi = 32 でその場変更…"),
            Foreground = (Brush)Application.Current.FindResource("Muted"),
            FontSize = 12.5,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0)
        };
        var inputGrid = new Grid();
        inputGrid.Children.Add(_searchBox);
        inputGrid.Children.Add(placeholder);
        // Any change to the query leaves inline mode without moving focus, so typing continues in
        // the search box, and then rebuilds the list. The null-conditional covers the bar not yet
        // being assigned further down in the constructor.
        _searchBox.TextChanged += (_, _) =>
        {
            placeholder.Visibility = _searchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_inlineEditBar?.Visibility == Visibility.Visible)
            {
                ExitInlineEditMode(refocusSearch: false);
            }
            RefreshList();
        };
        searchPanel.Children.Add(icon);
        searchPanel.Children.Add(_countText);
        searchPanel.Children.Add(inputGrid);
        searchBox.Child = searchPanel;
        DockPanel.SetDock(searchBox, Dock.Top);

        // ⚡ 原地參數修改工具列（當命中可直改的參數時顯示在上方）
        _inlineEditBar = new Border
        {
            Visibility = Visibility.Collapsed,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1.5),
            BorderBrush = (Brush)Application.Current.FindResource("Accent"),
            Background = (Brush)Application.Current.FindResource("AccentSoft"),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var inlineStack = new StackPanel();
        _inlineTargetLabel = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            FontSize = 12.5,
            Foreground = (Brush)Application.Current.FindResource("Ink"),
            Margin = new Thickness(0, 0, 0, 6),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        inlineStack.Children.Add(_inlineTargetLabel);

        var inlineInputRow = new DockPanel();
        // Applies the value box through CommitInlineValue, the same path that Enter takes while
        // the bar is visible.
        var commitBtn = new Button
        {
            Content = L("✓ 寫入參數 (Enter)", "✓ Apply value (Enter)", "✓ 値を書き込む (Enter)"),
            Style = (Style)Application.Current.FindResource("PrimaryButton"),
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(8, 0, 0, 0)
        };
        commitBtn.Click += (_, _) => CommitInlineValue();
        var jumpBtn = new Button
        {
            Content = L("↗ 跳轉展開面板 (Ctrl+Enter)", "↗ Go to parameter panel (Ctrl+Enter)", "↗ パラメータパネルへ移動 (Ctrl+Enter)"),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(6, 0, 0, 0)
        };
        jumpBtn.Click += (_, _) => JumpToSelectedEntry();
        // DockPanel docks children in the order they are added. Because jumpBtn is added first, it
        // sits at the far right with commitBtn to its left, and the value box, added last, fills
        // the remaining width.
        DockPanel.SetDock(jumpBtn, Dock.Right);
        DockPanel.SetDock(commitBtn, Dock.Right);

        _inlineValueBox = new TextBox
        {
            FontSize = 13.5,
            Padding = new Thickness(8, 4, 8, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = L("輸入新數值（支援四則算式與附帶單位如 50cm）後按 Enter 立即完成修改並支援 Ctrl+Z 復原", "Enter a new value (arithmetic expressions and units such as 50cm are accepted) and press Enter to apply; Ctrl+Z undoes the change.", "新しい値を入力し（四則演算や 50cm などの単位付き入力に対応）、Enter で確定します。Ctrl+Z で元に戻せます。")
        };
        inlineInputRow.Children.Add(jumpBtn);
        inlineInputRow.Children.Add(commitBtn);
        inlineInputRow.Children.Add(_inlineValueBox);
        inlineStack.Children.Add(inlineInputRow);

        // Hidden until a commit attempt fails or EnterInlineEditMode receives an initial error.
        _inlineErrorText = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            Foreground = Theme.Danger,
            FontSize = 11.5,
            Margin = new Thickness(2, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        inlineStack.Children.Add(_inlineErrorText);

        _inlineEditBar.Child = inlineStack;
        DockPanel.SetDock(_inlineEditBar, Dock.Top);

        // 底部快捷鍵說明
        var footer = new TextBlock
        {
            Text = L("↑↓ 選擇  ·  Enter 原地改值（或輸入 符號=數值 直接套用） ·  Ctrl+Enter 跳轉展開右側參數列並閃爍  ·  Esc 返回／關閉", "↑↓ Select  ·  Enter Edit in place (or type symbol = value to apply)  ·  Ctrl+Enter Jump to the parameter in the side panel  ·  Esc Back / Close", "↑↓ 選択  ·  Enter その場で変更（記号 = 値 の入力で直接適用）  ·  Ctrl+Enter 右側パネルの該当パラメータへ移動  ·  Esc 戻る／閉じる"),
            FontSize = 11.5,
            Foreground = (Brush)Application.Current.FindResource("Muted"),
            Margin = new Thickness(2, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        // 下方列表
        _listBox = new ListBox
        {
            BorderBrush = (Brush)Application.Current.FindResource("Line"),
            BorderThickness = new Thickness(1),
            Background = (Brush)Application.Current.FindResource("Surface"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // 關閉橫向捲軸，讓項目寬度隨列表自適應
        ScrollViewer.SetHorizontalScrollBarVisibility(_listBox, ScrollBarVisibility.Disabled);
        // Enables recycling virtualization on the list's items panel.
        VirtualizingPanel.SetIsVirtualizing(_listBox, true);
        VirtualizingPanel.SetVirtualizationMode(_listBox, VirtualizationMode.Recycling);
        // Double-click always jumps to the entry and never starts an inline edit.
        _listBox.MouseDoubleClick += (_, _) => JumpToSelectedEntry();

        // The add order matters: the list box goes in last so it fills the space left over after
        // the top bars and the bottom footer are docked.
        dock.Children.Add(searchBox);
        dock.Children.Add(_inlineEditBar);
        dock.Children.Add(footer);
        dock.Children.Add(_listBox);
        Content = dock;

        // The tunneling preview event lets the window handle Enter, Esc and the arrow keys before
        // the focused search or value box reacts to them.
        PreviewKeyDown += OnDialogKeyDown;
        // No TextChanged fires for the initial empty text, so the first fill happens here, showing
        // every entry.
        Loaded += (_, _) =>
        {
            RefreshList();
            _searchBox.Focus();
        };
    }

    private void OnDialogKeyDown(object? sender, KeyEventArgs e)
    {
        // The test uses a bitmask, so Ctrl combined with Shift or Alt still counts as Ctrl held.
        bool ctrlHeld = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Esc works in two steps: it first closes the inline bar and returns to the search box,
        // and only a second Esc closes the dialog.
        if (e.Key == Key.Escape)
        {
            if (_inlineEditBar.Visibility == Visibility.Visible)
            {
                // 在原地編輯模式下按 Esc 返回搜尋框
                ExitInlineEditMode(refocusSearch: true);
                e.Handled = true;
                return;
            }
            // Setting DialogResult closes the modal window, and the caller sees false.
            DialogResult = false;
            e.Handled = true;
            return;
        }

        // Ctrl+Enter：不判斷原地編輯直改，一律跳轉展開右側參數列
        if (e.Key == Key.Enter && ctrlHeld)
        {
            JumpToSelectedEntry();
            e.Handled = true;
            return;
        }

        // Enter 單鍵：若命中參數項目則執行原地直改；否則執行預設動作
        if (e.Key == Key.Enter)
        {
            // While the bar is visible, Enter commits the value box even if focus has moved back
            // to the search box.
            if (_inlineEditBar.Visibility == Visibility.Visible)
            {
                CommitInlineValue();
            }
            else
            {
                CommitPrimaryAction();
            }
            e.Handled = true;
            return;
        }

        // Arrow navigation only works with the bar hidden, so Up and Down never change the list
        // selection behind an edit in progress.
        if (_inlineEditBar.Visibility != Visibility.Visible)
        {
            if (e.Key == Key.Down && _listBox.Items.Count > 0)
            {
                // Clamped, with no wrap: with 5 items, Down at index 4 stays at 4, and Up at index
                // 0 stays at 0.
                _listBox.SelectedIndex = Math.Min(_listBox.Items.Count - 1, _listBox.SelectedIndex + 1);
                _listBox.ScrollIntoView(_listBox.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Up && _listBox.Items.Count > 0)
            {
                _listBox.SelectedIndex = Math.Max(0, _listBox.SelectedIndex - 1);
                _listBox.ScrollIntoView(_listBox.SelectedItem);
                e.Handled = true;
            }
        }
    }

    /// <summary>單鍵 Enter 主要動作：優先嘗試命中原地參數寫入（如 phi = 32、n=7、大底厚度 = 120cm），否則執行所選項目的預設動作。</summary>
    private void CommitPrimaryAction()
    {
        // The entry comes from the Tag that BuildItem sets. With nothing selected, Enter does
        // nothing.
        if (_listBox.SelectedItem is not ListBoxItem { Tag: PaletteEntry entry })
        {
            return;
        }

        // The value side of a typed assignment, if any. The search side was already used by
        // RefreshList to choose the selected entry.
        string? remainder = ParamAliasCatalog.SplitQueryAndInlineAssignment(_searchBox.Text).Item2;
        // If a value was typed and the selected entry accepts edits, it is written immediately
        // without showing the bar. On success the dialog closes with HandledByInlineEdit set.
        if (!string.IsNullOrEmpty(remainder) && entry.CanInlineEdit && entry.InlineCommitValue != null)
        {
            (bool ok, string msg) = entry.InlineCommitValue(remainder);
            if (ok)
            {
                SelectedEntry = entry;
                HandledByInlineEdit = true;
                InlineEditStatusMessage = msg;
                DialogResult = true;
                return;
            }
            // 數值格式不符等寫入失敗，保留面板讓使用者重試
            EnterInlineEditMode(entry, remainder, msg);
            return;
        }

        // If the entry is editable but no value was typed, the bar opens prefilled with
        // RawEditSeed so the user can edit it.
        if (entry.CanInlineEdit && entry.InlineCommitValue != null)
        {
            EnterInlineEditMode(entry, entry.RawEditSeed);
            return;
        }

        // For an entry that cannot be edited, the dialog closes and the caller handles the
        // selection, because HandledByInlineEdit is false.
        SelectedEntry = entry;
        HandledByInlineEdit = false;
        DialogResult = true;
    }

    private void EnterInlineEditMode(PaletteEntry entry, string seedText, string? initialError = null)
    {
        _inlineEditingEntry = entry;
        // The sign-off label is appended only for entries that carry a sign-off state.
        string signoffSuffix = entry.SignoffBadge == ParamSignoffBadgeKind.NotApplicable
            ? ""
            : "  [" + ParamAliasCatalog.FormatSignoffBadgeText(entry.SignoffBadge) + "]";
        _inlineTargetLabel.Text = L($"⚡ 原地修改參數：{entry.Title}　（目前：{entry.CurrentValueDisplay} · {entry.ModulePath}）{signoffSuffix}", $"⚡ Edit in place: {entry.Title}  (current: {entry.CurrentValueDisplay} · {entry.ModulePath}){signoffSuffix}", $"⚡ その場で変更：{entry.Title}　（現在値：{entry.CurrentValueDisplay} · {entry.ModulePath}）{signoffSuffix}");
        // Setting the value box text does not raise the search box's TextChanged, so inline mode
        // stays open.
        _inlineValueBox.Text = seedText;
        if (!string.IsNullOrEmpty(initialError))
        {
            _inlineErrorText.Text = initialError;
            _inlineErrorText.Visibility = Visibility.Visible;
        }
        else
        {
            _inlineErrorText.Visibility = Visibility.Collapsed;
        }
        _inlineEditBar.Visibility = Visibility.Visible;
        // Focusing and selecting all lets the first keystroke replace the seeded value.
        _inlineValueBox.Focus();
        _inlineValueBox.SelectAll();
    }

    private void ExitInlineEditMode(bool refocusSearch)
    {
        // Clearing the target makes JumpToSelectedEntry and CommitInlineValue fall back to, or
        // ignore, the list selection.
        _inlineEditingEntry = null;
        _inlineEditBar.Visibility = Visibility.Collapsed;
        _inlineErrorText.Visibility = Visibility.Collapsed;
        // TextChanged passes false because focus is already in the search box, where the user is
        // typing.
        if (refocusSearch)
        {
            _searchBox.Focus();
        }
    }

    private void CommitInlineValue()
    {
        // The commit uses the stored target, not the current list selection, so a list change
        // cannot redirect the write to another entry.
        var entry = _inlineEditingEntry;
        if (entry?.InlineCommitValue == null)
        {
            return;
        }
        (bool ok, string message) = entry.InlineCommitValue(_inlineValueBox.Text);
        // A rejected value keeps the dialog open, shows the message, and reselects the text so the
        // user can retype at once.
        if (!ok)
        {
            _inlineErrorText.Text = "✗ " + message;
            _inlineErrorText.Visibility = Visibility.Visible;
            _inlineValueBox.Focus();
            _inlineValueBox.SelectAll();
            return;
        }
        SelectedEntry = entry;
        HandledByInlineEdit = true;
        InlineEditStatusMessage = message;
        DialogResult = true;
    }

    private void JumpToSelectedEntry()
    {
        // The entry being edited wins over the list selection. If neither exists, the call does
        // nothing.
        PaletteEntry? entry = _inlineEditingEntry
                              ?? (_listBox.SelectedItem as ListBoxItem)?.Tag as PaletteEntry;
        if (entry == null)
        {
            return;
        }
        SelectedEntry = entry;
        // False tells the caller that no value was written and that navigating to the entry is
        // left to it.
        HandledByInlineEdit = false;
        DialogResult = true;
    }

    /// <summary>
    /// 無視窗（headless）模式：直接以命令面板核心邏輯執行原地直改，不顯示 UI。
    /// searchQuery 可為純搜尋，亦可為 符號=數值 / 中文別名=數值（由本方法拆解）。
    /// </summary>
    public static bool TryExecuteInlineEditHeadless(
        IEnumerable<PaletteEntry> allEntries,
        string searchQuery,
        string? newValue,
        out PaletteEntry? matched,
        out string message)
    {
        (string searchPart, string? inlinePart) = ParamAliasCatalog.SplitQueryAndInlineAssignment(searchQuery);
        // An explicit newValue overrides the assignment typed in the query: for query "n=7" with
        // newValue "9", "9" is committed. With neither present, an empty string is passed and
        // InlineCommitValue decides the outcome.
        string? effectiveValue = string.IsNullOrEmpty(newValue) ? inlinePart : newValue;
        effectiveValue ??= "";
        // The full query is passed because FilterEntries splits off the assignment part itself.
        List<PaletteEntry> filtered = FilterEntries(allEntries, searchQuery);
        // This takes the first editable entry in score order, meaning the best-scoring one. Among
        // equal scores it keeps input order, because OrderByDescending is a stable sort.
        matched = filtered.FirstOrDefault(e => e.CanInlineEdit && e.InlineCommitValue != null);
        if (matched == null || matched.InlineCommitValue == null)
        {
            message = L("搜尋「" + searchQuery + "」未找到可原地修改之參數項目", "No editable parameter found for “" + searchQuery + "”", "「" + searchQuery + "」に一致する変更可能なパラメータが見つかりません");
            return false;
        }
        (bool ok, string msg) = matched.InlineCommitValue(effectiveValue);
        // Both success and failure report the text returned by InlineCommitValue.
        message = msg;
        return ok;
    }

    /// <summary>
    /// Convenience overload that discards the matched entry.
    /// </summary>
    public static bool TryExecuteInlineEditHeadless(
        IEnumerable<PaletteEntry> allEntries,
        string searchQuery,
        string? newValue,
        out string message) => TryExecuteInlineEditHeadless(allEntries, searchQuery, newValue, out _, out message);

    private void RefreshList()
    {
        // The list is rebuilt from scratch on every keystroke, and only the first 120 matches get
        // item visuals.
        var filtered = FilterEntries(_all, _searchBox.Text);
        _listBox.Items.Clear();
        foreach (var entry in filtered.Take(120))
        {
            _listBox.Items.Add(BuildItem(entry));
        }
        if (_listBox.Items.Count > 0)
        {
            // Selecting the top item means Enter acts on the best match without any arrow key
            // press.
            _listBox.SelectedIndex = 0;
        }
        // The counter shows the full match count even when the list is truncated: 300 matches show
        // "First 120 of 300", while 40 matches show "40 items".
        _countText.Text = filtered.Count > 120 ? L($"前 120 / {filtered.Count} 項", $"First 120 of {filtered.Count}", $"上位 120 / {filtered.Count} 件") : L($"{filtered.Count} 項", $"{filtered.Count} items", $"{filtered.Count} 件");
    }

    private static ListBoxItem BuildItem(PaletteEntry e)
    {
        // 採用 DockPanel 以確保右側資訊在窗寬不足時仍能完整顯示。
        var dock = new DockPanel { Margin = new Thickness(4, 3, 4, 3) };

        // Only three categories have their own tint. Parameter, perspective and unknown categories
        // share the grey default.
        var categoryBrush = e.Category switch
        {
            "視圖頁" => new SolidColorBrush(Color.FromArgb(35, 2, 119, 189)),
            "工程工具" => new SolidColorBrush(Color.FromArgb(35, 46, 125, 50)),
            "動作" => new SolidColorBrush(Color.FromArgb(35, 239, 108, 0)),
            _ => new SolidColorBrush(Color.FromArgb(35, 84, 110, 122))
        };
        var categoryTextBrush = e.Category switch
        {
            "視圖頁" => new SolidColorBrush(Color.FromRgb(2, 119, 189)),
            "工程工具" => new SolidColorBrush(Color.FromRgb(46, 125, 50)),
            "動作" => new SolidColorBrush(Color.FromRgb(230, 81, 0)),
            _ => new SolidColorBrush(Color.FromRgb(69, 90, 100))
        };
        var badge = new Border
        {
            Background = categoryBrush,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = CategoryDisplay(e.Category),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = categoryTextBrush
            }
        };
        DockPanel.SetDock(badge, Dock.Left);

        var rightMeta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };

        // 若屬於參數直改項目且有目前數值顯示，於右方顯示數值徽章
        if (!string.IsNullOrEmpty(e.CurrentValueDisplay))
        {
            var valueBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 6, 0),
                Background = (Brush)Application.Current.FindResource("SurfaceAlt"),
                BorderBrush = (Brush)Application.Current.FindResource("Line"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = e.CurrentValueDisplay,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)Application.Current.FindResource("Ink"),
                    MaxWidth = 195,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            rightMeta.Children.Add(valueBadge);
        }

        // 簽認徽章
        if (e.SignoffBadge != ParamSignoffBadgeKind.NotApplicable)
        {
            (Color bg, Color fg, string text) = e.SignoffBadge switch
            {
                ParamSignoffBadgeKind.Confirmed => (Color.FromArgb(40, 46, 125, 50), Color.FromRgb(46, 125, 50), L("✓ 已簽認", "✓ Signed off", "✓ 承認済")),
                ParamSignoffBadgeKind.Locked => (Color.FromArgb(40, 21, 101, 192), Color.FromRgb(21, 101, 192), L("🔒 已鎖定", "🔒 Locked", "🔒 ロック済")),
                _ => (Color.FromArgb(35, 180, 83, 9), Color.FromRgb(180, 83, 9), L("○ 待簽認", "○ Pending sign-off", "○ 承認待ち"))
            };
            var signoffBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Background = new SolidColorBrush(bg),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 10.8,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(fg)
                }
            };
            rightMeta.Children.Add(signoffBadge);
        }

        // The right-hand panel is added only if it has a badge. It is added before the middle
        // panel so that it docks right instead of filling the row.
        if (rightMeta.Children.Count > 0)
        {
            DockPanel.SetDock(rightMeta, Dock.Right);
            dock.Children.Add(rightMeta);
        }

        var middle = new StackPanel();
        var titleTb = new StackPanel { Orientation = Orientation.Horizontal };
        titleTb.Children.Add(new TextBlock
        {
            Text = e.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (!string.IsNullOrEmpty(e.AliasHint))
        {
            titleTb.Children.Add(new TextBlock
            {
                Text = "  [" + e.AliasHint + "]",
                FontSize = 11.2,
                Foreground = (Brush)Application.Current.FindResource("Accent"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        middle.Children.Add(titleTb);
        // ModulePath takes priority, and Subtitle is shown only when there is no module path.
        var subText = !string.IsNullOrEmpty(e.ModulePath) ? e.ModulePath : e.Subtitle;
        if (!string.IsNullOrEmpty(subText))
        {
            middle.Children.Add(new TextBlock
            {
                Text = subText,
                FontSize = 11.5,
                Foreground = (Brush)Application.Current.FindResource("Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }

        // The badge is added after rightMeta but still docks left, because only the last child,
        // the middle panel, fills the row.
        dock.Children.Add(badge);
        dock.Children.Add(middle);

        // The Tag carries the entry back to CommitPrimaryAction and JumpToSelectedEntry.
        return new ListBoxItem
        {
            Content = dock,
            Tag = e,
            Padding = new Thickness(6, 4, 6, 4)
        };
    }

    public static List<PaletteEntry> FilterEntries(IEnumerable<PaletteEntry> all, string query)
    {
        // Only the search side is matched, so a query with an assignment filters by the text
        // before it. An empty or whitespace-only query returns every entry in its original order.
        string q = ParamAliasCatalog.SplitQueryAndInlineAssignment(query).Item1.Trim();
        if (q.Length == 0)
        {
            return all.ToList();
        }

        // The query splits on whitespace, and every token must score above zero for an entry to be
        // kept. For an editable parameter titled "Base slab thickness", "base" scores 128 as a
        // title prefix and "slab" scores 93 as a title substring, for a total of 221.
        string[] tokens = q.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var scored = new List<(PaletteEntry entry, int score)>();
        foreach (var e in all)
        {
            int total = 0;
            bool allMatch = true;
            foreach (string t in tokens)
            {
                int s = ScoreToken(e, t);
                if (s <= 0)
                {
                    allMatch = false;
                    break;
                }
                total += s;
            }
            if (allMatch)
            {
                scored.Add((e, total));
            }
        }
        // The sort is stable, so entries with equal totals keep their input order.
        return scored.OrderByDescending(x => x.score).Select(x => x.entry).ToList();
    }

    /// <summary>單一 token 匹配評分，0 表示無匹配。</summary>
    private static int ScoreToken(PaletteEntry e, string tk)
    {
        // The +8 applies only to editable entries in the parameter category. The category,
        // subtitle and subsequence tiers never receive it.
        int paramBonus = e.Category == "參數" && e.CanInlineEdit ? 8 : 0;
        // An exact title match scores 180, or 188 with the parameter bonus.
        if (e.Title.Equals(tk, StringComparison.OrdinalIgnoreCase))
        {
            return 180 + paramBonus;
        }
        // The alias hint is treated as a slash-separated list, and one alias must equal the token
        // exactly.
        if (!string.IsNullOrEmpty(e.AliasHint) && e.AliasHint.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(a => string.Equals(a, tk, StringComparison.OrdinalIgnoreCase)))
        {
            return 165 + paramBonus;
        }
        // This tier needs an exact whole-word keyword match; a keyword that only contains the
        // token falls to the lower tier further down.
        if (!string.IsNullOrEmpty(e.Keywords)
            && e.Keywords.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Any(k => string.Equals(k, tk, StringComparison.OrdinalIgnoreCase)))
        {
            return 150 + paramBonus;
        }
        if (e.Title.StartsWith(tk, StringComparison.OrdinalIgnoreCase))
        {
            return 120 + paramBonus;
        }
        if (e.Title.Contains(tk, StringComparison.OrdinalIgnoreCase))
        {
            return 85 + paramBonus;
        }
        if (!string.IsNullOrEmpty(e.AliasHint) && e.AliasHint.Contains(tk, StringComparison.OrdinalIgnoreCase))
        {
            return 75 + paramBonus;
        }
        // The token is checked against both the internal category key and its translated label.
        if (e.Category.Contains(tk, StringComparison.OrdinalIgnoreCase) || CategoryDisplay(e.Category).Contains(tk, StringComparison.OrdinalIgnoreCase))
        {
            return 55;
        }
        if (e.Keywords.Contains(tk, StringComparison.OrdinalIgnoreCase))
        {
            return 48 + paramBonus;
        }
        if (!string.IsNullOrEmpty(e.ModulePath) && e.ModulePath.Contains(tk, StringComparison.OrdinalIgnoreCase))
        {
            return 40 + paramBonus;
        }
        if (e.Subtitle.Contains(tk, StringComparison.OrdinalIgnoreCase))
        {
            return 35;
        }
        // The fuzzy fallback scores 15, enough to keep an entry but below every substring tier.
        if (IsSubsequence(tk, e.Title) || IsSubsequence(tk, e.Keywords))
        {
            return 15;
        }
        return 0;
    }

    /// <summary>
    /// Tests whether the needle's characters appear in order, ignoring case, with gaps allowed.
    /// Needles shorter than 2 characters are rejected so a single letter cannot match nearly
    /// everything. For example, "ptk" matches "Plate thickness" through P, the t in "Plate", and
    /// the k.
    /// </summary>
    private static bool IsSubsequence(string needle, string haystack)
    {
        if (needle.Length < 2 || needle.Length > haystack.Length)
        {
            return false;
        }
        int ni = 0;
        // Greedy matching is enough: taking each needle character at its earliest possible
        // position never prevents a later match.
        for (int hi = 0; hi < haystack.Length && ni < needle.Length; hi++)
        {
            if (char.ToLowerInvariant(haystack[hi]) == char.ToLowerInvariant(needle[ni]))
            {
                ni++;
            }
        }
        return ni == needle.Length;
    }

    /// <summary>
    /// An entry counts as editable only when CanInlineEdit is true and InlineCommitValue is
    /// non-null. InlineCommitValue returns a flag and a message, and the message serves as both the
    /// success status and the error text.
    /// </summary>
    public sealed record PaletteEntry(
        string Category,
        string Title,
        string Subtitle,
        string Keywords,
        Action Execute,
        string ModulePath = "",
        string CurrentValueDisplay = "",
        ParamSignoffBadgeKind SignoffBadge = ParamSignoffBadgeKind.NotApplicable,
        string AliasHint = "",
        bool CanInlineEdit = false,
        string RawEditSeed = "",
        Func<string, (bool ok, string message)>? InlineCommitValue = null);
}
