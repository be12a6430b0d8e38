/*
 * Shows a referral board for a commercially licensed installation and fetches its read-only
 * summary from the licence server. Evaluate decides visibility from the aggregate status JSON, and
 * RefreshVisibility applies that decision, clearing any held summary when the panel hides or the
 * licence number changes. LoadAsync checks the outbound gate, status, server address and key in
 * order, posts the key, stores the parsed ReferralSummary and calls Rerender. Rerender rebuilds
 * every board element from Summary and the saved status factory, so it can run again after a
 * language change. The copy actions read Summary and report through the same status line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 引薦顧問板。
///   授權狀態為已授權、且非試用／評估／學員／審閱等非商用層級時才顯示；
///   攜帶啟用碼以 POST 呼叫引薦摘要端點（唯讀摘要）。所需碼優先取本機已存碼
///   （`LocalLicenseKeyStore`），無存碼才退主視窗啟用碼欄輸入值。
///   顯示分享碼、分享連結、規則、KPI 與記錄，並可複製分享碼與訊息模板。
/// </summary>
internal sealed class ReferralBoardPanel : Border
{
    public const string SummaryPath = "/v1/self-service/referral-summary";

    // 請求計數 seam（測試用）。
    private static long _requestAttempts;
    /// <summary>
    /// Counts POST attempts, including ones that later fail or time out, because the increment runs
    /// just before the request is sent.
    /// </summary>
    internal static long RequestAttempts =>
        System.Threading.Interlocked.Read(ref _requestAttempts);
    internal static void ResetRequestCounter() =>
        System.Threading.Interlocked.Exchange(ref _requestAttempts, 0);

    /// <summary>
    /// One client shared by every panel instance, with a 15-second timeout. It is used unless a
    /// test handler is set.
    /// </summary>
    private static readonly HttpClient Http =
        NetGuard.CreateClient(TimeSpan.FromSeconds(15), OutboundChannelKind.CloudLeaseActivationAndRenewal);

    /// <summary>
    /// Compared case-insensitively against the trimmed licence tier. A tier of " Academic "
    /// therefore matches "academic" and hides the board.
    /// </summary>
    private static readonly HashSet<string> NonCommercialTiers =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "trial", "eval", "evaluation", "academic", "academic_free",
            "edu", "education", "reviewer", "review", "teaching",
        };

    /// <summary>
    /// Read on each check rather than cached, so visibility follows the current licence state.
    /// </summary>
    private readonly Func<string> _statusJson;
    private readonly Func<string> _serverBase;
    private readonly Func<string> _typedKey;

    private readonly TextBlock _title;
    private readonly TextBlock _note;
    private readonly Button _viewBtn;
    private readonly TextBlock _status;
    /// <summary>
    /// Holds every summary-driven element. Rerender clears and refills it on each call.
    /// </summary>
    private readonly StackPanel _board;

    // 語系切換重繪時狀態可重播；保存最後狀態工廠。
    private Func<string>? _statusFactory;

    /// <summary>
    /// statusJson gives the core's aggregate licence status, serverBase the licence server's base
    /// address and typedKey the key typed in the licence dialog (used when none is stored).
    /// </summary>
    internal ReferralBoardPanel(Func<string> statusJson, Func<string> serverBase, Func<string> typedKey)
    {
        // The delegates are stored before Rerender and RefreshVisibility run, because both read
        // them at once.
        _statusJson = statusJson;
        _serverBase = serverBase;
        _typedKey = typedKey;
        Padding = new Thickness(10);
        Margin = new Thickness(0, 8, 0, 0);
        BorderThickness = new Thickness(1);
        SetResourceReference(BorderBrushProperty, "Line");
        _title = new TextBlock { FontWeight = FontWeights.SemiBold };
        _note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        _viewBtn = new Button { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 2, 10, 2) };
        _viewBtn.Click += OnViewClick;
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        _board = new StackPanel();
        var root = new StackPanel();
        root.Children.Add(_title);
        root.Children.Add(_note);
        root.Children.Add(_viewBtn);
        root.Children.Add(_status);
        root.Children.Add(_board);
        Child = root;
        // Rerender runs first to fill in the texts, then RefreshVisibility decides whether the
        // panel is shown at all.
        Rerender();
        RefreshVisibility();
    }

    /// <summary>測試：注入 aggregate status JSON（供 `Evaluate`）。</summary>
    internal Func<string>? StatusJsonOverride { get; set; }
    /// <summary>測試：注入伺服器位址。</summary>
    internal Func<string>? ServerOverride { get; set; }
    /// <summary>測試：注入本機存碼來源；取碼優先序：本機存碼→typed。</summary>
    internal Func<string>? StoredKeyProviderOverride { get; set; }
    /// <summary>測試：略過實際剪貼簿（避免干擾系統剪貼簿）。</summary>
    internal Action<string>? ClipboardSink { get; set; }
    /// <summary>
    /// The test client is built lazily from this handler and cached until the handler is replaced.
    /// </summary>
    private HttpMessageHandler? _testInner;
    private HttpClient? _testClient;
    /// <summary>測試：注入 handler 的 HttpClient（LoadAsync 走它）。</summary>
    internal HttpMessageHandler? TestInnerHandler
    {
        get => _testInner;
        // Setting a new handler drops the cached client, so the next Client access wraps the new
        // handler.
        set { _testInner = value; _testClient = null; }
    }
    /// <summary>
    /// Uses the per-instance test client when a handler is injected, otherwise the shared static
    /// client.
    /// </summary>
    private HttpClient Client =>
        _testInner != null
            ? (_testClient ??= NetGuard.CreateClient(
                TimeSpan.FromSeconds(15), _testInner, OutboundChannelKind.CloudLeaseActivationAndRenewal))
            : Http;

    internal ReferralSummary? Summary { get; private set; }
    internal bool IsBusy { get; private set; }
    internal ReferralBoardVisibility LastVisibility { get; private set; }
    internal string StatusMessage => _status.Text;
    internal string TitleText => _title.Text;
    internal Button ViewButton => _viewBtn;
    internal Button? CopyCodeButton { get; private set; }
    internal Button? CopyMessageButton { get; private set; }

    /// <summary>事實說明區塊（規則長文）。</summary>
    internal TextBlock? EthicsBlock { get; private set; }
    /// <summary>
    /// Set only after a copy succeeds. A failed clipboard write leaves the previous value.
    /// </summary>
    internal string? LastCopiedText { get; private set; }
    /// <summary>測試：顧問板內容區可見。</summary>
    internal bool IsBoardShown => _board.Visibility == Visibility.Visible;

    /// <summary>
    /// A test override takes precedence over the constructor delegate, and a null result is treated
    /// as empty JSON.
    /// </summary>
    private string CurrentStatusJson() => (StatusJsonOverride ?? _statusJson)() ?? "";

    /// <summary>目前啟用碼編號（`license.license_no`，無／壞 JSON → 空）。</summary>
    private static string LicenseNoOf(string statusJson)
    {
        // Empty or whitespace input is parsed as "{}" and gives "", as does malformed JSON.
        // Callers therefore never see an exception here.
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(statusJson) ? "{}" : statusJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("license", out var lic)
                ? Str(lic, "license_no")
                : "";
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>
    /// Returns "" unless e is an object holding k as a JSON string. Numbers, null and nested values
    /// all count as missing.
    /// </summary>
    private static string Str(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) &&
        v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// 純函式顯示判定（測試用，不碰 UI）。
    /// </summary>
    internal static ReferralBoardVisibility Evaluate(string statusJson, bool sealedNow)
    {
        // Sealing overrides everything, so no JSON is parsed in that case.
        if (sealedNow) return ReferralBoardVisibility.HiddenSealed;
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(statusJson) ? "{}" : statusJson);
            var root = doc.RootElement;
            // Only an object root with status exactly "licensed" (case-sensitive) and an object
            // "license" passes. Anything else, including empty input parsed as "{}", is treated as
            // not licensed.
            if (root.ValueKind != JsonValueKind.Object ||
                Str(root, "status") != "licensed" ||
                !root.TryGetProperty("license", out var lic) ||
                lic.ValueKind != JsonValueKind.Object)
                return ReferralBoardVisibility.HiddenNotLicensed;
            var tier = Str(lic, "tier").Trim();
            var norm = Str(root, "normalized_tier").Trim();
            // Either check alone is enough: a tier in the non-commercial set, or a normalized_tier
            // of "trial" in any case, hides the board even when the tier itself is commercial.
            if (NonCommercialTiers.Contains(tier) ||
                string.Equals(norm, "trial", StringComparison.OrdinalIgnoreCase))
                return ReferralBoardVisibility.HiddenNonCommercial;
            return ReferralBoardVisibility.Shown;
        }
        catch (JsonException) { return ReferralBoardVisibility.HiddenNotLicensed; }
    }

    /// <summary>
    /// Called at construction and whenever LoadAsync is refused or sealing is detected, so the
    /// panel hides and clears its data without a separate call.
    /// </summary>
    internal void RefreshVisibility()
    {
        var json = CurrentStatusJson();
        var v = Evaluate(json, NetGuard.Sealed);
        LastVisibility = v;
        // 啟用碼編號變更代表重新啟用或撤銷：清空陳舊摘要與狀態訊息。
        var licenseNoChanged = !string.Equals(
            LicenseNoOf(json), _shownLicenseNo, StringComparison.Ordinal);
        _shownLicenseNo = LicenseNoOf(json);
        if (v == ReferralBoardVisibility.Shown)
        {
            Visibility = Visibility.Visible;
            // A summary left over from another licence number is discarded, so the board never
            // shows another key's codes or credits.
            if (licenseNoChanged && Summary != null)
            {
                Summary = null;
                _statusFactory = null;
                Rerender();
            }
        }
        else
        {
            // 不顯示：隱藏本板並清空摘要與狀態。
            Visibility = Visibility.Collapsed;
            // Clearing here means the board is empty again if the panel is shown later, and Load
            // must be pressed again.
            Summary = null;
            _statusFactory = null;
            Rerender();
        }
    }

    /// <summary>
    /// The factory is kept rather than its text, so Rerender can call it again and produce the
    /// message in the current language.
    /// </summary>
    private void SetStatus(Func<string>? factory)
    {
        _statusFactory = factory;
        _status.Text = factory?.Invoke() ?? "";
        _status.Visibility = _status.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>取所需啟用碼：優先本機已存碼（`LocalLicenseKeyStore`），
    /// 無存碼則退主視窗啟用碼欄輸入值；皆無回空字串。</summary>
    private string ResolveLicenseKey()
    {
        // The stored key always wins, even when the user has typed a different key in the dialog.
        var stored = StoredKeyProviderOverride != null
            ? StoredKeyProviderOverride()
            : LocalLicenseKeyStore.TryReadStoredLicenseKey();
        // A whitespace-only stored key counts as absent, and the typed value is used instead.
        if (!string.IsNullOrWhiteSpace(stored)) return stored!.Trim();
        return (_typedKey() ?? "").Trim();
    }

    /// <summary>
    /// Returns true only when a summary was parsed and shown. Every refusal or failure returns
    /// false and leaves a status message or a refreshed visibility.
    /// </summary>
    internal async Task<bool> LoadAsync()
    {
        // 出站通道守門置於 `IsBusy` 之前：未獲准即不出站。
        if (!NetGuard.TryEnterChannelGate(
                OutboundChannelKind.CloudLeaseActivationAndRenewal, out var gateErr))
        {
            // When the gate refuses, visibility is re-evaluated so a sealed state hides the panel
            // rather than leaving stale content.
            RefreshVisibility();
            return false;
        }
        // 出站前再確認目前授權狀態仍可顯示。
        if (Evaluate(CurrentStatusJson(), false) != ReferralBoardVisibility.Shown)
        {
            RefreshVisibility();
            return false;
        }
        // A second click while a request is in flight is ignored. The button is also disabled
        // during that time.
        if (IsBusy) return false;
        // Both surrounding whitespace and trailing slashes are removed before the path is
        // appended.
        var server = ((ServerOverride ?? _serverBase)() ?? "").Trim().TrimEnd('/');
        if (server.Length == 0)
        {
            SetStatus(() => ReferralText.NoServer);
            return false;
        }
        var key = ResolveLicenseKey();
        if (key.Length == 0)
        {
            SetStatus(() => ReferralText.NoStoredKey);
            return false;
        }
        IsBusy = true;
        _viewBtn.IsEnabled = false;
        SetStatus(() => ReferralText.Loading);
        try
        {
            // The key travels only in the JSON body as license_key, never in the URL.
            string bodyJson = JsonSerializer.Serialize(new { license_key = key });
            Interlocked.Increment(ref _requestAttempts);
            using var resp = await Client.PostAsync(
                server + SummaryPath,
                new StringContent(bodyJson, Encoding.UTF8, "application/json"));
            var raw = await resp.Content.ReadAsStringAsync();
            // If sealing happened while the request ran, the response is dropped unread and the
            // panel re-evaluates, which hides it and clears the summary.
            if (NetGuard.Sealed) { RefreshVisibility(); return false; }
            JsonDocument? doc = null;
            try { doc = JsonDocument.Parse(raw); }
            catch (JsonException) { doc = null; }
            using (doc)
            {
                if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    // Status code and success flag are copied into locals so the stored factory
                    // does not hold on to the disposed response.
                    var code = (int)resp.StatusCode; var ok = resp.IsSuccessStatusCode;
                    // A 2xx reply that is not a JSON object is reported as a bad response. A
                    // failing status is reported by its code, for example 502.
                    SetStatus(() => ReferralText.LoadFailed(ok
                        ? ReferralText.BadResponse : ReferralText.HttpStatus(code)));
                    return false;
                }
                var d = doc.RootElement;
                // Only a literal JSON true counts. A string "true" or a missing field is a
                // failure.
                var okFlag = d.TryGetProperty("ok", out var ov) &&
                             ov.ValueKind == JsonValueKind.True;
                // A 200 reply with {"ok":false} and no error field is reported as HTTP 200. A
                // non-empty error string is localized instead.
                if (!resp.IsSuccessStatusCode || !okFlag)
                {
                    var err = Str(d, "error"); var code = (int)resp.StatusCode;
                    SetStatus(() => ReferralText.LoadFailed(err.Length > 0
                        ? CoreLicenseText.Localize(err) : ReferralText.HttpStatus(code)));
                    return false;
                }
                // Parsing happens inside the using block because the root element is only valid
                // until the document is disposed. An exception thrown by Parse is reported by the
                // catch below as a connection failure.
                Summary = ReferralSummary.Parse(d);
            }
            SetStatus(() => ReferralText.Loaded);
            Rerender();
            return true;
        }
        catch (Exception ex)
        {
            // Covers network errors, timeouts from the 15-second client and any other exception in
            // the request path.
            var detail = OsErrorText.Describe(ex);
            SetStatus(() => ReferralText.ConnectFailed(detail));
            return false;
        }
        finally
        {
            // Runs on every exit path after the busy flag was set, so the button is always
            // re-enabled.
            IsBusy = false;
            _viewBtn.IsEnabled = true;
        }
    }

    // ---------------------------------------------------------------
    // 引薦訊息模板
    // ---------------------------------------------------------------

    /// <summary>Core 工具登錄表工具數（一次讀取快取；失敗為 null）。
    /// 訊息模板內「N 個工具」取 Core 登錄表長度。</summary>
    private static int? _toolCount;          // null＝未讀或讀取失敗
    /// <summary>
    /// Set on the first call whether or not the read succeeds. A failed or empty read is never
    /// retried for the rest of the process.
    /// </summary>
    private static bool _toolCountRead;
    /// <summary>
    /// Licence number seen at the last RefreshVisibility, used to detect re-activation or
    /// revocation.
    /// </summary>
    private string? _shownLicenseNo;
    internal static int? CoreToolCount()
    {
        if (_toolCountRead) return _toolCount;
        _toolCountRead = true;
        try
        {
            // A missing "tools" property, a non-array value or an empty array leaves the count
            // null, so the template gets no number.
            using var doc = JsonDocument.Parse(Native.ToolList());
            if (doc.RootElement.TryGetProperty("tools", out var arr) &&
                arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() > 0)
                _toolCount = arr.GetArrayLength();
        }
        catch (Exception) { _toolCount = null; }
        return _toolCount;
    }

    /// <summary>片段附加純函式：去掉既有 <c>#</c> 片段後附上指定片段。</summary>
    internal static string WithFragment(string url, string fragment)
    {
        var hash = url.IndexOf('#');
        var baseUrl = hash >= 0 ? url.Substring(0, hash) : url;
        return baseUrl + "#" + fragment;
    }

    /// <summary>組出可分享的引薦訊息；資料不足或折扣率不在 (0, 1) 時回 null。</summary>
    internal string? BuildMessageTemplate()
    {
        var s = Summary;
        // The discount must lie strictly between 0 and 1. For example 0.1 passes, while 0 or 1.0
        // returns null, which also disables the copy-message button.
        if (s == null || !s.ProgramEnabled || s.Code == null ||
            s.ShareUrl == null || s.RefereeRateOff == null || s.RefereeRateOff <= 0 ||
            s.RefereeRateOff >= 1)
            return null;
        // The template gets the share URL twice, once with the "studio" fragment and once as
        // given, along with the code and two renderings of the same discount rate.
        return ReferralText.MessageTemplate(
            CoreToolCount(),
            WithFragment(s.ShareUrl, "studio"),
            s.ShareUrl, s.Code,
            ReferralText.Percent(s.RefereeRateOff.Value)!,
            ReferralText.ZhDiscountFactor(s.RefereeRateOff.Value));
    }

    private void CopyText(string text, Func<string> okMessage)
    {
        try
        {
            // The test sink replaces the system clipboard entirely, so tests never touch it.
            if (ClipboardSink != null) ClipboardSink(text);
            else Clipboard.SetText(text);
            LastCopiedText = text;
            // The success message is stored as a factory, so it is re-rendered in the current
            // language like every other status.
            SetStatus(okMessage);
        }
        catch (Exception ex)
        {
            var detail = OsErrorText.Describe(ex);
            SetStatus(() => ReferralText.CopyFailed(detail));
        }
    }

    internal void CopyCode()
    {
        // The code can be copied only while the programme is enabled, matching the case where
        // Rerender shows the copy button.
        if (Summary?.Code is not { } code || !Summary.ProgramEnabled) return;
        CopyText(code, () => ReferralText.CopiedCode(code));
    }

    internal void CopyMessage()
    {
        // Does nothing when the template cannot be built, so a missing rate or URL never puts
        // partial text on the clipboard.
        if (BuildMessageTemplate() is not { } text) return;
        CopyText(text, () => ReferralText.CopiedMessage);
    }

    // ---------------------------------------------------------------
    // 顯示
    // ---------------------------------------------------------------
    private static TextBlock Muted(string text, double size = 11.5, Thickness? margin = null)
    {
        // Default bottom spacing of 6 applies when no margin is given. Callers pass their own to
        // tighten or widen it.
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap,
            Margin = margin ?? new Thickness(0, 0, 0, 6) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        return t;
    }

    private static Button SmallBtn(string text, RoutedEventHandler h,
        string? tip = null, bool primary = false)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 4),
            ToolTip = tip };
        // The primary style is applied only when the application resource exists. Otherwise the
        // default button look stays.
        if (primary && Application.Current?.TryFindResource("PrimaryButton") is Style st) { b.Style = st; }
        b.Click += h;
        return b;
    }

    /// <summary>唯讀可複製輸入框（碼／連結）；滑鼠拖選後 Ctrl+C 或右鍵選單複製。</summary>
    private static TextBox ReadOnlyBox(string text, double size, bool bold)
    {
        // A read-only, borderless TextBox is used instead of a TextBlock so the user can select
        // the code or link and copy it.
        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(2, 1, 2, 1),
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            FontFamily = new FontFamily("Consolas, Microsoft JhengHei UI"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        box.SetResourceReference(Control.ForegroundProperty, "Ink");
        return box;
    }

    /// <summary>
    /// The sub-line is added only when it is non-empty, so tiles without a note keep a uniform
    /// height.
    /// </summary>
    private static Border Tile(string label, string value, string? sub)
    {
        var sp = new StackPanel();
        sp.Children.Add(Muted(label, margin: new Thickness(0, 0, 0, 2)));
        var v = new TextBlock { Text = value, FontSize = 17, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap };
        v.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
        sp.Children.Add(v);
        if (!string.IsNullOrEmpty(sub)) sp.Children.Add(Muted(sub, 11, new Thickness(0, 1, 0, 0)));
        var tile = new Border { CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 6, 6), Child = sp };
        tile.SetResourceReference(Border.BackgroundProperty, "Surface");
        tile.SetResourceReference(Border.BorderBrushProperty, "Line");
        return tile;
    }

    /// <summary>
    /// Header cells use the muted colour and a smaller semibold font. The right flag aligns both
    /// the element and its text, as used for amounts.
    /// </summary>
    private static void Cell(Grid g, int row, int col, string text, bool header,
        bool right = false)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = header ? 11.5 : 12,
            FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 12, 2),
            HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, header ? "Muted" : "Ink");
        // The row and column are attached before the cell is added, so the grid places it
        // correctly.
        Grid.SetRow(t, row); Grid.SetColumn(t, col);
        g.Children.Add(t);
    }

    /// <summary>
    /// Also called by RefreshVisibility and after each successful load. It is expected to run again
    /// after a language change, because every text is re-read from ReferralText.
    /// </summary>
    internal void Rerender()
    {
        _title.Text = ReferralText.BannerTitle;
        _note.Text = ReferralText.BannerNote;
        _note.Visibility = Visibility.Visible;
        _viewBtn.Content = Summary == null ? ReferralText.ViewButton : ReferralText.RefreshButton;
        _viewBtn.ToolTip = ReferralText.ViewButtonTip;
        // Replays the saved status factory, so the current status is re-rendered in the new
        // language.
        _status.Text = _statusFactory?.Invoke() ?? "";
        _status.Visibility = _status.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        _board.Children.Clear();
        // Button and block references are reset before rebuilding, so with no summary they stay
        // null rather than pointing at removed controls.
        CopyCodeButton = null;
        CopyMessageButton = null;
        EthicsBlock = null;
        if (Summary is not { } s) { _board.Visibility = Visibility.Collapsed; return; }
        _board.Visibility = Visibility.Visible;
        // Once a summary exists, the introductory note is hidden and the board content takes its
        // place.
        _note.Visibility = Visibility.Collapsed;   // 有摘要時改以板內內容呈現
        var divider = new Border { Height = 1, Margin = new Thickness(0, 6, 0, 8) };
        divider.SetResourceReference(Border.BackgroundProperty, "Line");
        _board.Children.Add(divider);

        // -- 狀態列（停用／未符資格條） --
        if (s.Code == null || !s.ProgramEnabled)
        {
            // Shown when there is no code or the programme is off. With the programme off the text
            // says disabled. With it on but no code, the text says not eligible.
            var badge = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 0, 8) };
            badge.SetResourceReference(Border.BackgroundProperty, "WarningSoft");
            badge.SetResourceReference(Border.BorderBrushProperty, "Warning");
            var bt = new TextBlock { Text = s.ProgramEnabled ? ReferralText.NotEligible : ReferralText.ProgramDisabled,
                FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            bt.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
            badge.Child = bt;
            _board.Children.Add(badge);
        }

        // -- 分享碼與分享連結 --
        if (s.Code != null)
        {
            var codeGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            codeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            codeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var codeLbl = Muted(ReferralText.CodeLabel, 12, new Thickness(0, 4, 12, 2));
                codeLbl.VerticalAlignment = VerticalAlignment.Center;
                codeGrid.Children.Add(codeLbl);
            // 拖選後 Ctrl+C／右鍵複製
            var codeBox = ReadOnlyBox(s.Code, 16, bold: true);
                Grid.SetColumn(codeBox, 1); codeGrid.Children.Add(codeBox);
            var urlLbl = Muted(ReferralText.LinkLabel, 12, new Thickness(0, 4, 12, 2));
                urlLbl.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(urlLbl, 1); codeGrid.Children.Add(urlLbl);
            // A code without a share URL still shows the link row, with a dash.
            var urlBox = ReadOnlyBox(s.ShareUrl ?? "—", 12, bold: false);
                Grid.SetRow(urlBox, 1); Grid.SetColumn(urlBox, 1);
                codeGrid.Children.Add(urlBox);
            _board.Children.Add(codeGrid);
        }

        var btnRow = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
        if (s.Code != null && s.ProgramEnabled)
        {
            CopyCodeButton = SmallBtn(ReferralText.CopyCode, (_, _) => CopyCode());
            btnRow.Children.Add(CopyCodeButton);
            CopyMessageButton = SmallBtn(ReferralText.CopyMessage,
                (_, _) => CopyMessage(), ReferralText.CopyMessageTip, primary: true);
            // The message button exists whenever the code button does, but is disabled when the
            // template would be null, for example when the discount rate is 0.
            CopyMessageButton.IsEnabled = BuildMessageTemplate() != null;
            btnRow.Children.Add(CopyMessageButton);
        }
        // The row is added only when it has buttons, so no empty gap appears when copying is
        // unavailable.
        if (btnRow.Children.Count > 0) _board.Children.Add(btnRow);

        // -- 分享規則 --
        if (s.Code != null && s.ProgramEnabled &&
            s.RefereeRateOff is { } off && s.ReferrerCreditRate is { } cr &&
            s.LockDays is { } lockDays && s.MaxRedeemRatio is { } mr &&
            s.CreditExpiryMonths is { } exp)
        {
            // The rules line appears only when all five rule values are present. Any missing value
            // drops the whole line instead of showing a partial rule.
            _board.Children.Add(Muted(ReferralText.Rules(
                ReferralText.Percent(off)!, ReferralText.Percent(cr)!,
                lockDays, ReferralText.Percent(mr)!, exp),
                11.5, margin: new Thickness(0, 2, 0, 8)));
        }

        // -- KPI 與記錄：有分享碼或已有額度／記錄時顯示 --
        bool hasEvidence = s.PendingCredit != 0 || s.AvailableCredit != 0 ||
            s.ReservedCredit != 0 || s.RedeemedTotal != 0 || s.Records.Count > 0;
        // Without a code, KPIs and records are still shown if any credit is non-zero or records
        // exist, so earned credit stays visible after eligibility is lost.
        if (s.Code != null || hasEvidence)
        {
            // The negative right margin offsets each tile's right margin of 6, so the four columns
            // line up flush with the content edge.
            var kpi = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, -6, 0) };
            kpi.Children.Add(Tile(ReferralText.KpiQuoted,
                s.QuotedCount.ToString(CultureInfo.InvariantCulture), null));
            kpi.Children.Add(Tile(ReferralText.KpiConfirmed,
                s.ConfirmedSeats.ToString(CultureInfo.InvariantCulture), null));
            kpi.Children.Add(Tile(ReferralText.KpiPending,
                ReferralText.Money(s.Currency, s.PendingCredit),
                s.PendingSeats > 0 ? ReferralText.PendingSeatsNote(s.PendingSeats) : null));
            kpi.Children.Add(Tile(ReferralText.KpiAvailable,
                ReferralText.Money(s.Currency, s.AvailableCredit), null));
            _board.Children.Add(kpi);
            // Reserved and redeemed amounts appear only when at least one is non-zero.
            if (s.ReservedCredit != 0 || s.RedeemedTotal != 0)
                _board.Children.Add(Muted(ReferralText.Extra(
                    ReferralText.Money(s.Currency, s.ReservedCredit),
                    ReferralText.Money(s.Currency, s.RedeemedTotal)),
                    11.5, new Thickness(0, 0, 0, 6)));

            var recTitle = new TextBlock { Text = ReferralText.RecordsTitle,
                FontSize = 12.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2),
                TextWrapping = TextWrapping.Wrap };
            recTitle.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            _board.Children.Add(recTitle);
            if (s.Records.Count == 0)
            {
                _board.Children.Add(Muted(ReferralText.NoRecords));
            }
            else
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // One row more than the record count: row 0 holds the headers and record i goes in
                // row i + 1.
                for (int i = 0; i <= s.Records.Count; i++)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Cell(grid, 0, 0, ReferralText.ColMonth, header: true);
                Cell(grid, 0, 1, ReferralText.ColPlan, header: true);
                Cell(grid, 0, 2, ReferralText.ColSeats, header: true);
                Cell(grid, 0, 3, ReferralText.ColStatus, header: true);
                Cell(grid, 0, 4, ReferralText.ColAmount, header: true, right: true);
                for (int i = 0; i < s.Records.Count; i++)
                {
                    var r = s.Records[i];
                    // The unlock date is appended only for the pending_lock status and only when a
                    // date was supplied.
                    var status = ReferralText.Status(r.Status) +
                        (r.Status == "pending_lock" && r.UnlockDate.Length > 0
                            ? ReferralText.UnlockOn(r.UnlockDate) : "");
                    // An empty month shows as a dash so the row keeps its height and alignment.
                    Cell(grid, i + 1, 0, r.Month.Length > 0 ? r.Month : "—", header: false);
                    Cell(grid, i + 1, 1, ReferralText.Plan(r.Plan), header: false);
                    Cell(grid, i + 1, 2, ReferralText.Seats(r.Seats), header: false);
                    Cell(grid, i + 1, 3, status, header: false);
                    Cell(grid, i + 1, 4, ReferralText.Money(s.Currency, r.Amount), header: false, right: true);
                }
                _board.Children.Add(grid);
            }
        }

        // -- 事實說明 --
        var ethicsBg = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 2, 0, 2) };
        // The ethics text is added on every render that has a summary, whatever the programme or
        // eligibility state.
        ethicsBg.SetResourceReference(Border.BackgroundProperty, "SuccessSoft");
        ethicsBg.SetResourceReference(Border.BorderBrushProperty, "Success");
        EthicsBlock = new TextBlock { Text = ReferralText.Ethics, FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap, LineHeight = 17 };
        EthicsBlock.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        ethicsBg.Child = EthicsBlock;
        _board.Children.Add(ethicsBg);
    }

    /// <summary>
    /// The Boolean result is discarded here. Any outcome is shown through the status line and the
    /// rebuilt board.
    /// </summary>
    private async void OnViewClick(object sender, RoutedEventArgs e) => await LoadAsync();
}
