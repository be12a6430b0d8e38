/*
 * Builds, entirely in code, a WPF window that shows a pending crash summary after its disk and
 * network paths have been scrubbed, and lets the user either send it once or delete it. The
 * constructor reads the draft from PrivacyTelemetryManager, scrubs it, shows it read-only and
 * decides whether sending is allowed. The two button handlers pass deletion or the single upload
 * to the manager and record the outcome in flags. The flags, preview text and status message can
 * be read without showing the window, and each handler closes the window only after it has loaded.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 下次啟動時的崩潰日誌匿名回報確認對話框。
/// 僅在使用者明確點選「一鍵回報錯誤碼」後，才會單次送出已洗白的純文字錯誤碼摘要；
/// 絕不在背景自動循環重試。
/// </summary>
internal sealed class CrashReportConsentDialog : Window
{
    private readonly TextBox _previewBox;
    private readonly TextBlock _statusText;
    private readonly PrivacyTelemetryManager _manager;
    private readonly string _serverBaseUrl;
    /// <summary>
    /// Passed unchanged to the manager's send call; null leaves the choice of HTTP handler to the
    /// manager.
    /// </summary>
    private readonly HttpMessageHandler? _customTestHandler;
    /// <summary>
    /// Set for the length of one send attempt, so a second click while the first request is still
    /// pending returns at once instead of starting another upload.
    /// </summary>
    private bool _busy;

    internal Button SendReportButton { get; }
    internal Button DoNotSendButton { get; }
    /// <summary>檢視視窗開啟時，本機已洗白好的純文字完全明文內容。</summary>
    internal string ScrubbedPreviewText => _previewBox.Text;
    /// <summary>使用者是否點選「不傳送」（並剛完成物理刪除）。</summary>
    internal bool UserDeclinedAndDeleted { get; private set; }
    /// <summary>使用者是否完成了一次成功的匿名送出。</summary>
    internal bool UserApprovedSent { get; private set; }
    /// <summary>對話框的狀態訊息（供 UX 斷言）。</summary>
    internal string StatusMessage => _statusText.Text;

    public CrashReportConsentDialog(
        PrivacyTelemetryManager? manager = null,
        string? serverBaseUrl = null,
        HttpMessageHandler? customTestHandler = null)
    {
        // A null manager falls back to the shared instance, so only callers that pass their own
        // manager get an isolated draft store.
        _manager = manager ?? PrivacyTelemetryManager.Shared;
        // A null, empty or whitespace-only URL is replaced by the built-in default base address.
        _serverBaseUrl = string.IsNullOrWhiteSpace(serverBaseUrl)
            ? "https://reports.example"
            : serverBaseUrl;
        _customTestHandler = customTestHandler;

        Title = UiI18n.Pick(
            "程式異常中斷錯誤碼回報確認（本機路徑已全數洗白）",
            "Crash error-code report confirmation (local paths fully scrubbed)",
            "異常終了エラーコード送信の確認（ローカルパスはすべて除去済み）");
        Width = 620;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // SetResourceReference binds to the theme keys dynamically, so a theme change after the
        // window opens still recolors it.
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Ink");

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

        var title = new TextBlock
        {
            Text = UiI18n.Pick(
                "偵測到上次執行時發生未預期中斷 — 是否願意匿名回報錯誤碼？",
                "An unexpected shutdown was detected last time — would you like to report the error code anonymously?",
                "前回の実行中に予期しない終了を検出しました。エラーコードを匿名で送信しますか？"),
            FontSize = 15.5,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        panel.Children.Add(title);

        var privacyBox = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 10),
        };
        privacyBox.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
        privacyBox.SetResourceReference(Border.BorderBrushProperty, "Line");
        var privacyText = new TextBlock
        {
            Text = UiI18n.Pick(
                "隱私保證：本機攔截器已自動將呼叫堆疊中所有磁碟與網路路徑徹底洗白替換為「〈已遮蔽本機路徑〉」，絕不含任何專案檔案名稱、業主資訊或工程座標。下方即為待傳送之完整明文內容；若點選「不傳送」，系統將立即物理刪除本機暫存檔且絕不於背景重試。",
                "Privacy guarantee: the local interceptor has replaced every disk and network path in the call stack with “〈已遮蔽本機路徑〉”, " +
                "so no project file names, client information or project coordinates are included. The box below shows the complete plain text to be sent; " +
                "if you click “Don't send”, the local temporary file is deleted immediately and never retried in the background.",
                "プライバシー保証：ローカルの取得処理により、呼び出しスタック内のディスク・ネットワークパスはすべて" +
                "「〈已遮蔽本機路徑〉」に置き換え済みで、プロジェクトのファイル名、発注者情報、工事座標は一切含みません。" +
                "下の欄が送信予定の全文（平文）です。「送信しない」をクリックすると、ローカルの一時ファイルを直ちに削除し、バックグラウンドでの再送も行いません。"),
            FontSize = 12.0,
            LineHeight = 18,
            TextWrapping = TextWrapping.Wrap,
        };
        privacyText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        privacyBox.Child = privacyText;
        panel.Children.Add(privacyBox);

        var previewLabel = new TextBlock
        {
            Text = UiI18n.Pick(
                "本機已洗白之待傳送錯誤碼摘要預覽（唯讀純文字，無任何隱藏附件）：",
                "Preview of the scrubbed error-code summary to be sent (read-only plain text, no hidden attachments):",
                "送信予定のエラーコード概要（パス除去済み）のプレビュー（読取専用の平文、隠し添付なし）："),
            FontSize = 12.0,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
        };
        panel.Children.Add(previewLabel);

        // The raw draft is scrubbed before it reaches any control, so the box shows only the
        // scrubbed text and never the raw draft.
        var rawDraft = _manager.ReadPendingCrashDraft();
        var preview = PrivacyTelemetryManager.ScrubCrashStackPaths(rawDraft);
        _previewBox = new TextBox
        {
            Text = preview,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 180,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas, Microsoft JhengHei UI"),
            FontSize = 11.5,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 10),
        };
        _previewBox.SetResourceReference(Control.BackgroundProperty, "SurfaceAlt");
        _previewBox.SetResourceReference(Control.ForegroundProperty, "Ink");
        panel.Children.Add(_previewBox);

        _statusText = new TextBlock
        {
            FontSize = 12.0,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        _statusText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        // In sealed mode the status line explains why sending is unavailable before the user
        // clicks anything, and the send button is disabled further down.
        if (NetGuard.Sealed)
        {
            _statusText.Text = UiI18n.Pick(
                NetGuard.Message + " — 目前處於零外連封閉模式，已停用線上回報，請點選「不傳送」清除本機暫存檔。",
                NetGuard.Message + " — zero-egress sealed mode is on, so online reporting is disabled; click “Don't send” to clear the local temporary file.",
                NetGuard.Message + " — 外部通信ゼロの閉域モードのためオンライン送信は無効です。「送信しない」をクリックしてローカルの一時ファイルを削除してください。");
        }
        panel.Children.Add(_statusText);

        // 底部按鈕列
        var buttonRow = new DockPanel { LastChildFill = false };

        // IsCancel makes Escape and the window's cancel action run this same delete path.
        DoNotSendButton = new Button
        {
            Content = UiI18n.Pick("不傳送", "Don't send", "送信しない"),
            IsCancel = true,
            MinWidth = 116,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = UiI18n.Pick(
                "立即物理刪除本機崩潰摘要暫存檔，絕不在背景重試上傳",
                "Deletes the local crash summary file immediately; it is never uploaded in the background",
                "ローカルのクラッシュ概要ファイルを直ちに削除します。バックグラウンドでの送信は一切行いません"),
        };
        DoNotSendButton.Click += (_, _) => ExecuteDoNotSendAndDelete();
        // With LastChildFill false and both buttons docked right, the first one added sits at the
        // far right, so "Don't send" ends up rightmost and the send button to its left.
        DockPanel.SetDock(DoNotSendButton, Dock.Right);
        buttonRow.Children.Add(DoNotSendButton);

        SendReportButton = new Button
        {
            Content = UiI18n.Pick("一鍵回報錯誤碼", "Report error code", "エラーコードを送信"),
            MinWidth = 148,
            Padding = new Thickness(16, 6, 16, 6),
        };
        // Sending is allowed only when sealed mode is off and the scrubbed preview has visible
        // text. For example, an empty draft scrubs to empty text and leaves the button disabled.
        SendReportButton.IsEnabled = !NetGuard.Sealed && !string.IsNullOrWhiteSpace(preview);
        SendReportButton.ToolTip = UiI18n.Pick(
            "單次傳送上方已洗白之純文字錯誤碼摘要，協助研發團隊修復穩定度問題",
            "Sends the scrubbed plain-text error summary above once to help the development team fix stability issues",
            "上記のパス除去済みテキスト概要を 1 回だけ送信し、安定性の改善に役立てます");
        // Application.Current can be null, for example when the dialog is built outside a running
        // app, and then the button keeps its default style.
        if (Application.Current?.TryFindResource("PrimaryButton") is Style primaryStyle)
        {
            SendReportButton.Style = primaryStyle;
        }
        // An async lambda as an event handler means any exception escaping the awaited method is
        // raised on the dispatcher, not returned to a caller.
        SendReportButton.Click += async (_, _) => await ExecuteSendApprovedOnceAsync();
        DockPanel.SetDock(SendReportButton, Dock.Right);
        buttonRow.Children.Add(SendReportButton);

        panel.Children.Add(buttonRow);
        Content = panel;
    }

    /// <summary>物理刪除本機暫存檔，關閉對話框（不發送網路請求）。</summary>
    internal bool ExecuteDoNotSendAndDelete()
    {
        // The flag mirrors the manager's result, so it stays false if there was nothing to delete
        // or deletion failed, even though the status text below is still updated.
        var deleted = _manager.DiscardPendingCrashDraft();
        UserDeclinedAndDeleted = deleted;
        _statusText.Text = UiI18n.Pick(
            "已依您的選擇物理刪除本機暫存檔，未傳送任何資料。",
            "As you chose, the local temporary file has been deleted; no data was sent.",
            "ご選択に従いローカルの一時ファイルを削除しました。データは送信していません。");
        // Closing is skipped when the window was never loaded, so tests can call this method
        // directly and still read the flags and status afterwards.
        if (IsLoaded)
        {
            // Setting DialogResult throws when the window was not opened with ShowDialog, so that
            // error is swallowed and Close still runs.
            try { DialogResult = false; } catch { }
            Close();
        }
        return deleted;
    }

    /// <summary>
    /// 單次送出已洗白正文至匿名回報端點（單次提交；絕不背景自動循環）。
    /// </summary>
    internal async Task<bool> ExecuteSendApprovedOnceAsync()
    {
        // Returns false right away on reentry without changing the status or the flags.
        if (_busy)
        {
            return false;
        }
        _busy = true;
        // The button is never re-enabled here, so after one attempt, successful or not, this
        // dialog cannot start a second upload.
        SendReportButton.IsEnabled = false;
        try
        {
            // The manager performs the upload and returns three values: whether it succeeded,
            // whether the draft was found already declined and deleted, and a message that is
            // always shown.
            var (ok, declinedDeleted, message) = await _manager.SendApprovedCrashDraftOnceAsync(
                _serverBaseUrl, _customTestHandler);
            _statusText.Text = message;
            // A send counts as approved only when it succeeded and the draft was not already
            // deleted. For example, (true, true, message) still leaves the flag false and keeps
            // the window open.
            UserApprovedSent = ok && !declinedDeleted;
            if (IsLoaded && UserApprovedSent)
            {
                try { DialogResult = true; } catch { }
                Close();
            }
            return UserApprovedSent;
        }
        finally
        {
            // Cleared in finally so an exception from the send does not leave the guard stuck.
            // Only the guard is cleared, and the button remains disabled.
            _busy = false;
        }
    }
}
