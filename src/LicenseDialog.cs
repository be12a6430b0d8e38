/*
 * Builds a code-only WPF window that reads license status JSON from the Native layer, renders it
 * as fact rows, and drives activation, renewal, grace, seat release, offline license import and
 * return, report verification, data-key storage and privacy switches. Most actions call a Native
 * method returning JSON and hand it to Apply, which on success redraws the rows through Show and
 * raises Installed. Show stores that JSON in StatusJson, which Field and other helpers later
 * reread. Self-service seat actions instead post JSON to the license server and share one busy
 * flag. Outbound actions first pass NetGuard's channel gate, and cloud calls first export device
 * details into process environment variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace HydroStudio
{
    /// <summary>
    /// 授權中心：查授權狀態、匯入 .hykey、換機請求碼、查驗計算書。
    /// </summary>
    internal sealed class LicenseDialog : Window
    {
        /// <summary>
        /// Panel of fact rows at the top of the window; Show clears it on every status update and
        /// Row appends one Grid per fact, so its contents always describe the last JSON passed to
        /// Show.
        /// </summary>
        private readonly StackPanel _info;
        private readonly Border _statusBadge;
        private readonly TextBlock _statusBadgeText;
        private readonly TextBlock _msg;
        private readonly TextBox _server;
        private readonly TextBox _key;
        private readonly TextBox _selfLicNo;
        private readonly TextBox _selfEmail;
        private readonly TextBox _selfCode;
        private readonly ComboBox _machineList;
        private readonly TextBlock _selfQuotaInfo;
        private readonly TextBox _cwaKey;
        private readonly TextBlock _byokStatus;
        private readonly TextBox _verifyResult;
        /// <summary>
        /// Nullable only because it is assigned inside the constructor after other controls; it
        /// starts disabled and Show enables it only when the current status carries an offline
        /// (non-lease) license.
        /// </summary>
        private Button? _deactivateOfflineBtn;
        private readonly ReferralBoardPanel _referral;
        /// <summary>
        /// Set by Show: reset to false on every call, then true only when the status is licensed
        /// and the license kind is anything other than "lease". It drives both the deactivation
        /// button and the guard at the start of OnDeactivateOffline.
        /// </summary>
        private bool _hasOfflineLicense;
        /// <summary>
        /// Set while any of the three self-service server requests is awaiting, so a second click
        /// during that time returns at once; each request clears it in its finally block, including
        /// on error.
        /// </summary>
        private bool _busySelfService;
        /// <summary>
        /// True while RefreshPrivacyAndSealedControls writes checkbox and text box values from
        /// stored settings; the Checked, Unchecked and TextChanged handlers check it so these
        /// writes are not treated as user choices and fed back into the settings.
        /// </summary>
        private bool _syncingPrivacyUi;
        internal const string WebSelfServiceSeatsUrl = "https://dalleren.example/#license-account/seats";
        /// <summary>
        /// Handler injected through SelfServiceTestInnerHandler, and the client lazily built around
        /// it by SelfHttp; the setter nulls the cached client so a new handler is picked up on the
        /// next read.
        /// </summary>
        private HttpMessageHandler? _selfTestInner;
        private HttpClient? _selfTestClient;
        private readonly TextBox _deviceAliasBox;
        private readonly Border _seatFullUpsellBanner;
        private readonly TextBlock _seatFullUpsellText;
        private readonly CheckBox _sealedModeCheck;
        private readonly TextBlock _sealedPolicyNote;
        private readonly CheckBox _telemetryOptInCheck;
        private readonly TextBox _telemetryWhiteboxBox;
        /// <summary>
        /// Stored so Show can enable or disable it according to the grace "eligible" flag in the
        /// status JSON.
        /// </summary>
        private Button? _graceBtn;

        /// <summary>
        /// One client shared by every instance of this dialog, with a 15-second timeout and built
        /// by NetGuard for the lease activation channel; SelfHttp returns it whenever no handler
        /// has been injected.
        /// </summary>
        private static readonly HttpClient Http = NetGuard.CreateClient(TimeSpan.FromSeconds(15), OutboundChannelKind.CloudLeaseActivationAndRenewal);

        /// <summary>
        /// Raised after a successful status change through Apply, a successful sealed-mode change,
        /// a hot-applied data vault, or an update center environment change, so the owner can react
        /// to the new license state.
        /// </summary>
        public event Action? Installed;

        /// <summary>
        /// Last JSON passed to Show, stored before it is parsed; null until the first Show. Field
        /// parses it for single values and ReferralBoardPanel reads it through GetStatusJson.
        /// </summary>
        internal string? StatusJson { get; private set; }
        /// <summary>
        /// Message and MessageText both return the status line under the tabs; together with
        /// VerifyText and the control properties below they expose state without going through the
        /// visual tree.
        /// </summary>
        internal string Message => _msg.Text;
        internal string VerifyText => _verifyResult.Text;
        internal Button? SyncCloudEntitlementsButton { get; private set; }
        internal Button? OpenUpdateCenterButton { get; private set; }
        internal Button? OpenWhitepaperButton { get; private set; }
        internal TextBox DeviceAliasTextBox => _deviceAliasBox;
        internal Border SeatFullUpsellBanner => _seatFullUpsellBanner;
        internal string SeatFullUpsellMessage => _seatFullUpsellText.Text;
        internal CheckBox SealedModeToggleCheck => _sealedModeCheck;
        internal string SealedPolicyStatusText => _sealedPolicyNote.Text;
        internal CheckBox TelemetryOptInCheck => _telemetryOptInCheck;
        internal TextBox TelemetryWhiteboxPreviewBox => _telemetryWhiteboxBox;
        internal ReferralBoardPanel ReferralBoard => _referral;
        internal string MessageText => _msg.Text;

        /// <summary>
        /// Writes the server, key and three self-service fields straight into their text boxes with
        /// no checks, so the self-service request methods can be driven without typing.
        /// </summary>
        internal void SetSelfServiceInputsForTest(string server, string licenseKey, string licenseNo, string email, string code)
        {
            _server.Text = server;
            _key.Text = licenseKey;
            _selfLicNo.Text = licenseNo;
            _selfEmail.Text = email;
            _selfCode.Text = code;
        }

        /// <summary>
        /// Returns one of three translations through UiI18n.Pick; every call in this class passes
        /// Chinese, then English, then Japanese.
        /// </summary>
        private static string L(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        private static TextBlock WrapText(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// A property rather than a constant, so it is re-evaluated on each read and the phrase the
        /// user must type follows the current UI language.
        /// </summary>
        private static string ConfirmReturnPhrase => L("確認退還", "CONFIRM RETURN", "返却を確認");

        /// <summary>
        /// The primary style is applied only when the application resources hold a Style under
        /// "PrimaryButton"; otherwise the button keeps the default look. The right and bottom
        /// margin space buttons inside a WrapPanel.
        /// </summary>
        private static Button Btn(string text, RoutedEventHandler h, string? tip = null, bool primary = false)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 4), ToolTip = tip };
            if (primary && Application.Current?.TryFindResource("PrimaryButton") is Style primaryStyle)
            {
                b.Style = primaryStyle;
            }
            b.Click += h;
            return b;
        }

        /// <summary>
        /// Uses resource references rather than fixed brushes so the card's background and border
        /// follow theme changes at runtime; without a margin it gets 8 units of space below.
        /// </summary>
        private static Border MakeSubCard(UIElement child, Thickness? margin = null)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = margin ?? new Thickness(0, 0, 0, 8),
            };
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
            card.SetResourceReference(Border.BorderBrushProperty, "Line");
            card.Child = child;
            return card;
        }

        /// <summary>
        /// Semi-bold 13-point heading whose colour is bound to the "Ink" resource, so it also
        /// follows theme changes.
        /// </summary>
        private static TextBlock StepTitle(string t)
        {
            var tb = new TextBlock { Text = t, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            return tb;
        }

        /// <summary>
        /// Smaller wrapped note bound to "Muted"; it is also created with an empty string as a
        /// placeholder that later code fills, as with the quota and key status lines.
        /// </summary>
        private static TextBlock MutedNote(string t, Thickness? margin = null)
        {
            var tb = new TextBlock { Text = t, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(0, 0, 0, 6) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            return tb;
        }

        /// <summary>
        /// Null becomes an empty string, then the code is trimmed and lowercased, so " Solo_Geo "
        /// matches "solo_geo". Five codes share the enterprise text, and any other value, including
        /// an empty one, falls through to the full-edition description.
        /// </summary>
        private static string TierScopeDescription(string tier) => (tier ?? "").Trim().ToLowerInvariant() switch
        {
            "trial" => L("免費試用評估版（trial）— 視窗內全領域工程計算、真實地形匯入、3D 預覽、規範條文展開與算前雷達完全免費開放；正式無浮水印簽證匯出需啟用授權", "Free trial evaluation (trial) — in-app calculations for all disciplines, real terrain import, 3D preview, code clause details and the pre-run radar are fully available free of charge; watermark-free official exports require an activated license", "無料評価版（trial）— 画面内での全分野の計算、実地形の取込み、3D プレビュー、基準条文の展開、計算前レーダーを無料で利用できます。透かしなしの正式出力にはライセンスの有効化が必要です"),
            "solo_hydro" => L("第一階：專業單科版（水文水理套件 solo_hydro）— 正式簽證匯出涵蓋常規一維水文／出流管制／單池滯洪／一維排水涵洞與溝渠箱涵配筋；跨科與高階耦合模組可於視窗免費預覽，補差價秒級升級全科旗艦版", "Tier 1: Professional single-discipline edition (hydrology & hydraulics suite, solo_hydro) — official exports cover routine 1D hydrology, runoff control, single-pond detention, 1D drainage, culverts and channel / box-culvert reinforcement; cross-discipline and advanced coupled modules can be previewed free in the app, and you can upgrade to the full edition at any time by paying the difference", "第 1 段階：プロフェッショナル単科版（水文・水理スイート solo_hydro）— 正式出力の対象は一般的な 1 次元水文、流出抑制、単一調整池、1 次元排水・カルバート、水路・ボックスカルバートの配筋です。他分野・高度連成モジュールは画面内で無料プレビューでき、差額の支払いで全分野版へ即時アップグレードできます"),
            "solo_geo" => L("第一階：專業單科版（大地邊坡套件 solo_geo）— 正式簽證匯出涵蓋常規靜水壓邊坡／擋土牆／加勁牆／液化／基樁與擋土基樁配筋；跨科與高階耦合模組可於視窗免費預覽，補差價秒級升級全科旗艦版", "Tier 1: Professional single-discipline edition (geotechnical & slope suite, solo_geo) — official exports cover routine slopes with hydrostatic pore pressure, retaining walls, reinforced-soil walls, liquefaction, piles and retaining-pile reinforcement; cross-discipline and advanced coupled modules can be previewed free in the app, and you can upgrade to the full edition at any time by paying the difference", "第 1 段階：プロフェッショナル単科版（地盤・斜面スイート solo_geo）— 正式出力の対象は静水圧条件の一般的な斜面、擁壁、補強土壁、液状化、杭、土留め杭の配筋です。他分野・高度連成モジュールは画面内で無料プレビューでき、差額の支払いで全分野版へ即時アップグレードできます"),
            "firm" => L("第三階：中小型事務所團隊共享版（firm，3 席浮動共享起）— 全領域與高階耦合模擬無限制正式簽證匯出，內建區網共用唯讀核定參數庫掛載、第 4 席起逐席加購與旺季 90 天擴充席次包", "Tier 3: Small / mid-size firm team edition (firm, from 3 floating shared seats) — unlimited official exports for all disciplines and advanced coupled simulations, a read-only approved parameter library shared over the LAN, per-seat add-ons from the 4th seat, and 90-day peak-season seat packs", "第 3 段階：中小事務所チーム共有版（firm、フローティング共有 3 席から）— 全分野・高度連成解析の正式出力が無制限。LAN 共有の読取専用承認済みパラメータライブラリ、4 席目以降の 1 席単位追加、繁忙期 90 日の増席パックに対応"),
            "enterprise" or "advisor_10" or "corp" or "gov" or "enterprise_10" => L("第四階：大型顧問／公部門資安治理版（enterprise，10 席浮動或離線）— 全模組無限制簽證匯出＋多部門參數庫命名空間隔離、三級品管數位簽核批註、零外連封閉鎖定組態與企業具名雙雜湊《軟體品質驗證報告》匯出", "Tier 4: Enterprise / public-sector security governance edition (enterprise, 10 floating or offline seats) — unlimited official exports for all modules, plus department-level library namespaces, three-level QA digital sign-off notes, a locked zero-egress configuration and company-named dual-hash Software Quality Verification Reports", "第 4 段階：大規模コンサル・官公庁向けセキュリティガバナンス版（enterprise、フローティングまたはオフライン 10 席）— 全モジュールの正式出力が無制限。部門別ライブラリ名前空間、3 段階の品質管理電子承認メモ、外部通信ゼロのロック構成、企業名入り二重ハッシュ『ソフトウェア品質検証報告書』の出力に対応"),
            _ => L("第二階：全科整合旗艦版（pro）— 水文水理、大地邊坡、結構配筋六組與高階跨專業耦合模擬全領域無限制正式簽證匯出，支援個人本機自訂參數庫管理", "Tier 2: Professional full edition (pro) — unlimited official exports for hydrology & hydraulics, geotechnical & slopes, six structural reinforcement modules and advanced cross-discipline coupled simulations, with a personal local custom parameter library", "第 2 段階：全分野統合フラッグシップ版（pro）— 水文・水理、地盤・斜面、構造配筋 6 種、高度な分野横断連成解析の正式出力が無制限。個人用のローカル独自パラメータライブラリに対応"),
        };

        /// <summary>
        /// Builds the dialog in code: status and facts on top, then one tab each for online
        /// activation and seats, the offline licence for secure intranets, report verification,
        /// data-source keys, and sealed mode with transparent diagnostics.
        /// </summary>
        public LicenseDialog()
        {
            // Window size and centring on the owner are fixed here; the background and foreground
            // are resource references so the whole dialog follows the active theme.
            Title = L("關於與授權管理", "About & License Management", "DalleRen について・ライセンス管理");
            Width = 820;
            Height = 860;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "Bg");
            SetResourceReference(ForegroundProperty, "Ink");

            // DockPanel places children in the order they are added: badge and upsell banner at
            // the top, then footer and message line at the bottom, then the fact rows below the
            // banner, and finally the tab control, which is undocked and so fills the space left.
            var root = new DockPanel { Margin = new Thickness(16, 12, 16, 12) };
            _statusBadgeText = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 13 };
            // Badge colours and text are set later by Show, or by the constructor's fallback when
            // the Native layer cannot be loaded.
            _statusBadge = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8), Child = _statusBadgeText };
            DockPanel.SetDock(_statusBadge, Dock.Top);
            root.Children.Add(_statusBadge);

            // The banner stays collapsed until ApplySeatFullDenialCount receives a count of 5 or
            // more.
            _seatFullUpsellText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            var upsell = new StackPanel();
            upsell.Children.Add(_seatFullUpsellText);
            upsell.Children.Add(Btn(L("查看席次方案", "View seat plans", "席プランを見る"), OnOpenPricingFromUpsellClick));
            _seatFullUpsellBanner = MakeSubCard(upsell);
            _seatFullUpsellBanner.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(_seatFullUpsellBanner, Dock.Top);
            root.Children.Add(_seatFullUpsellBanner);

            // The footer is added before the message line, so it takes the bottom edge and the
            // message line sits just above it.
            var footer = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            OpenUpdateCenterButton = Btn(L("版本與離線更新中心", "Version & Offline Update Center", "バージョン・オフライン更新センター"), OnOpenUpdateCenterClick);
            OpenWhitepaperButton = Btn(L("資安隱私透明白皮書", "Security & privacy whitepaper", "セキュリティ・プライバシー白書"), OnOpenWhitepaperClick);
            footer.Children.Add(OpenUpdateCenterButton);
            footer.Children.Add(OpenWhitepaperButton);
            footer.Children.Add(Btn(L("方案與價格", "Plans & pricing", "プランと価格"), OnOpenPricingFromPlanClick));
            footer.Children.Add(Btn(L("關閉", "Close", "閉じる"), OnCloseClick));
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            _msg = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(_msg, Dock.Bottom);
            root.Children.Add(_msg);

            _info = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(_info, Dock.Top);
            root.Children.Add(_info);

            var tabs = new TabControl();
            root.Children.Add(tabs);
            // Local helper that adds a tab whose content is a StackPanel inside a ScrollViewer
            // with an automatic vertical bar, so each long tab scrolls on its own; it returns the
            // panel for callers to fill.
            StackPanel Tab(string header)
            {
                var panel = new StackPanel { Margin = new Thickness(8) };
                tabs.Items.Add(new TabItem { Header = header, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
                return panel;
            }
            // Groups buttons in a WrapPanel so they reflow onto further lines when the window is
            // narrow.
            WrapPanel Buttons(params Button[] buttons)
            {
                var w = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
                foreach (var b in buttons) w.Children.Add(b);
                return w;
            }

            // 線上啟用與換機
            var online = Tab(L("線上啟用與換機", "Online activation & switching computers", "オンライン有効化・PC 入替え"));
            // The server box may be filled later by Show from the status JSON, and
            // ResolveServerBaseUrl reads it first when building request URLs.
            _server = new TextBox { Margin = new Thickness(0, 0, 0, 4) };
            _key = new TextBox { Margin = new Thickness(0, 0, 0, 4) };
            online.Children.Add(StepTitle(L("授權伺服器網址", "License server URL", "ライセンスサーバー URL")));
            online.Children.Add(_server);
            online.Children.Add(StepTitle(L("授權金鑰", "License key", "ライセンスキー")));
            online.Children.Add(_key);
            // Both this button and "Sync now" end up in SyncCloudEntitlementsAsync through
            // separate handlers; the grace button is kept in a field so Show can toggle it.
            SyncCloudEntitlementsButton = Btn(L("同步雲端授權", "Sync cloud license", "クラウドライセンスを同期"), OnSyncCloudClick);
            _graceBtn = Btn(L("斷網應急寬限", "Offline emergency grace", "オフライン緊急猶予"), OnGraceClick);
            online.Children.Add(Buttons(
                Btn(L("立即連線啟用", "Activate online now", "今すぐオンライン有効化"), OnActivateClick, primary: true),
                SyncCloudEntitlementsButton,
                Btn(L("立即同步", "Sync now", "今すぐ同期"), OnSyncNowClick),
                Btn(L("出差前立即續滿 14 日離線效期", "Renew the 14-day offline validity before a trip", "出張前にオフライン有効期間を 14 日に更新"), OnRenewClick),
                _graceBtn,
                Btn(L("換機主動釋放本機席次", "Release this computer's seat", "本機の席を解放"), OnReleaseSeatClick),
                Btn(L("恢復預設伺服器", "Reset to default server", "既定のサーバーに戻す"), OnResetServerClick),
                Btn(L("方案與價格", "Plans & pricing", "プランと価格"), OnOpenPricingClick)));

            online.Children.Add(StepTitle(L("故障舊機席次自助釋放", "Self-service release of a failed machine's seat", "故障した旧端末の席のセルフ解放")));
            online.Children.Add(MutedNote(L("填入「授權編號＋註冊信箱＋驗證碼」，或僅填上方「授權金鑰」。", "Enter “license number + registered e-mail + verification code”, or only the “license key” above.", "「ライセンス番号＋登録メールアドレス＋認証コード」を入力するか、上の「ライセンスキー」のみを入力します。")));
            // These three boxes are the alternative to the license key for self-service requests;
            // BuildSelfServiceAuthPayload uses them only when all three are filled and the key box
            // is empty.
            _selfLicNo = new TextBox { Margin = new Thickness(0, 0, 0, 4), ToolTip = L("授權編號", "License number", "ライセンス番号") };
            _selfEmail = new TextBox { Margin = new Thickness(0, 0, 0, 4), ToolTip = L("購買人註冊電子郵件", "Purchaser's registered e-mail", "購入者の登録メールアドレス") };
            _selfCode = new TextBox { Margin = new Thickness(0, 0, 0, 4), ToolTip = L("信箱驗證碼", "E-mail verification code", "メール認証コード") };
            online.Children.Add(_selfLicNo);
            online.Children.Add(_selfEmail);
            online.Children.Add(_selfCode);
            // Filled with MachineComboItem entries by QuerySelfServiceSeatsAsync;
            // ReleaseFaultyMachineAsync reads its selected item.
            _machineList = new ComboBox { Margin = new Thickness(0, 0, 0, 4) };
            online.Children.Add(Buttons(
                Btn(L("索取信箱驗證碼", "Request e-mail code", "メール認証コードを取得"), OnRequestCodeClick),
                Btn(L("查詢席次", "Look up seats", "席を照会"), OnQuerySeatsClick)));
            online.Children.Add(_machineList);
            online.Children.Add(Buttons(Btn(L("自助釋放故障舊機", "Release the failed machine", "故障した旧端末を解放"), OnReleaseFaultyClick)));
            // Empty until a seat query succeeds, then holds the seats in use and the remaining
            // quarterly release quota.
            _selfQuotaInfo = MutedNote("");
            online.Children.Add(_selfQuotaInfo);
            // The panel receives three delegates instead of values, so it reads the status JSON,
            // resolved server URL and key text at the moment it needs them rather than the values
            // present at construction.
            _referral = new ReferralBoardPanel(GetStatusJson, ResolveServerBaseUrl, GetLicenseKeyText);
            online.Children.Add(_referral);

            // 高機密內網離線授權
            var offline = Tab(L("高機密內網離線授權", "Offline license for secure intranets", "機密イントラネット用オフラインライセンス"));
            offline.Children.Add(MutedNote(L("複製「啟用請求碼」交 DalleRen 簽發授權檔（.hykey），再於此匯入。", "Copy the “activation request code” for DalleRen to issue a license file (.hykey), then import it here.", "「アクティベーション要求コード」をコピーして DalleRen にライセンスファイル（.hykey）を発行してもらい、ここで取り込みます。")));
            // Created disabled; Show enables it only when the status shows an offline license.
            _deactivateOfflineBtn = Btn(L("永久停用並退還本機離線授權", "Permanently deactivate and return the offline license", "本機のオフラインライセンスを無効化して返却"), OnDeactivateOfflineClick);
            _deactivateOfflineBtn.IsEnabled = false;
            offline.Children.Add(Buttons(
                Btn(L("複製啟用請求碼", "Copy activation request code", "アクティベーション要求コードをコピー"), OnCopyRequestClick),
                Btn(L("匯入授權檔", "Import license file", "ライセンスファイルの取込み"), OnImportClick, primary: true),
                _deactivateOfflineBtn));

            // 計算書查驗
            var verify = Tab(L("計算書防偽查驗", "Report verification", "計算書の真正性照合"));
            verify.Children.Add(Buttons(
                Btn(L("選擇計算書或查驗碼檔…", "Choose a report or code file…", "計算書・照合コードファイルを選択…"), OnVerifyFileClick),
                Btn(L("查驗剪貼簿內容", "Verify clipboard text", "クリップボードを照合"), OnVerifyClipboardClick)));
            // Hidden until Verify first runs, so the tab shows only the two buttons before any
            // check.
            _verifyResult = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, Visibility = Visibility.Collapsed };
            verify.Children.Add(_verifyResult);

            // 資料來源金鑰
            var keys = Tab(L("資料來源金鑰", "Data source keys", "データソースキー"));
            keys.Children.Add(StepTitle(L("中央氣象署（cwa）開放資料金鑰", "Central Weather Administration (cwa) open-data key", "中央気象署（cwa）オープンデータキー")));
            _cwaKey = new TextBox { Margin = new Thickness(0, 0, 0, 4) };
            keys.Children.Add(_cwaKey);
            keys.Children.Add(Buttons(
                Btn(L("加密儲存", "Encrypt and save", "暗号化して保存"), OnSaveCwaKeyClick),
                Btn(L("清除", "Clear", "消去"), OnClearCwaKeyClick)));
            _byokStatus = MutedNote("");
            keys.Children.Add(_byokStatus);

            // 資安封閉與透明診斷
            var privacy = Tab(L("資安封閉與透明診斷", "Sealed mode & transparent diagnostics", "閉域モード・透明な診断"));
            // Handlers are attached here, before RefreshPrivacyAndSealedControls sets IsChecked at
            // the end of the constructor; that later write would fire them, which is why they
            // check _syncingPrivacyUi.
            _sealedModeCheck = new CheckBox { Content = L("資安零外連封閉模式（停用一切對外連線）", "Zero-egress sealed mode (no outbound connections)", "外部通信ゼロの閉域モード（外部接続をすべて停止）"), Margin = new Thickness(0, 0, 0, 4) };
            _sealedModeCheck.Checked += OnSealedChecked;
            _sealedModeCheck.Unchecked += OnSealedUnchecked;
            _sealedPolicyNote = MutedNote("");
            privacy.Children.Add(_sealedModeCheck);
            privacy.Children.Add(_sealedPolicyNote);
            privacy.Children.Add(Buttons(Btn(L("檢視或匯出資安隱私透明白皮書", "View or export the security & privacy whitepaper", "セキュリティ・プライバシー白書を表示・出力"), OnOpenWhitepaperFromPrivacyClick)));
            _telemetryOptInCheck = new CheckBox { Content = L("同意分享匿名技術診斷（預設關閉）", "Share anonymous technical diagnostics (off by default)", "匿名の技術診断を共有する（既定は無効）"), Margin = new Thickness(0, 8, 0, 4) };
            _telemetryOptInCheck.Checked += OnTelemetryChecked;
            _telemetryOptInCheck.Unchecked += OnTelemetryUnchecked;
            privacy.Children.Add(_telemetryOptInCheck);
            privacy.Children.Add(StepTitle(L("本機辨識名稱（選填別名）", "Device name (optional alias)", "本機の識別名（任意の別名）")));
            _deviceAliasBox = new TextBox { Margin = new Thickness(0, 0, 0, 4) };
            // Writes the alias into PrivacyTelemetryManager on every keystroke unless the change
            // came from RefreshPrivacyAndSealedControls.
            _deviceAliasBox.TextChanged += OnDeviceAliasTextChanged;
            privacy.Children.Add(_deviceAliasBox);
            privacy.Children.Add(StepTitle(L("將傳送之完整明文摘要", "Complete plain text that would be sent", "送信される平文の全文")));
            _telemetryWhiteboxBox = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 140 };
            privacy.Children.Add(_telemetryWhiteboxBox);
            privacy.Children.Add(Buttons(Btn(L("重新整理", "Refresh", "更新"), OnRefreshWhiteboxClick)));

            Content = root;

            // Without the calculation core the dialog still opens, showing the trial state.
            try
            {
                // Only the two exceptions for a missing library or entry point are caught; the
                // badge then reads trial and the message describes the error, while any other
                // exception leaves the constructor.
                Show(Native.LicenseStatus(false));
                RefreshByok(Native.DataKeyStatus());
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                _statusBadgeText.Text = L("試用評估版", "Trial Evaluation", "評価版（試用）");
                _msg.Text = OsErrorText.Describe(ex);
            }
            // Runs after the try block, so sealed mode, diagnostics and the alias are shown even
            // when the Native layer could not be reached.
            RefreshPrivacyAndSealedControls();
        }

        /// <summary>
        /// Either activates with the typed key, when a key is present and the status is not
        /// "licensed", or asks for a fresh lease; then checks for a newer data vault, tries to send
        /// a due diagnostic, and rewrites the message with tier and lease details. Returns false
        /// only when the gate blocks or the license step fails.
        /// </summary>
        internal async Task<bool> SyncCloudEntitlementsAsync()
        {
            // When the gate blocks, the message adds the offline alternatives to NetGuard's text
            // and nothing is sent.
            if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.CloudLeaseActivationAndRenewal, out var gateBlock))
            {
                _msg.Text = L(NetGuard.Message + "（高機密內網請切換至「高機密內網離線授權」頁籤匯入新 .hykey 授權檔，或開啟「版本與離線更新中心」匯入官方離線簽章更新包）",
                    NetGuard.Message + " (on a secure intranet, switch to the “Offline license for secure intranets” tab to import a new .hykey license file, or open the Version & Offline Update Center to import an official signed offline update package)",
                    NetGuard.Message + "（機密イントラネットでは「機密イントラネット用オフラインライセンス」タブで新しい .hykey ライセンスファイルを取り込むか、「バージョン・オフライン更新センター」で公式署名付きオフライン更新パッケージを取り込んでください）");
                return false;
            }

            // Exports alias, OS, VM and lease generation into the environment before any Native
            // cloud call in this method.
            SyncFirstLayerEnvBeforeCloudCall();

            var key = _key.Text.Trim();
            if (key.Length > 0 && Field("status") != "licensed")
            {
                // Activate checks the gate and exports the environment again, so the lease
                // generation counter rises a second time on this path.
                if (!Activate(_server.Text, key)) return false;
            }
            else
            {
                // UpdateCenter.TryNativeLicenseSyncNow is tried first; only when it returns null
                // does the code fall back to Native.LicenseRenew, and Apply decides success from
                // the "ok" field.
                var renewed = UpdateCenter.TryNativeLicenseSyncNow() ?? Native.LicenseRenew();
                if (!Apply(renewed, L("已同步最新雲端授權與 14 日離線效期。", "The latest cloud license and 14-day offline validity have been synced.", "最新のクラウドライセンスと 14 日間のオフライン有効期間を同期しました。")))
                    return false;
            }

            try
            {
                // StatusJson was just set by Show inside Apply on success, so it holds the status
                // returned by the sync or activation.
                using var doc = JsonDocument.Parse(StatusJson!);
                var statusRoot = doc.RootElement;
                var remoteVault = S(statusRoot, "remote_vault_version");
                // A blank or missing remote vault version becomes null rather than an empty string
                // before it is handed to the vault check.
                var remoteForSync = string.IsNullOrWhiteSpace(remoteVault) ? null : remoteVault.Trim();
                var serverUrl = ResolveServerBaseUrl();
                // ConfigureAwait(true) resumes on the UI thread, which the following lines need
                // because they touch WPF controls and raise Installed.
                var vaultSync = await UpdateCenter.Shared.OnLeaseRenewedCheckVaultAsync(remoteForSync, serverUrl).ConfigureAwait(true);
                // Only a hot-applied vault changes what the rows show, so only then are the status
                // rows rebuilt and Installed raised again.
                if (vaultSync.VaultHotApplied)
                {
                    Show(Native.LicenseStatus(false));
                    Installed?.Invoke();
                }

                await PrivacyTelemetryManager.Shared.TrySendStartupDiagnosticIfDueAsync(serverUrl).ConfigureAwait(true);

                // The message is rebuilt only when the status has a "license" object; otherwise
                // the success text set by Apply stays.
                if (statusRoot.TryGetProperty("license", out var lic))
                {
                    var tierName = MainWindow.TierFullName(S(lic, "tier"));
                    // Perpetual only when the JSON value is the literal true; an empty maintenance
                    // date is shown as unlimited in the perpetual text.
                    var perpetual = lic.TryGetProperty("perpetual", out var p) && p.ValueKind == JsonValueKind.True;
                    var maintenanceUntil = S(lic, "maintenance_until");
                    var until = perpetual
                        ? L($"永久買斷（免費維護至 {(maintenanceUntil.Length > 0 ? maintenanceUntil : "未限制")}，本機離線租約至 {S(lic, "expires")}）", $"Perpetual (free maintenance until {(maintenanceUntil.Length > 0 ? maintenanceUntil : "unlimited")}; local offline lease until {S(lic, "expires")})", $"永久ライセンス（無償保守は {(maintenanceUntil.Length > 0 ? maintenanceUntil : "無期限")} まで、本機オフラインリースは {S(lic, "expires")} まで）")
                        : L("離線租約有效至 " + S(lic, "expires"), "Offline lease valid until " + S(lic, "expires"), "オフラインリース有効期限 " + S(lic, "expires"));
                    _msg.Text = L($"✓ 已於五秒內免重裝同步最新雲端授權：{tierName}｜{until}！", $"✓ Synced the latest cloud license within seconds without reinstalling: {tierName} | {until}!", "✓ 再インストールなしで最新のクラウドライセンスを同期しました：" + tierName + "｜" + until)
                        + (vaultSync.VaultHotApplied ? L("（並已同步熱掛載最新加密參考資料庫）", " (the latest encrypted reference database has also been hot-loaded)", "（最新の暗号化参照データベースもホットロードしました）") : "");
                }
            }
            catch (JsonException)
            {
            }

            // Reached whenever the license step succeeded, even if the status JSON could not be
            // parsed for the richer message, since that parse error is caught and ignored.
            return true;
        }

        /// <summary>
        /// Renews the lease through Native.LicenseRenew via Apply, then replaces the generic
        /// message with the expiry date and an inclusive day count when both dates parse.
        /// </summary>
        internal bool RenewFull()
        {
            // Unlike SyncCloudEntitlementsAsync, a blocked gate here shows only the gate's own
            // message.
            if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.CloudLeaseActivationAndRenewal, out var gateBlock))
            {
                _msg.Text = gateBlock;
                return false;
            }

            SyncFirstLayerEnvBeforeCloudCall();
            if (!Apply(Native.LicenseRenew(), L("租約已展延。", "The lease has been renewed.", "リースを延長しました。"))) return false;
            try
            {
                using var d = JsonDocument.Parse(StatusJson!);
                var r = d.RootElement;
                if (r.TryGetProperty("license", out var lic) &&
                    DateTime.TryParse(S(lic, "expires"), out var exp) &&
                    DateTime.TryParse(S(r, "today"), out var today))
                {
                    // Counts both ends: if "expires" is 13 days after "today", (exp - today).Days
                    // is 13 and the text says 14 days. If either date fails to parse, the Apply
                    // message is kept.
                    _msg.Text = L($"已續滿離線效期：至 {S(lic, "expires")}（含當日，自今日起 {(exp - today).Days + 1} 日內可離線使用）。", $"Offline validity renewed until {S(lic, "expires")} (inclusive; usable offline for {(exp - today).Days + 1} days from today).", $"オフライン有効期間を {S(lic, "expires")} まで更新しました（当日を含み、本日から {(exp - today).Days + 1} 日間オフラインで使用可能）。");
                }
            }
            catch (JsonException) { }
            return true;
        }

        /// <summary>
        /// With confirm true the user must accept a warning first; with confirm false the grace
        /// request runs at once. Returns true whenever Apply succeeded, whichever path the Native
        /// call took.
        /// </summary>
        internal bool StartGrace(bool confirm)
        {
            if (confirm && UiMessageBox.Show(this,
                L("將先嘗試連線授權伺服器展延租約；若無法連線，則啟動 24 小時斷網應急寬限。\n\n每張租約僅能使用一次寬限，須重新連網取得新租約後才會重置。確定要繼續嗎？", "It will first try to renew the lease with the license server; if no connection is possible, a 24-hour offline emergency grace starts.\n\nEach lease can use the grace only once; it resets after you go online and obtain a new lease. Continue?", "まずライセンスサーバーに接続してリースの延長を試み、接続できない場合は 24 時間のオフライン緊急猶予を開始します。\n\n猶予はリースごとに 1 回のみで、再接続して新しいリースを取得するとリセットされます。続行しますか？"), L("斷網應急寬限", "Offline emergency grace", "オフライン緊急猶予"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return false;
            // Apply shows a generic "Done" text, which the following block replaces once it can
            // tell whether grace was used.
            if (!Apply(Native.LicenseGraceStart(), L("已處理。", "Done.", "処理しました。")))
                return false;
            try
            {
                using var doc = JsonDocument.Parse(StatusJson!);
                var root = doc.RootElement;
                // Grace counts as started only when "grace" is an object whose "active" is the
                // literal true; otherwise the call is reported as an ordinary renewal that did not
                // use the grace.
                bool active = root.TryGetProperty("grace", out var grace) &&
                              grace.ValueKind == JsonValueKind.Object &&
                              grace.TryGetProperty("active", out var act) &&
                              act.ValueKind == JsonValueKind.True;
                _msg.Text = active
                    ? L("已啟動 24 小時斷網應急寬限：", "24-hour offline emergency grace started: ", "24 時間のオフライン緊急猶予を開始しました：") + CoreLicenseText.Localize(S(grace, "note"))
                    : L("已連線並展延租約（未耗用應急寬限）。", "Connected and renewed the lease (the emergency grace was not used).", "接続してリースを延長しました（緊急猶予は使用していません）。");
            }
            catch (JsonException) { }
            return true;
        }

        /// <summary>
        /// Common handler for Native results: shows the seat-full banner when the JSON carries a
        /// positive count, and on "ok" true redraws the rows, shows the given text and raises
        /// Installed. On "ok" false or unparseable JSON it only writes a failure message and
        /// returns false.
        /// </summary>
        private bool Apply(string json, string ok)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // The count is read before "ok" is checked, so a refused call that reports
                // seat-full waits still shows the banner; a zero count is not applied here, so an
                // existing banner stays visible.
                var seatFull = ReadSeatFullCountFromElement(doc.RootElement);
                if (seatFull > 0)
                    ApplySeatFullDenialCount(seatFull);
                // Order matters on success: Show replaces StatusJson and the rows before Installed
                // fires, so listeners see the new status.
                if (doc.RootElement.TryGetProperty("ok", out var good) && good.GetBoolean())
                {
                    Show(json);
                    _msg.Text = ok;
                    Installed?.Invoke();
                    return true;
                }
                // The server or core "error" string goes through CoreLicenseText.Localize before
                // display; a missing error yields just the prefix.
                _msg.Text = L("未完成：", "Not completed: ", "完了できませんでした：") + CoreLicenseText.Localize(S(doc.RootElement, "error"));
            }
            catch (JsonException e)
            {
                _msg.Text = L("未完成：", "Not completed: ", "完了できませんでした：") + e.Message;
            }
            return false;
        }

        /// <summary>預設線上授權伺服器。</summary>
        public const string DefaultServerUrl = "https://ls.dalleren.example";

        /// <summary>
        /// Opened by the three pricing buttons through OpenWebUrl.
        /// </summary>
        private const string PricingUrl = "https://dalleren.example/#pricing";

        /// <summary>
        /// In sealed mode no browser is started and the address is only shown in the message;
        /// otherwise WebOpenerOverride, when set, receives the address, else the shell opens it and
        /// any failure is reported with the address for manual entry.
        /// </summary>
        private void OpenWebUrl(string url)
        {
            // 機密內網牆內 → 不開瀏覽器（連不到外網）；改於本視窗導引。
            if (NetGuard.Sealed) { _msg.Text = L(NetGuard.Message + "（如需造訪 " + url + "，請於可連網之裝置開啟）", NetGuard.Message + " (to visit " + url + ", open it on a device with internet access)", NetGuard.Message + "（" + url + " を開くには、インターネットに接続できる端末で開いてください）"); return; }
            // Checked after the sealed test, so sealed mode blocks the override as well.
            if (WebOpenerOverride is not null) { WebOpenerOverride(url); return; }
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { _msg.Text = L("無法開啟瀏覽器（請手動造訪 " + url + "）：", "Cannot open the browser (please visit " + url + " manually): ", "ブラウザーを開けません（" + url + " を手動で開いてください）：") + OsErrorText.Describe(ex); }
        }

        /// <summary>
        /// Fallback chain: the server box, then the "server" field of the status JSON, then
        /// DefaultServerUrl. Trailing slashes are removed so appended "/v1/..." paths do not get a
        /// double slash. The result is never empty.
        /// </summary>
        private string ResolveServerBaseUrl()
        {
            var u = _server.Text.Trim().TrimEnd('/');
            if (u.Length == 0) u = (Field("server") ?? "").Trim().TrimEnd('/');
            if (u.Length == 0) u = DefaultServerUrl;
            return u;
        }

        /// <summary>
        /// 測試注入 <see cref="SelfServiceTestInnerHandler"/> 後改為包裝 fixture，並清快取以套用。
        /// </summary>
        internal HttpMessageHandler? SelfServiceTestInnerHandler
        {
            // Reads back the injected handler; SelfHttp wraps it in a client on demand.
            get => _selfTestInner;
            set
            {
                // The cached wrapper client is dropped with every assignment, so the next SelfHttp
                // read builds a client around the new handler.
                _selfTestInner = value;
                _selfTestClient = null;
            }
        }

        /// <summary>測試用：略過系統瀏覽器、改由呼叫端接手開啟。</summary>
        internal Action<string>? WebOpenerOverride { get; set; }

        /// <summary>自助換機 API 用 HttpClient（測試時包裝注入之 handler）。</summary>
        private HttpClient SelfHttp
        {
            get
            {
                // Built once per injected handler and reused on later reads; when no handler is
                // injected the shared static client is returned.
                if (_selfTestInner is not null)
                    return _selfTestClient ??= NetGuard.CreateClient(TimeSpan.FromSeconds(15), _selfTestInner, OutboundChannelKind.CloudLeaseActivationAndRenewal);
                return Http;
            }
        }

        /// <summary>
        /// The license key takes priority: if the key box is filled, only the key (plus machine) is
        /// sent, even when the other three fields are also filled. Otherwise number, e-mail and
        /// code must all be non-empty; if not, null is returned and callers show a prompt. The
        /// anonymous type names become the JSON property names.
        /// </summary>
        private object? BuildSelfServiceAuthPayload(string? machine = null)
        {
            var key = _key.Text.Trim();
            if (key.Length > 0)
                return machine is null ? new { license_key = key } : new { license_key = key, machine };
            var no = _selfLicNo.Text.Trim();
            var email = _selfEmail.Text.Trim();
            var code = _selfCode.Text.Trim();
            if (no.Length > 0 && email.Length > 0 && code.Length > 0)
                return machine is null ? new { license_no = no, email, code } : new { license_no = no, email, code, machine };
            return null;
        }

        /// <summary>官方伺服器目前啟用 Turnstile 時，桌面端無法取 token → 引導官網。</summary>
        private async Task<bool> EmailCodeNeedsWebsiteAsync(string srv)
        {
            // Fetches the server's client-config with a six-second limit and reports whether
            // "turnstile_required_for_email_code" is true. Any non-success status, missing or
            // non-true flag, parse error, timeout or network error returns false, so the desktop
            // request goes ahead.
            try
            {
                // One token covers both the GET and the body read, so the six seconds bound the
                // whole check.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
                using var resp = await SelfHttp.GetAsync($"{srv}/v1/client-config", cts.Token).ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode) return false;
                var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(true);
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("turnstile_required_for_email_code", out var flag)
                    && flag.ValueKind == JsonValueKind.True;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Picks the language code from UiI18n and adds the license number only when it is 3 to 64
        /// letters, digits or hyphens, escaped. "AB-123" adds "&amp;lic=AB-123"; "A B" or an empty
        /// value adds nothing. The "m=otp" parameter is always appended.
        /// </summary>
        internal static string EmailCodeWebsiteUrl(string licenseNo)
        {
            var code = UiI18n.IsEn ? "en" : UiI18n.IsJa ? "ja" : "zh-TW";
            var no = (licenseNo ?? "").Trim();
            var no2 = System.Text.RegularExpressions.Regex.IsMatch(no, "^[A-Za-z0-9-]{3,64}$") ? "&lic=" + Uri.EscapeDataString(no) : "";
            return $"{WebSelfServiceSeatsUrl}?lang={code}{no2}&m=otp";
        }

        /// <summary>
        /// The explanation is written first; OpenWebUrl may then replace it with the sealed-mode or
        /// browser-failure text.
        /// </summary>
        private void OpenEmailCodeOnWebsite(string licenseNo)
        {
            _msg.Text = L(
                "官方授權伺服器已啟用 Cloudflare Turnstile 人機驗證，桌面版無法執行此驗證，故「信箱驗證碼」改於官網辦理：已以瀏覽器開啟官網「授權帳戶服務 → 自助釋放故障舊機」，請在該頁索取驗證碼、查詢並釋放舊機。以授權金鑰辦理者不受影響，可直接使用上方按鈕。",
                "The official license server has turned on Cloudflare Turnstile human verification, which the desktop program cannot run, so the e-mail verification code option is handled on the website. License account services → Release a failed computer has been opened in your browser; request the code and look up and release the old machine there. Using the license key is not affected; you can use the buttons above directly.",
                "公式ライセンスサーバーで Cloudflare Turnstile による確認（人間による操作であることの確認）が有効になっており、デスクトップ版ではこの確認を実行できないため、「メール認証コード」はウェブサイトで手続きします。ブラウザーでウェブサイトの「ライセンスアカウントサービス → 故障した旧端末の席を解放」を開きました。そのページで認証コードを取得し、旧端末を照会・解放してください。ライセンスキーでの手続きには影響ありません。上のボタンをそのままご利用いただけます。");
            OpenWebUrl(EmailCodeWebsiteUrl(licenseNo));
        }

        /// <summary>
        /// Uses "expires_in_s" only when it is a whole number of at least 60 seconds, rounded to
        /// minutes with Math.Round's default midpoint-to-even rule: 900 gives 15, 90 gives 2, 150
        /// gives 2. Anything else, including 30 or a missing field, shows 10 minutes.
        /// </summary>
        internal static string SelfServiceCodeRequestedText(JsonElement root)
        {
            var minutes =
                root.ValueKind == JsonValueKind.Object && root.TryGetProperty("expires_in_s", out var ex) &&
                ex.ValueKind == JsonValueKind.Number && ex.TryGetInt32(out var sec) && sec >= 60
                    ? (int)Math.Round(sec / 60.0)
                    : 10;
            return UiI18n.Pick(
                $"若授權編號與信箱相符，6 位數驗證碼已寄至該授權之註冊信箱（{minutes} 分鐘內有效；本季剩餘免審核釋放額度見信件）。填入驗證碼後即可查詢或釋放舊機。",
                $"If the license number and e-mail match, a 6-digit verification code has been sent to the license's registered e-mail (valid for {minutes} minutes; the review-free releases left this quarter are stated in the e-mail). Enter the code to look up or release the old machine.",
                $"ライセンス番号とメールアドレスが一致する場合、6 桁の認証コードをこのライセンスの登録メールアドレスに送信しました（有効期限 {minutes} 分。今四半期の審査不要の解放残り枠はメールに記載しています）。認証コードを入力すると旧端末の照会・解放ができます。");
        }

        /// <summary>
        /// Asks the server to e-mail a code for a license number and e-mail pair, unless the server
        /// requires the website route. Results go only to the message line.
        /// </summary>
        internal async Task RequestSelfServiceCodeAsync()
        {
            if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.CloudLeaseActivationAndRenewal, out var gateBlock))
            {
                _msg.Text = gateBlock;
                return;
            }

            // The busy check comes after the gate, so a blocked gate message is shown even while
            // another request is running.
            if (_busySelfService) return;
            var srv = ResolveServerBaseUrl();
            if (srv.Length == 0) { _msg.Text = L("請先填寫「授權伺服器網址」。", "Please fill in the license server URL first.", "先に「ライセンスサーバー URL」を入力してください。"); return; }
            var no = _selfLicNo.Text.Trim();
            var email = _selfEmail.Text.Trim();
            if (no.Length == 0 || email.Length == 0)
            {
                _msg.Text = L("請填寫「授權編號」與「購買人註冊電子郵件」。", "Please fill in the license number and the purchaser's registered e-mail.", "「ライセンス番号」と「購入者の登録メールアドレス」を入力してください。");
                return;
            }

            // Set before the first await so a second click during the network round trip returns
            // early.
            _busySelfService = true;
            try
            {
                // The website check runs before posting, so when the server requires it no code
                // request is sent from the desktop.
                if (await EmailCodeNeedsWebsiteAsync(srv).ConfigureAwait(true))
                {
                    OpenEmailCodeOnWebsite(no);
                    return;
                }

                // Only the number and e-mail are sent; the code box is not needed to request a
                // code.
                var body = JsonSerializer.Serialize(new { license_no = no, email });
                using var resp = await SelfHttp.PostAsync($"{srv}/v1/self-service/request-code",
                    new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(true);
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // Success needs both a success HTTP status and "ok" true; a success status with
                // "ok" false is reported with the server's error text.
                if (resp.IsSuccessStatusCode && root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                {
                    _msg.Text = SelfServiceCodeRequestedText(root);
                    return;
                }

                _msg.Text = L("索取驗證碼未完成：", "Verification code request not completed: ", "認証コードの取得に失敗しました：") + CoreLicenseText.Localize(S(root, "error"));
            }
            catch (Exception ex)
            {
                // Every exception lands here, including a response body that is not JSON, and is
                // shown as a connection failure.
                _msg.Text = L("連線授權伺服器失敗：", "Failed to connect to the license server: ", "ライセンスサーバーへの接続に失敗しました：") + OsErrorText.Describe(ex);
            }
            finally
            {
                _busySelfService = false;
            }
        }

        /// <summary>
        /// Combo box entry: ToString returns Label so the box displays the friendly text, while
        /// Machine keeps the raw code that ReleaseFaultyMachineAsync sends.
        /// </summary>
        private sealed class MachineComboItem
        {
            public string Machine { get; init; } = "";
            public string Label { get; init; } = "";
            public override string ToString() => Label;
        }

        /// <summary>
        /// 查詢目前方案之已綁定裝置與席次用量。
        /// 支援以「授權編號＋註冊信箱＋驗證碼」進行自助查詢（不需授權金鑰）。
        /// </summary>
        internal async Task QuerySelfServiceSeatsAsync()
        {
            // Gate check first, then the busy flag, then credentials, so each refusal shows its
            // own message.
            if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.CloudLeaseActivationAndRenewal, out var gateBlock))
            {
                _msg.Text = gateBlock;
                return;
            }

            if (_busySelfService) return;
            var srv = ResolveServerBaseUrl();
            if (srv.Length == 0) { _msg.Text = L("請先填寫「授權伺服器網址」。", "Please fill in the license server URL first.", "先に「ライセンスサーバー URL」を入力してください。"); return; }
            // Built before the busy flag is set; a null payload means neither the key nor all
            // three self-service fields are filled.
            var auth = BuildSelfServiceAuthPayload();
            if (auth is null)
            {
                _msg.Text = L("請先輸入上方「授權金鑰」，或展開下方填寫「授權編號＋註冊信箱＋驗證碼」。", "Enter the license key above, or expand the section below and fill in license number + registered e-mail + verification code.", "上の「ライセンスキー」を入力するか、下の欄を開いて「ライセンス番号＋登録メールアドレス＋認証コード」を入力してください。");
                return;
            }

            _busySelfService = true;
            try
            {
                // The website check applies only to the e-mail code route; a filled key skips it,
                // matching the note that key users are unaffected.
                if (_key.Text.Trim().Length == 0)
                {
                    var needsWeb = await EmailCodeNeedsWebsiteAsync(srv).ConfigureAwait(true);
                    if (needsWeb)
                    {
                        OpenEmailCodeOnWebsite(_selfLicNo.Text);
                        return;
                    }
                }

                var body = JsonSerializer.Serialize(auth);
                using var resp = await SelfHttp.PostAsync($"{srv}/v1/self-service/seats",
                    new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(true);
                var text = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                {
                    _msg.Text = L("查詢席次失敗：", "Seat lookup failed: ", "席の照会に失敗しました：") + CoreLicenseText.Localize(S(root, "error"));
                    return;
                }

                // The local machine code from the last status lets the list mark which seat
                // belongs to this computer.
                var localMachine = Field("machine_code");
                // Missing fields fall back to 1 base seat, effective seats equal to base, 0 burst
                // seats, 0 releases used and a limit of 2.
                var baseSeats = root.TryGetProperty("base_seats", out var bo) ? bo.GetInt32() : 1;
                var effectiveSeats = root.TryGetProperty("effective_seats", out var eo) ? eo.GetInt32() : baseSeats;
                var burstSeats = root.TryGetProperty("burst_seats", out var bso) ? bso.GetInt32() : 0;
                var used = root.TryGetProperty("quota", out var qo) && qo.TryGetProperty("used", out var uo) ? uo.GetInt32() : 0;
                var limit = root.TryGetProperty("quota", out var lo) && lo.TryGetProperty("limit", out var lm) ? lm.GetInt32() : 2;
                // Clamped at zero: limit 2 and used 3 show 0 remaining rather than -1.
                var remaining = Math.Max(0, limit - used);

                // Applied even when the count is 0, so a successful query hides a banner left from
                // earlier, unlike Apply.
                var seatFullCount = ReadSeatFullCountFromElement(root);
                ApplySeatFullDenialCount(seatFullCount);

                // Old entries are removed only after the server replied "ok", so a failed query
                // keeps the previous list.
                _machineList.Items.Clear();
                int count = 0;
                if (root.TryGetProperty("active_machines", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var m in arr.EnumerateArray())
                    {
                        var machine = S(m, "machine");
                        var expires = S(m, "lease_expires");
                        var alias = S(m, "device_alias");
                        // Compared ignoring case, so a code returned in different letter case is
                        // still marked as this computer.
                        var isLocal = string.Equals(machine, localMachine, StringComparison.OrdinalIgnoreCase);
                        // The server's device alias is preferred; otherwise a neutral name is
                        // resolved from the machine code, and for this computer the alias box text
                        // is passed in as well. The result is localized before display.
                        var friendly = CoreLicenseText.Localize(!string.IsNullOrWhiteSpace(alias) ? alias : PrivacyTelemetryManager.ResolveNeutralDeviceAlias(isLocal ? _deviceAliasBox.Text : null, machine));
                        _machineList.Items.Add(new MachineComboItem
                        {
                            Machine = machine,
                            Label = L($"{friendly}〔{machine}〕{(isLocal ? "（本機 — 建議用上方「換機主動釋放本機席次」免費釋放）" : "（遠端／舊機）")}｜租約至 {expires}",
                                      $"{friendly} [{machine}]{(isLocal ? " (this computer — use “Release this computer’s seat” above to release it free)" : " (remote / old machine)")} | lease until {expires}",
                                      $"{friendly}〔{machine}〕{(isLocal ? "（本機 — 上の「本機の席を解放」で無料解放を推奨）" : "（リモート／旧端末）")}｜リース期限 {expires}")
                        });
                        count++;
                    }
                }

                // The first entry is selected so a release without an explicit choice targets the
                // first listed machine.
                if (_machineList.Items.Count > 0)
                {
                    _machineList.SelectedIndex = 0;
                }

                // The burst breakdown appears only when the server reports burst seats above zero.
                var burstLabel = burstSeats > 0 ? L($"（常駐 {baseSeats} 席＋旺季擴充 {burstSeats} 席）", $"({baseSeats} regular seats + {burstSeats} peak-season seats)", $"（常設 {baseSeats} 席＋繁忙期増席 {burstSeats} 席）") : "";
                // The "in use" figure is the number of active_machines entries received, shown
                // against the server's effective seat count.
                _selfQuotaInfo.Text = L($"授權 {S(root, "license_no")}（{MainWindow.TierFullName(S(root, "tier"))}）：目前使用中 {count} / {effectiveSeats} 席{burstLabel}｜本季免審核自助釋放剩餘額度：{remaining} / {limit} 次",
                                         $"License {S(root, "license_no")} ({MainWindow.TierFullName(S(root, "tier"))}): {count} / {effectiveSeats} seats in use{burstLabel} | Review-free self-service releases left this quarter: {remaining} / {limit}",
                                         $"ライセンス {S(root, "license_no")}（{MainWindow.TierFullName(S(root, "tier"))}）：使用中 {count} / {effectiveSeats} 席{burstLabel}｜今四半期の審査不要セルフ解放の残り枠：{remaining} / {limit} 回");

                _msg.Text = count > 0
                    ? L("已載入目前佔用席次之裝置清單，請於下拉選單選擇欲解除綁定之故障舊機。", "The list of devices occupying seats has been loaded; select the failed machine to unbind in the drop-down list.", "席を使用中の端末一覧を読み込みました。紐付けを解除する故障機をドロップダウンから選択してください。")
                    : L("目前無任何佔用中之裝置席次，可直接點選「立即連線啟用」。", "No device currently occupies a seat; you can click “Activate online now”.", "現在使用中の席はありません。「今すぐオンライン有効化」をクリックできます。");
            }
            catch (Exception ex)
            {
                _msg.Text = L("查詢席次連線失敗：", "Seat lookup connection failed: ", "席の照会で接続に失敗しました：") + OsErrorText.Describe(ex);
            }
            finally
            {
                _busySelfService = false;
            }
        }

        /// <summary>
        /// 使用授權編號/信箱/驗證碼 自助釋放伺服器上綁定之故障舊機位置。
        /// </summary>
        internal async Task ReleaseFaultyMachineAsync()
        {
            // Releases the seat of the machine selected in the list, or lets the server pick when
            // nothing is selected, authenticating with the key or the e-mail code fields.
            if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.CloudLeaseActivationAndRenewal, out var gateBlock))
            {
                _msg.Text = gateBlock;
                return;
            }

            if (_busySelfService) return;
            var srv = ResolveServerBaseUrl();
            if (srv.Length == 0) { _msg.Text = L("請先填寫「授權伺服器網址」。", "Please fill in the license server URL first.", "先に「ライセンスサーバー URL」を入力してください。"); return; }

            // 取得下拉選單中使用者明確選中的遠端機
            var selectedMachine = (_machineList.SelectedItem as MachineComboItem)?.Machine;

            // 帶入選定機器，發送精確解綁指令
            var auth = BuildSelfServiceAuthPayload(selectedMachine);
            // The selected machine is optional: with no selection the payload omits "machine" but
            // the request still goes out.
            if (auth is null)
            {
                _msg.Text = L("請先輸入「授權金鑰」，或填寫「授權編號＋註冊信箱＋驗證碼」。", "Enter the license key, or fill in license number + registered e-mail + verification code.", "「ライセンスキー」を入力するか、「ライセンス番号＋登録メールアドレス＋認証コード」を入力してください。");
                return;
            }

            _busySelfService = true;
            try
            {
                // As in the seat query, only the e-mail code route is sent to the website when the
                // server requires it.
                if (_key.Text.Trim().Length == 0 && await EmailCodeNeedsWebsiteAsync(srv).ConfigureAwait(true))
                {
                    OpenEmailCodeOnWebsite(_selfLicNo.Text);
                    return;
                }

                var body = JsonSerializer.Serialize(auth);
                using var resp = await SelfHttp.PostAsync($"{srv}/v1/self-service/release-seat",
                    new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(true);
                var text = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(text); // 伺服器 JSON 解析
                var root = doc.RootElement;
                if (resp.IsSuccessStatusCode && root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                {
                    // 解除綁定成功。提示目標機的機器碼。
                    var releasedMachine = S(root, "released_machine");
                    // Reads "quota.remaining" and shows it as the releases left this quarter,
                    // falling back to 0 when absent.
                    var quotaUsed = root.TryGetProperty("quota", out var qo) && qo.TryGetProperty("remaining", out var r) ? r.GetInt32() : 0;

                    _msg.Text = L($"✓ 已成功解除故障舊機 {releasedMachine} 之席次綁定（本季剩餘免審核額度：{quotaUsed} 次）。您現在可直接於新電腦點選「立即連線啟用」！",
                                   $"✓ The seat binding of failed machine {releasedMachine} has been removed (review-free releases left this quarter: {quotaUsed}). You can now click “Activate online now” on the new computer!",
                                   $"✓ 故障機 {releasedMachine} の席の紐付けを解除しました（今四半期の審査不要の残り枠：{quotaUsed} 回）。新しい PC で「今すぐオンライン有効化」をクリックしてください。");
                    _selfCode.Text = ""; // 驗證碼即焚
                    return;
                }

                // On failure the code box keeps its value, so the user can retry with the same
                // code.
                _msg.Text = L("自助釋放未完成：", "Self-service release not completed: ", "セルフ解放に失敗しました：") + CoreLicenseText.Localize(S(root, "error"));
            }
            catch (Exception ex)
            {
                _msg.Text = L("自助釋放連線失敗：", "Self-service release connection failed: ", "セルフ解放で接続に失敗しました：") + OsErrorText.Describe(ex);
            }
            finally
            {
                _busySelfService = false;
            }
        }

        /// <summary>
        /// Shows whether a "cwa" key is stored and where, from the data-key status JSON. Any
        /// exception, including a non-string entry in "sources", is shown on the key status line
        /// instead of the main message.
        /// </summary>
        private void RefreshByok(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                if (!r.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                {
                    _byokStatus.Text = L("金鑰狀態讀取失敗：", "Failed to read key status: ", "キーの状態を読み取れません：") + CoreLicenseText.Localize(S(r, "error"));
                    return;
                }
                // Set only when "sources" is an array containing the exact string "cwa".
                bool cwa = r.TryGetProperty("sources", out var src) && src.ValueKind == JsonValueKind.Array &&
                           src.EnumerateArray().Any(x => x.GetString() == "cwa");
                _byokStatus.Text = L("目前狀態：中央氣象署（cwa）" + (cwa ? "✓ 已設定（DPAPI 加密）" : "未設定") + "｜路徑：" + S(r, "path"),
                                     "Status: Central Weather Administration (cwa) " + (cwa ? "✓ set (DPAPI-encrypted)" : "not set") + " | Path: " + S(r, "path"),
                                     "状態：中央気象署（cwa）" + (cwa ? "✓ 設定済み（DPAPI 暗号化）" : "未設定") + "｜パス：" + S(r, "path"));
            }
            catch (Exception ex) { _byokStatus.Text = L("金鑰狀態：", "Key status: ", "キーの状態：") + OsErrorText.Describe(ex); }
        }

        /// <summary>
        /// Passes the trimmed key to Native.DataKeySet, refreshes the key status line from the same
        /// reply, and on "ok" clears the input box. The message says "cleared" when the trimmed key
        /// is empty and "saved" otherwise; the clear button calls this with an empty key.
        /// </summary>
        internal bool SaveByok(string source, string key)
        {
            // The status line is refreshed before "ok" is checked, so it reflects the reply
            // whether or not the change succeeded.
            var r = Native.DataKeySet(source, key.Trim());
            RefreshByok(r);
            try
            {
                using var d = JsonDocument.Parse(r);
                if (d.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                {
                    _cwaKey.Text = "";
                    _msg.Text = key.Trim().Length > 0 ? L("已加密儲存 " + source + " 金鑰。", "Encrypted and saved the " + source + " key.", source + " キーを暗号化して保存しました。") : L("已清除 " + source + " 金鑰。", "Cleared the " + source + " key.", source + " キーを削除しました。");
                    return true;
                }
                _msg.Text = L("金鑰設定失敗：", "Key setting failed: ", "キーの設定に失敗しました：") + CoreLicenseText.Localize(S(d.RootElement, "error"));
            }
            catch (Exception ex) { _msg.Text = L("金鑰設定失敗：", "Key setting failed: ", "キーの設定に失敗しました：") + OsErrorText.Describe(ex); }
            return false;
        }

        /// <summary>
        /// Returns the property only when it exists and is a JSON string; missing, null, number or
        /// object values all give an empty string, so callers can concatenate without null checks.
        /// </summary>
        private static string S(JsonElement e, string k)
            => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";

        /// <summary>
        /// Reparses StatusJson on each call and returns one top-level string field, or an empty
        /// string when the JSON cannot be parsed.
        /// </summary>
        private string Field(string key)
        {
            try
            {
                using var doc = JsonDocument.Parse(StatusJson!);
                return S(doc.RootElement, key);
            }
            catch (JsonException) { return ""; }
        }

        /// <summary>
        /// Adds one fact to the rows panel; a third auto-width column is created only when a
        /// trailing control is given, which then sits to the right of the value.
        /// </summary>
        private void Row(string k, string v, UIElement? trailingAction = null)
        {
            // 兩欄 Grid（標籤固定 98 + 值自動寬度）：可驗證事實列在視窗夠寬時才並排成緊湊一行、寬度太窄時才回落自動換行。
            var row = new Grid { Margin = new Thickness(0, 1.5, 0, 1.5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(98) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (trailingAction is not null)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            var lab = new TextBlock { Text = k, FontSize = 12, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
            lab.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            row.Children.Add(lab);
            // A borderless read-only TextBox rather than a TextBlock, so values such as the
            // machine code can be selected and copied.
            var valueBox = new TextBox
            {
                Text = v,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(2, 1, 2, 1),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            valueBox.SetResourceReference(Control.ForegroundProperty, "Ink");
            Grid.SetColumn(valueBox, 1);
            row.Children.Add(valueBox);
            if (trailingAction is not null)
            {
                Grid.SetColumn(trailingAction, 2);
                row.Children.Add(trailingAction);
            }
            _info.Children.Add(row);
        }

        /// <summary>
        /// Stores the JSON, then rebuilds every fact row, the badge, the grace button state, the
        /// pre-filled self-service and server fields, and the deactivation button from it. Parse
        /// errors add one "Error" row after any rows already built.
        /// </summary>
        private void Show(string json)
        {
            // Stored before parsing, so even unparseable JSON becomes the current status; Field
            // then returns empty strings for it.
            StatusJson = json;
            _info.Children.Clear();
            // Reset on every call so a previous offline license cannot leave the deactivation
            // button enabled after the status changes.
            _hasOfflineLicense = false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                Row(L("版本與核心", "Version & core", "バージョン・コア"), L($"{S(root, "product")} {S(root, "version")}（計算核心 {Native.Version()}）", $"{S(root, "product")} {S(root, "version")} (calculation core {Native.Version()})", $"{S(root, "product")} {S(root, "version")}（計算コア {Native.Version()}）"));

                // Only the exact value "licensed" counts; any other status shows the trial badge
                // and trial row.
                bool licensed = S(root, "status") == "licensed";
                if (licensed)
                {
                    _statusBadge.SetResourceReference(Border.BackgroundProperty, "SuccessSoft");
                    _statusBadgeText.SetResourceReference(TextBlock.ForegroundProperty, "Success");
                    _statusBadgeText.Text = L("✓ 正式授權生效中", "✓ Licensed", "✓ 正式ライセンス有効");
                }
                else
                {
                    _statusBadge.SetResourceReference(Border.BackgroundProperty, "WarningSoft");
                    _statusBadgeText.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
                    _statusBadgeText.Text = L("試用評估版", "Trial evaluation", "評価版");
                }

                if (licensed && root.TryGetProperty("license", out var lic))
                {
                    // Any kind other than "lease" is treated as an offline license, which enables
                    // the deactivation flow.
                    var cloudLease = S(lic, "kind") == "lease";
                    _hasOfflineLicense = !cloudLease;
                    var kind = cloudLease ? L("雲端租約席次", "cloud lease seat", "クラウドリース席") : L("本機離線授權", "offline license on this computer", "本機のオフラインライセンス");
                    var tier = S(lic, "tier");
                    bool perpetual = lic.TryGetProperty("perpetual", out var perpetualEl) && perpetualEl.ValueKind == JsonValueKind.True;
                    var maintenanceUntil = S(lic, "maintenance_until");
                    Row(L("席次狀態", "Seat status", "席の状態"), L($"已啟用（{kind}‧{(perpetual ? "永久買斷" : "定期授權")}）｜編號 {S(lic, "license_no")}", $"Activated ({kind} · {(perpetual ? "perpetual" : "term license")}) | No. {S(lic, "license_no")}", $"有効化済み（{kind}・{(perpetual ? "永久ライセンス" : "期間ライセンス")}）｜番号 {S(lic, "license_no")}"));
                    Row(L("方案與分科", "Plan & disciplines", "プラン・対象分野"), TierScopeDescription(tier));
                    Row(L("被授權人", "Licensee", "ライセンシー"), S(lic, "licensee") + (S(lic, "engineer").Length > 0 ? L("（技師 " + S(lic, "engineer") + "）", "(engineer " + S(lic, "engineer") + ")", "（技師 " + S(lic, "engineer") + "）") : ""));
                    if (perpetual)
                    {
                        Row(L("到期與維護", "Expiry & maintenance", "期限・保守"), L($"永久買斷（不隨日期過期鎖機；免費更新維護期至 {(maintenanceUntil.Length > 0 ? maintenanceUntil : "未限制")}，本機租約簽證至 {S(lic, "expires")}）", $"Perpetual (never locks on a date; free updates and maintenance until {(maintenanceUntil.Length > 0 ? maintenanceUntil : "unlimited")}; local lease signed until {S(lic, "expires")})", $"永久ライセンス（期日による失効・ロックなし。無償の更新・保守は {(maintenanceUntil.Length > 0 ? maintenanceUntil : "無期限")} まで、本機リースの署名期限は {S(lic, "expires")}）"));
                    }
                    else
                    {
                        Row(L("有效到期日", "Validity", "有効期間"), L(S(lic, "issued") + " ～ " + S(lic, "expires") + "（含當日）", S(lic, "issued") + " – " + S(lic, "expires") + " (inclusive)", S(lic, "issued") + " ～ " + S(lic, "expires") + "（当日を含む）"));
                    }
                    // 雲端定期租約：顯示離線效期倒數。
                    if (cloudLease && !perpetual &&
                        DateTime.TryParse(S(lic, "expires"), out var leaseExp) &&
                        DateTime.TryParse(S(root, "today"), out var leaseToday))
                    {
                        // Inclusive count: an expiry 6 days after "today" gives 7. Zero or below
                        // means the lease date has passed, and the row switches to the expired
                        // text. The row appears only for non-perpetual cloud leases with two
                        // parseable dates.
                        var offlineDays = (leaseExp - leaseToday).Days + 1;
                        Row(L("離線效期", "Offline validity", "オフライン有効期間"),
                            offlineDays <= 0
                                ? L("租約已於 " + S(lic, "expires") + " 到期（目前為應急寬限）", "The lease expired on " + S(lic, "expires") + " (offline emergency grace in effect)", "リースは " + S(lic, "expires") + " に満了しました（現在は緊急猶予中）")
                                : L($"尚可離線使用 {offlineDays} 日（至 {S(lic, "expires")}）；連網時剩 7 日內自動展延，出差前可按「出差前立即續滿 14 日離線效期」",
                                     $"{offlineDays} days of offline use left (until {S(lic, "expires")}); renews automatically when online with 7 days or less left. Before travelling, click “Renew 14-day offline validity before travel”.",
                                     $"あと {offlineDays} 日オフラインで使用できます（{S(lic, "expires")} まで）。オンライン時に残り 7 日以内で自動延長され、出張前は「出張前にオフライン有効期間を 14 日に更新」を押してください"));
                    }
                    // Fills the self-service license number only when the box is empty, so a
                    // number the user typed is not overwritten.
                    if (_selfLicNo.Text.Length == 0)
                    {
                        _selfLicNo.Text = S(lic, "license_no");
                    }
                }
                else
                {
                    Row(L("目前方案", "Current plan", "現在のプラン"), L("試用評估版（" + CoreLicenseText.Localize(S(root, "reason")) + "）— 視窗內全領域計算、自家真實地形（.tif／.shp／.csv）預覽驗算與 3D 完全免費開放；正式無浮水印簽證匯出需啟用授權", "Trial evaluation (" + CoreLicenseText.Localize(S(root, "reason")) + ") — in-app calculations for all disciplines, preview checks with your own real terrain (.tif / .shp / .csv) and 3D are fully free; watermark-free official exports require an activated license", "評価版（" + CoreLicenseText.Localize(S(root, "reason")) + "）— 画面内の全分野の計算、自社の実地形（.tif／.shp／.csv）によるプレビュー検算、3D を無料で利用できます。透かしなしの正式出力にはライセンスの有効化が必要です"));
                    // Shown only when the status names a license file path, which the row labels
                    // as invalid.
                    if (S(root, "path").Length > 0)
                        Row(L("無效授權檔", "Invalid license file", "無効なライセンスファイル"), S(root, "path"));
                }

                // Stays false when there is no "grace" object, so the grace button is disabled by
                // default.
                bool graceEligible = false;
                if (root.TryGetProperty("grace", out var graceEl) && graceEl.ValueKind == JsonValueKind.Object)
                {
                    bool graceActive = graceEl.TryGetProperty("active", out var ga) && ga.ValueKind == JsonValueKind.True;
                    graceEligible = graceEl.TryGetProperty("eligible", out var ge) && ge.ValueKind == JsonValueKind.True;
                    // The grace row appears when grace is active or a lease expiry is recorded
                    // under "grace".
                    if (graceActive || S(graceEl, "lease_expires").Length > 0)
                        Row(L("斷網應急寬限", "Offline emergency grace", "オフライン緊急猶予"), CoreLicenseText.Localize(S(graceEl, "note")));
                    // An active grace overrides the badge set above, even for a licensed status.
                    if (graceActive)
                    {
                        _statusBadge.SetResourceReference(Border.BackgroundProperty, "WarningSoft");
                        _statusBadgeText.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
                        _statusBadgeText.Text = L("⚠ 斷網應急寬限中", "⚠ Offline emergency grace", "⚠ オフライン緊急猶予中");
                    }
                }
                if (_graceBtn is not null)
                {
                    _graceBtn.IsEnabled = graceEligible;
                }

                // 資料版次：取本機加密資料庫與授權狀態回報中較新者。
                var (vaultDb, vaultDbDate) = UpdateCenter.Shared.ReadLocalVaultVersionAndDate();
                // The remote version replaces the local one only when CompareVersionStrings says
                // it is newer; the remote date replaces the local date only when it is non-empty,
                // otherwise the local date stays beside the newer version.
                var vaultRemote = S(root, "vault_version");
                if (vaultRemote.Length > 0 && UpdateCenter.CompareVersionStrings(vaultRemote, vaultDb) > 0)
                {
                    vaultDb = vaultRemote;
                    var vaultRemoteDate = S(root, "vault_date");
                    if (vaultRemoteDate.Length > 0) vaultDbDate = vaultRemoteDate;
                }
                var dataText = L("測站資料庫", "Station database", "観測所データベース");
                // The trial station text is chosen only when "demo_data" is the literal true;
                // anything else shows the full database text.
                var dataValue = (root.TryGetProperty("demo_data", out var demo) && demo.ValueKind == JsonValueKind.True) ? L("試用開放北中南 3 大官方手冊指標站（臺北／臺中／高雄）＋合成警示資料", "Trial access to 3 official handbook index stations in the north, centre and south (Taipei / Taichung / Kaohsiung) + synthetic warning data", "評価版では北・中・南の公式ハンドブック指標観測所 3 か所（台北／台中／高雄）＋合成警報データを公開")
                    : L("全台完整測站與係數資料庫（已解密啟用）", "Complete Taiwan station & coefficient database (decrypted and enabled)", "台湾全域の観測所・係数データベース（復号済み・有効）");
                Row(dataText, dataValue + L(
                    $"｜資料版次：{vaultDb}（{vaultDbDate}）",
                    $" | Data version: {vaultDb} ({vaultDbDate})",
                    $"｜データ版：{vaultDb}（{vaultDbDate}）"));

                // Captured by the copy button's closure, so the button copies the machine code of
                // the status that built it.
                var machineCode = S(root, "machine_code");
                var copyBtn = new Button
                {
                    Content = L("複製機器碼", "Copy machine code", "マシンコードをコピー"),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The small style is optional; without the "SmallButton" resource the button keeps
                // the default look.
                if (Application.Current?.TryFindResource("SmallButton") is Style smallButtonStyle)
                {
                    copyBtn.Style = smallButtonStyle;
                }

                copyBtn.Click += (_, _) =>
                {
                    try { Clipboard.SetText(machineCode); _msg.Text = L("已複製本機機器碼：" + machineCode, "Copied this computer's machine code: " + machineCode, "本機のマシンコードをコピーしました：" + machineCode); }
                    catch (Exception ex) { _msg.Text = L("複製機器碼失敗：", "Failed to copy the machine code: ", "マシンコードのコピーに失敗しました：") + OsErrorText.Describe(ex); }
                };

                Row(L("本機機器碼", "Machine code", "マシンコード"), machineCode, copyBtn);

                // 本機辨識名稱（選填別名未填時：依硬體指紋尾碼產生中性代號）
                var aliasText = _deviceAliasBox.Text.Trim();
                // Same resolution as the machine list uses for this computer, so the row and the
                // list show the same name.
                var resolvedAlias = CoreLicenseText.Localize(PrivacyTelemetryManager.ResolveNeutralDeviceAlias(aliasText, machineCode));
                Row(L("本機辨識名稱", "Device name", "本機の識別名"),
                    string.IsNullOrEmpty(aliasText)
                        ? L(resolvedAlias + "（未填選填別名，自動依硬體指紋尾碼產生中性代號，零讀取系統名稱與帳號）", resolvedAlias + " (no alias entered; a neutral name generated from the hardware fingerprint suffix — the system name and account are never read)", resolvedAlias + "（任意の別名が未入力のため、ハードウェア指紋の末尾から中立的な名前を自動生成。システム名・アカウントは読み取りません）")
                        : L(resolvedAlias + "（使用者自訂備註名稱）", resolvedAlias + " (user-defined alias)", resolvedAlias + "（ユーザー設定の別名）"));

                // 作業系統與虛擬機環境
                var tierForVm = licensed && root.TryGetProperty("license", out var licElForVm) ? S(licElForVm, "tier") : "trial";
                // The tier used for the VM policy note falls back to "trial" when the status is
                // not licensed or has no license object.
                var (vmKind, vmRaw, _) = PrivacyTelemetryManager.DetectVmEnvironment();
                var osFamilyArch = PrivacyTelemetryManager.DetectCoarseOsFamilyArch();
                Row(L("作業與環境", "OS & environment", "OS・実行環境"), $"{osFamilyArch}｜{vmRaw} — {PrivacyTelemetryManager.GetVmPolicyFriendlyNote(vmKind, tierForVm)}");

                // Only a positive count is applied, as in Apply, so a zero here does not hide the
                // banner.
                int sfd = ReadSeatFullCountFromElement(root);
                if (sfd > 0)
                    ApplySeatFullDenialCount(sfd);

                // 自動記憶官方公共伺服器網址
                if (_server.Text.Trim().Length == 0)
                {
                    // Filled only when the server box is empty: the status "server" value if
                    // present, else the default, so a typed address is kept.
                    var remoteServer = S(root, "server").Trim();
                    _server.Text = remoteServer.Length > 0 ? remoteServer : DefaultServerUrl;
                }
            }
            catch (JsonException e)
            {
                // Rows added before the failure stay, and the error row follows them.
                Row(L("錯誤", "Error", "エラー"), e.Message);
            }

            if (_deactivateOfflineBtn is not null)
            {
                // Runs after the try block, so a parse error leaves the button disabled because
                // the flag was reset above.
                _deactivateOfflineBtn.IsEnabled = _hasOfflineLicense;
            }
            // The referral panel recomputes its visibility from the new status through its
            // delegates.
            _referral.RefreshVisibility();
        }

        /// <summary>
        /// The owner is this dialog only once it has loaded, because WPF rejects an owner that has
        /// never been shown; before that the new window takes this dialog's own owner. With
        /// showModal false the window is only created and returned.
        /// </summary>
        internal SecurityWhitepaperDialog OpenSecurityWhitepaperWindow(bool showModal = true)
        {
            var w = new SecurityWhitepaperDialog { Owner = IsLoaded ? this : Owner };
            if (showModal)
                w.ShowDialog();
            return w;
        }

        /// <summary>
        /// The banner shows at 5 or more waits and is hidden with its text cleared below that: 4
        /// hides it, 5 shows it with the count.
        /// </summary>
        internal void ApplySeatFullDenialCount(int monthlyWaitCount)
        {
            if (monthlyWaitCount >= 5)
            {
                _seatFullUpsellText.Text = L($"貴所近期尖峰時段有 {monthlyWaitCount} 次因滿席等待，可一鍵加購九十天旺季臨時席次包", $"Your firm waited for a free seat {monthlyWaitCount} times at recent peak times; you can add a 90-day peak-season temporary seat pack in one click", $"貴社では最近の繁忙時間帯に満席待ちが {monthlyWaitCount} 回発生しました。繁忙期 90 日の臨時増席パックをワンクリックで追加購入できます");
                _seatFullUpsellBanner.Visibility = Visibility.Visible;
            }
            else
            {
                _seatFullUpsellText.Text = "";
                _seatFullUpsellBanner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Looks for three alternative key names at the top level first, then inside "license", and
        /// returns the first non-negative whole number found. A top-level "seat_wait_count" of 7
        /// wins over "license.seat_full_denial_count" of 2 because the whole top level is searched
        /// first. Nothing found gives 0.
        /// </summary>
        private static int ReadSeatFullCountFromElement(JsonElement el)
        {
            string[] keys = ["seat_full_denial_count", "monthly_seat_full_count", "seat_wait_count"];
            foreach (var k in keys)
            {
                if (el.TryGetProperty(k, out var v) && v.TryGetInt32(out var i) && i >= 0)
                    return i;
            }

            if (el.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object)
            {
                foreach (var k in keys)
                {
                    if (lic.TryGetProperty(k, out var v2) && v2.TryGetInt32(out var i2) && i2 >= 0)
                        return i2;
                }
            }

            return 0;
        }

        /// <summary>
        /// Copies sealed-mode policy, telemetry opt-in and device alias into the controls with the
        /// sync flag raised, so the change handlers they trigger do nothing.
        /// </summary>
        internal void RefreshPrivacyAndSealedControls()
        {
            _syncingPrivacyUi = true;
            try
            {
                var pol = SealedModePolicyService.Evaluate();
                // Shown as on when either NetGuard is already sealed or the policy reports sealed
                // mode active.
                bool effective = NetGuard.Sealed || pol.IsSealedActive;
                _sealedModeCheck.IsChecked = effective;
                // A standard user can untick only when the policy allows it; otherwise the box is
                // disabled in whatever state was set.
                _sealedModeCheck.IsEnabled = pol.CanStandardUserDisable;
                _sealedPolicyNote.Text = pol.StatusSummaryText;
                // The policy note turns to the warning colour only when a machine policy locks the
                // setting.
                if (pol.IsMachinePolicyLocked)
                {
                    _sealedPolicyNote.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
                }
                else
                {
                    _sealedPolicyNote.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                }

                _telemetryOptInCheck.IsChecked = PrivacyTelemetryManager.Shared.OptIn;
                _deviceAliasBox.Text = PrivacyTelemetryManager.Shared.CustomDeviceAlias;
                RefreshWhiteboxPreviewText();
                _referral.RefreshVisibility();
            }
            finally
            {
                // Cleared in finally so an exception from the policy or settings reads cannot
                // leave the handlers disabled.
                _syncingPrivacyUi = false;
            }
        }

        /// <summary>
        /// Shows the summary text PrivacyTelemetryManager builds, the same one the privacy tab
        /// labels as the full plain text to be sent.
        /// </summary>
        internal void RefreshWhiteboxPreviewText()
        {
            _telemetryWhiteboxBox.Text = PrivacyTelemetryManager.Shared.BuildWhiteboxPlainSummary();
        }

        /// <summary>
        /// Both outcomes show the returned message and re-read the controls; after a refusal that
        /// re-read puts the checkbox back to the actual state. Installed fires only when the change
        /// was accepted.
        /// </summary>
        private void OnUserSealedToggleChanged(bool wantEnable)
        {
            if (_syncingPrivacyUi) return;
            if (!SealedModePolicyService.TrySetUserSealedMode(wantEnable, out var msg))
            {
                _msg.Text = msg;
                RefreshPrivacyAndSealedControls();
                return;
            }

            _msg.Text = msg;
            RefreshPrivacyAndSealedControls();
            Installed?.Invoke();
        }

        /// <summary>
        /// Stores the choice, refreshes the preview, and explains the new state; ignored while
        /// controls are being synced from settings.
        /// </summary>
        private void OnTelemetryOptInChanged(bool enabled)
        {
            if (_syncingPrivacyUi) return;
            PrivacyTelemetryManager.Shared.OptIn = enabled;
            RefreshWhiteboxPreviewText();
            _msg.Text = enabled
                ? L("已開啟匿名技術診斷分享（無背景常駐服務，最多每七天於啟動時合併傳送一次上方明文摘要，隨時可關閉）。", "Anonymous technical diagnostics sharing is on (no background service; the plain-text summary above is sent at most once every seven days at startup; you can turn it off at any time).", "匿名の技術診断の共有を有効にしました（常駐サービスなし。上記の平文概要を起動時に最大 7 日に 1 回まとめて送信し、いつでも無効にできます）。")
                : L("已關閉匿名技術診斷分享（不會發送任何診斷封包）。", "Anonymous technical diagnostics sharing is off (no diagnostic packets will be sent).", "匿名の技術診断の共有を無効にしました（診断パケットは一切送信しません）。");
        }

        /// <summary>
        /// Saves the alias box text, then derives the effective alias, coarse OS and architecture,
        /// VM note and a new lease generation number. Every cloud-facing method calls it before its
        /// Native call.
        /// </summary>
        private void SyncFirstLayerEnvBeforeCloudCall()
        {
            var machine = Field("machine_code");
            // The alias is saved before GetEffectiveDeviceAlias is read, so the exported alias
            // reflects what is typed now.
            PrivacyTelemetryManager.Shared.CustomDeviceAlias = _deviceAliasBox.Text;
            var alias = PrivacyTelemetryManager.Shared.GetEffectiveDeviceAlias(machine);
            var osFamilyArch = PrivacyTelemetryManager.DetectCoarseOsFamilyArch();
            var (_, _, vmNote) = PrivacyTelemetryManager.DetectVmEnvironment();
            // Incremented on every call, so each cloud call reports a new, larger number than the
            // one before.
            var leaseGen = PrivacyTelemetryManager.Shared.IncrementMonotonicLeaseGeneration();

            // 寫入進程環境變數，供計算核心連線授權伺服器時一併上報。
            Environment.SetEnvironmentVariable("DALLEREN_DEVICE_ALIAS", alias);
            Environment.SetEnvironmentVariable("DALLEREN_OS_FAMILY_ARCH", osFamilyArch);
            Environment.SetEnvironmentVariable("DALLEREN_VM_ENV_KIND", vmNote);
            // Formatted with the invariant culture so the number does not depend on the user's
            // locale settings.
            Environment.SetEnvironmentVariable("DALLEREN_LEASE_GEN", leaseGen.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Creates the update center with the same owner rule as the whitepaper window; when it
        /// reports an environment update, the status rows are rebuilt and Installed is raised. With
        /// showModal false the window is returned without being shown.
        /// </summary>
        internal UpdateCenterDialog OpenUpdateCenterWindow(bool showModal = true)
        {
            var w = new UpdateCenterDialog(null, null)
            {
                Owner = IsLoaded ? this : Owner,
            };
            w.EnvironmentUpdated += () =>
            {
                Show(Native.LicenseStatus(false));
                Installed?.Invoke();
            };

            if (showModal)
                w.ShowDialog();

            return w;
        }

        /// <summary>
        /// Checks the gate, exports the environment, stores the server address in the core, then
        /// activates with the trimmed key through Apply; a refused server change stops before
        /// activation and returns false.
        /// </summary>
        internal bool Activate(string server, string key)
        {
            if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.CloudLeaseActivationAndRenewal, out var gateBlock))
            {
                _msg.Text = gateBlock;
                return false;
            }

            SyncFirstLayerEnvBeforeCloudCall();

            var srv = server.Trim();
            // A blank server box falls back to DefaultServerUrl, so activation always has an
            // address.
            if (srv.Length == 0) srv = DefaultServerUrl;
            // The server is stored in the core before activating, so the activation call and later
            // renewals use the same address.
            using var seted = JsonDocument.Parse(Native.LicenseSetServer(srv));
            if (!seted.RootElement.GetProperty("ok").GetBoolean())
            {
                _msg.Text = L("未完成：", "Not completed: ", "完了できませんでした：") + CoreLicenseText.Localize(S(seted.RootElement, "error"));
                return false;
            }
            return Apply(Native.LicenseActivate(srv, key.Trim()), L("已線上啟用。重新計算後，涵蓋領域輸出即為正式版（無浮水印、含防偽查驗碼）。", "Activated online. After recalculation, outputs for the covered disciplines are official (no watermark, with an anti-counterfeit verification code).", "オンラインで有効化しました。再計算後、対象分野の出力は正式版（透かしなし、偽造防止の真正性確認コード付き）になります。"));
        }

        /// <summary>
        /// Gets a request code from the Native layer and copies it; if the clipboard fails, the
        /// code is appended to the error message so it can still be copied by hand.
        /// </summary>
        private void CopyRequest()
        {
            using var doc = JsonDocument.Parse(Native.LicenseRequestCode());
            if (!doc.RootElement.GetProperty("ok").GetBoolean())
            {
                _msg.Text = L("無法產生啟用請求碼：", "Cannot generate the activation request code: ", "アクティベーション要求コードを生成できません：") + CoreLicenseText.Localize(S(doc.RootElement, "error"));
                return;
            }
            var code = S(doc.RootElement, "code");
            try
            {
                Clipboard.SetText(code);
                _msg.Text = L("已複製啟用請求碼（含機器碼與裝置公鑰），請交 DalleRen 簽發授權檔：\n", "Copied the activation request code (machine code and device public key included); send it to DalleRen to have the license file issued:\n", "アクティベーション要求コード（マシンコードとデバイス公開鍵を含む）をコピーしました。DalleRen に送付してライセンスファイルの発行を依頼してください：\n") + code;
            }
            catch (Exception ex)
            {
                _msg.Text = L("無法存取剪貼簿：", "Cannot access the clipboard: ", "クリップボードにアクセスできません：") + OsErrorText.Describe(ex) + "\n" + code;
            }
        }

        /// <summary>
        /// Lets the user pick a license file, defaulting to the .hykey filter; cancelling does
        /// nothing.
        /// </summary>
        private void OnImport()
        {
            var dlg = new OpenFileDialog
            {
                Title = L("匯入授權檔", "Import license file", "ライセンスファイルの取込み"),
                Filter = L("DalleRen 授權檔 (*.hykey)|*.hykey|所有檔案 (*.*)|*.*", "DalleRen license file (*.hykey)|*.hykey|All files (*.*)|*.*", "DalleRen ライセンスファイル (*.hykey)|*.hykey|すべてのファイル (*.*)|*.*"),
            };
            if (UiFileDialogs.Show(dlg, this) != true) return;
            Import(dlg.FileName);
        }

        /// <summary>
        /// Installs the file through the Native layer and reports success or failure through Apply,
        /// which also redraws the status.
        /// </summary>
        internal bool Import(string path)
            => Apply(Native.LicenseInstall(path), L("授權已匯入。重新計算後，輸出即移除試用浮水印並印授權使用。", "License imported. After recalculation, outputs no longer carry the trial watermark and show the license holder.", "ライセンスを取り込みました。再計算後、出力から評価版の透かしが外れ、ライセンス情報が印字されます。"));

        /// <summary>
        /// Refuses with an explanation when no offline license is shown, then asks for typed
        /// confirmation, calls the Native deactivation, and on success redraws the status, raises
        /// Installed and opens the return-code window.
        /// </summary>
        private void OnDeactivateOffline()
        {
            if (!_hasOfflineLicense)
            {
                UiMessageBox.Show(this,
                    L("目前本機未安裝生效中之離線授權檔（.hykey）。\n\n", "No active offline license file (.hykey) is installed on this computer.\n\n", "本機には有効なオフラインライセンスファイル（.hykey）がインストールされていません。\n\n")
                    + L("若您使用的是雲端租約授權，請直接切換至「線上啟用與換機」頁籤點選「換機主動釋放本機席次」即可免費釋放。", "If you use a cloud lease, switch to the “Online activation & PC change” tab and click “Release this computer's seat” to release it free of charge.", "クラウドリースをご利用の場合は「オンライン有効化・PC 入替え」タブで「本機の席を解放」をクリックすると無料で解放できます。"),
                    L("離線授權退還提示", "Offline license return", "オフラインライセンスの返却"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Nothing is changed unless the typed confirmation dialog returns true.
            if (!ConfirmOfflineDeactivate())
                return;

            var r = Native.LicenseDeactivateOffline();
            try
            {
                using var doc = JsonDocument.Parse(r);
                var root = doc.RootElement;
                // A missing or false "ok" is shown both in the status line and in a warning box,
                // and the method stops before touching the displayed status.
                if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
                {
                    var err = CoreLicenseText.Localize(S(root, "error"));
                    _msg.Text = L("停用本機離線授權未完成：", "Deactivating this computer's offline license was not completed: ", "本機のオフラインライセンスの無効化を完了できませんでした：") + err;
                    UiMessageBox.Show(this,
                        L("無法停用離線授權並產生退還證明碼：\n", "Cannot deactivate the offline license and produce the return certificate code:\n", "オフラインライセンスを無効化して返却証明コードを発行できません：\n") + err,
                        L("操作未完成", "Operation not completed", "操作を完了できませんでした"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var returnCode = S(root, "return_code");
                var licenseNo = S(root, "license_no");
                var machine = S(root, "machine");
                var licSha = S(root, "lic_sha256");
                var returnedAt = S(root, "returned_at");

                // 權限即時更新為正式降級試用評估：
                Show(Native.LicenseStatus(true));
                // Raised after the status has been redrawn from the Native layer, so listeners see
                // the downgraded state.
                Installed?.Invoke();
                _msg.Text = L("本機離線授權已永久停用並退回試用評估版，請務必妥善保存退還證明碼（BRATENIA-RET-1）。", "The offline license on this computer has been permanently deactivated and it has returned to the trial evaluation. Keep the return certificate code (BRATENIA-RET-1) safe.", "本機のオフラインライセンスを永久に無効化し、評価版に戻しました。返却証明コード（BRATENIA-RET-1）を必ず保管してください。");

                // Opened last and modally, after status and message are updated; the code values
                // come from this call's reply only.
                ShowOfflineReturnCodeWindow(returnCode, licenseNo, machine, licSha, returnedAt);
            }
            catch (Exception ex)
            {
                // Catches parse errors and any exception from the redraw or the return-code
                // window, showing them on the status line.
                _msg.Text = L("解析退還證明碼結果失敗：", "Failed to read the return certificate result: ", "返却証明コードの結果を解析できません：") + OsErrorText.Describe(ex);
            }
        }

        /// <summary>
        /// Modal confirmation whose confirm button stays disabled until the user types
        /// ConfirmReturnPhrase; returns true only when closed through that button.
        /// </summary>
        private bool ConfirmOfflineDeactivate()
        {
            var dlg = new Window
            {
                Title = L("確認停用本機離線授權並產生退還證明碼", "Confirm deactivation of the offline license and return certificate", "本機のオフラインライセンス無効化と返却証明コード発行の確認"),
                Owner = this,
                Width = 540,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
            };
            dlg.SetResourceReference(Control.BackgroundProperty, "Bg");
            dlg.SetResourceReference(Control.ForegroundProperty, "Ink");

            var sp = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };

            var warnBorder = new Border
            {
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 12),
            };
            warnBorder.SetResourceReference(Border.BackgroundProperty, "DangerSoft");
            warnBorder.SetResourceReference(Border.BorderBrushProperty, "Danger");

            var warnTb = new TextBlock
            {
                Text = L("此操作將立即銷毀並重設本機硬體加密私鑰、停用並刪除本機離線授權檔（即使還原備份之舊 .hykey 亦永遠無法再次使用），並產出一次性密碼學『退還證明碼（BRATENIA-RET-1）』供向原廠換發新機授權。請輸入『確認退還』四字以繼續：", "This immediately destroys and resets this computer's hardware encryption private key, deactivates and deletes the offline license file on this computer (an old .hykey restored from backup will never work again), and produces a one-time cryptographic “return certificate code (BRATENIA-RET-1)” for DalleRen to issue a license for the new computer. Type “" + ConfirmReturnPhrase + "” to continue:", "この操作により、本機のハードウェア暗号秘密鍵を直ちに破棄・再設定し、本機のオフラインライセンスファイルを無効化・削除します（バックアップから旧 .hykey を復元しても二度と使用できません）。あわせて、新しい PC 用ライセンスの発行に使う 1 回限りの暗号学的『返却証明コード（BRATENIA-RET-1）』を発行します。続行するには「" + ConfirmReturnPhrase + "」と入力してください："),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.5,
                LineHeight = 20,
                TextWrapping = TextWrapping.Wrap,
            };
            warnTb.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
            warnBorder.Child = warnTb;
            sp.Children.Add(warnBorder);

            var inputBox = new TextBox
            {
                FontSize = 13.5,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 14),
            };
            sp.Children.Add(inputBox);

            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };

            // IsCancel lets the Esc key close the dialog through this button, giving a false
            // result.
            var cancelBtn = new Button { Content = L("取消", "Cancel", "キャンセル"), IsCancel = true, Width = 88, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0) };
            cancelBtn.Click += (_, _) => { dlg.DialogResult = false; dlg.Close(); };

            // Disabled at creation; the TextChanged handler below is the only thing that enables
            // it.
            var confirmBtn = new Button
            {
                Content = L("立即停用並產出退還證明碼", "Deactivate now and produce the return certificate code", "今すぐ無効化して返却証明コードを発行"),
                IsEnabled = false,
                Padding = new Thickness(14, 5, 14, 5),
                Background = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
            };

            inputBox.TextChanged += (_, _) =>
            {
                // Compared after trimming and ignoring case, so surrounding spaces or different
                // letter case in the English phrase still match.
                confirmBtn.IsEnabled = string.Equals(inputBox.Text.Trim(), ConfirmReturnPhrase, StringComparison.OrdinalIgnoreCase);
            };
            confirmBtn.Click += (_, _) =>
            {
                // The phrase is checked again on click, so a stale enabled state cannot confirm
                // with different text.
                if (string.Equals(inputBox.Text.Trim(), ConfirmReturnPhrase, StringComparison.OrdinalIgnoreCase))
                {
                    dlg.DialogResult = true;
                    dlg.Close();
                }
            };

            btnRow.Children.Add(cancelBtn);
            btnRow.Children.Add(confirmBtn);
            sp.Children.Add(btnRow);

            dlg.Content = sp;
            // Focus goes to the input once the dialog has loaded, so the user can type the phrase
            // straight away.
            dlg.Loaded += (_, _) => inputBox.Focus();

            // ShowDialog returns null or false for every close path except the confirm button.
            return dlg.ShowDialog() == true;
        }

        /// <summary>
        /// Modal window that shows the one-time return code with copy and save actions and refuses
        /// to close until one of them has succeeded or the user accepts a warning.
        /// </summary>
        private void ShowOfflineReturnCodeWindow(string returnCode, string licenseNo, string machine, string licSha, string returnedAt)
        {
            var win = new Window
            {
                Title = L("離線授權已停用 — 請保存一次性退還證明碼（BRATENIA-RET-1）", "Offline license deactivated — keep the one-time return certificate code (BRATENIA-RET-1)", "オフラインライセンスを無効化しました — 1 回限りの返却証明コード（BRATENIA-RET-1）を保管してください"),
                Owner = this,
                Width = 640,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
            };
            win.SetResourceReference(Control.BackgroundProperty, "Bg");
            win.SetResourceReference(Control.ForegroundProperty, "Ink");

            var sp = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };

            var title = new TextBlock
            {
                Text = L("本機離線授權已停用，退還證明碼產出完成", "Offline license deactivated; return certificate code produced", "本機のオフラインライセンスを無効化し、返却証明コードを発行しました"),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8),
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
            sp.Children.Add(title);

            var warnBorder = new Border
            {
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 10),
            };
            warnBorder.SetResourceReference(Border.BackgroundProperty, "WarningSoft");
            warnBorder.SetResourceReference(Border.BorderBrushProperty, "Warning");

            var warnTb = new TextBlock
            {
                Text = L("重要提醒：未完成複製或另存檔案前請勿關閉本視窗！本機硬體加密私鑰與舊 .hykey 授權檔已銷毀重設，請將下方完整「退還證明碼」連同新電腦之「啟用請求碼」交予 DalleRen 原廠核銷並換發新機離線授權檔。", "Important: do not close this window until you have copied or saved the code! This computer's hardware encryption private key and old .hykey license file have been destroyed and reset. Send the complete “return certificate code” below together with the new computer's “activation request code” to DalleRen to have it verified and a new offline license issued.", "重要：コピーまたはファイル保存を終えるまで、このウィンドウを閉じないでください。本機のハードウェア暗号秘密鍵と旧 .hykey ライセンスファイルは破棄・再設定済みです。下記の「返却証明コード」全文を、新しい PC の「アクティベーション要求コード」とあわせて DalleRen に送付し、確認のうえ新しいオフラインライセンスの発行を受けてください。"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
            };
            warnTb.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
            warnBorder.Child = warnTb;
            sp.Children.Add(warnBorder);

            sp.Children.Add(MutedNote(L($"授權編號：{licenseNo}　｜　原綁定機器碼：{machine}　｜　退還時間：{returnedAt}", $"License No.: {licenseNo}   |   Originally bound machine code: {machine}   |   Returned at: {returnedAt}", $"ライセンス番号：{licenseNo}　｜　元のマシンコード：{machine}　｜　返却日時：{returnedAt}")));

            // Read-only monospace box so the full code can be selected and stays legible.
            var codeBox = new TextBox
            {
                Text = returnCode,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 110,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 10),
            };
            codeBox.SetResourceReference(Control.BackgroundProperty, "SurfaceAlt");
            sp.Children.Add(codeBox);

            var statusTip = new TextBlock
            {
                FontSize = 12,
                Foreground = Theme.Success,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap,
            };
            sp.Children.Add(statusTip);

            var dockBtns = new DockPanel
            {
                LastChildFill = false,
            };

            var copyBtn = new Button
            {
                Content = L("一鍵複製退還碼", "Copy return code", "返却コードをコピー"),
                Style = (Style)Application.Current.FindResource("PrimaryButton"),
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 0),
            };
            DockPanel.SetDock(copyBtn, Dock.Left);
            dockBtns.Children.Add(copyBtn);

            var saveBtn = new Button
            {
                Content = L("另存退還證明檔（.txt）…", "Save return certificate file (.txt)…", "返却証明ファイルを保存（.txt）…"),
                Padding = new Thickness(14, 6, 14, 6),
            };
            DockPanel.SetDock(saveBtn, Dock.Left);
            dockBtns.Children.Add(saveBtn);

            var closeBtn = new Button
            {
                Content = L("我已妥善保存，關閉視窗", "I have saved it — close", "保管しました。閉じる"),
                Padding = new Thickness(12, 6, 12, 6),
            };
            DockPanel.SetDock(closeBtn, Dock.Right);
            dockBtns.Children.Add(closeBtn);

            // Set only after a successful copy or save, never on failure; the Closing handler
            // reads it.
            bool savedOrCopied = false;

            copyBtn.Click += (_, _) =>
            {
                try
                {
                    Clipboard.SetText(returnCode);
                    savedOrCopied = true;
                    statusTip.Foreground = Theme.Success;
                    statusTip.Text = L("已將完整退還證明碼複製至剪貼簿。建議同步點選「另存退還證明檔（.txt）」備份留存。", "Copied the complete return certificate code to the clipboard. We recommend also clicking “Save return certificate file (.txt)” as a backup.", "返却証明コード全文をクリップボードにコピーしました。バックアップとして「返却証明ファイルを保存（.txt）」もあわせて実行することをお勧めします。");
                }
                catch (Exception ex)
                {
                    statusTip.Foreground = Theme.Danger;
                    statusTip.Text = L("無法存取剪貼簿：", "Cannot access the clipboard: ", "クリップボードにアクセスできません：") + OsErrorText.Describe(ex);
                }
            };

            saveBtn.Click += (_, _) =>
            {
                // Colons and slashes in the license number become underscores for the file name,
                // so "A/B:1" gives "A_B_1"; a blank number gives "offline".
                var safeLicNo = string.IsNullOrWhiteSpace(licenseNo) ? "offline" : licenseNo.Replace(':', '_').Replace('/', '_');
                var dlg = new SaveFileDialog
                {
                    Title = L("另存離線授權退還證明檔", "Save offline license return certificate", "オフラインライセンス返却証明ファイルの保存"),
                    Filter = L("文字檔 (*.txt)|*.txt|所有檔案 (*.*)|*.*", "Text file (*.txt)|*.txt|All files (*.*)|*.*", "テキストファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*"),
                    FileName = L("DalleRen_退還證明碼_" + safeLicNo + ".txt", "DalleRen_ReturnCertificate_" + safeLicNo + ".txt", "DalleRen_返却証明コード_" + safeLicNo + ".txt"),
                };
                // Cancelling the save dialog leaves the flag and status text unchanged.
                if (UiFileDialogs.Show(dlg, win) != true) return;

                try
                {
                    var content = L("DalleRen 離線授權換機退還證明單\r\n", "DalleRen Offline License Return Certificate (PC Replacement)\r\n", "DalleRen オフラインライセンス返却証明書（PC 入替え）\r\n") +
                                  L("==================================================\r\n", "==================================================\r\n", "==================================================\r\n") +
                                  L("授權編號：" + licenseNo + "\r\n", "License No.: " + licenseNo + "\r\n", "ライセンス番号：" + licenseNo + "\r\n") +
                                  L("原機器碼：" + machine + "\r\n", "Original machine code: " + machine + "\r\n", "元のマシンコード：" + machine + "\r\n") +
                                  L("授權指紋：" + licSha + "\r\n", "License fingerprint: " + licSha + "\r\n", "ライセンス指紋：" + licSha + "\r\n") +
                                  L("退還時間：" + returnedAt + "\r\n", "Returned at: " + returnedAt + "\r\n", "返却日時：" + returnedAt + "\r\n") +
                                  L("--------------------------------------------------\r\n", "--------------------------------------------------\r\n", "--------------------------------------------------\r\n") +
                                  L("一次性密碼學退還證明碼（請完整提供予原廠核銷換發）：\r\n", "One-time cryptographic return certificate code (provide it in full to DalleRen for verification and reissue):\r\n", "1 回限りの暗号学的返却証明コード（確認・再発行のため全文を DalleRen に提出してください）：\r\n") +
                                  returnCode + "\r\n" +
                                  L("==================================================\r\n", "==================================================\r\n", "==================================================\r\n");

                    // Written as UTF-8 with a byte order mark, with the CRLF line endings built
                    // into the text above.
                    File.WriteAllText(dlg.FileName, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                    savedOrCopied = true;
                    statusTip.Foreground = Theme.Success;
                    statusTip.Text = L("已儲存退還證明檔至：", "Saved the return certificate file to: ", "返却証明ファイルを保存しました：") + dlg.FileName;
                }
                catch (Exception ex)
                {
                    statusTip.Foreground = Theme.Danger;
                    statusTip.Text = L("儲存檔案失敗：", "Failed to save the file: ", "ファイルを保存できません：") + OsErrorText.Describe(ex);
                }
            };

            // Closing through the button still runs the Closing handler below, so the unsaved-code
            // warning applies to it as well.
            closeBtn.Click += (_, _) =>
            {
                win.Close();
            };

            win.Closing += (_, e) =>
            {
                // With nothing saved or copied, a Yes/No warning appears with No as default, and
                // any answer other than Yes cancels the close.
                if (!savedOrCopied)
                {
                    var res = UiMessageBox.Show(win,
                        L("您尚未點選「一鍵複製退還碼」或「另存退還證明檔（.txt）」！\n\n", "You have not clicked “Copy return code” or “Save return certificate file (.txt)”!\n\n", "「返却コードをコピー」または「返却証明ファイルを保存（.txt）」をまだ実行していません。\n\n")
                        + L("一旦關閉視窗，此一次性退還證明碼將無法再次重新查詢或產出。\n", "Once the window is closed, this one-time return certificate code cannot be looked up or produced again.\n", "ウィンドウを閉じると、この 1 回限りの返却証明コードは再照会・再発行できません。\n")
                        + L("確定已經自行抄錄保存並要關閉視窗嗎？", "Are you sure you have recorded it yourself and want to close the window?", "控えを取ったうえでウィンドウを閉じてよろしいですか？"),
                        L("尚未保存退還證明碼警示", "Return certificate code not saved", "返却証明コード未保存の警告"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No);
                    if (res != MessageBoxResult.Yes)
                    {
                        e.Cancel = true;
                    }
                }
            };

            sp.Children.Add(dockBtns);
            win.Content = sp;
            // Modal, so OnDeactivateOffline returns only after this window is closed.
            win.ShowDialog();
        }

        /// <summary>
        /// Picks a report or text file, then optionally a project file; cancelling the second
        /// dialog verifies without a project.
        /// </summary>
        private void OnVerifyFile()
        {
            var src = new OpenFileDialog
            {
                Title = L("選擇計算書（docx）或查驗碼文字檔", "Select a calculation report (docx) or verification-code text file", "計算書（docx）または真正性確認コードのテキストファイルを選択"),
                Filter = L("計算書 (*.docx)|*.docx|文字檔 (*.txt)|*.txt|所有檔案 (*.*)|*.*", "Calculation report (*.docx)|*.docx|Text file (*.txt)|*.txt|All files (*.*)|*.*", "計算書 (*.docx)|*.docx|テキストファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*"),
            };
            if (UiFileDialogs.Show(src, this) != true) return;
            string? project = null;
            var proj = new OpenFileDialog
            {
                Title = L("（選填）選擇對應之專案檔以比對輸入指紋；取消則略過", "(Optional) Select the matching project file to compare input fingerprints; cancel to skip", "（任意）入力の指紋を照合するプロジェクトファイルを選択します。キャンセルで省略"),
                Filter = L("專案檔 (*.toml)|*.toml", "Project file (*.toml)|*.toml", "プロジェクトファイル (*.toml)|*.toml"),
            };
            // Only a confirmed pick sets the project path; otherwise it stays null.
            if (UiFileDialogs.Show(proj, this) == true) project = proj.FileName;
            Verify(src.FileName, project);
        }

        /// <summary>
        /// Asks the Native layer to check the input, lists the returned facts in the result box,
        /// and returns false on failure, on a failed server time witness, or when the project
        /// fingerprint differs; otherwise true.
        /// </summary>
        internal bool Verify(string input, string? project)
        {
            // The box is shown before the Native call, so it stays visible even if the call or
            // parse throws.
            _verifyResult.Visibility = Visibility.Visible;
            using var doc = JsonDocument.Parse(Native.VerifyReport(input, project));
            var r = doc.RootElement;
            if (!r.GetProperty("ok").GetBoolean())
            {
                _verifyResult.Text = L("✗ 查驗失敗：", "✗ Verification failed: ", "✗ 照合に失敗しました：") + CoreLicenseText.Localize(S(r, "error"));
                return false;
            }
            var lines = new List<string>
            {
                L("✓ 有效：DalleRen 授權簽發之證書、計算書簽章相符", "✓ Valid: the certificate was issued under a DalleRen license and the report signature matches", "✓ 有効：DalleRen ライセンスで発行された証明書であり、計算書の署名が一致します"),
                L($"事務所：{S(r, "licensee")}（授權編號 {S(r, "license_no")}；證書有效至 {S(r, "cert_expires")}）", $"Firm: {S(r, "licensee")} (license No. {S(r, "license_no")}; certificate valid until {S(r, "cert_expires")})", $"事務所：{S(r, "licensee")}（ライセンス番号 {S(r, "license_no")}、証明書の有効期限 {S(r, "cert_expires")}）"),
            };
            // A missing or non-numeric "version" is shown as version 1.
            var version = r.TryGetProperty("version", out var vv) && vv.ValueKind == JsonValueKind.Number ? vv.GetInt32() : 1;
            lines.Add(L($"查驗碼格式：第 {version} 版", $"Code format: version {version}", $"コードの書式：第 {version} 版"));
            lines.Add(L("專案：", "Project: ", "案件：") + S(r, "project"));
            lines.Add(L("產出時間：", "Generated: ", "作成日時：") + S(r, "produced"));
            lines.Add(L("輸入 SHA-256：", "Input SHA-256: ", "入力 SHA-256：") + S(r, "input_sha256"));
            lines.Add(L("結果 SHA-256：", "Result SHA-256: ", "結果 SHA-256：") + S(r, "result_sha256"));
            // Each array entry is read as a name and value pair from its first two elements.
            if (r.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Array)
            {
                foreach (var v in values.EnumerateArray())
                    lines.Add(L("關鍵數值：", "Key value: ", "主要数値：") + v[0].GetString() + " = " + v[1].GetString());
            }
            // A witness object that is not "ok" true replaces everything collected so far with a
            // single failure line.
            if (r.TryGetProperty("witness", out var wit) && wit.ValueKind == JsonValueKind.Object)
            {
                if (!wit.TryGetProperty("ok", out var witOk) || witOk.ValueKind != JsonValueKind.True)
                {
                    _verifyResult.Text = L("✗ 查驗失敗：", "✗ Verification failed: ", "✗ 照合に失敗しました：") + CoreLicenseText.Localize(S(wit, "error"));
                    return false;
                }
                var tw = S(wit, "time_tw");
                lines.Add(L("✓ 伺服器時間見證：" + tw + "（臺灣時間），DalleRen 授權伺服器已見證本查驗碼全文", "✓ Server time witness: " + tw + " (Taiwan time); the DalleRen license server witnessed this full verification code", "✓ サーバー時刻証明：" + tw + "（台湾時間）。DalleRen ライセンスサーバーがこの真正性確認コード全文を確認しています"));
            }
            // The match line appears only when the result includes "project_match".
            if (r.TryGetProperty("project_match", out var pm))
                lines.Add(pm.GetBoolean() ? L("✓ 專案檔之輸入指紋相符", "✓ Project file input fingerprint matches", "✓ プロジェクトファイルの入力指紋が一致") : L("✗ 專案檔之輸入指紋不符（專案檔與計算書不一致）", "✗ Project file input fingerprint does not match (the project file differs from the report)", "✗ プロジェクトファイルの入力指紋が不一致（プロジェクトファイルと計算書が一致しません）"));
            _verifyResult.Text = string.Join("\n", lines);
            // Without "project_match" the result is true; with it the result is its value, so a
            // mismatch returns false even though the report signature was valid.
            return !r.TryGetProperty("project_match", out var m) || m.GetBoolean();
        }

        private void OnOpenPricingClick(object sender, RoutedEventArgs e) => OpenWebUrl(PricingUrl);

        /// <summary>
        /// Async void handlers await their task so exceptions surface on the dispatcher; the
        /// returned success flags are ignored here.
        /// </summary>
        private async void OnSyncCloudClick(object sender, RoutedEventArgs e) => await SyncCloudEntitlementsAsync();

        private void OnOpenUpdateCenterClick(object sender, RoutedEventArgs e) => OpenUpdateCenterWindow(true);

        private void OnOpenPricingFromPlanClick(object sender, RoutedEventArgs e) => OpenWebUrl(PricingUrl);

        private void OnOpenWhitepaperClick(object sender, RoutedEventArgs e) => OpenSecurityWhitepaperWindow(true);

        private void OnOpenPricingFromUpsellClick(object sender, RoutedEventArgs e) => OpenWebUrl(PricingUrl);

        /// <summary>
        /// Passed to ReferralBoardPanel so it reads the status current at the time of each call.
        /// </summary>
        private string? GetStatusJson() => StatusJson;

        private string GetLicenseKeyText() => _key.Text;

        /// <summary>
        /// Skipped while RefreshPrivacyAndSealedControls is writing the box, so loading the stored
        /// alias does not write it back.
        /// </summary>
        private void OnDeviceAliasTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_syncingPrivacyUi)
                PrivacyTelemetryManager.Shared.CustomDeviceAlias = _deviceAliasBox.Text;
        }

        /// <summary>
        /// Passes the raw box text; Activate itself trims both values.
        /// </summary>
        private void OnActivateClick(object sender, RoutedEventArgs e) => Activate(_server.Text, _key.Text);

        private async void OnSyncNowClick(object sender, RoutedEventArgs e) => await SyncCloudEntitlementsAsync();

        private void OnRenewClick(object sender, RoutedEventArgs e) => RenewFull();

        private void OnGraceClick(object sender, RoutedEventArgs e) => StartGrace(true);

        /// <summary>
        /// Seat release goes through Apply, so a success redraws the rows and raises Installed like
        /// other status changes.
        /// </summary>
        private void OnReleaseSeatClick(object sender, RoutedEventArgs e)
            => Apply(Native.LicenseRelease(), L("已釋放本機席次（本機回到試用評估版，其他電腦可立即接手使用）。", "This computer's seat has been released (this computer returns to the trial evaluation; another computer can take over immediately).", "本機の席を解放しました（本機は評価版に戻り、他のコンピューターですぐに使用できます）。"));

        /// <summary>
        /// Only the box text changes; the core learns the new address the next time Activate calls
        /// LicenseSetServer.
        /// </summary>
        private void OnResetServerClick(object sender, RoutedEventArgs e) => _server.Text = DefaultServerUrl;

        private async void OnQuerySeatsClick(object sender, RoutedEventArgs e) => await QuerySelfServiceSeatsAsync();

        private async void OnReleaseFaultyClick(object sender, RoutedEventArgs e) => await ReleaseFaultyMachineAsync();

        private async void OnRequestCodeClick(object sender, RoutedEventArgs e) => await RequestSelfServiceCodeAsync();

        private void OnCopyRequestClick(object sender, RoutedEventArgs e) => CopyRequest();

        private void OnImportClick(object sender, RoutedEventArgs e) => OnImport();

        private void OnDeactivateOfflineClick(object sender, RoutedEventArgs e) => OnDeactivateOffline();

        private void OnVerifyFileClick(object sender, RoutedEventArgs e) => OnVerifyFile();

        /// <summary>
        /// A clipboard read failure is shown on the main message line; Verify's own failures go to
        /// the result box.
        /// </summary>
        private void OnVerifyClipboardClick(object sender, RoutedEventArgs e)
        {
            try { Verify(Clipboard.GetText(), null); }
            catch (Exception ex) { _msg.Text = L("無法讀取剪貼簿：", "Cannot read the clipboard: ", "クリップボードを読み取れません：") + OsErrorText.Describe(ex); }
        }

        private void OnSaveCwaKeyClick(object sender, RoutedEventArgs e) => SaveByok("cwa", _cwaKey.Text);

        /// <summary>
        /// An empty key makes SaveByok report the key as cleared.
        /// </summary>
        private void OnClearCwaKeyClick(object sender, RoutedEventArgs e) => SaveByok("cwa", "");

        /// <summary>
        /// Both sealed handlers funnel into OnUserSealedToggleChanged, which ignores events raised
        /// while the controls are being synced.
        /// </summary>
        private void OnSealedChecked(object sender, RoutedEventArgs e) => OnUserSealedToggleChanged(true);

        private void OnSealedUnchecked(object sender, RoutedEventArgs e) => OnUserSealedToggleChanged(false);

        private void OnOpenWhitepaperFromPrivacyClick(object sender, RoutedEventArgs e) => OpenSecurityWhitepaperWindow(true);

        private void OnTelemetryChecked(object sender, RoutedEventArgs e) => OnTelemetryOptInChanged(true);

        private void OnTelemetryUnchecked(object sender, RoutedEventArgs e) => OnTelemetryOptInChanged(false);

        private void OnRefreshWhiteboxClick(object sender, RoutedEventArgs e) => RefreshWhiteboxPreviewText();

        /// <summary>
        /// Closes the dialog; state already applied to the core and settings stays as it is.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
