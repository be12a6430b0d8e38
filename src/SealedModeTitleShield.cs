// 封閉模式標題列「資安零外連」盾牌徽章：封閉模式啟用時顯示，非封閉模式時隱藏。
// 點擊徽章可檢視 / 匯出《軟體網路連線與資安隱私透明白皮書》。
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HydroStudio
{
    /// <summary>
    /// A rounded green title-bar badge that is visible only while sealed mode is active. Its
    /// visibility, label and tooltip are recomputed from SealedModePolicyService and NetGuard when
    /// the policy state changes and when the UI language changes.
    /// </summary>
    internal sealed class SealedModeTitleShield : Border
    {
        private readonly TextBlock _label;
        private readonly Action _onClickAction;

        internal string BadgeText => _label.Text;

        /// <summary>
        /// onClickAction may be null; a click is then still marked handled but does nothing else.
        /// </summary>
        public SealedModeTitleShield(Action onClickAction = null)
        {
            _onClickAction = onClickAction;
            Tag = "__SealedModeTitleShield"; // 供辨識盾牌徽章
            CornerRadius = new CornerRadius(11);
            Padding = new Thickness(9, 3, 10, 3);
            Margin = new Thickness(4, 0, 6, 0);
            VerticalAlignment = VerticalAlignment.Center;
            Background = new SolidColorBrush(Color.FromRgb(6, 95, 70));
            BorderBrush = new SolidColorBrush(Color.FromRgb(52, 211, 153));
            BorderThickness = new Thickness(1.2);
            Cursor = Cursors.Hand; // 本徽章可點擊（檢視 / 匯出透明白皮書）
            Visibility = Visibility.Collapsed; // 預設隱藏，待封閉模式狀態更新
            AutomationProperties.SetName(this, UiI18n.Pick("資安零外連封閉模式標題列盾牌", "Zero-egress sealed mode title-bar shield", "外部通信ゼロの閉域モード タイトルバーシールド"));

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.VerticalAlignment = VerticalAlignment.Center;
            var icon = new Path
            {
                Data = Geometry.Parse(
                    "M12,1 L3,5 V11 C3,16.55 6.84,21.74 12,23 C17.16,21.74 21,16.55 21,11 V5 L12,1 Z " +
                    "M10.5,16.5 L6.5,12.5 L7.91,11.09 L10.5,13.67 L16.09,8.09 L17.5,9.5 L10.5,16.5 Z"),
                Fill = new SolidColorBrush(Color.FromRgb(110, 231, 183)),
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
            _label = new TextBlock
            {
                Tag = "__PresentationMaskBadgeText", // 供辨識盾牌文字
                Text = SealedModePolicyService.TitleShieldText,
                Foreground = new SolidColorBrush(Color.FromRgb(236, 253, 245)),
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(icon);
            row.Children.Add(_label);
            Child = row;

            // The hover colour is a lighter green. The leave handler restores the exact colour set
            // as the initial Background, so both must change together.
            MouseEnter += delegate(object _, MouseEventArgs __) { Background = new SolidColorBrush(Color.FromRgb(4, 120, 87)); };
            MouseLeave += delegate(object _, MouseEventArgs __) { Background = new SolidColorBrush(Color.FromRgb(6, 95, 70)); };
            MouseLeftButtonUp += delegate(object _, MouseButtonEventArgs e)
            {
                // Marking the event handled stops the bubbling mouse-up from reaching title-bar
                // ancestors.
                e.Handled = true;
                _onClickAction?.Invoke(); // 開啟透明白皮書彈窗
            };

            // The static event holds a reference to this badge until Unloaded removes the handler.
            SealedModePolicyService.StateChanged += RefreshShieldVisual;
            Unloaded += delegate(object _, RoutedEventArgs __) { SealedModePolicyService.StateChanged -= RefreshShieldVisual; };
            var lastLanguage = UiI18n.CurrentLanguage;
            // LayoutUpdated fires often, so an ordinal compare against the captured language lets
            // the handler exit early. The accessible name and visuals are redone only when the
            // language has changed.
            LayoutUpdated += delegate(object _, EventArgs __)
            {
                if (string.Equals(lastLanguage, UiI18n.CurrentLanguage, StringComparison.Ordinal)) return;
                lastLanguage = UiI18n.CurrentLanguage;
                AutomationProperties.SetName(this, UiI18n.Pick("資安零外連封閉模式標題列盾牌", "Zero-egress sealed mode title-bar shield", "外部通信ゼロの閉域モード タイトルバーシールド"));
                RefreshShieldVisual();
            };
            // Applies the current state at once; until this call the badge is collapsed.
            RefreshShieldVisual();
        }

        /// <summary>依目前政策評估結果 / 網路守衛狀態更新盾牌可見性與提示文字。</summary>
        public void RefreshShieldVisual()
        {
            var evaluation = SealedModePolicyService.Evaluate();
            // The badge counts as sealed when either the network guard reports sealed or the
            // policy evaluation reports sealed mode active.
            bool sealed_ = NetGuard.Sealed || evaluation.IsSealedActive;
            // The label text is refreshed even when the badge is hidden, so it already matches the
            // current language when it next appears.
            _label.Text = SealedModePolicyService.TitleShieldText;
            Visibility = sealed_ ? Visibility.Visible : Visibility.Collapsed;
            if (sealed_)
            {
                // Three variants are passed in the same Chinese, English, Japanese order as the
                // accessible-name calls. Each combines the shield text, the evaluation summary and
                // a hint about clicking.
                ToolTip = UiI18n.Pick(
                    SealedModePolicyService.TitleShieldText + "\n" + evaluation.StatusSummaryText + "\n（點選檢視或匯出《軟體網路連線與資安隱私透明白皮書》）",
                    SealedModePolicyService.TitleShieldText + "\n" + evaluation.StatusSummaryText + "\n(click to view or export the Software Network Connection & Security / Privacy Transparency White Paper)",
                    SealedModePolicyService.TitleShieldText + "\n" + evaluation.StatusSummaryText + "\n（クリックで『ソフトウェアのネットワーク接続とセキュリティ・プライバシー透明性ホワイトペーパー』を表示・出力）");
            }
        }
    }
}
