/*
 * Builds the update workflow's user-facing messages in Chinese, English and Japanese. These cover
 * signed-manifest checks, downloads, reference-data packages, staged upgrades, rollback,
 * self-healing and offline bundles. Members pass their three variants to UiI18n.Pick through P and
 * return whatever that call selects. Each member is a getter-only expression or a method, so the
 * selection is redone on every read and nothing is cached. A language change therefore appears the
 * next time a message is fetched. Caller values are spliced into the text unchanged, and
 * LocalizeHealReason re-expresses stored Chinese self-heal reasons in the current interface
 * language.
 */
using System;
using System.Collections.Generic;

namespace HydroStudio
{
    /// <summary>教育級單語言提示 M1-S1：<see cref="UpdateCenter"/> 之中文原句對照表。</summary>
    internal static class UpdateCenterText
    {
        /// <summary>HealReasons 鍵：自癒冷卻清單仍以中文原句為準（LocalizeHealReason 會原樣還原，冷卻判定不受影響）。</summary>
        private const string HealUnhandledPrefixZh = "新版啟動三秒內發生未處理異常：";
        /// <summary>
        /// Arguments always go in Chinese, English, Japanese order; swapping two at a call site
        /// would show one language's text when the other is selected. Since nothing is stored, each
        /// property read or method call goes back through UiI18n.Pick.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        // ======================================================================
        // VerifySignedManifest（全三語，參數插值）
        // ======================================================================

        public static string SeedLengthInvalid => P("Ed25519 私鑰種子長度須為 32 位元組", "The Ed25519 private-key seed must be 32 bytes long", "Ed25519 秘密鍵シードは 32 バイトである必要があります");

        // ======================================================================
        // FetchManifestOnlineAsync 影響橫幅標籤與語義描述（全三語）
        // ======================================================================

        public static string ImpactBadgeGreen => P("綠標【純介面與資安修補｜零計算數值變動】", "Green label [UI and security fixes only | no change to calculated values]", "緑ラベル【画面・セキュリティ修正のみ｜計算値の変更なし】");
        /// <summary>
        /// The three badge labels form a graded scale whose meaning is spelled out by the matching
        /// ImpactDesc texts below: green for interface and security fixes, blue for added
        /// standalone modules, orange for regulation or formula changes.
        /// </summary>
        public static string ImpactBadgeBlue => P("藍標【新增獨立模組｜既有模組數值不變】", "Blue label [new standalone modules | existing module results unchanged]", "青ラベル【独立モジュールの追加｜既存モジュールの計算値は不変】");
        /// <summary>
        /// The orange level is the only one whose description mentions a forced backup into
        /// rollback slots, so wording changes here should stay consistent with ImpactDescOrange and
        /// the rollback messages further down.
        /// </summary>
        public static string ImpactBadgeOrange => P("橘標【法規改版或算式修正｜附影響明細】", "Orange label [regulation revision or formula correction | impact details attached]", "橙ラベル【法令改訂または計算式の修正｜影響明細付き】");

        /// <summary>對外精簡升級膠囊詞彙（與 MainWindow.UpdateCapsule 共用以免詞彙漂移）。</summary>
        public static string CapsuleSecurityUpdate => P("有可用安全性更新", "Security update available", "セキュリティ更新があります");
        /// <summary>
        /// The wording of these capsule phrases parallels the three badge levels (security, new
        /// modules, regulations); keep each short, since they are the condensed forms of the longer
        /// banner texts.
        /// </summary>
        public static string CapsuleNewModules => P("有新工程模組可用", "New engineering modules available", "新しい技術モジュールがあります");
        public static string CapsuleNewRegulations => P("有新法規更新", "Regulation update available", "法令の更新があります");
        /// <summary>
        /// Each ImpactDesc text describes one badge level, so editing a description without its
        /// label, or the reverse, would make the two disagree.
        /// </summary>
        public static string ImpactDescGreen => P("僅修正視窗排版、字體縮放、匯出格式或資安防護，百分之百不改變任何工程模組計算結果，趕案期間亦可安心升級。", "Fixes only window layout, font scaling, export formats or security protection; no engineering module results change at all, so it is safe to upgrade even close to a deadline.", "画面レイアウト、文字の拡大縮小、出力形式、セキュリティ保護のみの修正で、技術モジュールの計算結果は一切変わりません。締切前でも安心して更新できます。");
        public static string ImpactDescBlue => P("新增全新獨立工程計算項目，既有已核定送審案件之計算邏輯與數值分毫不變。", "Adds new standalone engineering calculations; the calculation logic and values of existing approved submissions stay exactly the same.", "新しい独立した技術計算項目を追加します。承認済み・審査提出済みの既存案件の計算ロジックと数値は一切変わりません。");
        /// <summary>
        /// The retained slot count (two) and the switch-back time (ten seconds) are written in
        /// words in English but in digits in Japanese; any change must be made by hand in all three
        /// variants.
        /// </summary>
        public static string ImpactDescOrange => P("涉及法規改版或計算公式修正。點擊升級時系統強制自動將現行執行檔與核心動態連結庫完整備份至「本機歷史版本回退槽（保留最近二版）」，送審舊案隨時可十秒一鍵切回上一版核心！", "Involves a regulation revision or formula correction. When you upgrade, the current executable and core DLL are always backed up in full to the local version rollback slots (the last two versions are kept), so submitted projects can switch back to the previous core in ten seconds at any time.", "法令改訂または計算式の修正を含みます。更新時には現行の実行ファイルとコア DLL を「本機の旧バージョン ロールバックスロット（直近 2 版を保持）」に必ず完全バックアップするため、審査提出済みの旧案件はいつでも 10 秒で前のコアに戻せます。");

        // ======================================================================
        // ImportOfflineVaultBundle
        // ======================================================================

        public static string VaultAlreadyLatest(string version) => P("本機加密參考資料庫已為最新（版次 " + version + "）。", "The local encrypted reference database is up to date (version " + version + ").", "本機の暗号化参照データベースは最新です（版 " + version + "）。");
        /// <summary>
        /// The detail is appended right after the colon with no trimming; a null detail
        /// concatenates as an empty string, leaving the sentence ending in the colon.
        /// </summary>
        public static string VaultDeltaFailed(string detail) => P("資料增量包下載或驗章未完成：" + detail, "Downloading or verifying the data delta package was not completed: " + detail, "データ差分パッケージのダウンロードまたは署名検証を完了できませんでした：" + detail);

        // ======================================================================
        // FetchManifestOnlineAsync：例外訊息
        // ======================================================================

        public static string SealedUseOfflineBundle => P(NetGuard.Message + "（請改點選「匯入官方離線簽章更新包」於本機純離線驗章升級）", NetGuard.Message + " (click “Import official signed offline update package…” instead to verify and upgrade fully offline on this computer)", NetGuard.Message + "（代わりに「公式署名付きオフライン更新パッケージを取込み…」をクリックし、本機で完全オフラインの署名検証と更新を行ってください）");
        /// <summary>
        /// The status code is interpolated as given, so a code of 503 yields "The server responded
        /// with HTTP 503" in English. This text and ServerNoResponse carry no closing period, and
        /// the English ServerNoResponse starts in lowercase, so both read as fragments.
        /// </summary>
        public static string ServerHttpStatus(int code) => P($"伺服器回應 HTTP {code}", $"The server responded with HTTP {code}", $"サーバーが HTTP {code} を返しました");
        public static string ServerNoResponse => P("伺服器無回應", "no response from the server", "サーバーから応答がありません");
        /// <summary>
        /// The three download and fetch wrappers follow one pattern: a fixed lead-in, a colon, then
        /// the caller's detail exactly as passed, whatever its language.
        /// </summary>
        public static string ManifestFetchFailed(string detail) => P("無法取得雲端更新清單：" + detail, "Cannot retrieve the cloud update manifest: " + detail, "クラウドの更新マニフェストを取得できません：" + detail);
        public static string VaultDownloadFailed(string detail) => P("下載加密法規參考資料包失敗：" + detail, "Failed to download the encrypted regulation reference package: " + detail, "暗号化法令参照パッケージのダウンロードに失敗しました：" + detail);
        public static string AppPackageDownloadFailed(string detail) => P("下載主程式更新包失敗：" + detail, "Failed to download the program update package: " + detail, "本体プログラムの更新パッケージのダウンロードに失敗しました：" + detail);
        /// <summary>
        /// Unlike the messages around it this is a headline without a parameter, so any specific
        /// failure reason has to be shown by the caller separately.
        /// </summary>
        public static string ManifestRejectedHeadline => P("已攔截未通過原廠離線公鑰簽章驗證之更新清單", "Blocked an update manifest that failed verification against the vendor's offline public key", "開発元のオフライン公開鍵による署名検証に失敗した更新マニフェストを遮断しました");

        // ======================================================================
        // VerifySignedManifest：驗章失敗訊息
        // ======================================================================

        public static string ManifestSignatureFailed(string detail) => P("更新清單數位簽章核驗失敗：" + detail, "Update manifest signature verification failed: " + detail, "更新マニフェストのデジタル署名の検証に失敗しました：" + detail);
        /// <summary>
        /// The parameterless verification messages from here on are complete sentences ending in a
        /// period, unlike the detail fragments above.
        /// </summary>
        public static string ManifestEmpty => P("更新清單內容為空。", "The update manifest is empty.", "更新マニフェストが空です。");
        /// <summary>
        /// This text blames the locally configured public key, not the downloaded manifest, so it
        /// reads differently from the signer-key mismatch two lines down.
        /// </summary>
        public static string TrustedKeyInvalid => P("本機設定之原廠離線公鑰格式無效。", "The vendor offline public key configured on this computer is invalid.", "本機に設定された開発元のオフライン公開鍵の形式が無効です。");
        public static string ManifestRootNotObject => P("更新清單根節點必須為 JSON 物件。", "The update manifest root must be a JSON object.", "更新マニフェストのルートは JSON オブジェクトである必要があります。");
        /// <summary>
        /// This wording treats a differing attached signer key as a rejection cause on its own,
        /// separate from a failed signature check reported by SignatureVerifyFailed.
        /// </summary>
        public static string SignerKeyMismatch => P("更新清單所附簽章者公鑰與原廠內建離線根公鑰不符，疑似遭中間人替換，已拒絕採用。", "The signer public key attached to the update manifest does not match the vendor's built-in offline root public key (possibly replaced by a man-in-the-middle); the manifest was rejected.", "更新マニフェストに添付された署名者の公開鍵が開発元内蔵のオフラインルート公開鍵と一致しません。中間者による差し替えの疑いがあるため、採用を拒否しました。");
        /// <summary>
        /// The JSON field name signature stays untranslated in every variant so the text names the
        /// same field whatever the language.
        /// </summary>
        public static string SignatureMissing => P("更新清單缺少原廠離線公鑰數位簽章（signature）。", "The update manifest has no digital signature from the vendor's offline key (signature).", "更新マニフェストに開発元オフライン鍵のデジタル署名（signature）がありません。");
        /// <summary>
        /// Sixty-four bytes is the fixed Ed25519 signature length, just as SeedLengthInvalid states
        /// the fixed 32-byte seed; both figures come from the Ed25519 standard and should not
        /// change.
        /// </summary>
        public static string SignatureEncoding => P("更新清單數位簽章編碼格式錯誤（應為 64 位元組 Ed25519 簽章）。", "The update manifest signature is incorrectly encoded (a 64-byte Ed25519 signature is expected).", "更新マニフェストの署名のエンコード形式が正しくありません（64 バイトの Ed25519 署名が必要です）。");
        /// <summary>
        /// The format code is inserted verbatim after the colon, so an empty code leaves the text
        /// ending in the colon.
        /// </summary>
        public static string UnsupportedManifestFormat(string format) => P("不支援之更新清單格式代號：" + format, "Unsupported update manifest format ID: " + format, "未対応の更新マニフェスト形式 ID です：" + format);
        /// <summary>
        /// The field name payload stays untranslated in every variant so the text matches the
        /// manifest key.
        /// </summary>
        public static string PayloadUndecodable => P("更新清單 payload 欄位無法解碼。", "The update manifest payload field cannot be decoded.", "更新マニフェストの payload 欄をデコードできません。");
        public static string SignatureVerifyFailed => P("原廠離線公鑰 Ed25519 數位簽章驗證失敗！清單內容可能已遭竄改。", "Ed25519 signature verification against the vendor's offline public key failed! The manifest may have been tampered with.", "開発元オフライン公開鍵による Ed25519 署名の検証に失敗しました！マニフェストが改ざんされている可能性があります。");
        /// <summary>
        /// This text covers a signature that verified but whose signed payload disagrees with the
        /// unsigned outer fields; it is distinct from a signature failure.
        /// </summary>
        public static string OuterInnerMismatch => P("更新清單外層摘要與簽章保護之 payload 內容不一致，已安全攔截。", "The outer summary of the update manifest does not match the signature-protected payload; it was blocked.", "更新マニフェストの外側の概要と署名で保護された payload の内容が一致しないため、遮断しました。");
        /// <summary>
        /// The section names payload and manifest stay literal in all three variants.
        /// </summary>
        public static string SignedSectionMissing => P("更新清單缺少受簽章保護之 payload 或 manifest 區段。", "The update manifest has no signature-protected payload or manifest section.", "更新マニフェストに署名で保護された payload または manifest セクションがありません。");
        /// <summary>
        /// Two detail wrappers: the first for a JSON syntax failure, the second for any other
        /// verification error. Each appends the caller's text after a colon.
        /// </summary>
        public static string ManifestJsonError(string detail) => P("更新清單 JSON 語法解析失敗：" + detail, "Failed to parse the update manifest JSON: " + detail, "更新マニフェストの JSON を解析できません：" + detail);
        public static string ManifestVerifyError(string detail) => P("更新清單驗章異常：" + detail, "Error while verifying the update manifest: " + detail, "更新マニフェストの署名検証でエラーが発生しました：" + detail);
        /// <summary>
        /// The product value shown is whatever the caller passes, so the text can name either the
        /// expected product or the one found.
        /// </summary>
        public static string ProductMismatch(string product) => P("更新清單產品名稱不符：" + product, "The product name in the update manifest does not match: " + product, "更新マニフェストの製品名が一致しません：" + product);
        /// <summary>
        /// The field names version and build_date and the YYYY-MM-DD pattern stay literal in every
        /// language, so the text matches the manifest keys and date shape.
        /// </summary>
        public static string VersionOrDateMissing => P("更新清單缺少有效之版號（version）或建置日期（build_date YYYY-MM-DD）。", "The update manifest lacks a valid version (version) or build date (build_date YYYY-MM-DD).", "更新マニフェストに有効なバージョン（version）またはビルド日（build_date YYYY-MM-DD）がありません。");

        // ======================================================================
        // FetchManifestOnlineAsync：摘要橫幅（最長字串）
        // ======================================================================

        public static string UpToDateHeadline(string appVersion) => P("目前主程式（v" + appVersion + "）與加密參考資料庫已是最新狀態", "The program (v" + appVersion + ") and the encrypted reference database are up to date", "本体プログラム（v" + appVersion + "）と暗号化参照データベースは最新です");
        /// <summary>
        /// NoUpgradeNeeded has no parameter and ends with a period, so it can follow
        /// UpToDateHeadline as a short second line.
        /// </summary>
        public static string NoUpgradeNeeded => P("無須執行升級。", "No upgrade is needed.", "更新の必要はありません。");
        /// <summary>
        /// The read-only pair says only program upgrades are withheld; per-user reference packages
        /// remain updatable, and both texts must keep that split.
        /// </summary>
        public static string ReadOnlyHeadline => P("偵測到全機共用唯讀部署目錄：已自動隱藏個人主程式更新鈕", "Shared read-only installation folder detected: the personal program update button has been hidden", "全ユーザー共有の読み取り専用インストールフォルダーを検出しました：個人用の本体更新ボタンを非表示にしました");
        /// <summary>
        /// Explains the hidden button from ReadOnlyHeadline; it names the IT department as the
        /// source of program upgrades and keeps the per-user package as self-service.
        /// </summary>
        public static string ReadOnlyDetail => P("貴機構採資訊單位集中部署（安裝資料夾為唯讀屬性），主程式升級由資訊部門統一派送；使用者層級之加密法規參考資料包仍可免管理員權限熱更新。", "Your organization deploys centrally through its IT unit (the installation folder is read-only), so program upgrades are distributed by the IT department; the per-user encrypted regulation reference package can still be hot-updated without administrator rights.", "貴機関は情報部門による一括展開（インストールフォルダーは読み取り専用）のため、本体の更新は情報部門が一括配布します。ユーザー単位の暗号化法令参照パッケージは管理者権限なしでホット更新できます。");
        /// <summary>
        /// The same-generation patch trio (button, headline, detail) describes a release that stays
        /// inside the buyer's maintenance generation, unlike the blocked case below.
        /// </summary>
        public static string SameGenPatchDownloadButton => P("免費下載原世代安全性修補包", "Download the same-generation security patch free", "同世代のセキュリティ修正パッチを無償でダウンロード");
        public static string SameGenPatchHeadline(string version) => P("原維護世代重大安全性修補包（v" + version + "）— 可免費安心套用", "Critical security patch for your maintenance generation (v" + version + ") — free and safe to apply", "保守世代向けの重要なセキュリティ修正パッチ（v" + version + "）— 無償で安心して適用できます");
        /// <summary>
        /// The ≦ in Chinese and Japanese and ≤ in English state the eligibility rule the text
        /// asserts: the patch's baseline date is not later than the maintenance end. Both dates are
        /// inserted as given, so their format is the caller's.
        /// </summary>
        public static string SameGenPatchDetail(string baseline, string maintenanceUntil) => P($"本修補包建置基準日歸屬您原有的永久買斷維護世代（基準日 {baseline} ≦ 維護截止日 {maintenanceUntil}），升級後永久買斷簽證資格百分之百保留有效！", $"This patch's build baseline date belongs to your existing perpetual-license maintenance generation (baseline {baseline} ≤ maintenance end {maintenanceUntil}); your perpetual-license certification rights remain fully valid after the upgrade.", $"このパッチのビルド基準日はお客様の永久ライセンスの保守世代に属します（基準日 {baseline} ≦ 保守期限 {maintenanceUntil}）。更新後も永久ライセンスでの認証資格はそのまま有効です。");
        /// <summary>
        /// This headline shows the version, its release date and the maintenance end date side by
        /// side; the release date is described as later than the end date.
        /// </summary>
        public static string BlockedHeadline(string version, string buildDate, string maintenanceUntil) => P($"【買斷防鎖保護已啟動】新版 v{version}（發行日 {buildDate}）逾越您的免費維護截止日（{maintenanceUntil}）", $"[Perpetual-license protection active] New version v{version} (released {buildDate}) is later than your free maintenance end date ({maintenanceUntil})", $"【永久ライセンス保護が作動中】新バージョン v{version}（リリース日 {buildDate}）は無償保守期限（{maintenanceUntil}）を過ぎています");
        /// <summary>
        /// The embedded \n splits the text into an explanation and a choice between two actions;
        /// the option names quoted here should stay in step with the labels used for those actions.
        /// </summary>
        public static string BlockedDetail => P("為保護您的永久買斷權益，系統已主動隱藏直接覆蓋升級按鈕，徹底防止誤裝跨年度新版導致永久買斷授權退回試用評估版！\n您可選擇「保留現有買斷版繼續永久簽證」（現有全部已購功能永不過期、不斷炊），或「線上選購年度維護合約以解鎖新版」取得跨年度新法規與新工程模組。", "To protect your perpetual license, the direct overwrite upgrade button has been hidden so that installing a newer version from a later maintenance year cannot revert your perpetual license to the trial edition.\nYou can choose “Keep the current perpetual version” (all features you have purchased never expire) or “Buy annual maintenance online to unlock the new version” to get the new regulations and engineering modules of later years.", "永久ライセンスの権利を保護するため、上書き更新ボタンを非表示にし、年度をまたぐ新バージョンの誤インストールによって永久ライセンスが評価版に戻ることを防いでいます。\n「現在の永久ライセンス版を使い続ける」（購入済みの全機能は期限切れになりません）か、「年間保守契約をオンライン購入して新バージョンを解除」を選んで新年度の法令と技術モジュールを入手できます。");
        /// <summary>
        /// This button label carries no version, unlike SameGenPatchDownloadButton, so it fits any
        /// free upgrade.
        /// </summary>
        public static string FreeUpgradeButton => P("免費下載升級", "Free download & upgrade", "無償ダウンロード・更新");
        /// <summary>
        /// The badge string is placed in parentheses right after the version exactly as given, so
        /// passing a localized badge label keeps the headline in one language.
        /// </summary>
        public static string GreenAppHeadline(string version, string badge) => P($"偵測到相容新版 v{version}（{badge}）— 可免費下載升級", $"Compatible new version v{version} found ({badge}) — free download and upgrade available", $"互換性のある新バージョン v{version} を検出しました（{badge}）— 無償でダウンロード・更新できます");
        /// <summary>
        /// The vault version is concatenated unchanged; a null version turns into an empty string,
        /// leaving "version )" in English.
        /// </summary>
        public static string GreenVaultHeadline(string vaultVersion) => P("偵測到最新加密法規與測站資料包（版次 " + vaultVersion + "）— 可五秒免重裝熱更新", "Latest encrypted regulation and gauge station package found (version " + vaultVersion + ") — hot update in five seconds without reinstalling", "最新の暗号化法令・観測所データパッケージを検出しました（版 " + vaultVersion + "）— 再インストール不要、5 秒でホット更新できます");
        /// <summary>
        /// Builds the in-maintenance detail for a green upgrade, adding the comparison with the
        /// maintenance end date only when that date is known.
        /// </summary>
        public static string GreenPerpetualDetail(string buildDate, string maintenanceUntil)
        {
            // Null and empty both count as having no end date, so the comparison clause is dropped
            // entirely rather than printing a blank date.
            bool hasMaintenanceUntil = !string.IsNullOrEmpty(maintenanceUntil);
            // With buildDate "B" and maintenanceUntil "M" the English reads "(new version released
            // B ≤ maintenance end M)"; with an empty end date it reads "(new version released B)".
            // The same optional clause is built into each of the three variants, so they stay
            // aligned.
            return P("您的永久買斷授權尚在免費更新維護期內（新版發行日 " + buildDate + (hasMaintenanceUntil ? " ≦ 維護截止日 " + maintenanceUntil : "") + "），升級後完整保留永久買斷簽證權限。",
                     "Your perpetual license is still within its free update and maintenance period (new version released " + buildDate + (hasMaintenanceUntil ? " ≤ maintenance end " + maintenanceUntil : "") + "); you keep full perpetual-license certification rights after upgrading.",
                     "永久ライセンスはまだ無償の更新・保守期間内です（新バージョンのリリース日 " + buildDate + (hasMaintenanceUntil ? " ≦ 保守期限 " + maintenanceUntil : "") + "）。更新後も永久ライセンスでの認証権限をすべて保持します。");
        }

        // ======================================================================
        // InstallVaultDataFile 與 ApplyVaultDelta
        // ======================================================================

        public static string VaultEmpty => P("參考資料增量包內容為空。", "The reference data delta package is empty.", "参照データ差分パッケージが空です。");
        /// <summary>
        /// The JSON field name vault_sha256 stays literal so the text names the exact missing
        /// manifest field.
        /// </summary>
        public static string VaultShaMissing => P("更新清單缺少參考資料包安全雜湊（vault_sha256），拒絕寫入。", "The update manifest lacks the reference package security hash (vault_sha256); writing was refused.", "更新マニフェストに参照パッケージのセキュリティハッシュ（vault_sha256）がないため、書き込みを拒否しました。");
        /// <summary>
        /// Both hashes are inserted exactly as passed; no case or length normalisation happens
        /// here, so the caller decides how the hex strings look.
        /// </summary>
        public static string VaultShaMismatch(string expected, string actual) => P($"參考資料包 SHA-256 雜湊核對不符（預期 {expected}，實際 {actual}），已拒絕套用！", $"Reference package SHA-256 hash mismatch (expected {expected}, actual {actual}); it was not applied!", $"参照パッケージの SHA-256 ハッシュが一致しません（期待値 {expected}、実際 {actual}）。適用を拒否しました！");
        /// <summary>
        /// Two close variants of a mount refusal: the first names a failed structural parse, the
        /// second a failed format check. HGV1 stays literal in every language.
        /// </summary>
        public static string VaultStructureInvalid => P("參考資料包結構異常（非 HGV1 密文亦非合法 JSON 字典），拒絕掛載。", "The reference package structure is invalid (neither HGV1 ciphertext nor a valid JSON dictionary); mounting was refused.", "参照パッケージの構造が異常です（HGV1 暗号文でも有効な JSON 辞書でもありません）。マウントを拒否しました。");
        public static string VaultFormatInvalid => P("參考資料包格式驗證未通過（非 HGV1 加密封裝或有效資料結構），拒絕掛載。", "The reference package failed format validation (not an HGV1 encrypted package or a valid data structure); mounting was refused.", "参照パッケージの形式検証に失敗しました（HGV1 暗号化パッケージでも有効なデータ構造でもありません）。マウントを拒否しました。");
        /// <summary>
        /// Both success texts mean the package passed public-key verification and was mounted; they
        /// differ only in where it landed, the core vault here and the user data folder in
        /// VaultAppliedUserDir.
        /// </summary>
        public static string VaultAppliedCore(string vaultVersion) => P("✓ 加密法規與測站參考資料包（版次 " + vaultVersion + "）已完成公鑰驗章與本機熱掛載（核心金庫即時生效），計算書頁尾將誠實印出此資料包版次日期。", "✓ The encrypted regulation and gauge station reference package (version " + vaultVersion + ") passed public-key verification and was hot-mounted locally (effective immediately in the core vault); calculation report footers will state this package version and date.", "✓ 暗号化法令・観測所参照パッケージ（版 " + vaultVersion + "）の公開鍵署名検証と本機へのホットマウントが完了しました（コア保管庫で即時有効）。計算書のフッターにこのパッケージの版と日付が明記されます。");
        public static string VaultAppliedUserDir(string vaultVersion) => P("✓ 加密法規與測站參考資料包（版次 " + vaultVersion + "）已完成公鑰驗章與本機熱掛載（已就位於使用者資料目錄即時生效），計算書頁尾將誠實印出此資料包版次日期。", "✓ The encrypted regulation and gauge station reference package (version " + vaultVersion + ") passed public-key verification and was hot-mounted locally (placed in the user data folder and effective immediately); calculation report footers will state this package version and date.", "✓ 暗号化法令・観測所参照パッケージ（版 " + vaultVersion + "）の公開鍵署名検証と本機へのホットマウントが完了しました（ユーザーデータフォルダーに配置し即時有効）。計算書のフッターにこのパッケージの版と日付が明記されます。");
        /// <summary>
        /// The detail is appended after a colon, as in the other failure wrappers, and is not
        /// translated here.
        /// </summary>
        public static string VaultWriteFailed(string detail) => P("寫入使用者參考資料目錄失敗：" + detail, "Failed to write to the user reference data folder: " + detail, "ユーザー参照データフォルダーへの書き込みに失敗しました：" + detail);

        // ======================================================================
        // PrepareAppUpdatePackageAsync（背景暫存與 Zip 展開）
        // ======================================================================

        public static string GateBlockedStaging => P("智慧防鎖閘門攔截：目前授權維護期狀態不允許直接套用此主程式更新包（防止永久買斷授權失效）。", "Blocked by the license protection gate: your current maintenance status does not allow this program update package to be applied directly (to keep your perpetual license valid).", "ライセンス保護ゲートにより遮断しました：現在の保守期間の状態では、この本体更新パッケージを直接適用できません（永久ライセンスの失効を防ぐため）。");
        /// <summary>
        /// Wording parallels VaultShaMissing for the program package: a missing hash leads to a
        /// refusal before extraction, not just a warning.
        /// </summary>
        public static string AppShaMissing => P("更新清單缺少主程式更新包之 SHA-256 安全雜湊值，拒絕解壓。", "The update manifest lacks the SHA-256 hash of the program update package; extraction was refused.", "更新マニフェストに本体更新パッケージの SHA-256 ハッシュ値がないため、展開を拒否しました。");
        /// <summary>
        /// Expected and actual hashes are inserted verbatim, matching the shape of VaultShaMismatch
        /// so both mismatch reports read alike.
        /// </summary>
        public static string AppShaMismatch(string expected, string actual) => P($"主程式更新包 SHA-256 安全雜湊不符（預期 {expected}，實際 {actual}），已拒絕解壓執行！", $"Program update package SHA-256 hash mismatch (expected {expected}, actual {actual}); extraction and execution were refused!", $"本体更新パッケージの SHA-256 ハッシュが一致しません（期待値 {expected}、実際 {actual}）。展開・実行を拒否しました！");
        /// <summary>
        /// The file name goes in parentheses and the error text after the colon, so one message can
        /// report which binary failed and why.
        /// </summary>
        public static string BinaryCheckFailed(string fileName, string error) => P("更新包內執行檔或動態連結庫安全檢核未通過（" + fileName + "）：" + error, "An executable or DLL in the update package failed the security check (" + fileName + "): " + error, "更新パッケージ内の実行ファイルまたは DLL がセキュリティ検査に合格しませんでした（" + fileName + "）：" + error);
        /// <summary>
        /// The text says the backup and swap happen at exit or on an explicit finish; keep it in
        /// step with UpgradeDeferredUntilExit and RestartNowPrompt.
        /// </summary>
        public static string StagedReady(string version) => P("✓ 新版 v" + version + " 已於背景暫存區完成 SHA-256 安全雜湊核驗就緒，將於關閉軟體或點擊完成更新時自動備份舊版並平滑升級。", "✓ New version v" + version + " passed SHA-256 verification in the background staging area and is ready; the old version will be backed up and the upgrade applied when you close the program or click to finish updating.", "✓ 新バージョン v" + version + " はバックグラウンドのステージング領域で SHA-256 ハッシュ検証を完了し、準備ができました。プログラムの終了時または更新完了のクリック時に旧版を自動バックアップして更新します。");
        /// <summary>
        /// The general wrapper for extraction or preparation failures whose cause has no dedicated
        /// message.
        /// </summary>
        public static string StagingFailed(string detail) => P("解壓準備更新包失敗：" + detail, "Failed to extract and prepare the update package: " + detail, "更新パッケージの展開・準備に失敗しました：" + detail);
        /// <summary>
        /// Zip Slip is the well-known name for archive entries whose paths escape the extraction
        /// folder; PackagePathInvalid covers entry paths that are malformed in other ways.
        /// </summary>
        public static string ZipSlip => P("偵測到壓縮包路徑穿越攻擊（Zip Slip），已拒絕解壓。", "A path traversal attack in the archive (Zip Slip) was detected; extraction was refused.", "アーカイブのパストラバーサル攻撃（Zip Slip）を検出したため、展開を拒否しました。");
        public static string PackagePathInvalid => P("更新包檔案路徑不合法，已拒絕解壓。", "A file path in the update package is invalid; extraction was refused.", "更新パッケージ内のファイルパスが不正なため、展開を拒否しました。");
        /// <summary>
        /// The three short texts from here name individual image checks: file size, the MZ
        /// signature that opens every Windows executable image, and the code-signing certificate
        /// structure.
        /// </summary>
        public static string BinaryTooSmall => P("執行檔或動態連結庫長度異常過小。", "The executable or DLL is abnormally small.", "実行ファイルまたは DLL のサイズが異常に小さいです。");
        public static string NotPeImage => P("非有效之 Windows 可執行映像檔（缺 MZ 標頭）。", "Not a valid Windows executable image (MZ header missing).", "有効な Windows 実行イメージではありません（MZ ヘッダーがありません）。");
        public static string AuthenticodeInvalid => P("作業系統程式碼數位簽章憑證結構無效。", "The operating system code-signing certificate structure is invalid.", "OS のコード署名証明書の構造が無効です。");

        // ======================================================================
        // EmergencyRollback
        // ======================================================================

        public static string NoRollbackSlots => P("本機歷史版本回退槽目前尚無備份之舊版核心。", "The local version rollback slots do not contain any backed-up older core yet.", "本機の旧バージョン ロールバックスロットには、バックアップ済みの旧コアがまだありません。");
        /// <summary>
        /// The rollback texts form a chain of refusals: no slots at all, an unknown slot id, a
        /// missing slot folder, then a fingerprint mismatch.
        /// </summary>
        public static string SlotNotFound(string slotId) => P("找不到指定之歷史回退槽：" + slotId, "The specified rollback slot was not found: " + slotId, "指定されたロールバックスロットが見つかりません：" + slotId);
        public static string SlotFolderMissing(string version) => P("回退槽 v" + version + " 備份資料夾遺失，無法執行回退。", "The backup folder of rollback slot v" + version + " is missing; rollback cannot be performed.", "ロールバックスロット v" + version + " のバックアップフォルダーが見つからないため、ロールバックできません。");
        /// <summary>
        /// The program mismatch reports both fingerprints, but the core library mismatch on the
        /// next line gives none, so the two texts are not symmetric.
        /// </summary>
        public static string SlotExeHashMismatch(string expected, string actual) => P($"回退槽主程式指紋異常（預期 {expected}，實際 {actual}），已拒絕回退以保護系統安全。", $"The program fingerprint in the rollback slot is abnormal (expected {expected}, actual {actual}); rollback was refused to protect the system.", $"ロールバックスロットの本体プログラムの指紋が異常です（期待値 {expected}、実際 {actual}）。システム保護のためロールバックを拒否しました。");
        public static string SlotDllHashMismatch => P("回退槽計算核心 hy_ffi.dll 指紋異常，已拒絕回退以保護計算正確性。", "The fingerprint of the calculation core hy_ffi.dll in the rollback slot is abnormal; rollback was refused to protect calculation accuracy.", "ロールバックスロットの計算コア hy_ffi.dll の指紋が異常です。計算の正確性を守るためロールバックを拒否しました。");
        /// <summary>
        /// Seconds use the 0.00 format with the current culture's decimal separator: 9.876 prints
        /// as "9.88", and 1.5 prints as "1.50".
        /// </summary>
        public static string RolledBack(double seconds, string version, string buildDate) => P($"✓ 已於 {seconds:0.00} 秒內無損切換回歷史穩定版 v{version}（建置日 {buildDate}）核心！", $"✓ Switched back to the stable core v{version} (built {buildDate}) without loss in {seconds:0.00} s!", $"✓ {seconds:0.00} 秒で安定版 v{version}（ビルド日 {buildDate}）のコアに無損失で切り替えました！");
        /// <summary>
        /// Describes a rollback that cannot happen while this process runs and is handed to a
        /// separate bootstrapper after the window closes.
        /// </summary>
        public static string RollbackDeferred(string version) => P("已備妥獨立回退引導程序，關閉目前視窗後將於兩秒內自動切換回 v" + version + " 核心並重新啟動。", "A standalone rollback bootstrapper is ready; after you close this window it will switch back to the v" + version + " core within two seconds and restart.", "独立したロールバック起動プログラムを用意しました。このウィンドウを閉じると 2 秒以内に v" + version + " のコアに切り替えて再起動します。");

        // ======================================================================
        // CompleteStagedUpgrade
        // ======================================================================

        public static string StagedDirMissing => P("找不到已驗章就緒之新版暫存目錄。", "The verified staging folder for the new version was not found.", "署名検証済みの新バージョンのステージングフォルダーが見つかりません。");
        /// <summary>
        /// The error text goes in parentheses and the restored version after it; the text states
        /// the old version was restored, not just that deployment failed.
        /// </summary>
        public static string DeployFailedRestored(string error, string currentVersion) => P($"更新部署異常（{error}），系統已自動自回退槽完整還原舊版 v{currentVersion}。", $"The update deployment failed ({error}); the previous version v{currentVersion} was fully restored from the rollback slot.", $"更新の展開でエラーが発生しました（{error}）。ロールバックスロットから旧バージョン v{currentVersion} を完全に復元しました。");
        /// <summary>
        /// The reason is inserted as given; LocalizeHealReason below turns a stored Chinese reason
        /// into the current language. The seconds use the same 0.00 format as RolledBack.
        /// </summary>
        public static string AutoHealed(string targetVersion, string reason, double seconds, string currentVersion) => P($"【防變磚自動自癒完成】偵測到新版 v{targetVersion} 啟動異常（{reason}），已於 {seconds:0.00} 秒內自動自回退槽完整復原穩定版 v{currentVersion}！", $"[Automatic self-healing complete] New version v{targetVersion} failed to start ({reason}); the stable version v{currentVersion} was fully restored from the rollback slot in {seconds:0.00} s!", $"【起動不能防止の自動復旧完了】新バージョン v{targetVersion} の起動異常（{reason}）を検出し、{seconds:0.00} 秒でロールバックスロットから安定版 v{currentVersion} を完全に復元しました！");
        /// <summary>
        /// The parameters are (current, target), but the text names the target version first; keep
        /// that order in mind when changing the call site.
        /// </summary>
        public static string UpgradeDeferredUntilExit(string currentVersion, string targetVersion) => P($"✓ 新版 v{targetVersion} 已下載並通過驗章，舊版 v{currentVersion} 已備份至回退保險箱。程式執行中無法覆寫自身檔案：關閉 HyGeoWorks 後將自動完成升級並重新開啟新版。", $"✓ v{targetVersion} has been downloaded and verified, and v{currentVersion} has been backed up to the rollback vault. A running program cannot overwrite its own files: the upgrade finishes automatically after you close HyGeoWorks, and the new version then opens.", $"✓ 新バージョン v{targetVersion} をダウンロードして署名を検証し、旧バージョン v{currentVersion} をロールバック保管庫にバックアップしました。実行中のプログラムは自身のファイルを上書きできないため、HyGeoWorks を閉じると自動的に更新を完了し、新バージョンを起動します。");
        /// <summary>
        /// The version appears twice: in the lead-in and inside the installer file name, so it must
        /// be a bare version without a leading v.
        /// </summary>
        public static string InstallerOnlyRelease(string version) => P($"v{version} 請以安裝檔升級：已開啟官網下載中心，下載 HyGeoWorks-Setup-{version}.exe 後關閉 HyGeoWorks 再執行安裝即可（授權與設定保留）。", $"v{version} is installed with the installer: the download page has been opened. Download HyGeoWorks-Setup-{version}.exe, close HyGeoWorks and run it (your license and settings are kept).", $"v{version} はインストーラーで更新します。ダウンロードページを開きました。HyGeoWorks-Setup-{version}.exe をダウンロードし、HyGeoWorks を閉じてから実行してください（ライセンスと設定は保持されます）。");
        /// <summary>
        /// The title and prompt form one confirmation dialog; the prompt explains that No defers
        /// the upgrade to a later exit, with the line break separating question from explanation.
        /// </summary>
        public static string RestartNowTitle => P("關閉並完成升級", "Close and finish the upgrade", "閉じて更新を完了");
        public static string RestartNowPrompt(string targetVersion) => P("要現在關閉 HyGeoWorks 以完成升級至 v" + targetVersion + " 嗎？\n（未儲存之專案會先詢問是否儲存；選「否」則於您之後關閉程式時完成升級。）", "Close HyGeoWorks now to finish upgrading to v" + targetVersion + "?\n(You will be asked to save any unsaved project first. Choose No to finish the upgrade when you close the program later.)", "今すぐ HyGeoWorks を閉じて v" + targetVersion + " への更新を完了しますか？\n（未保存のプロジェクトがあれば先に保存を確認します。「いいえ」を選ぶと、後でプログラムを閉じたときに更新を完了します。）");
        /// <summary>
        /// Same (current, target) parameter order as UpgradeDeferredUntilExit, but here the current
        /// version is named first in the text.
        /// </summary>
        public static string UpgradeDone(string currentVersion, string targetVersion) => P($"✓ 已備份舊版 v{currentVersion} 至回退保險箱，並平滑升級至新版 v{targetVersion}（啟動健康自檢通過）！", $"✓ Backed up v{currentVersion} to the rollback vault and upgraded smoothly to v{targetVersion} (startup health check passed)!", $"✓ 旧バージョン v{currentVersion} をロールバック保管庫にバックアップし、新バージョン v{targetVersion} へ更新しました（起動時の健全性チェックに合格）！");
        /// <summary>
        /// The Chinese variant is built from HealUnhandledPrefixZh, so in Chinese the result is
        /// exactly that prefix plus the detail. LocalizeHealReason can therefore split such a
        /// stored string back into its detail.
        /// </summary>
        public static string HealUnhandled(string detail) => P(HealUnhandledPrefixZh + detail, "An unhandled exception occurred within three seconds of starting the new version: " + detail, "新バージョンの起動後 3 秒以内に未処理の例外が発生しました：" + detail);

        /// <summary>教育級單語言提示 M1-S1：<see cref="LocalizeHealReason"/> 之「中文原句 → 三語文案」對照表（鍵同時作自癒冷卻清單值，不得改為翻譯句）。</summary>
        private static readonly Dictionary<string, (string En, string Ja)> HealReasons = new()
        {
            ["新版啟動三秒內自我健康檢核回報異常或崩潰中止"] = ("The new version reported a health-check failure or crashed within three seconds of starting", "新バージョンが起動後 3 秒以内に健全性チェックの異常を報告したか、クラッシュしました"),
            ["新版執行檔或計算核心動態連結庫健康自檢未通過"] = ("The new executable or calculation core DLL failed the health check", "新バージョンの実行ファイルまたは計算コア DLL が健全性チェックに合格しませんでした"),
            ["新版啟動健康自檢逾時（超過 3 秒無回應）"] = ("The new version's startup health check timed out (no response for more than 3 seconds)", "新バージョンの起動時健全性チェックがタイムアウトしました（3 秒以上応答なし）"),
        };

        /// <summary>教育級單語言提示 M1-S1：防變磚自癒失敗原因中文原句 → 暫存檔 persist 值之語言本地化（漸進式揭露：開發者診斷原文 <c>status.txt.last_heal.fail_reason</c> 恆為中文）。</summary>
        public static string LocalizeHealReason(string reasonZh)
        {
            // A null reason becomes an empty string, so every later step works on a non-null
            // value.
            string raw = reasonZh ?? "";
            // Chinese interface or empty input: the stored text is already what should be shown,
            // so it is returned unchanged.
            if (UiI18n.IsZh || raw.Length == 0) return raw;
            // The lookup uses the default ordinal string comparer, so a reason matches only
            // character for character. In the HealReasons initializer a repeated key would
            // silently replace the earlier entry, because index initializers assign rather than
            // add.
            if (HealReasons.TryGetValue(raw, out var en)) return UiI18n.IsJa ? en.Ja : en.En;
            // Ordinal prefix matching is culture-independent. For the prefix followed by "X",
            // Substring drops the prefix length and HealUnhandled("X") rebuilds the message in the
            // current language around "X".
            if (raw.StartsWith(HealUnhandledPrefixZh, StringComparison.Ordinal))
                return HealUnhandled(raw.Substring(HealUnhandledPrefixZh.Length));
            // An unrecognised reason is returned in its original Chinese rather than dropped, so
            // the text still appears even without a translation.
            return raw;
        }

        // ======================================================================
        // VerifyAndInstallOfflineBundle（離線簽章升級包）
        // ======================================================================

        public static string BundleNotFound => P("找不到指定的離線簽章更新包檔案。", "The specified signed offline update package file was not found.", "指定された署名付きオフライン更新パッケージのファイルが見つかりません。");
        /// <summary>
        /// The file name manifest.json stays literal in every language because it names the
        /// expected entry inside the bundle.
        /// </summary>
        public static string BundleNoManifest => P("離線更新包缺少簽章更新清單（manifest.json）。", "The offline update package has no signed update manifest (manifest.json).", "オフライン更新パッケージに署名付き更新マニフェスト（manifest.json）がありません。");
        /// <summary>
        /// Same pattern as UnsupportedManifestFormat but for the bundle container; the format code
        /// is inserted as given.
        /// </summary>
        public static string UnsupportedBundleFormat(string format) => P("不支援之離線更新封裝格式：" + format, "Unsupported offline update package format: " + format, "未対応のオフライン更新パッケージ形式です：" + format);
        /// <summary>
        /// The detail follows the colon; the text allows either damage or tampering as the cause
        /// without deciding between them.
        /// </summary>
        public static string BundleUnreadable(string detail) => P("無法解析離線更新封裝檔（檔案可能損毀或遭竄改）：" + detail, "Cannot parse the offline update package (the file may be damaged or tampered with): " + detail, "オフライン更新パッケージを解析できません（ファイルの破損または改ざんの可能性があります）：" + detail);
        /// <summary>
        /// This is a notice about a skipped step rather than a failure, and it carries no detail
        /// parameter.
        /// </summary>
        public static string CrossGenVaultSkipped => P("跨年度參考資料包屬新維護期範圍，已依買斷防鎖閘門略過覆寫。", "The reference package belongs to a later maintenance period, so the perpetual-license protection gate skipped overwriting it.", "年度をまたぐ参照パッケージは新しい保守期間の範囲に属するため、永久ライセンス保護ゲートにより上書きをスキップしました。");
        /// <summary>
        /// The two bundle failure wrappers separate the reference package check from the program
        /// check, so each failure names which part of the bundle was rejected.
        /// </summary>
        public static string BundleVaultFailed(string detail) => P("離線更新包之參考資料包雜湊驗證失敗：" + detail, "Hash verification of the reference package in the offline update package failed: " + detail, "オフライン更新パッケージ内の参照パッケージのハッシュ検証に失敗しました：" + detail);
        public static string BundleAppFailed(string detail) => P("離線更新包之主程式雜湊或映像檢核失敗：" + detail, "Hash or image check of the program in the offline update package failed: " + detail, "オフライン更新パッケージ内の本体プログラムのハッシュまたはイメージ検査に失敗しました：" + detail);

        // ======================================================================
        // 內建基準庫版次字串（永久身分識別，不受語系影響）
        // ======================================================================

        /// <summary>內建基準參考資料庫版次字串（永久身分識別）。向下相容舊鍵：讀取舊版 UI 語系固定化之磁碟日誌（內建基準庫文字）時，無論當前語系一律視為相同身分保留。</summary>
        public static string BuiltinVaultVersion => P("2026.01（內建基準庫）", "2026.01 (built-in baseline)", "2026.01（内蔵基準版）");

        /// <summary>判定某版次字串是否為內建基準庫（永久身分識別，跨全部 UI 語系）。</summary>
        public static bool IsBuiltinVaultVersion(string v) =>
            v == "2026.01（內建基準庫）" || v == "2026.01 (built-in baseline)" || v == "2026.01（内蔵基準版）";
    }
}
