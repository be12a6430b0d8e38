/*
 * A rounded title-bar capsule that summarizes the update center's latest verified manifest and
 * gate decision as a coloured dot plus a short label, and opens a dialog when clicked. The
 * constructor builds the dot-and-label tree, starts collapsed and subscribes to update-center and
 * sealed-mode state changes, removing both subscriptions on Unloaded. RefreshCapsuleVisual is the
 * single render path: it either collapses the capsule or sets the dot colour, label, tooltip and
 * visibility together. State-change events are marshalled onto the UI thread, and a language
 * change seen during layout triggers a re-render.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>标题栏更新胶囊：仅反映本插件内开关，不操作 Windows 系统更新。</summary>
internal sealed class UpdateTitleCapsule : Border
{
    private readonly System.Windows.Shapes.Ellipse _dot;
    private readonly TextBlock _label;
    private readonly UpdateCenter _center;
    /// <summary>
    /// Optional extra presentation check; when it returns true the capsule is hidden just as in
    /// presentation mode.
    /// </summary>
    private readonly Func<bool>? _externalPresentationDetector;
    private readonly Action _onClickOpenDialog;

    public UpdateTitleCapsule(UpdateCenter center, Action onClickOpenDialog, Func<bool>? externalPresentationDetector = null)
    {
        _center = center ?? throw new ArgumentNullException(nameof(center));
        _onClickOpenDialog = onClickOpenDialog ?? throw new ArgumentNullException(nameof(onClickOpenDialog));
        _externalPresentationDetector = externalPresentationDetector;
        CornerRadius = new CornerRadius(11);
        Padding = new Thickness(9, 3, 10, 3);
        Margin = new Thickness(4, 0, 6, 0);
        VerticalAlignment = VerticalAlignment.Center;
        Background = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255));
        BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255));
        BorderThickness = new Thickness(1);
        Cursor = System.Windows.Input.Cursors.Hand;
        // 先保持隐藏，避免未生成最新核验清单时标题栏出现“检查更新”按钮
        Visibility = Visibility.Collapsed;
        System.Windows.Automation.AutomationProperties.SetName(this, UpdateCenterDialogText.CapsuleAutomationName);

        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _dot = new System.Windows.Shapes.Ellipse
        {
            Width = 8,
            Height = 8,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _dot.Fill = new SolidColorBrush(Color.FromRgb(74, 222, 128));
        _label = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(_dot);
        stack.Children.Add(_label);
        Child = stack;

        MouseLeftButtonUp += (_, e) =>
        {
            // Marking the routed event handled keeps ancestor title-bar handlers that ignore
            // handled events from also acting on this click.
            e.Handled = true;
            _onClickOpenDialog();
        };
        // Hover raises the background alpha from 56 to 88, and leaving restores the constructor's
        // value of 56.
        MouseEnter += (_, _) => Background = new SolidColorBrush(Color.FromArgb(88, 255, 255, 255));
        MouseLeave += (_, _) => Background = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255));

        // Both events share one handler, and the Unloaded handler detaches both; the static
        // SealedModePolicyService event would otherwise hold a reference to this capsule.
        _center.StateChanged += OnCenterStateChanged;
        SealedModePolicyService.StateChanged += OnCenterStateChanged;
        Unloaded += (_, _) =>
        {
            _center.StateChanged -= OnCenterStateChanged;
            SealedModePolicyService.StateChanged -= OnCenterStateChanged;
        };
        // LayoutUpdated fires often, so the ordinal comparison against the captured language makes
        // most calls a no-op; only a real language change re-localizes the automation name and
        // label.
        string lastAutomationLanguage = UiI18n.CurrentLanguage;
        LayoutUpdated += (_, _) =>
        {
            if (string.Equals(lastAutomationLanguage, UiI18n.CurrentLanguage, StringComparison.Ordinal)) return;
            lastAutomationLanguage = UiI18n.CurrentLanguage;
            System.Windows.Automation.AutomationProperties.SetName(this, UpdateCenterDialogText.CapsuleAutomationName);
            RefreshCapsuleVisual();
        };
        RefreshCapsuleVisual();
    }

    /// <summary>当前胶囊显示的文字标签。</summary>
    internal string LabelText => _label.Text;

    private void OnCenterStateChanged()
    {
        // Events may be raised off the UI thread, so the refresh is queued asynchronously on the
        // dispatcher instead of touching WPF elements directly.
        if (!Dispatcher.CheckAccess())
            Dispatcher.BeginInvoke(new Action(RefreshCapsuleVisual));
        else
            RefreshCapsuleVisual();
    }

    public void RefreshCapsuleVisual()
    {
        // 演示模式或联网封印时直接隐藏。
        if (UpdateCenter.IsPresentationModeSuppressed || (_externalPresentationDetector is not null && _externalPresentationDetector()) || NetGuard.Sealed)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        var m = _center.LatestVerifiedManifest;
        var d = _center.LatestDecision;
        // Without both a manifest and a decision, with an empty inventory, or with a rejected
        // signature or hash, there is nothing to offer, so the capsule stays hidden.
        if (m is null || d is null || d.Status == UpdateGateStatus.NoUpdateInventory || d.Status == UpdateGateStatus.RejectedInvalidSignatureOrHash)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        // A read-only install directory hides the capsule only when vault hot update is not
        // allowed; otherwise rendering continues.
        if (d.Status == UpdateGateStatus.BlockedReadOnlyInstallDirectory && !d.AllowVaultHotUpdate)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        Color dotColor;
        // Any impact level other than Blue or Orange gets the same green as Green and the
        // constructor default.
        switch (m.ImpactLevel)
        {
            case NumericImpactLevel.Green:
                dotColor = Color.FromRgb(74, 222, 128);
                break;
            case NumericImpactLevel.Blue:
                dotColor = Color.FromRgb(96, 165, 250);
                break;
            case NumericImpactLevel.Orange:
                dotColor = Color.FromRgb(251, 191, 36);
                break;
            default:
                dotColor = Color.FromRgb(74, 222, 128);
                break;
        }

        _dot.Fill = new SolidColorBrush(dotColor);

        // A staged version takes priority over the decision status; for example, a staged build
        // with BlockedPerpetualMaintenanceExpired still shows the staged label. The
        // null-coalescing only satisfies nullability after the emptiness check.
        if (!string.IsNullOrEmpty(_center.StagedVersion))
        {
            _label.Text = UpdateCenterDialogText.CapsuleStagedLabel(_center.StagedVersion ?? "");
            ToolTip = UpdateCenterDialogText.CapsuleStagedTip(_center.StagedVersion ?? "");
        }
        else if (d.Status == UpdateGateStatus.BlockedPerpetualMaintenanceExpired)
        {
            // When maintenance has expired, the label depends on whether a same-generation
            // security patch is still permitted, and the tooltip carries the decision headline.
            _label.Text = d.AllowSameGenSecurityPatch
                ? UpdateCenterDialogText.CapsuleSameGenPatch
                : UpdateCenterDialogText.CapsuleNewYearInfo;
            ToolTip = UpdateCenterDialogText.CapsuleBlockedTip(d.Headline);
        }
        else
        {
            _label.Text = m.CapsuleLabelText;
            ToolTip = UpdateCenterDialogText.CapsuleUpdateTip(m.ImpactBadgeTitle, m.Version, m.BuildDate);
        }
        // Reached only after every hide condition above has been passed.
        Visibility = Visibility.Visible;
    }
}
