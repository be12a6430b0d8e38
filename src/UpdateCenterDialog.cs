/*
 * Builds and drives a WPF update-center window with three cards: a status card (version, Vault,
 * tier, maintenance and environment badge), an update gate card whose colours and action buttons
 * follow the entitlement decision for the latest verified manifest, and a rollback card listing
 * backup slots. The fixed controls are created once in the constructor. RefreshAllBindings
 * re-reads the license snapshot, the sealed and read-only state, and the UpdateCenter's manifest,
 * decision, staged package and slots, then rewrites every displayed value. Each async button
 * handler sets the shared _busy flag and refreshes before awaiting the UpdateCenter call, then
 * clears the flag and refreshes again in a finally block. Operations that change the installed
 * environment raise EnvironmentUpdated for listeners outside the dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace HydroStudio
{
    /// <summary>
    /// Update center dialog: shows the installed version, Vault and license / maintenance status,
    /// renders the update gate decision for the latest verified manifest, and offers online check,
    /// offline bundle import, upgrade, same-generation patch, rollback and verification report export.
    ///
    /// In sealed mode the dialog still opens; the online check button is disabled and
    /// outbound actions are not offered.
    /// </summary>
    internal sealed class UpdateCenterDialog : Window
    {
        /// <summary>
        /// Opened in the default browser by the purchase button. In sealed mode it is only written
        /// into the status text, so no process is started.
        /// </summary>
        private const string MaintenancePurchaseUrl = "https://vendor.example/#maintenance-renewal";
        /// <summary>
        /// Chosen by UI language: English first, then Japanese, otherwise the default page.
        /// OnDirectUpgradeClickedAsync opens it when a release has no package hash and no Vault hot
        /// update is allowed.
        /// </summary>
        private static string InstallerDownloadUrl
        {
            get
            {
                if (UiI18n.IsEn)
                {
                    return "https://vendor.example/en/downloads/";
                }

                if (UiI18n.IsJa)
                {
                    return "https://vendor.example/ja/downloads/";
                }

                return "https://vendor.example/downloads/";
            }
        }

        /// <summary>
        /// Source of all state shown here: license snapshot, latest verified manifest and decision,
        /// staged package, auto-heal record and rollback slots. The constructor falls back to
        /// UpdateCenter.Shared when none is passed.
        /// </summary>
        private readonly UpdateCenter _center;
        /// <summary>
        /// When non-null it replaces ReadCurrentLicenseSnapshot for every display and decision in
        /// this dialog. It is also passed into each UpdateCenter call that accepts a license
        /// override, so checks, imports and downloads are judged against the same license.
        /// </summary>
        private LocalLicenseSnapshot? _licenseOverride;
        /// <summary>
        /// Set only by OnKeepPerpetualClicked and read through KeepPerpetualConfirmed. Nothing in
        /// this class clears it once set.
        /// </summary>
        private bool _keepPerpetualAcknowledged;
        /// <summary>
        /// Re-entry guard for the long-running handlers. While true, RefreshAllBindings leaves the
        /// check button, slot selector and rollback button disabled, and every handler except
        /// export returns at once.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Its rows are cleared and rebuilt by every RefreshAllBindings call, so it never holds
        /// stale values.
        /// </summary>
        private readonly StackPanel _summaryRows;
        private readonly Border _envModeBadge;
        private readonly TextBlock _envModeBadgeText;
        /// <summary>
        /// Outer container of the gate card. RenderGateSection recolours its background and border
        /// per gate status through theme resource keys.
        /// </summary>
        private readonly Border _gateBanner;
        private readonly StackPanel _gateStack;
        /// <summary>
        /// Shown only when a manifest and decision exist. Its brushes are set directly from fixed
        /// RGB values per impact level, not from theme resources.
        /// </summary>
        private readonly Border _impactTagBadge;
        private readonly TextBlock _impactTagText;
        private readonly TextBlock _gateHeadline;
        private readonly TextBlock _gateDetail;
        private readonly TextBlock _affectedClauseText;
        /// <summary>
        /// Read-only text box holding the combined cross-generation regulations, new modules and
        /// manifest changelog. It stays collapsed when all three are empty.
        /// </summary>
        private readonly TextBox _changelogBox;
        /// <summary>
        /// Visible only while UpdateCenter reports a last auto-heal record; RenderRollbackSection
        /// toggles it.
        /// </summary>
        private readonly Border _autoHealBanner;
        private readonly TextBlock _autoHealText;
        /// <summary>
        /// Holds SlotComboOption items, or a single placeholder string when there are no slots.
        /// TriggerRollbackSelectedSlot relies on that difference.
        /// </summary>
        private readonly ComboBox _slotSelector;
        private readonly TextBlock _rollbackHintText;
        /// <summary>
        /// Mirrors the static UpdateCenter.IsPresentationModeSuppressed flag; toggling it writes
        /// the static value immediately, with no confirm step.
        /// </summary>
        private readonly CheckBox _suppressPresentationCheck;
        private readonly TextBlock _statusMsg;

        /// <summary>
        /// The action buttons are internal properties. RenderGateSection sets the visibility of the
        /// gate buttons, and RefreshAllBindings and RenderRollbackSection set IsEnabled.
        /// </summary>
        internal Button CheckUpdateButton { get; }
        internal Button ImportOfflineBundleButton { get; }
        internal Button DirectUpgradeButton { get; }
        internal Button DownloadOnCloseButton { get; }
        internal Button VaultOnlyHotUpdateButton { get; }
        internal Button SameGenPatchButton { get; }
        internal Button KeepPerpetualButton { get; }
        internal Button PurchaseMaintenanceButton { get; }
        internal Button RollbackButton { get; }
        internal Button ExportVerificationReportButton { get; }

        /// <summary>
        /// Read-only views of what the dialog currently shows. Nothing here changes state.
        /// </summary>
        internal string StatusMessage => _statusMsg.Text;
        internal string GateHeadlineText => _gateHeadline.Text;
        internal string ChangelogAndCrossGenText => _changelogBox.Text;
        internal bool KeepPerpetualConfirmed => _keepPerpetualAcknowledged;

        /// <summary>
        /// Raised after a Vault hot apply, an offline import that staged a package, a swap applied
        /// without waiting for exit, a successful same-generation patch, or a successful rollback.
        /// </summary>
        public event Action? EnvironmentUpdated;

        /// <summary>
        /// Creates every fixed control first, then wires button handlers, assembles the three cards
        /// and the bottom row, and finally calls RefreshAllBindings. That order matters: the
        /// refresh writes into all the fields, so they must already exist.
        /// </summary>
        public UpdateCenterDialog(UpdateCenter? center = null, LocalLicenseSnapshot? licenseOverride = null)
        {
            _center = center ?? UpdateCenter.Shared;
            _licenseOverride = licenseOverride;

            Title = UpdateCenterDialogText.WindowTitle;
            Width = 760;
            SizeToContent = SizeToContent.Height;
            // Keeps the window 36 units shorter than the screen work area. Since height sizes to
            // content, taller content scrolls inside the ScrollViewer set as Content below.
            MaxHeight = SystemParameters.WorkArea.Height - 36;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            // Theme brushes are bound with SetResourceReference rather than assigned, so a theme
            // swap recolours the open window.
            SetResourceReference(Control.BackgroundProperty, "Bg");
            SetResourceReference(Control.ForegroundProperty, "Ink");

            // ===== Status card members =====
            _summaryRows = new StackPanel();

            _envModeBadgeText = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold };
            _envModeBadge = new Border
            {
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = _envModeBadgeText
            };

            // ===== Update gate members =====
            _gateBanner = new Border
            {
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1.2),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, 0, 0, 8)
            };
            _gateStack = new StackPanel();
            _impactTagText = new TextBlock { FontSize = 12, FontWeight = FontWeights.Bold };
            _impactTagBadge = new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(9, 3, 9, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6),
                Visibility = Visibility.Collapsed
            };
            // Child is attached after construction because the badge itself is created with
            // Visibility collapsed and filled later by RenderGateSection.
            _impactTagBadge.Child = _impactTagText;

            _gateHeadline = new TextBlock
            {
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            };
            _gateDetail = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
                Margin = new Thickness(0, 0, 0, 6)
            };
            _affectedClauseText = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
                Visibility = Visibility.Collapsed
            };
            // MaxHeight 135 plus automatic vertical scrolling keeps a long changelog from pushing
            // the rest of the dialog off screen.
            _changelogBox = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 135,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontSize = 11.5,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 2, 0, 8),
                Visibility = Visibility.Collapsed
            };
            _changelogBox.SetResourceReference(Control.BackgroundProperty, "Surface");
            _changelogBox.SetResourceReference(Control.ForegroundProperty, "Ink");
            _changelogBox.SetResourceReference(Control.BorderBrushProperty, "Line");

            // ===== Automatic rollback / update prompt =====
            _autoHealText = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            _autoHealBanner = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(11, 8, 11, 8),
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed,
                Child = _autoHealText
            };
            _autoHealBanner.SetResourceReference(Border.BackgroundProperty, "WarningSoft");
            _autoHealBanner.SetResourceReference(Border.BorderBrushProperty, "Warning");
            _autoHealText.SetResourceReference(TextBlock.ForegroundProperty, "Warning");

            // MinWidth 360 leaves room for the slot text built by SlotDisplay (version, dates and
            // two 12-character hash prefixes).
            _slotSelector = new ComboBox
            {
                MinWidth = 360,
                Margin = new Thickness(0, 2, 8, 4),
                VerticalAlignment = VerticalAlignment.Center
            };
            _rollbackHintText = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            _rollbackHintText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            _suppressPresentationCheck = new CheckBox
            {
                Content = UpdateCenterDialogText.SuppressPresentation,
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 2)
            };
            // Single shared status line; every handler overwrites it with the latest message from
            // UpdateCenter.
            _statusMsg = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Margin = new Thickness(0, 0, 12, 0)
            };
            _statusMsg.SetResourceReference(TextBlock.ForegroundProperty, "Ink");

            // ===== Buttons =====
            CheckUpdateButton = MakeBtn(UpdateCenterDialogText.CheckButton, async (_, _) => await OnCheckUpdatesClickedAsync(), UpdateCenterDialogText.CheckTip);
            ImportOfflineBundleButton = MakeBtn(UpdateCenterDialogText.ImportButton, async (_, _) => await OnImportOfflineBundleClickedAsync(), UpdateCenterDialogText.ImportTip, true);
            ExportVerificationReportButton = MakeBtn(UpdateCenterDialogText.ExportReportButton, (_, _) => OnExportEnterpriseReportClicked(), UpdateCenterDialogText.ExportReportTip);

            // The argument is applyOnCloseOnly. DirectUpgradeButton passes false so a deferred
            // swap offers a restart prompt. DownloadOnCloseButton and VaultOnlyHotUpdateButton
            // pass true, which skips that prompt.
            DirectUpgradeButton = MakeBtn(UpdateCenterText.FreeUpgradeButton, async (_, _) => await OnDirectUpgradeClickedAsync(false), UpdateCenterDialogText.DirectUpgradeTip, true);
            DownloadOnCloseButton = MakeBtn(UpdateCenterDialogText.DownloadOnCloseButton, async (_, _) => await OnDirectUpgradeClickedAsync(true), UpdateCenterDialogText.DownloadOnCloseTip);
            VaultOnlyHotUpdateButton = MakeBtn(UpdateCenterDialogText.VaultOnlyButton, async (_, _) => await OnDirectUpgradeClickedAsync(true), UpdateCenterDialogText.VaultOnlyTip, true);
            SameGenPatchButton = MakeBtn(UpdateCenterDialogText.SameGenButton, async (_, _) => await OnApplySameGenPatchClickedAsync(), UpdateCenterDialogText.SameGenTip, true);
            // These handlers are synchronous: keeping perpetual, opening the purchase page and
            // rolling back do not await anything here.
            KeepPerpetualButton = MakeBtn(UpdateCenterDialogText.KeepPerpetualButton, (_, _) => OnKeepPerpetualClicked(), UpdateCenterDialogText.KeepPerpetualTip);
            PurchaseMaintenanceButton = MakeBtn(UpdateCenterDialogText.PurchaseButton, (_, _) => OnPurchaseMaintenanceClicked(), UpdateCenterDialogText.PurchaseTip);
            RollbackButton = MakeBtn(UpdateCenterDialogText.RollbackButton, (_, _) => OnRollbackClicked(), UpdateCenterDialogText.RollbackTip);

            // ===== Assemble the main content =====
            var outerPanel = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };

            // Card 1. Application status card
            var statusCardBorder = MakeCardBorder(new Thickness(0, 0, 0, 10), new Thickness(16, 12, 16, 12));
            var statusCardPanel = new StackPanel();

            // The badge is docked right and added before the title stack, so the title stack fills
            // the remaining width to its left.
            var headerDock = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(_envModeBadge, Dock.Right);
            headerDock.Children.Add(_envModeBadge);
            var headerTextStack = new StackPanel();
            headerTextStack.Children.Add(new TextBlock
            {
                Text = UpdateCenterDialogText.HeaderTitle,
                FontSize = 17.5,
                FontWeight = FontWeights.SemiBold
            });
            var headerSubtitle = new TextBlock
            {
                Text = UpdateCenterDialogText.HeaderSubtitle,
                FontSize = 11.5,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            headerSubtitle.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            headerTextStack.Children.Add(headerSubtitle);
            headerDock.Children.Add(headerTextStack);
            statusCardPanel.Children.Add(headerDock);

            var headerSeparator = new Border
            {
                Height = 1,
                Margin = new Thickness(0, 4, 0, 8)
            };
            headerSeparator.SetResourceReference(Border.BackgroundProperty, "Line");
            statusCardPanel.Children.Add(headerSeparator);

            // Makes the label columns created by AddSummaryRow (SharedSizeGroup "UpdSummaryLabel")
            // share one width across all rows, so values line up.
            Grid.SetIsSharedSizeScope(_summaryRows, true);
            statusCardPanel.Children.Add(_summaryRows);

            var statusActionRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 2) };
            statusActionRow.Children.Add(ImportOfflineBundleButton);
            statusActionRow.Children.Add(CheckUpdateButton);
            statusActionRow.Children.Add(ExportVerificationReportButton);
            statusCardPanel.Children.Add(statusActionRow);

            // The initial value is set before the handlers are attached, so loading the current
            // state does not write it back.
            _suppressPresentationCheck.IsChecked = UpdateCenter.IsPresentationModeSuppressed;
            _suppressPresentationCheck.Checked += (_, _) => UpdateCenter.IsPresentationModeSuppressed = true;
            _suppressPresentationCheck.Unchecked += (_, _) => UpdateCenter.IsPresentationModeSuppressed = false;
            statusCardPanel.Children.Add(_suppressPresentationCheck);

            statusCardBorder.Child = statusCardPanel;
            outerPanel.Children.Add(statusCardBorder);

            // Card 2. Update gate card
            var gateCardBorder = MakeCardBorder(new Thickness(0, 0, 0, 10), new Thickness(16, 12, 16, 12));
            var gateCardPanel = new StackPanel();
            gateCardPanel.Children.Add(MakeSectionTitle(UpdateCenterDialogText.GateSectionTitle));

            // Order inside the gate banner: impact badge, headline, detail, affected
            // modules/clauses, changelog, then action buttons.
            _gateStack.Children.Add(_impactTagBadge);
            _gateStack.Children.Add(_gateHeadline);
            _gateStack.Children.Add(_gateDetail);
            _gateStack.Children.Add(_affectedClauseText);
            _gateStack.Children.Add(_changelogBox);

            // Decision action buttons
            var gateButtonWrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            gateButtonWrap.Children.Add(DirectUpgradeButton);
            gateButtonWrap.Children.Add(DownloadOnCloseButton);
            gateButtonWrap.Children.Add(VaultOnlyHotUpdateButton);
            gateButtonWrap.Children.Add(SameGenPatchButton);
            gateButtonWrap.Children.Add(KeepPerpetualButton);
            gateButtonWrap.Children.Add(PurchaseMaintenanceButton);
            _gateStack.Children.Add(gateButtonWrap);

            _gateBanner.Child = _gateStack;
            gateCardPanel.Children.Add(_gateBanner);

            gateCardBorder.Child = gateCardPanel;
            outerPanel.Children.Add(gateCardBorder);

            // Card 3. Rollback panel (slot dropdown + rollback + auto-heal banner)
            var rollbackCardBorder = MakeCardBorder(new Thickness(0, 0, 0, 10), new Thickness(16, 12, 16, 12));
            var rollbackCardPanel = new StackPanel();
            rollbackCardPanel.Children.Add(MakeSectionTitle(UpdateCenterDialogText.RollbackSectionTitle));
            // The auto-heal banner sits above the hint and selector, so a recent automatic
            // rollback is seen before choosing a slot.
            rollbackCardPanel.Children.Add(_autoHealBanner);
            rollbackCardPanel.Children.Add(_rollbackHintText);
            var rollbackControlRow = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            rollbackControlRow.Children.Add(_slotSelector);
            rollbackControlRow.Children.Add(RollbackButton);
            rollbackCardPanel.Children.Add(rollbackControlRow);
            rollbackCardBorder.Child = rollbackCardPanel;
            outerPanel.Children.Add(rollbackCardBorder);

            // ===== Bottom close + status line =====
            var bottomDock = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
            // IsCancel lets Escape close the window as well as the click handler.
            var closeBtn = new Button
            {
                Content = UpdateCenterDialogText.CloseButton,
                IsCancel = true,
                MinWidth = 88,
                VerticalAlignment = VerticalAlignment.Top
            };
            closeBtn.Click += (_, _) => Close();
            DockPanel.SetDock(closeBtn, Dock.Right);
            bottomDock.Children.Add(closeBtn);

            var whitepaperBtn = new Button
            {
                Content = UpdateCenterDialogText.WhitepaperButton,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = UpdateCenterDialogText.WhitepaperTip
            };
            whitepaperBtn.Click += (_, _) =>
            {
                // WPF refuses a window as Owner before it has been shown. Until this dialog is
                // loaded, the whitepaper dialog takes this dialog's own Owner instead.
                var dlg = new SecurityWhitepaperDialog { Owner = IsLoaded ? this : Owner };
                dlg.ShowDialog();
            };
            DockPanel.SetDock(whitepaperBtn, Dock.Right);
            bottomDock.Children.Add(whitepaperBtn);
            bottomDock.Children.Add(_statusMsg);
            outerPanel.Children.Add(bottomDock);

            // Wrapping in a ScrollViewer works with the MaxHeight above, so content taller than
            // the work area scrolls instead of being cut off.
            Content = new ScrollViewer { Content = outerPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Fills badge, summary rows, gate and rollback sections before first display; without
            // it the cards would open empty.
            RefreshAllBindings();
        }

        // =================================================================
        // Data binding + gate rendering
        // =================================================================

        internal void SetLicenseSnapshotOverrideForTest(LocalLicenseSnapshot? snapshot)
        {
            // Passing null reverts to the center's own snapshot on the next refresh.
            _licenseOverride = snapshot;
            RefreshAllBindings();
        }

        /// <summary>
        /// Hands the signed manifest JSON to the center together with the current override, shows
        /// the result message and re-renders. It does not raise EnvironmentUpdated, even if the
        /// manifest changes the gate decision.
        /// </summary>
        internal UpdateOperationResult ApplyManifestForInspection(string signedManifestJson)
        {
            var result = _center.ProcessSignedManifestJson(signedManifestJson, _licenseOverride);
            _statusMsg.Text = result.Message;
            RefreshAllBindings();
            return result;
        }

        /// <summary>
        /// Imports a bundle file directly by path; the picker handler calls this with
        /// applySwapImmediately false. The event fires when the result reports either a Vault hot
        /// apply or a staged app package.
        /// </summary>
        internal async Task<UpdateOperationResult> ImportOfflineBundleFromPathAsync(string bundlePath, bool applySwapImmediately = false)
        {
            var result = await _center.ImportOfflineSignedBundleAsync(bundlePath, applySwapImmediately, _licenseOverride);
            _statusMsg.Text = result.Message;
            RefreshAllBindings();
            if (result.VaultHotApplied || result.AppPackageStaged)
            {
                EnvironmentUpdated?.Invoke();
            }

            return result;
        }

        /// <summary>
        /// Recomputes every displayed value from current state: license (override first), sealed
        /// flag, read-only install directory, and the center's manifest, decision, auto-heal record
        /// and slots. Every handler calls it before and after its work so button enablement follows
        /// _busy.
        /// </summary>
        public void RefreshAllBindings()
        {
            var lic = _licenseOverride ?? _center.ReadCurrentLicenseSnapshot();
            var sealed_ = NetGuard.Sealed;
            // The read-only state is true if the test option forces it or the install directory is
            // actually read-only. It feeds both the badge and the gate evaluation.
            var readOnly = _center.Options.ForceInstallDirectoryReadOnlyForTest
                           || UpdateCenter.IsInstallDirectoryReadOnly(_center.Options.InstallDirectory);

            // ========== Badge + button base colors (by mode) ==========
            if (sealed_)
            {
                var policy = SealedModePolicyService.Evaluate();
                _envModeBadge.SetResourceReference(Border.BackgroundProperty, "WarningSoft");
                _envModeBadgeText.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
                // A machine-policy lock replaces the plain sealed badge with the policy's lock
                // note.
                _envModeBadgeText.Text = policy.IsMachinePolicyLocked
                    ? $"🔒 {SealedModePolicyService.MachinePolicyLockedNote}"
                    : UpdateCenterDialogText.BadgeSealed;
                CheckUpdateButton.IsEnabled = false;
                CheckUpdateButton.ToolTip = UpdateCenterDialogText.CheckTipSealed;
            }
            else if (readOnly)
            {
                _envModeBadge.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
                _envModeBadgeText.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
                _envModeBadgeText.Text = UpdateCenterDialogText.BadgeReadOnly;
                CheckUpdateButton.IsEnabled = !_busy;
            }
            else
            {
                _envModeBadge.SetResourceReference(Border.BackgroundProperty, "SuccessSoft");
                _envModeBadgeText.SetResourceReference(TextBlock.ForegroundProperty, "Success");
                _envModeBadgeText.Text = UpdateCenterDialogText.BadgeReady;
                CheckUpdateButton.IsEnabled = !_busy;
            }

            // ========== Status card content ==========
            _summaryRows.Children.Clear();
            AddSummaryRow(UpdateCenterDialogText.RowAppVersion, UpdateCenterDialogText.AppVersionValue(lic.AppVersion, lic.AppBuildDate, lic.CoreVersion));
            AddSummaryRow(UpdateCenterDialogText.RowVault, UpdateCenterDialogText.VaultValue(lic.VaultVersion, lic.VaultDate));
            // An unlicensed snapshot shows the trial tier name instead of asking MainWindow for a
            // tier name.
            var tierLabel = lic.IsLicensed ? MainWindow.TierFullName(lic.Tier) : UpdateCenterDialogText.TrialTierName;
            // Maintenance text is chosen in order: unlicensed gives trial; perpetual with a blank
            // MaintenanceUntil gives unlimited; perpetual with a date gives that date; any other
            // licensed case shows the subscription Expires value.
            var maintLabel = !lic.IsLicensed
                ? UpdateCenterDialogText.MaintTrial
                : lic.Perpetual
                    ? (string.IsNullOrWhiteSpace(lic.MaintenanceUntil) ? UpdateCenterDialogText.MaintPerpetualUnlimited : UpdateCenterDialogText.MaintPerpetual(lic.MaintenanceUntil!))
                    : UpdateCenterDialogText.MaintSubscription(lic.Expires);
            AddSummaryRow(UpdateCenterDialogText.RowTier, tierLabel);
            AddSummaryRow(UpdateCenterDialogText.RowMaintenance, maintLabel);
            if (sealed_)
            {
                AddSummaryRow(UpdateCenterDialogText.RowIsolation, UpdateCenterDialogText.IsolationValue);
            }

            // ========== Gate render ==========
            var latestManifest = _center.LatestVerifiedManifest;
            UpdateEntitlementDecision? latestDecision = null;
            if (latestManifest != null)
            {
                latestDecision = UpdateCenter.EvaluateEntitlementGate(lic, latestManifest, readOnly);
            }
            else
            {
                latestDecision = _center.LatestDecision;
            }
            // The rollback section is re-rendered on every refresh, so the slot selection always
            // resets to the first entry.
            RenderGateSection(latestManifest, latestDecision, lic, sealed_);
            RenderRollbackSection();
        }

        /// <summary>
        /// Starts by collapsing every gate button, the impact badge, the affected text and the
        /// changelog. Each status case then reveals only what it needs, so nothing from a previous
        /// render stays visible. A missing manifest or decision shows the sealed or idle text and
        /// stops.
        /// </summary>
        private void RenderGateSection(UpdateManifest? manifest, UpdateEntitlementDecision? decision, LocalLicenseSnapshot snap, bool isSealed)
        {
            DirectUpgradeButton.Visibility = Visibility.Collapsed;
            DownloadOnCloseButton.Visibility = Visibility.Collapsed;
            VaultOnlyHotUpdateButton.Visibility = Visibility.Collapsed;
            SameGenPatchButton.Visibility = Visibility.Collapsed;
            KeepPerpetualButton.Visibility = Visibility.Collapsed;
            PurchaseMaintenanceButton.Visibility = Visibility.Collapsed;
            _impactTagBadge.Visibility = Visibility.Collapsed;
            _affectedClauseText.Visibility = Visibility.Collapsed;
            _changelogBox.Visibility = Visibility.Collapsed;

            if (manifest == null || decision == null)
            {
                _gateBanner.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
                _gateBanner.SetResourceReference(Border.BorderBrushProperty, "Line");
                _gateHeadline.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
                _gateHeadline.Text = isSealed
                    ? UpdateCenterDialogText.GateSealedHeadline
                    : UpdateCenterDialogText.GateIdleHeadline;
                _gateDetail.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                _gateDetail.Text = isSealed
                    ? UpdateCenterDialogText.GateSealedDetail
                    : UpdateCenterDialogText.GateIdleDetail;
                return;
            }

            // Impact level badge
            _impactTagBadge.Visibility = Visibility.Visible;
            // The badge title comes from the manifest; only its colours depend on ImpactLevel.
            _impactTagText.Text = manifest.ImpactBadgeTitle;
            switch (manifest.ImpactLevel)
            {
                case NumericImpactLevel.Green:
                    _impactTagBadge.Background = new SolidColorBrush(Color.FromRgb(230, 244, 234));
                    _impactTagText.Foreground = new SolidColorBrush(Color.FromRgb(30, 107, 52));
                    break;
                case NumericImpactLevel.Blue:
                    _impactTagBadge.Background = new SolidColorBrush(Color.FromRgb(227, 240, 249));
                    _impactTagText.Foreground = new SolidColorBrush(Color.FromRgb(24, 94, 143));
                    break;
                case NumericImpactLevel.Orange:
                    _impactTagBadge.Background = new SolidColorBrush(Color.FromRgb(255, 243, 224));
                    _impactTagText.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                    break;
            }

            // When both lists are present they are joined with a full-width separator, modules
            // first. With only one list the separator is skipped.
            if (manifest.AffectedModules.Count > 0 || manifest.AffectedClauses.Count > 0)
            {
                var affectedText = new StringBuilder();
                if (manifest.AffectedModules.Count > 0)
                {
                    affectedText.Append(UpdateCenterDialogText.AffectedModules(manifest.AffectedModules));
                }
                if (manifest.AffectedClauses.Count > 0)
                {
                    if (affectedText.Length > 0) affectedText.Append("　｜　");
                    affectedText.Append(UpdateCenterDialogText.AffectedClauses(manifest.AffectedClauses));
                }

                _affectedClauseText.Text = affectedText.ToString();
                _affectedClauseText.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
                _affectedClauseText.Visibility = Visibility.Visible;
            }

            // Sections are added in the order new regulations, new modules, manifest changelog. A
            // blank line goes before a section only when something precedes it. Example: no
            // regulations, two modules and a changelog give the modules heading, two bullets, a
            // blank line, the changelog heading and the trimmed text.
            var combinedChangelogBuilder = new StringBuilder();

            if (decision.CrossGenNewRegulations.Count > 0)
            {
                combinedChangelogBuilder.AppendLine(UpdateCenterDialogText.NewRegsHeading);
                foreach (var reg in decision.CrossGenNewRegulations)
                {
                    combinedChangelogBuilder.AppendLine($"  • {reg}");
                }
            }

            if (decision.CrossGenNewModules.Count > 0)
            {
                if (combinedChangelogBuilder.Length > 0) combinedChangelogBuilder.AppendLine();
                combinedChangelogBuilder.AppendLine(UpdateCenterDialogText.NewModulesHeading);
                foreach (var module in decision.CrossGenNewModules)
                {
                    combinedChangelogBuilder.AppendLine($"  • {module}");
                }
            }

            if (!string.IsNullOrWhiteSpace(manifest.Changelog))
            {
                if (combinedChangelogBuilder.Length > 0) combinedChangelogBuilder.AppendLine();
                combinedChangelogBuilder.AppendLine(UpdateCenterDialogText.ChangelogHeading(manifest.Version, manifest.BuildDate));
                combinedChangelogBuilder.AppendLine(manifest.Changelog.Trim());
            }

            if (combinedChangelogBuilder.Length > 0)
            {
                // TrimEnd removes the newline left by the last AppendLine so the box does not end
                // in an empty line.
                _changelogBox.Text = combinedChangelogBuilder.ToString().TrimEnd();
                _changelogBox.Visibility = Visibility.Visible;
            }

            _gateHeadline.Text = decision.Headline;
            _gateDetail.Text = decision.DetailMessage;

            // Each case sets banner, border, headline and detail brushes from theme keys, then
            // decides which actions to show.
            switch (decision.Status)
            {
                case UpdateGateStatus.UpToDate:
                    _gateBanner.SetResourceReference(Border.BackgroundProperty, "SuccessSoft");
                    _gateBanner.SetResourceReference(Border.BorderBrushProperty, "Success");
                    _gateHeadline.SetResourceReference(TextBlock.ForegroundProperty, "Success");
                    _gateDetail.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
                    break;

                case UpdateGateStatus.GreenFreeUpgrade:
                    _gateBanner.SetResourceReference(Border.BackgroundProperty, "SuccessSoft");
                    _gateBanner.SetResourceReference(Border.BorderBrushProperty, "Success");
                    _gateHeadline.SetResourceReference(TextBlock.ForegroundProperty, "Success");
                    _gateDetail.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
                    // The direct upgrade button needs the decision to allow it and neither hide
                    // flag to be set. Otherwise only a Vault hot update can be offered, and only
                    // outside sealed mode.
                    if (decision.AllowDirectAppUpgrade && !decision.HideDirectOverwriteUpgradeButton && !decision.HidePersonalUpdateButton)
                    {
                        // True only when the staged version equals the manifest version ignoring
                        // case (for example "2.4.1" staged against "2.4.1") and the staged
                        // directory still exists on disk. Then the primary button applies that
                        // package instead of downloading.
                        bool hasStagedPackageForThis = string.Equals(
                                _center.StagedVersion, manifest.Version, StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrEmpty(_center.StagedPackageDir)
                            && Directory.Exists(_center.StagedPackageDir);
                        DirectUpgradeButton.Content = hasStagedPackageForThis
                            ? UpdateCenterDialogText.ApplyStagedButton(manifest.Version)
                            : (string.IsNullOrEmpty(decision.PrimaryUpgradeButtonText) ? UpdateCenterText.FreeUpgradeButton : decision.PrimaryUpgradeButtonText);
                        DirectUpgradeButton.Visibility = Visibility.Visible;

                        // When a staged package is present, the primary button installs it,
                        // so the second install button is not shown to avoid confusion.
                        if (!hasStagedPackageForThis && !isSealed)
                        {
                            DownloadOnCloseButton.Visibility = Visibility.Visible;
                        }
                    }
                    else if (decision.AllowVaultHotUpdate && !isSealed)
                    {
                        VaultOnlyHotUpdateButton.Visibility = Visibility.Visible;
                    }
                    break;

                // Direct upgrade stays hidden for an expired perpetual maintenance. What remains
                // is a same-generation security patch (only when allowed and a patch is present,
                // labelled with its version), keep perpetual, and purchase maintenance, each
                // controlled by its own decision flag.
                case UpdateGateStatus.BlockedPerpetualMaintenanceExpired:
                    _gateBanner.SetResourceReference(Border.BackgroundProperty, "WarningSoft");
                    _gateBanner.SetResourceReference(Border.BorderBrushProperty, "Warning");
                    _gateHeadline.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
                    _gateDetail.SetResourceReference(TextBlock.ForegroundProperty, "Ink");

                    DirectUpgradeButton.Visibility = Visibility.Collapsed;
                    DownloadOnCloseButton.Visibility = Visibility.Collapsed;

                    if (decision.AllowSameGenSecurityPatch && decision.AvailableSameGenPatch != null)
                    {
                        SameGenPatchButton.Content = UpdateCenterDialogText.SameGenButtonWithVersion(decision.AvailableSameGenPatch.PatchVersion);
                        SameGenPatchButton.Visibility = Visibility.Visible;
                    }

                    if (decision.ShowKeepPerpetualOption)
                    {
                        KeepPerpetualButton.Visibility = Visibility.Visible;
                    }
                    if (decision.ShowPurchaseMaintenanceOption)
                    {
                        PurchaseMaintenanceButton.Visibility = Visibility.Visible;
                    }
                    break;

                // A read-only install directory blocks package swaps, so only the Vault hot update
                // can appear, and only when allowed and not sealed.
                case UpdateGateStatus.BlockedReadOnlyInstallDirectory:
                    _gateBanner.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
                    _gateBanner.SetResourceReference(Border.BorderBrushProperty, "Line");
                    _gateHeadline.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
                    _gateDetail.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
                    DirectUpgradeButton.Visibility = Visibility.Collapsed;
                    DownloadOnCloseButton.Visibility = Visibility.Collapsed;
                    if (decision.AllowVaultHotUpdate && !isSealed)
                    {
                        VaultOnlyHotUpdateButton.Visibility = Visibility.Visible;
                    }
                    break;

                // The impact badge shown above is hidden again, so a manifest with an invalid
                // signature or hash shows no impact level.
                case UpdateGateStatus.RejectedInvalidSignatureOrHash:
                    _gateBanner.SetResourceReference(Border.BackgroundProperty, "DangerSoft");
                    _gateBanner.SetResourceReference(Border.BorderBrushProperty, "Danger");
                    _gateHeadline.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
                    _gateDetail.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
                    _impactTagBadge.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Shows the auto-heal banner when the center has a record, then rebuilds the slot list.
        /// Selection resets to the first item on every call.
        /// </summary>
        private void RenderRollbackSection()
        {
            // Auto-heal status banner
            var autoHeal = _center.LastAutoHealRecord;
            if (autoHeal != null)
            {
                // The failure reason is localized through UpdateCenterText before formatting,
                // while the versions, elapsed seconds and timestamp are passed as stored.
                _autoHealText.Text = UpdateCenterDialogText.AutoHealBanner(
                    autoHeal.FailedTargetVersion,
                    UpdateCenterText.LocalizeHealReason(autoHeal.FailureReason),
                    autoHeal.ElapsedSeconds,
                    autoHeal.RestoredVersion,
                    autoHeal.OccurredAt);
                _autoHealBanner.Visibility = Visibility.Visible;
            }
            else
            {
                _autoHealBanner.Visibility = Visibility.Collapsed;
            }

            // Rollback slot dropdown
            var slots = _center.ListRollbackSlots();
            _slotSelector.Items.Clear();
            foreach (var slot in slots)
            {
                // Hashes are cut to at most 12 characters: a 64-character hex digest shows its
                // first 12 characters, a 5-character value shows in full. An empty value shows the
                // None label.
                string exeShort = string.IsNullOrEmpty(slot.ExeSha256) ? UpdateCenterDialogText.None : slot.ExeSha256.Substring(0, Math.Min(12, slot.ExeSha256.Length));
                string dllShort = string.IsNullOrEmpty(slot.CoreDllSha256) ? UpdateCenterDialogText.None : slot.CoreDllSha256.Substring(0, Math.Min(12, slot.CoreDllSha256.Length));
                _slotSelector.Items.Add(new SlotComboOption
                {
                    Entry = slot,
                    Display = UpdateCenterDialogText.SlotDisplay(slot.Version, slot.BuildDate, slot.BackedUpAt, exeShort, dllShort)
                });
            }

            if (_slotSelector.Items.Count > 0)
            {
                // Whatever ListRollbackSlots returns first is preselected; the hint compares the
                // slot count with the MaxRollbackSlots option.
                _slotSelector.SelectedIndex = 0;
                _slotSelector.IsEnabled = !_busy;
                RollbackButton.IsEnabled = !_busy;
                _rollbackHintText.Text = UpdateCenterDialogText.RollbackHint(slots.Count, _center.Options.MaxRollbackSlots);
            }
            else
            {
                // The placeholder is a plain string, not a SlotComboOption. Both selector and
                // rollback button are disabled whether or not an operation is running.
                _slotSelector.Items.Add(UpdateCenterDialogText.NoSlotsItem);
                _slotSelector.SelectedIndex = 0;
                _slotSelector.IsEnabled = false;
                RollbackButton.IsEnabled = false;
                _rollbackHintText.Text = UpdateCenterDialogText.NoSlotsHint;
            }
        }

        // =================================================================
        // Button events
        // =================================================================

        private async Task OnCheckUpdatesClickedAsync()
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            _statusMsg.Text = UpdateCenterDialogText.StatusChecking;
            RefreshAllBindings();
            try
            {
                var result = await _center.CheckForUpdatesAsync(licenseOverride: _licenseOverride);
                _statusMsg.Text = result.Message;
            }
            finally
            {
                _busy = false;
                RefreshAllBindings();
            }
        }

        /// <summary>
        /// The file picker runs before _busy is set, so cancelling it leaves state and status
        /// untouched.
        /// </summary>
        private async Task OnImportOfflineBundleClickedAsync()
        {
            if (_busy)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = UpdateCenterDialogText.OpenBundleTitle,
                Filter = UpdateCenterDialogText.OpenBundleFilter
            };

            if (UiFileDialogs.Show(dialog, this) != true)
            {
                return;
            }

            _busy = true;
            _statusMsg.Text = UpdateCenterDialogText.StatusVerifyingBundle;
            RefreshAllBindings();
            try
            {
                // Passing false stages the imported package without swapping immediately. The
                // helper shows the result and raises EnvironmentUpdated when the bundle changed
                // anything.
                await ImportOfflineBundleFromPathAsync(dialog.FileName, false);
            }
            finally
            {
                _busy = false;
                RefreshAllBindings();
            }
        }

        /// <summary>
        /// Flow: refuse when busy or when no manifest or decision exists; refuse a blocked
        /// perpetual license; send installer-only releases to the download page; download and stage
        /// if needed; then swap under the health guard and report the outcome.
        /// </summary>
        private async Task OnDirectUpgradeClickedAsync(bool applyOnCloseOnly)
        {
            if (_busy)
            {
                return;
            }

            // Uses the center's stored manifest and decision, not the decision re-evaluated in
            // RefreshAllBindings.
            var manifest = _center.LatestVerifiedManifest;
            var decision = _center.LatestDecision;
            if (manifest == null || decision == null)
            {
                return;
            }

            // Perpetual license whose maintenance does not cover this release → direct upgrade is locked
            if (decision.Status == UpdateGateStatus.BlockedPerpetualMaintenanceExpired)
            {
                _statusMsg.Text = UpdateCenterDialogText.StatusBlockedDirect;
                RefreshAllBindings();
                return;
            }

            // Busy is set only after the early exits, so those paths need no finally block to
            // reset it.
            _busy = true;
            _statusMsg.Text = UpdateCenterDialogText.StatusPreparing;
            RefreshAllBindings();

            try
            {
                // Same staged-package test as in RenderGateSection: version match ignoring case
                // plus an existing directory.
                var pkgDir = _center.StagedPackageDir;
                var hasStagedPackageForThis = string.Equals(
                        _center.StagedVersion, manifest.Version, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(pkgDir)
                    && Directory.Exists(pkgDir);

                // Without a package hash the release ships only as an installer,
                // unless a Vault hot update is allowed.
                if (!hasStagedPackageForThis && string.IsNullOrWhiteSpace(manifest.PackageSha256))
                {
                    // A Vault hot update still lets the flow continue into the download even
                    // though there is no package hash.
                    bool canVaultHot = _center.LatestDecision?.AllowVaultHotUpdate ?? false;
                    if (!canVaultHot)
                    {
                        _statusMsg.Text = UpdateCenterText.InstallerOnlyRelease(manifest.Version);
                        try
                        {
                            // A failure to start the browser leaves the installer-only message as
                            // the status. The finally block still clears _busy.
                            Process.Start(new ProcessStartInfo(InstallerDownloadUrl)
                            {
                                UseShellExecute = true
                            });
                        }
                        catch
                        {
                        }
                        return;
                    }
                }

                // If this version is not downloaded/verified yet, download and verify its signature now
                if (!hasStagedPackageForThis)
                {
                    // On failure the download result's message stays as the status and the method
                    // stops. A Vault hot apply during the download raises the event before any
                    // swap. The returned staged directory replaces the stored one.
                    var dlResult = await _center.DownloadAndStageOnlineUpdateAsync(licenseOverride: _licenseOverride);
                    _statusMsg.Text = dlResult.Message;
                    if (!dlResult.Ok) return;
                    if (dlResult.VaultHotApplied) EnvironmentUpdated?.Invoke();
                    pkgDir = dlResult.StagedDirectory;
                }

                // Leaves silently when there is no usable package directory, for example after a
                // Vault-only update; the last message stays shown.
                if (string.IsNullOrEmpty(pkgDir) || !Directory.Exists(pkgDir)) return;

                // Execute AtomicSwap + HealthGuard interception
                var snap = _licenseOverride ?? _center.ReadCurrentLicenseSnapshot();
                // The center receives the staged directory, the target manifest version, the
                // current app version and build date from the snapshot, and the manifest impact
                // level.
                var swapResult = await _center.ExecuteAtomicUpgradeWithHealthGuardAsync(
                    pkgDir,
                    manifest.Version,
                    snap.AppVersion,
                    snap.AppBuildDate,
                    manifest.ImpactLevel);

                _statusMsg.Text = swapResult.Message;
                // An immediate swap raises EnvironmentUpdated at once. A swap deferred until exit
                // raises nothing. Only the primary button then offers a restart; answering Yes
                // closes this dialog and then the application's main window.
                if (swapResult.Ok)
                {
                    if (!swapResult.DeferredUntilExit)
                    {
                        EnvironmentUpdated?.Invoke();
                    }
                    else
                    {
                        if (!applyOnCloseOnly)
                        {
                            var choice = UiMessageBox.Show(
                                this,
                                UpdateCenterText.RestartNowPrompt(manifest.Version),
                                UpdateCenterText.RestartNowTitle,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question);
                            if (choice == MessageBoxResult.Yes)
                            {
                                Close();
                                Application.Current?.MainWindow?.Close();
                            }
                        }
                    }
                }
            }
            finally
            {
                _busy = false;
                RefreshAllBindings();
            }
        }

        /// <summary>
        /// Downloads with the same-generation-patch flag set, then applies the staged directory as
        /// the patch version offered by the center's latest decision. The impact level is always
        /// Green here. Without an offered patch, nothing is swapped even though the download
        /// succeeded.
        /// </summary>
        private async Task OnApplySameGenPatchClickedAsync()
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            _statusMsg.Text = UpdateCenterDialogText.StatusDownloadingPatch;
            RefreshAllBindings();
            try
            {
                var dlResult = await _center.DownloadAndStageOnlineUpdateAsync(onlySameGenSecurityPatch: true, licenseOverride: _licenseOverride);
                _statusMsg.Text = dlResult.Message;
                if (dlResult.Ok && !string.IsNullOrEmpty(dlResult.StagedDirectory))
                {
                    // Take the patch offered by the decision and apply it through AtomicSwap
                    var decision = _center.LatestDecision;
                    var patchInfo = decision?.AvailableSameGenPatch;
                    if (patchInfo != null)
                    {
                        var snap = _licenseOverride ?? _center.ReadCurrentLicenseSnapshot();
                        var res = await _center.ExecuteAtomicUpgradeWithHealthGuardAsync(
                            dlResult.StagedDirectory,
                            patchInfo.PatchVersion,
                            snap.AppVersion,
                            snap.AppBuildDate,
                            NumericImpactLevel.Green);
                        _statusMsg.Text = res.Message;
                        if (res.Ok)
                        {
                            EnvironmentUpdated?.Invoke();
                        }
                    }
                }
            }
            finally
            {
                _busy = false;
                RefreshAllBindings();
            }
        }

        /// <summary>
        /// Only records the acknowledgement and shows a message naming the current version. It
        /// calls no UpdateCenter method and does not refresh the gate.
        /// </summary>
        internal void OnKeepPerpetualClicked()
        {
            _keepPerpetualAcknowledged = true;
            var lic = _licenseOverride ?? _center.ReadCurrentLicenseSnapshot();
            _statusMsg.Text = UpdateCenterDialogText.KeptPerpetual(lic.AppVersion);
        }

        /// <summary>
        /// In sealed mode the address is only written into the status text. Otherwise the default
        /// browser is asked to open it; if launching fails, the status shows the address together
        /// with the OS error description.
        /// </summary>
        private void OnPurchaseMaintenanceClicked()
        {
            if (NetGuard.Sealed)
            {
                _statusMsg.Text = UpdateCenterDialogText.SealedPurchase(MaintenancePurchaseUrl);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(MaintenancePurchaseUrl)
                {
                    UseShellExecute = true
                });
                _statusMsg.Text = UpdateCenterDialogText.PurchaseOpened;
            }
            catch (Exception ex)
            {
                _statusMsg.Text = UpdateCenterDialogText.VisitPurchase(MaintenancePurchaseUrl, OsErrorText.Describe(ex));
            }
        }

        /// <summary>
        /// A selected SlotComboOption yields its slot id; the placeholder string yields null
        /// through the "as" cast. The out value from RollbackToSlot is discarded. Unlike
        /// OnRollbackClicked, this method does not check _busy.
        /// </summary>
        internal AtomicSwapResult TriggerRollbackSelectedSlot()
        {
            string? targetSlotId = (_slotSelector.SelectedItem as SlotComboOption)?.Entry.SlotId;
            var res = _center.RollbackToSlot(targetSlotId, out _);
            _statusMsg.Text = res.Message;
            RefreshAllBindings();
            if (res.Ok)
            {
                EnvironmentUpdated?.Invoke();
            }
            return res;
        }

        /// <summary>
        /// Adds the busy check before delegating; the rollback itself is synchronous.
        /// </summary>
        private void OnRollbackClicked()
        {
            if (_busy)
            {
                return;
            }

            TriggerRollbackSelectedSlot();
        }

        /// <summary>
        /// Builds a default report file name from the licensee, today's date as yyyyMMdd and a .md
        /// extension. Cancelling the save dialog does nothing. Generation errors are caught and
        /// shown as status text instead of propagating.
        /// </summary>
        private void OnExportEnterpriseReportClicked()
        {
            var lic = _licenseOverride ?? _center.ReadCurrentLicenseSnapshot();
            // Splitting on invalid file-name characters and concatenating the pieces drops those
            // characters, so "A/B:C" becomes "ABC". A blank licensee uses a fixed fallback name.
            string licenseeName = string.IsNullOrWhiteSpace(lic.Licensee)
                ? "本機環境"
                : string.Concat(lic.Licensee.Split(Path.GetInvalidFileNameChars()));
            var dialog = new SaveFileDialog
            {
                Title = UpdateCenterDialogText.ReportSaveTitle,
                Filter = UpdateCenterDialogText.ReportSaveFilter,
                FileName = $"DalleRen_軟體品質驗證報告_{licenseeName}_{DateTime.Now:yyyyMMdd}.md"
            };

            if (UiFileDialogs.Show(dialog, this) != true)
            {
                return;
            }

            try
            {
                var report = _center.GenerateEnterpriseVerificationReport(dialog.FileName, _licenseOverride);
                _statusMsg.Text = UpdateCenterDialogText.ReportExported(report.SavedFilePath, report.ReportId);
            }
            catch (Exception ex)
            {
                _statusMsg.Text = UpdateCenterDialogText.ReportExportFailed(OsErrorText.Describe(ex));
            }
        }

        // =================================================================
        // UI
        // =================================================================

        private void AddSummaryRow(string labelText, string valueText)
        {
            var grid = new Grid { Margin = new Thickness(0, 1.5, 0, 1.5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "UpdSummaryLabel" });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var label = new TextBlock
            {
                Text = labelText,
                FontSize = 12,
                MinWidth = 104,
                MaxWidth = 210,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 8, 0)
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            grid.Children.Add(label);

            // A borderless read-only TextBox instead of a TextBlock keeps the value text
            // selectable.
            var valueBlock = new TextBox
            {
                Text = valueText,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(2, 1, 2, 1),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            valueBlock.SetResourceReference(TextBox.ForegroundProperty, "Ink");
            Grid.SetColumn(valueBlock, 1);
            grid.Children.Add(valueBlock);

            _summaryRows.Children.Add(grid);
        }

        /// <summary>
        /// When the application defines a "Card" style it is applied, and margin and padding are
        /// reassigned to the passed values. Without that style, background and border come from the
        /// Surface and Line theme keys.
        /// </summary>
        private static Border MakeCardBorder(Thickness margin, Thickness padding)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Margin = margin,
                Padding = padding
            };
            if (Application.Current?.TryFindResource("Card") is Style cardStyle)
            {
                border.Style = cardStyle;
                border.Margin = margin;
                border.Padding = padding;
            }
            else
            {
                border.SetResourceReference(Border.BackgroundProperty, "Surface");
                border.SetResourceReference(Border.BorderBrushProperty, "Line");
            }
            return border;
        }

        private static TextBlock MakeSectionTitle(string text)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            return tb;
        }

        /// <summary>
        /// Only buttons flagged primary try the application's "PrimaryButton" style. If that
        /// resource is missing, they keep the default button style like the others.
        /// </summary>
        private static Button MakeBtn(
            string text,
            RoutedEventHandler onClick,
            string? tip = null,
            bool primary = false)
        {
            var b = new Button
            {
                Content = text,
                Margin = new Thickness(0, 0, 8, 5),
                Padding = new Thickness(12, 5, 12, 5)
            };

            if (primary && Application.Current?.TryFindResource("PrimaryButton") is Style primaryStyle)
            {
                b.Style = primaryStyle;
            }

            b.ToolTip = tip;
            b.Click += onClick;

            return b;
        }

        /// <summary>
        /// The ComboBox shows ToString(), which returns Display. Entry is kept so
        /// TriggerRollbackSelectedSlot can read the slot id from the selection.
        /// </summary>
        private sealed class SlotComboOption
        {
            public RollbackSlotEntry? Entry { get; init; }
            public string Display { get; init; } = "";
            public override string ToString() => Display;
        }
    }
}
