/*
 * Translates the Chinese diagnostic messages returned by the core into English or Japanese,
 * depending on the current UI language. Localize first runs the text through OsErrorText.Localize
 * and returns it untouched for a Chinese UI or when it holds no CJK ideograph; otherwise it hands
 * the trimmed text to TryLocalize. TryLocalize tries the Exact dictionary on the whole message,
 * then each entry of Patterns in array order. Fill puts the captured groups into the chosen
 * template and sends every msg-prefixed group back through TryLocalize, so composite messages are
 * translated piece by piece up to a fixed depth. Text that nothing translates is passed to
 * CoreMessageMisses.Record and shown as it was.
 */
using System.Text.RegularExpressions;

namespace HydroStudio
{
    /// <summary>
    /// Rust 核心回傳的授權／更新／遙測診斷訊息之英日盤點翻譯表。
    /// 訊息可能巢狀，查表失敗者由 CoreMessageMisses 記錄。
    /// </summary>
    internal static class CoreLicenseText
    {
        /// <summary>
        /// Public entry point that returns either a full translation or the text produced by
        /// OsErrorText.Localize. It never returns a partial mix, because TryLocalize yields either
        /// a complete string or null. The early exits, the single call to TryLocalize and the miss
        /// recording all work on that one raw string, so every return value comes from it and not
        /// from the caller's argument.
        /// </summary>
        public static string Localize(string coreMessage)
        {
            // The ?? "" step turns a null argument into the empty string before
            // OsErrorText.Localize sees it. Whatever that call returns becomes raw, and all later
            // checks and returns use raw rather than coreMessage.
            string raw = OsErrorText.Localize(coreMessage ?? "");
            // Three cases return raw unchanged and are not recorded as misses. The first is empty
            // text. The second is a Chinese UI, which already reads the core's own wording. The
            // third is text with no character in U+4E00–U+9FFF, such as "HTTP 503" or an English
            // library error, where the tables have nothing to match. A Japanese or English UI with
            // text such as "授權金鑰無效" goes on to the lookup.
            if (raw.Length == 0 || UiI18n.IsZh || !HasHan(raw))
                return raw;
            // Lookup uses the trimmed text, so stray spaces or newlines around the core's message
            // do not defeat the ordinal dictionary keys or the ^…$ anchors of the patterns. Depth
            // 0 marks the outermost message; only Fill raises it.
            string t = TryLocalize(raw.Trim(), 0);
            // null is the only failure signal from TryLocalize. Any other string counts as a
            // complete translation, even one where a non-msg group such as detail still carries
            // Chinese text.
            if (t != null)
                return t;
            // Only real misses reach this point, that is, text that holds ideographs but for which
            // no Exact entry and no pattern produced a full translation. The untrimmed raw string
            // is recorded under the "license" tag, so the logged text is exactly what the user is
            // shown on the next line.
            CoreMessageMisses.Record("license", raw);
            // On a miss the user sees the original wording, not an empty string. For example,
            // "無法啟動應急寬限：某未知原因" matches a pattern, but its msg part has no translation. Fill
            // rejects it, no other pattern fits, and this untranslated line is returned.
            return raw;
        }

        /// <summary>
        /// Returns true as soon as one UTF-16 code unit falls in U+4E00–U+9FFF, the main CJK
        /// Unified Ideographs block. It returns false for the empty string. Fullwidth punctuation
        /// such as （ or ：, kana, and ideographs outside this block do not count: "（）：" gives false,
        /// while "授權" gives true. Both Localize and Fill rely on this test to decide whether text
        /// needs translating at all.
        /// </summary>
        private static bool HasHan(string s)
        {
            // The loop walks chars, not code points. Characters beyond the Basic Multilingual
            // Plane appear as surrogate halves in D800–DFFF, which lie outside the range, so rare
            // extension ideographs alone never make the test true.
            foreach (char c in s)
                if (c >= 0x4E00 && c <= 0x9FFF)
                    return true;
            // Reached only when no code unit was in range, which includes an empty string, where
            // the loop body never runs.
            return false;
        }

        /// <summary>
        /// Translates one whole message or one captured fragment and returns null when no complete
        /// translation exists. Exact takes priority over Patterns. Among the patterns, the first in
        /// array order whose regex matches and whose Fill succeeds wins; a match whose Fill fails
        /// does not end the search. Fill calls back into this method with depth + 1, so the two are
        /// mutually recursive, and the depth argument bounds that recursion.
        /// </summary>
        private static string TryLocalize(string msg, int depth)
        {
            // Depths 0 through 5 are processed, so a message can nest six levels of msg groups, as
            // in "輸入錯誤：輸入錯誤：…". At the seventh level this returns null; every enclosing Fill then
            // returns null in turn, and Localize records the whole message as a miss rather than
            // returning a partly translated one.
            if (depth > 5) return null;
            // Ordinal lookup of the whole string. "伺服器錯誤" hits directly and gives "Server error",
            // while "伺服器錯誤 HTTP 503" misses here and is left to the patterns. IsJa selects the
            // Japanese text; any other UI that reached this point gets the English text, because
            // Localize already returned early for Chinese.
            if (Exact.TryGetValue(msg, out var tr))
                return UiI18n.IsJa ? tr.Ja : tr.En;
            // Patterns are scanned in declaration order, so their position in the array decides
            // which template applies when two regexes could match the same text. The broad forms
            // such as 無法讀取 {path}：{detail} and 讀取 {path} 失敗 are placed at the end of the array.
            // Each Pat builds its Regex on first access, so a lookup that succeeds early never
            // builds the regexes further down the list.
            foreach (var p in Patterns)
            {
                // Each pattern in the table is anchored with ^ and $, so it must cover the whole
                // trimmed message; a match inside a longer message does not count. Singleline lets
                // . span newlines, so a multi-line error from a library still fits into a single
                // detail or msg group.
                var m = p.Re.Match(msg);
                // A successful regex match does not settle the result yet, because Fill can still
                // reject it when a msg fragment cannot be translated.
                if (m.Success)
                {
                    // The template is picked for the current UI language, and the regex is passed
                    // along so that Fill can list its group names. For example, "E42: 授權金鑰無效"
                    // matches the code-and-message pattern with code = E42 and msg = 授權金鑰無效. That
                    // fragment is found in Exact, so the English result is "E42: Invalid license
                    // key".
                    string filled = Fill(UiI18n.IsJa ? p.Ja : p.En, p.Re, m, depth);
                    // A null result means one of the msg groups could not be translated. The loop
                    // then moves on to later patterns instead of returning a string that is half
                    // Chinese.
                    if (filled != null)
                        return filled;
                }
            }
            // Neither table gave a full translation. At depth 0, Localize counts this as a miss;
            // at deeper levels, the calling Fill returns null as well, and its caller tries
            // further patterns.
            return null;
        }

        /// <summary>
        /// Builds the output by replacing each {name} placeholder in the template with the value of
        /// the capture group of the same name. Groups whose names begin with msg (msg, msg2) and
        /// contain an ideograph are first translated recursively. All other groups, such as detail,
        /// path, code or status, are copied as captured, even when they hold Chinese text. Returns
        /// null if any recursive translation fails.
        /// </summary>
        private static string Fill(string template, Regex re, Match m, int depth)
        {
            // The builder starts as a copy of the template, and StringBuilder.Replace replaces
            // every occurrence of its search text. A placeholder that appears twice in a template
            // is therefore filled at both places.
            var sb = new System.Text.StringBuilder(template);
            // GetGroupNames also returns "0" for the whole match and the names of any unnamed
            // numbered groups. Placeholders in the template with no matching group stay as literal
            // text, and groups with no placeholder are simply ignored. Example: for "伺服器錯誤 HTTP
            // 503", the names are "0" and "code", so the result is "Server error HTTP 503".
            foreach (string g in re.GetGroupNames())
            {
                // Numbered groups have names starting with a digit and are never used as
                // placeholders, so they are skipped. The Length check keeps g[0] from throwing on
                // an empty name.
                if (g.Length == 0 || char.IsDigit(g[0])) continue;
                // A named group that took no part in the match has an empty Value, so its
                // placeholder is replaced with nothing rather than left in the output.
                string v = m.Groups[g].Value;
                // Only msg-prefixed groups that contain at least one ideograph are translated
                // again; an ASCII-only msg such as "timeout" is inserted as it is. Ordinal
                // StartsWith keeps the prefix test independent of culture. In the sealed-mode
                // pattern, msg2 captures a channel name such as 線上時間見證簽章, which becomes "online
                // time-witness signature", while status is copied unchanged.
                if (g.StartsWith("msg", System.StringComparison.Ordinal) && HasHan(v))
                {
                    // The fragment is trimmed and looked up one level deeper, exactly like a whole
                    // message, first in Exact and then in Patterns. Example: for "授權檔 payload
                    // 錯誤：Base64URL 字串長度無效", msg becomes "Invalid Base64URL string length", so the
                    // English result is "License file payload error: Invalid Base64URL string
                    // length".
                    string inner = TryLocalize(v.Trim(), depth + 1);
                    // A single untranslatable fragment abandons the whole pattern, so the output
                    // never mixes translated and untranslated msg parts. TryLocalize then tries
                    // the remaining patterns.
                    if (inner == null) return null;
                    // The translated fragment replaces the captured value, and the next step puts
                    // it into the template.
                    v = inner;
                }
                // This is a plain text replacement, so $ signs and backslashes in v have no
                // special meaning here, unlike in Regex.Replace. Paths and library messages are
                // inserted exactly as captured.
                sb.Replace("{" + g + "}", v);
            }
            // Reached only when every msg group succeeded. The result can still contain Chinese
            // text coming from non-msg groups such as detail or path.
            return sb.ToString();
        }

        // ---------------- 整句對照（字面訊息）----------------
        private static readonly System.Collections.Generic.Dictionary<string, (string En, string Ja)> Exact =
            new System.Collections.Generic.Dictionary<string, (string, string)>(System.StringComparer.Ordinal)
            {
                // Exact maps a complete, trimmed core message to its (En, Ja) pair using an
                // ordinal comparer. A key must therefore match code unit for code unit, including
                // fullwidth brackets, colons and spaces. That is why "找不到 %APPDATA%" and "找不到
                // %APPDATA% 資料夾" need separate entries. With the indexer-style initializer, a
                // repeated key overwrites the earlier pair instead of throwing. This first entry
                // is also the literal text that the sealed-mode pattern requires as its msg group.
                // Short entries such as 事務所 are reached as fragments: "查驗碼缺「事務所」" becomes "The
                // verification code lacks “firm”".
                ["封閉模式已啟用：本程式不進行任何對外連線（請改用離線授權檔）"] =
                    ("Sealed mode is on: this program makes no outbound connections (use an offline license file instead)",
                     "閉域モードが有効です：本プログラムは外部への接続を一切行いません（オフラインライセンスファイルを使用してください）"),
                ["雲端租約啟用與續期"] = ("cloud lease activation & renewal", "クラウドリースの有効化・更新"),
                ["線上時間見證簽章"] = ("online time-witness signature", "オンライン時刻証明署名"),
                ["軟體更新清單與法規增量包"] = ("software update manifest & regulation delta packages", "ソフトウェア更新マニフェスト・法令差分パッケージ"),
                ["線上公開水文地質資料查詢"] = ("online public hydrology / geology data query", "公開水文・地質データのオンライン照会"),
                ["匿名技術穩定度診斷遙測"] = ("anonymous technical stability diagnostics", "匿名の技術安定性診断"),
                ["找不到 %APPDATA%"] = ("The %APPDATA% folder cannot be found", "%APPDATA% フォルダーが見つかりません"),
                ["找不到 %APPDATA% 資料夾"] = ("The %APPDATA% folder cannot be found", "%APPDATA% フォルダーが見つかりません"),
                ["伺服器拒絕"] = ("The server refused the request", "サーバーが要求を拒否しました"),
                ["伺服器未回傳租約"] = ("The server did not return a lease", "サーバーからリースが返されませんでした"),
                ["未設定授權伺服器"] = ("No license server is configured", "ライセンスサーバーが設定されていません"),
                ["本機尚未線上啟用"] = ("This computer has not been activated online yet", "本機はまだオンライン有効化されていません"),
                ["本機尚未線上啟用（無授權金鑰）"] = ("This computer has not been activated online yet (no license key)", "本機はまだオンライン有効化されていません（ライセンスキーなし）"),
                ["伺服器未回傳時間見證"] = ("The server did not return a time witness", "サーバーから時刻証明が返されませんでした"),
                ["伺服器回傳之時間見證與請求不符"] = ("The time witness returned by the server does not match the request", "サーバーが返した時刻証明が要求と一致しません"),
                ["找不到使用者設定目錄（%APPDATA%）"] = ("The user settings folder (%APPDATA%) cannot be found", "ユーザー設定フォルダー（%APPDATA%）が見つかりません"),
                ["產品不符"] = ("Product mismatch", "製品が一致しません"),
                ["請求格式錯誤"] = ("Invalid request format", "要求の形式が正しくありません"),
                ["裝置公鑰格式錯誤"] = ("Invalid device public key format", "デバイス公開鍵の形式が正しくありません"),
                ["授權金鑰無效"] = ("Invalid license key", "ライセンスキーが無効です"),
                ["授權已停用（請洽 DalleRen）"] = ("The license has been deactivated (please contact DalleRen)", "ライセンスは停止されています（DalleRen にお問い合わせください）"),
                ["單調世代序號格式錯誤"] = ("Invalid monotonic generation counter format", "単調世代番号の形式が正しくありません"),
                ["本機無有效租約，無法簽發時間見證"] = ("This computer has no valid lease, so a time witness cannot be issued", "本機に有効なリースがないため、時刻証明を発行できません"),
                ["雜湊格式錯誤（須為 SHA-256 之小寫 16 進位）"] = ("Invalid hash format (must be a lowercase hexadecimal SHA-256)", "ハッシュの形式が正しくありません（小文字 16 進数の SHA-256 が必要です）"),
                ["用途不符"] = ("Purpose mismatch", "用途が一致しません"),
                ["請求過於頻繁，請稍後再試"] = ("Too many requests; please try again later", "要求が多すぎます。しばらくしてから再試行してください"),
                ["更新清單查詢過於頻繁，請稍後再試"] = ("Too many update manifest requests; please try again later", "更新マニフェストの照会が多すぎます。しばらくしてから再試行してください"),
                ["方法不允許"] = ("Method not allowed", "許可されていないメソッドです"),
                ["更新清單載入失敗"] = ("Failed to load the update manifest", "更新マニフェストを読み込めません"),
                ["目前未配置參考資料增量包"] = ("No reference data delta package is currently configured", "現在、参照データ差分パッケージは配置されていません"),
                ["加密參考資料增量包讀取失敗"] = ("Failed to read the encrypted reference data delta package", "暗号化参照データ差分パッケージを読み取れません"),
                ["不存在"] = ("Not found", "存在しません"),
                ["JSON 格式錯誤"] = ("Invalid JSON format", "JSON の形式が正しくありません"),
                ["伺服器錯誤"] = ("Server error", "サーバーエラー"),
                ["單機與未開啟企業虛擬桌面模式之授權，同一時間僅准啟用 1 臺虛擬化或容器實例；若貴所採用企業虛擬桌面（VDI）架構，請採購事務所團隊共享版並洽後臺開啟虛擬桌面友善放行旗標（vdi_friendly_allow）"] =
                    ("Single-user licenses and licenses without enterprise virtual desktop mode allow only 1 virtualized or container instance at a time; if your firm uses an enterprise virtual desktop (VDI) architecture, purchase the firm team edition and ask us to enable the VDI-friendly flag (vdi_friendly_allow)",
                     "単体ライセンスおよび企業向け仮想デスクトップモード未設定のライセンスでは、同時に有効化できる仮想化・コンテナーのインスタンスは 1 台のみです。企業向け仮想デスクトップ（VDI）構成をご利用の場合は、事務所チーム共有版をご購入のうえ、VDI 許可フラグ（vdi_friendly_allow）の有効化をご依頼ください"),
                ["請提供授權金鑰（license_key），或授權編號＋註冊信箱＋驗證碼（license_no, email, code）"] =
                    ("Provide the license key (license_key), or the license number + registered e-mail + verification code (license_no, email, code)",
                     "ライセンスキー（license_key）、またはライセンス番号＋登録メールアドレス＋認証コード（license_no, email, code）を指定してください"),
                ["驗證碼無效或已逾時，請重新索取驗證碼"] =
                    ("The verification code is invalid or has expired; please request a new one", "認証コードが無効か期限切れです。認証コードを再取得してください"),
                ["驗證碼錯誤"] = ("Incorrect verification code", "認証コードが正しくありません"),
                ["找不到符合該授權編號與帳務／技術信箱之帳號"] =
                    ("No account matches that license number and billing / technical e-mail", "このライセンス番号と請求先・技術担当メールアドレスに一致するアカウントが見つかりません"),
                ["請填寫正確之授權編號與帳務／技術註冊電子郵件"] =
                    ("Enter a valid license number and the registered billing / technical e-mail address", "正しいライセンス番号と、登録済みの請求先・技術担当メールアドレスを入力してください"),
                ["不支援之驗證碼用途（purpose 僅限 release、renewal、pending、email_change）"] =
                    ("Unsupported verification code purpose (purpose must be release, renewal, pending or email_change)", "未対応の認証コード用途です（purpose は release、renewal、pending、email_change のみ）"),
                ["伺服器未啟用電子郵件驗證服務，請改以授權金鑰（license_key）證明授權所有權"] =
                    ("The server has no e-mail verification service; prove license ownership with the license key (license_key) instead", "サーバーでメール認証サービスが有効になっていません。代わりにライセンスキー（license_key）でライセンスの所有を証明してください"),
                ["查無此授權編號與信箱之組合，請確認輸入資料或改用授權金鑰驗證"] =
                    ("No such combination of license number and e-mail; check your entries or verify with the license key instead", "このライセンス番号とメールアドレスの組み合わせは見つかりません。入力内容を確認するか、ライセンスキーで認証してください"),
                ["伺服器未啟用電子郵件驗證服務，請直接於桌面端以授權金鑰執行自助釋放"] =
                    ("The server has no e-mail verification service; perform the self-service release with the license key in the desktop program instead", "サーバーでメール認証サービスが有効になっていません。デスクトップ版でライセンスキーを使ってセルフ解放を行ってください"),
                ["目前無佔用中之機器席次，無須消耗自助釋放額度"] =
                    ("No machine currently occupies a seat, so no self-service release is needed", "現在使用中の席はないため、セルフ解放の枠を消費する必要はありません"),
                ["無法驗證此授權之所有權：請提供授權金鑰（license_key），或授權編號＋註冊帳務／技術信箱＋驗證碼（license_no、email、code；索取驗證碼時帶 purpose: \"referral\"）。授權金鑰、憑證或驗證碼不符或已失效時，為保護授權持有人，系統不說明個別授權是否存在。"] =
                    ("Ownership of this license could not be verified: provide the license key (license_key), or the license number + registered billing / technical e-mail + verification code (license_no, email, code; request the code with purpose: \"referral\"). If the license key, renewal token or code does not match or has expired, the system does not say whether a particular license exists, to protect license holders.",
                     "このライセンスの所有を確認できませんでした：ライセンスキー（license_key）、またはライセンス番号＋登録済みの請求先・技術担当メールアドレス＋認証コード（license_no、email、code。認証コードの取得時は purpose: \"referral\" を指定）を指定してください。ライセンスキー・更新用トークン・認証コードが一致しないか期限切れの場合、ライセンス保有者を保護するため、個々のライセンスが存在するかどうかはお知らせしません。"),
                ["此操作須先完成人機驗證（Cloudflare Turnstile）。請於官網 dalleren.com 之表單重新操作；桌面版請改以授權金鑰辦理，或依畫面指示至官網「授權帳戶服務」辦理。"] =
                    ("This action requires human verification (Cloudflare Turnstile). Please try again from the form on dalleren.com. In the desktop program, use the license key, or follow the on-screen instructions to use License account services on the website.",
                     "この操作には人間による操作であることの確認（Cloudflare Turnstile）が必要です。dalleren.com のフォームからもう一度操作してください。デスクトップ版ではライセンスキーをご利用いただくか、画面の案内に従ってウェブサイトの「ライセンスアカウントサービス」で手続きしてください。"),
                ["人機驗證未通過或已逾時，本次請求未處理；請重新驗證後再送出。"] =
                    ("Human verification failed or has expired, so this request was not processed. Please verify again and resubmit.", "人間による操作であることの確認に失敗したか、有効期限が切れたため、今回のリクエストは処理されていません。もう一度確認してから送信してください。"),
                ["目前無法完成人機驗證（驗證服務暫時無法連線），本次請求未處理；請稍後再試。"] =
                    ("Human verification is temporarily unavailable, so this request was not processed. Please try again later.", "現在、人間による操作であることの確認を完了できないため（確認サービスに一時的に接続できません）、今回のリクエストは処理されていません。しばらくしてから再度お試しください。"),
                ["操作過於頻繁，請稍後再試"] = ("Too many requests; please try again later", "操作が多すぎます。しばらくしてから再試行してください"),
                ["來源不允許"] = ("Origin not allowed", "許可されていない送信元です"),
                ["Content-Type 須為 application/json"] = ("Content-Type must be application/json", "Content-Type は application/json である必要があります"),
                ["本文過大"] = ("Request body too large", "要求本文が大きすぎます"),
                ["機器碼格式錯誤（應為 XXXX-XXXX-XXXX-XXXX）"] =
                    ("Invalid machine code format (expected XXXX-XXXX-XXXX-XXXX)", "マシンコードの形式が正しくありません（XXXX-XXXX-XXXX-XXXX の形式）"),
                ["授權檔缺被授權人或授權編號"] = ("The license file lacks the licensee or license number", "ライセンスファイルにライセンシーまたはライセンス番号がありません"),
                ["授權檔到期日早於簽發日"] = ("The license file's expiry date is earlier than its issue date", "ライセンスファイルの有効期限が発行日より前です"),
                ["16 進位字串長度須為偶數"] = ("The hexadecimal string must have an even length", "16 進文字列の長さは偶数である必要があります"),
                ["Base64URL 字串長度無效"] = ("Invalid Base64URL string length", "Base64URL 文字列の長さが無効です"),
                ["Base64URL 尾端填充位元非正規"] = ("Non-canonical Base64URL trailing padding bits", "Base64URL の末尾パディングビットが正規形ではありません"),
                ["授權檔 signature 長度錯誤（應為 64 位元組）"] = ("Invalid license file signature length (64 bytes expected)", "ライセンスファイルの signature の長さが正しくありません（64 バイトが必要です）"),
                ["授權檔簽章不符（檔案遭修改或非本產品簽發）"] = ("The license file signature does not match (the file was modified or not issued for this product)", "ライセンスファイルの署名が一致しません（ファイルが改変されたか、本製品向けに発行されたものではありません）"),
                ["內建公鑰長度錯誤"] = ("Invalid built-in public key length", "内蔵公開鍵の長さが正しくありません"),
                ["本版本未設定授權公鑰（開發版）"] = ("No license public key is configured in this build (development build)", "このビルドにはライセンス公開鍵が設定されていません（開発版）"),
                ["授權檔未綁定裝置（舊格式或帳號金鑰），請以啟用請求碼重新簽發或線上啟用"] =
                    ("The license file is not bound to a device (old format or account key); have it reissued with an activation request code or activate online", "ライセンスファイルがデバイスに紐付けられていません（旧形式またはアカウントキー）。アクティベーション要求コードで再発行するか、オンラインで有効化してください"),
                ["授權檔綁定之裝置金鑰與本機不符（請於本機重新啟用）"] =
                    ("The device key bound to the license file does not match this computer (activate again on this computer)", "ライセンスファイルに紐付けられたデバイスキーが本機と一致しません（本機で再度有効化してください）"),
                ["授權檔未含資料金鑰"] = ("The license file contains no data key", "ライセンスファイルにデータキーが含まれていません"),
                ["授權檔之資料金鑰與本版本資料庫不符（請更新程式或重新啟用）"] =
                    ("The license file's data key does not match this version's database (update the program or activate again)", "ライセンスファイルのデータキーがこのバージョンのデータベースと一致しません（プログラムを更新するか再度有効化してください）"),
                ["目前為免費試用評估版，尚未啟用正式授權，無法解開加密法規參考資料增量包"] =
                    ("This is the free trial edition with no activated license, so the encrypted regulation reference delta package cannot be decrypted", "現在は無料評価版で正式ライセンスが有効化されていないため、暗号化法令参照差分パッケージを復号できません"),
                ["本機尚未建立裝置金鑰，請先完成授權啟用"] =
                    ("No device key has been created on this computer; complete license activation first", "本機にはまだデバイスキーがありません。先にライセンスの有効化を完了してください"),
                ["啟用請求碼格式錯誤（應為 HGW-REQ-1:機器碼:裝置公鑰:簽章公鑰[:PHY|VM]）"] =
                    ("Invalid activation request code format (expected HGW-REQ-1:machine code:device public key:signing public key[:PHY|VM])", "アクティベーション要求コードの形式が正しくありません（HGW-REQ-1:マシンコード:デバイス公開鍵:署名公開鍵[:PHY|VM] の形式）"),
                ["本機尚未建立裝置金鑰（授權檔非於本機啟用）"] =
                    ("No device key exists on this computer (the license file was not activated on this computer)", "本機にデバイスキーがありません（ライセンスファイルは本機で有効化されたものではありません）"),
                ["未找到授權檔"] = ("No license file found", "ライセンスファイルが見つかりません"),
                ["本機尚未建立裝置金鑰：請先於本機產生啟用請求碼，再以其簽發授權檔"] =
                    ("No device key exists on this computer: generate an activation request code on this computer first, then have the license file issued with it", "本機にデバイスキーがありません：先に本機でアクティベーション要求コードを生成し、そのコードでライセンスファイルを発行してください"),
                ["本機目前使用的是雲端短期租約授權，無須產生離線退還證明碼；若需換機請按「釋放本機租約」。"] =
                    ("This computer uses a short-term cloud lease, so no offline return certificate is needed; to switch computers, click “Release this computer's seat”.", "本機はクラウドの短期リースを使用しているため、オフライン返却証明コードは不要です。PC を入れ替える場合は「本機の席を解放」をクリックしてください。"),
                ["本機目前為試用評估版，未安裝有效之離線授權檔（.hykey）；若為雲端授權請按「釋放本機租約」。"] =
                    ("This computer is on the trial edition and has no valid offline license file (.hykey) installed; for a cloud license, click “Release this computer's seat”.", "本機は評価版で、有効なオフラインライセンスファイル（.hykey）がインストールされていません。クラウドライセンスの場合は「本機の席を解放」をクリックしてください。"),
                ["本機尚未建立裝置金鑰，無法簽發退還證明碼"] =
                    ("No device key exists on this computer, so a return certificate cannot be issued", "本機にデバイスキーがないため、返却証明コードを発行できません"),
                ["授權檔之計算書簽章公鑰與本機裝置不符"] =
                    ("The license file's report-signing public key does not match this device", "ライセンスファイルの計算書署名用公開鍵が本機のデバイスと一致しません"),
                ["裝置公鑰長度錯誤"] = ("Invalid device public key length", "デバイス公開鍵の長さが正しくありません"),
                ["臨時公鑰長度錯誤"] = ("Invalid ephemeral public key length", "一時公開鍵の長さが正しくありません"),
                ["裝置公鑰無效"] = ("Invalid device public key", "デバイス公開鍵が無効です"),
                ["包裝失敗"] = ("Key wrapping failed", "キーのラップに失敗しました"),
                ["nonce 長度錯誤"] = ("Invalid nonce length", "nonce の長さが正しくありません"),
                ["資料金鑰無法以本機裝置金鑰解開（授權檔非簽發給本機）"] =
                    ("The data key cannot be unwrapped with this computer's device key (the license file was not issued to this computer)", "データキーを本機のデバイスキーで復号できません（ライセンスファイルは本機向けに発行されたものではありません）"),
                ["資料金鑰長度錯誤"] = ("Invalid data key length", "データキーの長さが正しくありません"),
                ["本版本未封裝完整資料庫"] = ("This build does not include the complete database", "このビルドには完全なデータベースが含まれていません"),
                ["資料庫解密失敗（資料金鑰不符）"] = ("Database decryption failed (data key mismatch)", "データベースの復号に失敗しました（データキーが一致しません）"),
                ["偵測到本機系統時間異常倒退，請校正系統時鐘後重試"] =
                    ("The system clock on this computer has gone backwards; correct the system clock and try again", "本機のシステム時刻が異常に巻き戻っています。システム時計を修正してから再試行してください"),
                ["偵測到本機授權狀態序號回滾異常，原離線金鑰已失效"] =
                    ("The license state sequence number on this computer was rolled back; the original offline key is no longer valid", "本機のライセンス状態のシーケンス番号の巻き戻しを検出しました。元のオフラインキーは無効になりました"),
                ["此雲端租約已於本機主動釋放席次並失效；如需於本機繼續使用，請連網重新啟用授權"] =
                    ("This cloud lease became invalid when this computer's seat was released; to keep using the software on this computer, go online and activate the license again", "このクラウドリースは本機の席を解放した時点で無効になりました。本機で引き続き使用するには、オンラインでライセンスを再度有効化してください"),
                ["裝置金鑰損毀"] = ("The device key is corrupted", "デバイスキーが破損しています"),
                ["裝置世代識別碼格式錯誤"] = ("Invalid device generation ID format", "デバイス世代 ID の形式が正しくありません"),
                ["DPAPI 加密失敗"] = ("DPAPI encryption failed", "DPAPI 暗号化に失敗しました"),
                ["裝置金鑰無法解開（非本機本帳號建立）"] =
                    ("The device key cannot be decrypted (it was not created on this computer with this account)", "デバイスキーを復号できません（本機・本アカウントで作成されたものではありません）"),
                ["裝置金鑰格式錯誤：無法解析 JSON 或 64 位元組舊版金鑰"] =
                    ("Invalid device key format: it is neither valid JSON nor a 64-byte legacy key", "デバイスキーの形式が正しくありません：JSON としても 64 バイトの旧形式キーとしても解析できません"),
                ["無已到期之雲端租約（應急寬限僅適用於雲端租約到期且無法連線時）"] =
                    ("There is no expired cloud lease (the emergency grace applies only when a cloud lease has expired and no connection is possible)", "期限切れのクラウドリースはありません（緊急猶予はクラウドリースが期限切れで接続できない場合のみ利用できます）"),
                ["本機尚未建立裝置金鑰"] = ("No device key has been created on this computer", "本機にはまだデバイスキーがありません"),
                ["此租約已使用過應急寬限（每張租約限一次）；請連網展延取得新租約"] =
                    ("This lease has already used its emergency grace (once per lease); go online and renew to get a new lease", "このリースは緊急猶予を使用済みです（リースごとに 1 回）。オンラインで延長して新しいリースを取得してください"),
                ["目前授權有效（或已在寬限中），無須啟動應急寬限"] =
                    ("The license is currently valid (or already in grace), so no emergency grace is needed", "現在ライセンスは有効（または猶予中）のため、緊急猶予を開始する必要はありません"),
                ["找不到已到期之雲端租約：應急寬限僅適用於雲端租約到期且無法連線之情形"] =
                    ("No expired cloud lease found: the emergency grace applies only when a cloud lease has expired and no connection is possible", "期限切れのクラウドリースが見つかりません：緊急猶予はクラウドリースが期限切れで接続できない場合のみ利用できます"),
                ["授權檢查發生未預期錯誤（panic）"] = ("An unexpected error occurred while checking the license (panic)", "ライセンス確認中に予期しないエラーが発生しました（panic）"),
                ["未指定授權檔"] = ("No license file was specified", "ライセンスファイルが指定されていません"),
                ["授權匯入發生未預期錯誤（panic）"] = ("An unexpected error occurred while importing the license (panic)", "ライセンスの取込み中に予期しないエラーが発生しました（panic）"),
                ["授權處理發生未預期錯誤（panic）"] = ("An unexpected error occurred while processing the license (panic)", "ライセンス処理中に予期しないエラーが発生しました（panic）"),
                ["計算核心發生未預期錯誤（panic）"] = ("An unexpected error occurred in the calculation core (panic)", "計算コアで予期しないエラーが発生しました（panic）"),
                ["未提供簽章更新清單 JSON"] = ("No signed update manifest JSON was provided", "署名付き更新マニフェストの JSON が指定されていません"),
                ["未指定加密參考資料增量包路徑"] = ("No path to the encrypted reference data delta package was specified", "暗号化参照データ差分パッケージのパスが指定されていません"),
                ["未指定單一離線簽章更新包（.hyupd）路徑"] = ("No path to the single-file signed offline update package (.hyupd) was specified", "単一ファイルの署名付きオフライン更新パッケージ（.hyupd）のパスが指定されていません"),
                ["參考資料增量包已驗證並完成免重啟熱掛載。"] =
                    ("The reference data delta package was verified and hot-mounted without a restart.", "参照データ差分パッケージを検証し、再起動なしでホットマウントしました。"),
                ["主版本逾免費維護截止日，已略過跨代資料包套用以保護現行授權環境。"] =
                    ("The main version is past the free maintenance end date, so the next-generation data package was skipped to protect the current license environment.", "本体バージョンが無償保守期限を過ぎているため、現在のライセンス環境を保護するために世代をまたぐデータパッケージの適用をスキップしました。"),
                ["離線包驗章通過；本機目前為試用狀態，啟用正式授權後即可解鎖掛載完整參考資料軌。"] =
                    ("The offline package passed signature verification; this computer is on the trial edition, and the full reference data track can be mounted once a license is activated.", "オフラインパッケージの署名検証に合格しました。本機は評価版のため、正式ライセンスを有効化すると完全な参照データをマウントできます。"),
                ["金鑰不可含控制字元"] = ("The key must not contain control characters", "キーに制御文字を含めることはできません"),
                ["請輸入授權金鑰"] = ("Enter the license key", "ライセンスキーを入力してください"),
                ["線上啟用授權時發生未預期錯誤"] = ("An unexpected error occurred during online license activation", "オンラインでのライセンス有効化中に予期しないエラーが発生しました"),
                ["產生遙測內容預覽時發生未預期錯誤"] = ("An unexpected error occurred while generating the telemetry preview", "テレメトリ内容のプレビュー作成中に予期しないエラーが発生しました"),
                ["試用評估版外部函數單次行程體驗配額（30 次）已滿；請於 HydroStudio 啟用正式授權以解除批次計算限制。"] =
                    ("The trial edition's per-process quota for external function calls (30) has been reached; activate a license in HydroStudio to lift the batch calculation limit.", "評価版の外部関数呼び出しの 1 プロセスあたりの試用枠（30 回）に達しました。HydroStudio で正式ライセンスを有効化すると、一括計算の制限が解除されます。"),
                ["試用評估版外部單項工具呼叫體驗配額（30 次）已滿；請開啟 HydroStudio 啟用正式授權以解除限制。"] =
                    ("The trial edition's quota for external single-tool calls (30) has been reached; open HydroStudio and activate a license to lift the limit.", "評価版の外部単体ツール呼び出しの試用枠（30 回）に達しました。HydroStudio を開いて正式ライセンスを有効化すると制限が解除されます。"),
                ["綠標【純介面與資安修補｜零計算數值變動】"] = ("Green label [UI and security fixes only | no change to calculated values]", "緑ラベル【画面・セキュリティ修正のみ｜計算値の変更なし】"),
                ["藍標【新增獨立模組｜既有模組數值不變】"] = ("Blue label [new standalone modules | existing module results unchanged]", "青ラベル【独立モジュールの追加｜既存モジュールの計算値は不変】"),
                ["橘標【法規改版或算式修正｜附影響明細】"] = ("Orange label [regulation revision or formula correction | impact details attached]", "橙ラベル【法令改訂または計算式の修正｜影響明細付き】"),
                ["更新清單缺少 version 版號"] = ("The update manifest lacks the version number (version)", "更新マニフェストにバージョン番号（version）がありません"),
                ["橘標（法規改版或算式修正）更新清單必須明確列出 affected_modules 受影響模組"] =
                    ("An orange-label update manifest (regulation revision or formula correction) must list the affected modules in affected_modules", "橙ラベル（法令改訂または計算式の修正）の更新マニフェストには、影響を受けるモジュールを affected_modules に明記する必要があります"),
                ["更新清單 package_sha256 須為 64 碼 16 進位雜湊值"] = ("package_sha256 in the update manifest must be a 64-digit hexadecimal hash", "更新マニフェストの package_sha256 は 64 桁の 16 進ハッシュ値である必要があります"),
                ["更新清單 vault_sha256 須為 64 碼 16 進位雜湊值"] = ("vault_sha256 in the update manifest must be a 64-digit hexadecimal hash", "更新マニフェストの vault_sha256 は 64 桁の 16 進ハッシュ値である必要があります"),
                ["未提供任何受信任之更新驗章公鑰"] = ("No trusted update verification public key was provided", "信頼できる更新検証用の公開鍵が指定されていません"),
                ["Ed25519 簽章長度錯誤（須為 64 位元組）"] = ("Invalid Ed25519 signature length (64 bytes required)", "Ed25519 署名の長さが正しくありません（64 バイトが必要です）"),
                ["更新清單數位簽章驗證失敗（非原廠離線根私鑰簽署或內容遭竄改）"] =
                    ("Update manifest signature verification failed (not signed with the vendor's offline root private key, or the contents were tampered with)", "更新マニフェストのデジタル署名の検証に失敗しました（開発元のオフラインルート秘密鍵で署名されていないか、内容が改ざんされています）"),
                ["更新清單外層預覽欄位與簽章保護載荷不一致（疑似遭中間人竄改）"] =
                    ("The outer preview fields of the update manifest do not match the signature-protected payload (possible man-in-the-middle tampering)", "更新マニフェストの外側のプレビュー欄と署名で保護されたペイロードが一致しません（中間者による改ざんの疑い）"),
                ["資料金鑰初始化失敗"] = ("Failed to initialize the data key", "データキーの初期化に失敗しました"),
                ["加密參考資料包失敗"] = ("Failed to encrypt the reference package", "参照パッケージの暗号化に失敗しました"),
                ["加密參考資料包格式無效（缺少 HGV1 標頭）"] = ("Invalid encrypted reference package format (HGV1 header missing)", "暗号化参照パッケージの形式が無効です（HGV1 ヘッダーがありません）"),
                ["參考資料增量包解密失敗（資料金鑰不符或密文損毀）"] = ("Failed to decrypt the reference data delta package (data key mismatch or damaged ciphertext)", "参照データ差分パッケージの復号に失敗しました（データキーの不一致または暗号文の破損）"),
                ["更新清單未包含參考資料庫熱更新欄位（vault_version / vault_sha256）"] = ("The update manifest has no reference database hot-update fields (vault_version / vault_sha256)", "更新マニフェストに参照データベースのホット更新欄（vault_version / vault_sha256）がありません"),
                ["本機熱更新資料包 SHA-256 驗證未通過"] = ("SHA-256 verification of the local hot-update package failed", "本機のホット更新パッケージの SHA-256 検証に失敗しました"),
                ["離線簽章更新包（.hyupd）非有效 UTF-8 JSON 封裝"] = ("The signed offline update package (.hyupd) is not a valid UTF-8 JSON envelope", "署名付きオフライン更新パッケージ（.hyupd）が有効な UTF-8 JSON 形式ではありません"),
                ["離線包內含參考資料增量包，但簽章清單缺少 vault_sha256"] = ("The offline package contains a reference data delta package, but the signed manifest lacks vault_sha256", "オフラインパッケージに参照データ差分パッケージが含まれていますが、署名付きマニフェストに vault_sha256 がありません"),
                ["離線包內含主程式更新包，但簽章清單缺少 package_sha256"] = ("The offline package contains a program update package, but the signed manifest lacks package_sha256", "オフラインパッケージに本体更新パッケージが含まれていますが、署名付きマニフェストに package_sha256 がありません"),
                ["非 DalleRen 時間見證權杖"] = ("Not a DalleRen time-witness token", "DalleRen の時刻証明トークンではありません"),
                ["時間見證簽章長度錯誤"] = ("Invalid time-witness signature length", "時刻証明の署名の長さが正しくありません"),
                ["時間見證無效：非 DalleRen 授權伺服器簽發，或內容遭修改"] = ("Invalid time witness: not issued by the DalleRen license server, or its contents were modified", "時刻証明が無効です：DalleRen ライセンスサーバーが発行したものではないか、内容が改変されています"),
                ["時間見證內容格式錯誤"] = ("Invalid time-witness content format", "時刻証明の内容の形式が正しくありません"),
                ["時間見證所見之內容與本計算書之查驗碼不符"] = ("The time witness does not match this report's verification code", "時刻証明が確認した内容と、この計算書の真正性確認コードが一致しません"),
                ["時間見證之授權編號與查驗碼不符"] = ("The license number in the time witness does not match the verification code", "時刻証明のライセンス番号が真正性確認コードと一致しません"),
                ["base64 格式錯誤"] = ("Invalid base64 format", "base64 の形式が正しくありません"),
                ["授權檔未含計算書簽章公鑰"] = ("The license file contains no report-signing public key", "ライセンスファイルに計算書署名用の公開鍵が含まれていません"),
                ["授權檔之計算書簽章公鑰與本機不符"] = ("The license file's report-signing public key does not match this computer", "ライセンスファイルの計算書署名用公開鍵が本機と一致しません"),
                ["授權檔未含計算書簽章證書"] = ("The license file contains no report-signing certificate", "ライセンスファイルに計算書署名用の証明書が含まれていません"),
                ["非 DalleRen 計算書查驗碼"] = ("Not a DalleRen calculation report verification code", "DalleRen の計算書の真正性確認コードではありません"),
                ["查驗碼缺簽章"] = ("The verification code has no signature", "真正性確認コードに署名がありません"),
                ["簽章長度錯誤"] = ("Invalid signature length", "署名の長さが正しくありません"),
                ["證書格式錯誤"] = ("Invalid certificate format", "証明書の形式が正しくありません"),
                ["簽章公鑰長度錯誤"] = ("Invalid signing public key length", "署名用公開鍵の長さが正しくありません"),
                ["證書簽章長度錯誤"] = ("Invalid certificate signature length", "証明書の署名の長さが正しくありません"),
                ["證書無效：非 DalleRen 授權簽發（事務所、授權編號或簽章公鑰遭修改）"] = ("Invalid certificate: not issued under a DalleRen license (the firm, license number or signing public key was modified)", "証明書が無効です：DalleRen ライセンスで発行されたものではありません（事務所、ライセンス番号、署名用公開鍵のいずれかが改変されています）"),
                ["簽章公鑰無效"] = ("Invalid signing public key", "署名用公開鍵が無効です"),
                ["計算書簽章不符：查驗碼內容（專案、數值、指紋等）遭修改"] = ("The calculation report signature does not match: the verification code contents (project, values, fingerprints, etc.) were modified", "計算書の署名が一致しません：真正性確認コードの内容（プロジェクト、数値、指紋など）が改変されています"),
                ["查驗參數為空"] = ("The verification parameter is empty", "照合パラメータが空です"),
                ["查驗參數 UTF-8 解碼失敗"] = ("UTF-8 decoding of the verification parameter failed", "照合パラメータの UTF-8 デコードに失敗しました"),
                ["查驗參數 base64 格式錯誤"] = ("Invalid base64 in the verification parameter", "照合パラメータの base64 形式が正しくありません"),
                ["此 docx 無 DalleRen 計算書查驗碼（試用版或未授權產出）"] = ("This docx has no DalleRen calculation report verification code (trial or unlicensed output)", "この docx には DalleRen の計算書の真正性確認コードがありません（評価版または未ライセンスの出力）"),
                ["docx 缺 document.xml"] = ("The docx has no document.xml", "docx に document.xml がありません"),
                ["事務所"] = ("firm", "事務所"),
                ["授權編號"] = ("license number", "ライセンス番号"),
                ["產出"] = ("output date", "出力日時"),
                ["證書"] = ("certificate", "証明書"),
            };

        // ---------------- 樣板（含變數部分）----------------
        private static readonly Pat[] Patterns = new[]
        {
            new Pat(@"^時間見證之用途不符（(?<p>[^，）]*)，應為計算書）$",
                "The time witness was issued for a different purpose ({p}); it must be for a report",
                "時刻証明の用途が一致しません（{p}。計算書用である必要があります）"),
            new Pat("^(?<code>[A-Za-z][A-Za-z0-9_]*): (?<msg>.+)$",
                "{code}: {msg}", "{code}: {msg}"),
            new Pat(@"^(?<msg>封閉模式已啟用：本程式不進行任何對外連線（請改用離線授權檔）)（通道：(?<msg2>[^；）]+)；狀態：(?<status>[^）]+)）$",
                "{msg} (channel: {msg2}; status: {status})", "{msg}（チャネル：{msg2}、状態：{status}）"),
            new Pat(@"^授權使用：(?<lic>.+)（(?<prod>\S+) 授權編號 (?<no>[^）]+)）$",
                "Licensed to: {lic} ({prod} license no. {no})", "ライセンス使用者：{lic}（{prod} ライセンス番号 {no}）"),
            new Pat(@"^無法連線授權伺服器 (?<server>\S+)：(?<detail>.*)$",
                "Cannot connect to the license server {server}: {detail}", "ライセンスサーバー {server} に接続できません：{detail}"),
            new Pat(@"^伺服器回應格式錯誤：(?<detail>.*)$",
                "The server response format is invalid: {detail}", "サーバーの応答形式が正しくありません：{detail}"),
            new Pat(@"^伺服器錯誤 HTTP (?<code>\d+)$",
                "Server error HTTP {code}", "サーバーエラー HTTP {code}"),
            new Pat(@"^授權伺服器網址須為 https（本機測試可用 http://127\.0\.0\.1）：(?<url>.*)$",
                "The license server URL must use https (http://127.0.0.1 is allowed for local testing): {url}", "ライセンスサーバーの URL は https である必要があります（ローカルテストでは http://127.0.0.1 も可）：{url}"),
            new Pat(@"^讀取更新清單失敗：(?<detail>.*)$",
                "Failed to read the update manifest: {detail}", "更新マニフェストの読み取りに失敗しました：{detail}"),
            new Pat(@"^更新清單端點回應 HTTP (?<code>\d+)$",
                "The update manifest endpoint responded with HTTP {code}", "更新マニフェストのエンドポイントが HTTP {code} を返しました"),
            new Pat(@"^無法連線更新伺服器 (?<server>\S+)：(?<detail>.*)$",
                "Cannot connect to the update server {server}: {detail}", "更新サーバー {server} に接続できません：{detail}"),
            new Pat(@"^下載參考資料增量包失敗：(?<detail>.*)$",
                "Failed to download the reference data delta package: {detail}", "参照データ差分パッケージのダウンロードに失敗しました：{detail}"),
            new Pat(@"^讀取參考資料增量包位元組失敗：(?<detail>.*)$",
                "Failed to read the bytes of the reference data delta package: {detail}", "参照データ差分パッケージのバイト列を読み取れません：{detail}"),
            new Pat(@"^線上公開資料查詢失敗：(?<detail>.*)$",
                "Online public data query failed: {detail}", "公開データのオンライン照会に失敗しました：{detail}"),
            new Pat(@"^授權已於 (?<date>\S+) 到期$",
                "The license expired on {date}", "ライセンスは {date} に期限切れになりました"),
            new Pat(@"^席次已滿（(?<n>\d+) 台），請先於其他電腦釋放席次，或使用「故障舊機席次自助釋放」（每季享有 (?<q>\d+) 次免審核額度）$",
                "All seats are in use ({n} computers); release a seat on another computer first, or use “Self-service release of a failed machine's seat” ({q} review-free releases per quarter)",
                "席がすべて使用中です（{n} 台）。先に他の PC で席を解放するか、「故障機の席のセルフ解放」（四半期ごとに審査不要で {q} 回）を利用してください"),
            new Pat(@"^偵測到虛擬機快照回滾或同組克隆分身並發續租異常（單調世代序號 (?<a>\d+) 未大於已核驗序號 (?<b>\d+)），已攔截克隆分身，請重新核驗裝置啟用$",
                "A virtual machine snapshot rollback or a clone renewing concurrently was detected (monotonic generation counter {a} is not greater than the verified counter {b}); the clone was blocked. Please verify the device activation again",
                "仮想マシンのスナップショットのロールバック、または複製環境による同時のリース更新を検出しました（単調世代番号 {a} が確認済みの番号 {b} より大きくありません）。複製環境を遮断しました。デバイスの有効化を再確認してください"),
            new Pat(@"^「貴所近期尖峰時段有 (?<n>\d+) 次因滿席等待，可一鍵加購九十天旺季臨時席次包」$",
                "“Your firm recently had to wait for a free seat {n} times at peak hours; you can add a 90-day peak-season temporary seat pack in one click”",
                "「貴社では最近のピーク時に満席待ちが {n} 回発生しました。90 日間の繁忙期臨時席パックをワンクリックで追加購入できます」"),
            new Pat(@"^本季（(?<d>\d+) 天內）免人工審核自助釋放舊機額度（(?<q>\d+) 次）已用罄，請聯繫 DalleRen 客服人工協助重置席次$",
                "The review-free self-service releases for this quarter (within {d} days, {q} times) have been used up; contact DalleRen support to reset the seat manually",
                "今四半期（{d} 日以内）の審査不要のセルフ解放枠（{q} 回）を使い切りました。席のリセットは DalleRen サポートにお問い合わせください"),
            new Pat(@"^本授權每席可在 (?<r>\d+) 台常用電腦間隨時切換；近 30 天新增之電腦已達上限（(?<n>\d+) 台），(?<d>\d{4}-\d{2}-\d{2}) 起可再新增。如需提前更換電腦，請洽 support@dalleren\.com 或加購席次$",
                "Each seat of this license can switch freely between {r} regular computers; the limit for new computers added in the last 30 days ({n}) has been reached, and another can be added from {d}. To change computers sooner, contact support@dalleren.com or buy more seats",
                "このライセンスは 1 席につき、普段使う PC {r} 台の間でいつでも切り替えられます。過去 30 日間に追加できる新しい PC の上限（{n} 台）に達したため、{d} 以降に追加できます。それより早く PC を替える場合は、support@dalleren.com にお問い合わせいただくか、席を追加購入してください"),
            new Pat(@"^此授權金鑰之連線請求過於頻繁（10 分鐘內超過 (?<n>\d+) 次），請稍後再試$",
                "Too many requests with this license key (more than {n} in 10 minutes); please try again later", "このライセンスキーによる要求が多すぎます（10 分間に {n} 回を超えました）。しばらくしてから再試行してください"),
            new Pat(@"^工作站尾碼-(?<t>[0-9A-Z]{2})$",
                "Workstation-{t}", "ワークステーション-{t}"),
            new Pat(@"^找不到使用中之機器碼 (?<m>\S+)，可能已釋放或租約已自然屆滿$",
                "Machine code {m} is not in use; it may already have been released or its lease has expired", "使用中のマシンコード {m} が見つかりません。既に解放されたか、リースが満了した可能性があります"),
            // ErrorText 複合格式（如「存取遭拒｜「路徑」」）：分段交各自關卡處理
            new Pat(@"^(?<msg>[^｜]+)｜(?<msg2>「[^｜]+」)$",
                "{msg} | {msg2}", "{msg}｜{msg2}"),
            new Pat(@"^授權檔產品為「(?<p>.*)」，非 DalleRen$",
                "The license file is for the product “{p}”, not DalleRen", "ライセンスファイルの製品は「{p}」で、DalleRen ではありません"),
            new Pat(@"^授權檔日期格式錯誤（簽發 (?<i>.*)、到期 (?<e>.*)，應為 YYYY-MM-DD）$",
                "Invalid date format in the license file (issued {i}, expires {e}; YYYY-MM-DD expected)", "ライセンスファイルの日付形式が正しくありません（発行 {i}、期限 {e}。YYYY-MM-DD の形式）"),
            new Pat(@"^授權檔維護截止日格式錯誤（(?<mu>.*)，應為 YYYY-MM-DD）$",
                "Invalid maintenance end date format in the license file ({mu}; YYYY-MM-DD expected)", "ライセンスファイルの保守期限の形式が正しくありません（{mu}。YYYY-MM-DD の形式）"),
            new Pat(@"^非 16 進位字元：(?<c>.*)$",
                "Not a hexadecimal character: {c}", "16 進数ではない文字です：{c}"),
            new Pat(@"^非合法 Base64URL 字元：(?<c>.*)$",
                "Not a valid Base64URL character: {c}", "Base64URL として無効な文字です：{c}"),
            new Pat(@"^授權檔格式錯誤：(?<detail>.*)$",
                "Invalid license file format: {detail}", "ライセンスファイルの形式が正しくありません：{detail}"),
            new Pat(@"^授權檔版本「(?<v>.*)」不支援（應為 (?<f>.*)）$",
                "License file version “{v}” is not supported ({f} expected)", "ライセンスファイルのバージョン「{v}」には対応していません（{f} が必要です）"),
            new Pat(@"^授權檔 payload 錯誤：(?<msg>.*)$",
                "License file payload error: {msg}", "ライセンスファイルの payload エラー：{msg}"),
            new Pat(@"^授權檔 signature 錯誤：(?<msg>.*)$",
                "License file signature error: {msg}", "ライセンスファイルの signature エラー：{msg}"),
            new Pat(@"^授權內容無法解析：(?<detail>.*)$",
                "The license contents cannot be parsed: {detail}", "ライセンスの内容を解析できません：{detail}"),
            new Pat(@"^授權綁定機器碼 (?<m>\S+)，與本機 (?<p>\S+) 不符（硬體特徵加權相符度 (?<s>\d+)%，未達 (?<t>\d+)% 容錯放行門檻）$",
                "The license is bound to machine code {m}, which does not match this computer ({p}) (weighted hardware match {s}%, below the {t}% tolerance threshold)", "ライセンスはマシンコード {m} に紐付けられており、本機（{p}）と一致しません（ハードウェア特徴の加重一致度 {s}%、許容しきい値 {t}% 未満）"),
            new Pat(@"^內建公鑰格式錯誤：(?<msg>.*)$",
                "Invalid built-in public key format: {msg}", "内蔵公開鍵の形式が正しくありません：{msg}"),
            new Pat(@"^啟用請求碼環境標記「(?<t>.*)」無效（應為 PHY 或 VM）$",
                "Invalid environment tag “{t}” in the activation request code (PHY or VM expected)", "アクティベーション要求コードの環境タグ「{t}」が無効です（PHY または VM）"),
            new Pat(@"^無法退還本機離線授權（(?<msg>.*)）；若為雲端授權請按「釋放本機租約」。$",
                "Cannot return the offline license on this computer ({msg}); for a cloud license, click “Release this computer's seat”.", "本機のオフラインライセンスを返却できません（{msg}）。クラウドライセンスの場合は「本機の席を解放」をクリックしてください。"),
            new Pat(@"^序列化退還資料失敗：(?<detail>.*)$",
                "Failed to serialize the return data: {detail}", "返却データのシリアル化に失敗しました：{detail}"),
            new Pat(@"^系統亂數失敗：(?<detail>.*)$",
                "System random number generation failed: {detail}", "システムの乱数生成に失敗しました：{detail}"),
            new Pat(@"^狀態錨點序列化失敗：(?<detail>.*)$",
                "Failed to serialize the state anchor: {detail}", "状態アンカーのシリアル化に失敗しました：{detail}"),
            new Pat(@"^應急寬限中：剩餘約 (?<h>\d+) 小時 (?<m>\d+) 分；請儘速連網展延租約$",
                "Emergency grace in effect: about {h} h {m} min left; go online and renew the lease as soon as possible", "緊急猶予中：残り約 {h} 時間 {m} 分。できるだけ早くオンラインでリースを延長してください"),
            new Pat(@"^租約已於 (?<d>\S+) 到期；無法連線授權伺服器時可啟動 (?<h>\d+) 小時應急寬限（此租約限一次）$",
                "The lease expired on {d}; if the license server cannot be reached, you can start a {h}-hour emergency grace (once for this lease)", "リースは {d} に満了しました。ライセンスサーバーに接続できない場合は {h} 時間の緊急猶予を開始できます（このリースで 1 回のみ）"),
            new Pat(@"^授權伺服器可連線但未予展延（(?<msg>.*)）；應急寬限僅適用於無法連線之情形$",
                "The license server is reachable but did not renew the lease ({msg}); the emergency grace applies only when no connection is possible", "ライセンスサーバーには接続できましたが、リースは延長されませんでした（{msg}）。緊急猶予は接続できない場合のみ利用できます"),
            new Pat(@"^無法啟動應急寬限：(?<msg>.*)$",
                "Cannot start the emergency grace: {msg}", "緊急猶予を開始できません：{msg}"),
            new Pat(@"^應急寬限已記錄但授權未生效：(?<msg>.*)$",
                "The emergency grace was recorded but the license is not in effect: {msg}", "緊急猶予は記録されましたが、ライセンスは有効になっていません：{msg}"),
            new Pat(@"^無法解除資安封閉模式：目前狀態為 (?<s>\S+)（由全機資安設定檔或系統環境變數強制鎖定，標準使用者權限不可關閉）$",
                "Sealed mode cannot be turned off: the current status is {s} (locked by a machine-wide security policy file or a system environment variable; standard user rights cannot turn it off)", "閉域モードを解除できません：現在の状態は {s} です（マシン全体のセキュリティ設定ファイルまたはシステム環境変数でロックされており、標準ユーザー権限では解除できません）"),
            new Pat(@"^建立設定目錄失敗：(?<detail>.*)$",
                "Failed to create the settings folder: {detail}", "設定フォルダーの作成に失敗しました：{detail}"),
            new Pat(@"^序列化資安設定失敗：(?<detail>.*)$",
                "Failed to serialize the security settings: {detail}", "セキュリティ設定のシリアル化に失敗しました：{detail}"),
            new Pat(@"^寫入使用者資安設定檔失敗：(?<detail>.*)$",
                "Failed to write the user security settings file: {detail}", "ユーザーのセキュリティ設定ファイルの書き込みに失敗しました：{detail}"),
            new Pat(@"^無法讀取加密資料增量包 (?<path>.+?)：(?<detail>.*)$",
                "Cannot read the encrypted data delta package {path}: {detail}", "暗号化データ差分パッケージ {path} を読み取れません：{detail}"),
            new Pat(@"^無法讀取離線更新包 (?<path>.+?)：(?<detail>.*)$",
                "Cannot read the offline update package {path}: {detail}", "オフライン更新パッケージ {path} を読み取れません：{detail}"),
            new Pat(@"^無法建立更新暫存目錄 (?<path>.+?)：(?<detail>.*)$",
                "Cannot create the update staging folder {path}: {detail}", "更新用ステージングフォルダー {path} を作成できません：{detail}"),
            new Pat(@"^寫出已驗證主程式更新包失敗：(?<detail>.*)$",
                "Failed to write out the verified program update package: {detail}", "検証済みの本体更新パッケージの書き出しに失敗しました：{detail}"),
            new Pat(@"^無法寫入軟體品質驗證報告 (?<path>.+?)：(?<detail>.*)$",
                "Cannot write the software quality verification report {path}: {detail}", "ソフトウェア品質検証報告書 {path} に書き込めません：{detail}"),
            new Pat(@"^未知或不需金鑰之來源「(?<s>.*)」（目前 BYOK 來源為 cwa 中央氣象署）$",
                "Unknown source, or a source that needs no key: “{s}” (the current BYOK source is cwa, the Central Weather Administration)", "不明、またはキー不要のソース「{s}」です（現在の BYOK ソースは cwa（中央気象署）です）"),
            new Pat(@"^試用評估版可於視窗內載入外部真實舊案地形（(?<path>.*)）預覽驗算，但無浮水印正式簽證匯出需開通對應授權（「關於與授權」匯入授權檔或線上啟用）$",
                "The trial edition can load real external project terrain ({path}) in the window for preview checks, but watermark-free certified export requires the corresponding license (import a license file or activate online in About & License Management)", "評価版では外部の実際の旧案件地形（{path}）を画面に読み込んでプレビュー検算できますが、透かしなしの正式な認証出力には対応ライセンスが必要です（「DalleRen について・ライセンス管理」でライセンスファイルを取り込むか、オンラインで有効化してください）"),
            new Pat(@"^輸入錯誤：(?<msg>.+)$",
                "Input error: {msg}", "入力エラー：{msg}"),
            new Pat(@"^未知之數值變動等級「(?<l>.*)」（須為 Green、Blue 或 Orange）$",
                "Unknown numeric impact level “{l}” (must be Green, Blue or Orange)", "不明な数値影響レベル「{l}」です（Green、Blue、Orange のいずれか）"),
            new Pat(@"^更新清單產品名稱錯誤：(?<p>.*)（須為 DalleRen）$",
                "Wrong product name in the update manifest: {p} (must be DalleRen)", "更新マニフェストの製品名が正しくありません：{p}（DalleRen である必要があります）"),
            new Pat(@"^更新清單 build_date 日期格式錯誤：(?<d>.*)（須為 YYYY-MM-DD）$",
                "Invalid build_date in the update manifest: {d} (YYYY-MM-DD required)", "更新マニフェストの build_date の日付形式が正しくありません：{d}（YYYY-MM-DD の形式）"),
            new Pat(@"^更新清單 min_maintenance_until 日期格式錯誤：(?<d>.*)$",
                "Invalid min_maintenance_until date in the update manifest: {d}", "更新マニフェストの min_maintenance_until の日付形式が正しくありません：{d}"),
            new Pat(@"^更新清單 vault_date 日期格式錯誤：(?<d>.*)$",
                "Invalid vault_date in the update manifest: {d}", "更新マニフェストの vault_date の日付形式が正しくありません：{d}"),
            new Pat(@"^更新清單 JSON 格式錯誤：(?<detail>.*)$",
                "Invalid update manifest JSON: {detail}", "更新マニフェストの JSON 形式が正しくありません：{detail}"),
            new Pat(@"^更新清單封裝格式不支援：(?<f>.*?)（預期 (?<e>.*)）$",
                "Unsupported update manifest envelope format: {f} ({e} expected)", "未対応の更新マニフェスト形式です：{f}（{e} が必要です）"),
            new Pat(@"^payload 編碼錯誤：(?<msg>.*)$",
                "payload encoding error: {msg}", "payload のエンコードエラー：{msg}"),
            new Pat(@"^signature 編碼錯誤：(?<msg>.*)$",
                "signature encoding error: {msg}", "signature のエンコードエラー：{msg}"),
            new Pat(@"^簽章載荷清單解析失敗：(?<detail>.*)$",
                "Failed to parse the signed payload manifest: {detail}", "署名ペイロードのマニフェストを解析できません：{detail}"),
            new Pat(@"^參考資料增量包 JSON 解析失敗：(?<detail>.*)$",
                "Failed to parse the reference data delta package JSON: {detail}", "参照データ差分パッケージの JSON を解析できません：{detail}"),
            new Pat(@"^參考資料增量包項目「(?<k>.*)」非文字內容$",
                "Item “{k}” in the reference data delta package is not text", "参照データ差分パッケージの項目「{k}」がテキストではありません"),
            new Pat(@"^參考資料項目「(?<k>.*)」內容須為字串$",
                "The contents of reference data item “{k}” must be a string", "参照データ項目「{k}」の内容は文字列である必要があります"),
            new Pat(@"^資料包格式錯誤：(?<detail>.*)$",
                "Invalid data package format: {detail}", "データパッケージの形式が正しくありません：{detail}"),
            new Pat(@"^資料包「(?<k>.*)」非文字$",
                "Data package item “{k}” is not text", "データパッケージの項目「{k}」がテキストではありません"),
            new Pat(@"^序列化更新清單失敗：(?<detail>.*)$",
                "Failed to serialize the update manifest: {detail}", "更新マニフェストのシリアル化に失敗しました：{detail}"),
            new Pat(@"^序列化資料包失敗：(?<detail>.*)$",
                "Failed to serialize the data package: {detail}", "データパッケージのシリアル化に失敗しました：{detail}"),
            new Pat(@"^序列化中繼資料失敗：(?<detail>.*)$",
                "Failed to serialize the metadata: {detail}", "メタデータのシリアル化に失敗しました：{detail}"),
            new Pat(@"^序列化離線更新包失敗：(?<detail>.*)$",
                "Failed to serialize the offline update package: {detail}", "オフライン更新パッケージのシリアル化に失敗しました：{detail}"),
            new Pat(@"^序列化內含簽章清單失敗：(?<detail>.*)$",
                "Failed to serialize the embedded signed manifest: {detail}", "内包する署名付きマニフェストのシリアル化に失敗しました：{detail}"),
            new Pat(@"^無法建立本機熱更新資料夾 (?<path>.+?)：(?<detail>.*)$",
                "Cannot create the local hot-update folder {path}: {detail}", "本機のホット更新フォルダー {path} を作成できません：{detail}"),
            new Pat(@"^寫入加密資料暫存檔失敗：(?<detail>.*)$",
                "Failed to write the encrypted data temporary file: {detail}", "暗号化データの一時ファイルの書き込みに失敗しました：{detail}"),
            new Pat(@"^寫入資料中繼暫存檔失敗：(?<detail>.*)$",
                "Failed to write the data metadata temporary file: {detail}", "データのメタデータ一時ファイルの書き込みに失敗しました：{detail}"),
            new Pat(@"^原子替換 (?<f>\S+) 失敗：(?<detail>.*)$",
                "Atomic replacement of {f} failed: {detail}", "{f} のアトミック置換に失敗しました：{detail}"),
            new Pat(@"^加密參考資料增量包 SHA-256 雜湊不符（預期 (?<e>\S+)，實際 (?<a>\S+)），已攔截掛載$",
                "Encrypted reference data delta package SHA-256 mismatch (expected {e}, actual {a}); mounting was blocked", "暗号化参照データ差分パッケージの SHA-256 ハッシュが一致しません（期待値 {e}、実際 {a}）。マウントを遮断しました"),
            new Pat(@"^解析 (?<f>\S+) 失敗：(?<detail>.*)$",
                "Failed to parse {f}: {detail}", "{f} を解析できません：{detail}"),
            new Pat(@"^傳入之加密資料包雜湊（(?<h>\S+)）與清單 vault_sha256（(?<e>\S+)）不一致$",
                "The hash of the supplied encrypted data package ({h}) does not match vault_sha256 in the manifest ({e})", "指定された暗号化データパッケージのハッシュ（{h}）がマニフェストの vault_sha256（{e}）と一致しません"),
            new Pat(@"^傳入之主程式更新包雜湊（(?<h>\S+)）與清單 package_sha256（(?<e>\S+)）不一致$",
                "The hash of the supplied program update package ({h}) does not match package_sha256 in the manifest ({e})", "指定された本体更新パッケージのハッシュ（{h}）がマニフェストの package_sha256（{e}）と一致しません"),
            new Pat(@"^離線簽章更新包格式解析失敗：(?<detail>.*)$",
                "Failed to parse the signed offline update package format: {detail}", "署名付きオフライン更新パッケージの形式を解析できません：{detail}"),
            new Pat(@"^離線更新包格式代號錯誤：(?<f>.*?)（預期 (?<e>.*)）$",
                "Wrong offline update package format ID: {f} ({e} expected)", "オフライン更新パッケージの形式 ID が正しくありません：{f}（{e} が必要です）"),
            new Pat(@"^離線包內參考資料增量包 Base64 解碼失敗：(?<detail>.*)$",
                "Base64 decoding of the reference data delta package in the offline package failed: {detail}", "オフラインパッケージ内の参照データ差分パッケージの Base64 デコードに失敗しました：{detail}"),
            new Pat(@"^離線包內參考資料增量包 SHA-256 驗證失敗（預期 (?<e>\S+)，實際 (?<a>\S+)）$",
                "SHA-256 verification of the reference data delta package in the offline package failed (expected {e}, actual {a})", "オフラインパッケージ内の参照データ差分パッケージの SHA-256 検証に失敗しました（期待値 {e}、実際 {a}）"),
            new Pat(@"^離線包內主程式更新包 Base64 解碼失敗：(?<detail>.*)$",
                "Base64 decoding of the program update package in the offline package failed: {detail}", "オフラインパッケージ内の本体更新パッケージの Base64 デコードに失敗しました：{detail}"),
            new Pat(@"^離線包內主程式更新包 SHA-256 驗證失敗（預期 (?<e>\S+)，實際 (?<a>\S+)）$",
                "SHA-256 verification of the program update package in the offline package failed (expected {e}, actual {a})", "オフラインパッケージ内の本体更新パッケージの SHA-256 検証に失敗しました（期待値 {e}、実際 {a}）"),
            new Pat(@"^查驗碼缺「(?<msg>.*)」$",
                "The verification code lacks “{msg}”", "真正性確認コードに「{msg}」がありません"),
            new Pat(@"^查驗碼含不明欄位「(?<k>.*)」$",
                "The verification code contains an unknown field “{k}”", "真正性確認コードに不明な項目「{k}」があります"),
            new Pat(@"^查驗碼欄位「(?<k>.*)」重複$",
                "The verification code field “{k}” appears more than once", "真正性確認コードの項目「{k}」が重複しています"),
            new Pat(@"^查驗碼格式錯誤：「(?<l>.*)」$",
                "Invalid line in the verification code: “{l}”", "真正性確認コードの行の形式が正しくありません：「{l}」"),
            new Pat(@"^非 docx：(?<detail>.*)$",
                "Not a docx file: {detail}", "docx ファイルではありません：{detail}"),
            new Pat(@"^產出日 (?<p>\S+) 晚於授權證書到期日 (?<e>\S+)$",
                "The output date {p} is later than the license certificate expiry date {e}", "出力日 {p} がライセンス証明書の有効期限 {e} より後です"),
            new Pat(@"^無法讀取 (?<path>.+?)：(?<detail>.*)$",
                "Cannot read {path}: {detail}", "{path} を読み取れません：{detail}"),
            new Pat(@"^無法建立 (?<path>.+?)：(?<detail>.*)$",
                "Cannot create {path}: {detail}", "{path} を作成できません：{detail}"),
            new Pat(@"^無法寫入 (?<path>.+?)：(?<detail>.*)$",
                "Cannot write {path}: {detail}", "{path} に書き込めません：{detail}"),
            new Pat(@"^無法刷入磁碟 (?<path>.+?)：(?<detail>.*)$",
                "Cannot flush {path} to disk: {detail}", "{path} をディスクに書き出せません：{detail}"),
            new Pat(@"^讀取 (?<path>.+?) 失敗：(?<detail>.*)$",
                "Failed to read {path}: {detail}", "{path} の読み取りに失敗しました：{detail}"),
        };

        /// <summary>
        /// One template entry. It holds a regex over the Chinese message plus English and Japanese
        /// templates whose {name} placeholders refer to the regex's named groups. The instances
        /// live in the static Patterns array. Their strings cannot change after construction; only
        /// the cached Regex is set later, on first use.
        /// </summary>
        private sealed class Pat
        {
            /// <summary>
            /// The pattern text is stored without being parsed. A malformed pattern therefore shows
            /// up as an ArgumentException on the first Re access during a lookup, not when the
            /// class is initialized.
            /// </summary>
            public Pat(string zhPattern, string en, string ja)
            {
                // The templates are kept exactly as given. Fill checks their placeholders against
                // the regex's group names only at lookup time.
                ZhPattern = zhPattern; En = en; Ja = ja;
            }
            /// <summary>
            /// The regex source in Chinese. Keeping it lets Re build the Regex only when it is
            /// first needed.
            /// </summary>
            public string ZhPattern { get; }
            /// <summary>
            /// The English template, chosen by TryLocalize for any UI that is neither Chinese nor
            /// Japanese.
            /// </summary>
            public string En { get; }
            /// <summary>
            /// The Japanese template, chosen when UiI18n.IsJa is true. Its punctuation can differ
            /// from En; for example, the compound pattern uses "{msg}｜{msg2}" here but "{msg} |
            /// {msg2}" in English.
            /// </summary>
            public string Ja { get; }
            /// <summary>
            /// Cache for the built Regex; it stays null until Re is read for the first time.
            /// </summary>
            private Regex _re;
            /// <summary>
            /// Builds the Regex on the first read and returns the cached one afterwards. Singleline
            /// makes . match newlines, so a group like (?&lt;detail&gt;.*) can take a multi-line
            /// error text. CultureInvariant keeps the thread culture out of matching. IgnoreCase is
            /// not set, so matching is case-sensitive: HTTP, Base64URL or PHY must appear in the
            /// case the pattern spells.
            /// </summary>
            public Regex Re => _re ?? (_re = new Regex(ZhPattern, RegexOptions.Singleline | RegexOptions.CultureInvariant));
        }
    }
}
