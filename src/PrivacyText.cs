/*
 * Holds the Chinese, English and Japanese wording for device checks, a numbered diagnostic report,
 * module titles, crash summaries and diagnostic-sending outcomes. Members are expression-bodied,
 * so each read calls P again and follows whichever language UiI18n reports at that moment. Caching
 * a result in a field would freeze its language. Builders such as OsWindows11 or WhiteboxLine2
 * take fragments that are already localized, and ModuleTitle maps stable Chinese keys to English
 * or Japanese titles through a dictionary.
 */
using System;

namespace HydroStudio
{
    /// <summary>
    /// 隱私與診斷相關介面文字的中、英、日對照。
    /// </summary>
    internal static class PrivacyText
    {
        /// <summary>
        /// Forwards the three variants to UiI18n.Pick in zh, en, ja order; keep that order when
        /// adding members.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        // ===== 設備性能體檢 =====
        public static string ArchX64
            => P("六十四位元", "64-bit", "64 ビット");

        public static string ArchArm64
            => P("ARM64架構", "ARM64", "ARM64");

        public static string ArchX86
            => P("三十二位元", "32-bit", "32 ビット");

        public static string ArchOther
            => P("標準架構", "standard architecture", "標準アーキテクチャ");

        /// <summary>
        /// The Chinese variant appends arch directly, while English and Japanese insert a space
        /// first, so arch should carry no leading space. For example, OsWindows11(ArchX64) yields
        /// "Windows 11 64-bit" in English. arch is evaluated by the caller, so pass a label read in
        /// the same language.
        /// </summary>
        public static string OsWindows11(string arch)
            => P("視窗十一" + arch, "Windows 11 " + arch, "Windows 11 " + arch);

        public static string OsWindows10(string arch)
            => P("視窗十" + arch, "Windows 10 " + arch, "Windows 10 " + arch);

        public static string OsDesktop(string arch)
            => P("桌面系統" + arch, "Desktop OS " + arch, "デスクトップ OS " + arch);

        public static string VmVirtualized
            => P("虛擬化或容器環境", "Virtualized or container environment", "仮想化またはコンテナー環境");

        public static string VmPhysical
            => P("實體工程工作站", "Physical engineering workstation", "物理エンジニアリングワークステーション");

        public static string TierUltra
            => P("極致畫質檔", "Ultra quality tier", "最高画質レベル");

        public static string TierStandardIntegrated
            => P("標準整合顯卡檔", "Standard integrated graphics tier", "標準内蔵 GPU レベル");

        public static string TierMobilePowerSave
            => P("行動省電檔", "Mobile power-saving tier", "モバイル省電力レベル");

        public static string TierNativeFallback
            => P("無顯卡原生備援檔", "Native fallback tier (no GPU)", "GPU なしのネイティブ代替レベル");

        /// <summary>
        /// This is returned as plain text, so it can stand where WhiteboxLine2 expects a frame-rate
        /// band string.
        /// </summary>
        public static string FpsNotSampled
            => P("尚未取樣", "not sampled yet", "未計測");

        /// <summary>
        /// The Whitebox lines carry their own 1) to 4) prefixes, so reordering or inserting a line
        /// means renumbering the text in all three languages.
        /// </summary>
        public static string WhiteboxLine1(string version, string market)
            => P("1) 程式版本與語系市場：" + version + "｜市場代碼：" + market,
                 "1) Program version and language market: " + version + " | Market code: " + market,
                 "1) プログラムのバージョンと言語市場：" + version + "｜市場コード：" + market);

        public static string WhiteboxLine2(string tier, string fpsBand)
            => P("2) 三維場景渲染後端檔位：" + tier + "｜平均影格率區間：" + fpsBand,
                 "2) 3D scene rendering tier: " + tier + " | Average frame-rate band: " + fpsBand,
                 "2) 3D シーンの描画レベル：" + tier + "｜平均フレームレート帯：" + fpsBand);

        /// <summary>
        /// count is printed as given, and zero prints as 0 with no special wording.
        /// </summary>
        public static string WhiteboxLine3(int count)
            => P($"3) 圖形硬體上下文遺失自動復活觸發次數：{count} 次",
                 $"3) Automatic recoveries from graphics context loss: {count}",
                 $"3) グラフィックスコンテキスト喪失からの自動復帰回数：{count} 回");

        public static string WhiteboxLine4
            => P("4) 各工程計算模組執行成功次數與收斂錯誤碼（零輸入數值／零座標）：",
                 "4) Successful runs and convergence error codes per engineering module (no input values / no coordinates):",
                 "4) 技術計算モジュールごとの実行成功回数と収束エラーコード（入力値・座標は含みません）：");

        /// <summary>
        /// This is a fixed placeholder for when there are no module rows; its counts are literal
        /// text, not parameters.
        /// </summary>
        public static string WhiteboxNoModules
            => P("   ‧ 尚無模組執行紀錄：成功 0 次／錯誤碼 0",
                 "   ‧ No module runs recorded yet: 0 successful / error code 0",
                 "   ‧ モジュールの実行記録はまだありません：成功 0 回／エラーコード 0");

        /// <summary>
        /// Rows start with three spaces and a bullet, so they read as an indented list under
        /// WhiteboxLine4. module is inserted as given, so pass the result of ModuleTitle to get a
        /// localized name.
        /// </summary>
        public static string WhiteboxModuleRow(string module, int successCount, int errorCode)
            => P($"   ‧ {module}：成功 {successCount} 次／錯誤碼 {errorCode}",
                 $"   ‧ {module}: {successCount} successful / error code {errorCode}",
                 $"   ‧ {module}：成功 {successCount} 回／エラーコード {errorCode}");

        /// <summary>
        /// Summarizes the modules not listed one by one. count is how many were folded in, and
        /// successCount and errorCode are whatever combined values the caller supplies.
        /// </summary>
        public static string WhiteboxRestRow(int count, int successCount, int errorCode)
            => P($"   ‧ 其餘 {count} 項模組彙計：成功 {successCount} 次／錯誤碼 {errorCode}",
                 $"   ‧ Other {count} modules combined: {successCount} successful / error code {errorCode}",
                 $"   ‧ その他 {count} モジュールの合計：成功 {successCount} 回／エラーコード {errorCode}");

        // 市場代碼的顯示名稱
        public static string MarketUs => P("美國（US）", "United States (US)", "米国（US）");
        /// <summary>
        /// Each market name keeps its two-letter code in parentheses in every language, so the code
        /// stays recognizable whichever language is active.
        /// </summary>
        public static string MarketUk => P("英國（UK）", "United Kingdom (UK)", "英国（UK）");
        public static string MarketJp => P("日本（JP）", "Japan (JP)", "日本（JP）");
        public static string MarketTw => P("臺灣（TW）", "Taiwan (TW)", "台湾（TW）");

        // ===== 工程模組標題（key 為穩定識別碼，對照只影響顯示，絕不改動 key）=====
        private static readonly System.Collections.Generic.Dictionary<string, (string En, string Ja)> ModuleTitles =
            new System.Collections.Generic.Dictionary<string, (string En, string Ja)>(System.StringComparer.Ordinal)
            {
                // Keys are the Chinese module names and must match the names callers pass exactly,
                // because the Ordinal comparer compares exact code units. A key that differs by
                // whitespace or Unicode normalization misses, and ModuleTitle then falls back to
                // the raw key. Each value holds the English and Japanese titles; Chinese needs no
                // entry because the key itself is shown.
                ["箱涵配筋"] = ("Box culvert reinforcement", "ボックスカルバート配筋"),
                ["擋土牆檢核"] = ("Retaining wall check", "擁壁の照査"),
                ["懸臂式擋土牆"] = ("Cantilever retaining wall", "片持ち梁式擁壁"),
                ["扶壁式擋土牆"] = ("Counterfort retaining wall", "控え壁式擁壁"),
                ["邊坡穩定分析"] = ("Slope stability analysis", "斜面安定解析"),
                ["邊坡圓弧滑動"] = ("Circular slip of slopes", "斜面の円弧すべり"),
                ["滯洪池演算"] = ("Detention pond routing", "調整池の洪水追跡"),
                ["二維淹水模擬"] = ("2D flood simulation", "2 次元氾濫シミュレーション"),
                ["涵洞水理演算"] = ("Culvert hydraulics", "カルバートの水理計算"),
                ["明渠水理設計"] = ("Open channel hydraulic design", "開水路の水理設計"),
                ["排水溝配筋"] = ("Drainage ditch reinforcement", "排水路の配筋"),
                ["基樁承載與配筋"] = ("Pile bearing capacity & reinforcement", "杭の支持力・配筋"),
                ["土壤液化評估"] = ("Soil liquefaction assessment", "液状化判定"),
                ["鋼板樁深開挖"] = ("Steel sheet pile deep excavation", "鋼矢板による深い掘削"),
                ["橋墩沖刷檢核"] = ("Bridge pier scour check", "橋脚の洗掘照査"),
                ["蓄水池裂縫配筋"] = ("Water tank crack-control reinforcement", "貯水槽のひび割れ制御配筋"),
                ["管渠縱斷面水理"] = ("Sewer longitudinal profile hydraulics", "管渠縦断の水理計算"),
                ["道路幾何設計"] = ("Road geometric design", "道路線形設計"),
                ["鋪面結構數設計"] = ("Pavement structural number design", "舗装の構造数設計"),
                ["施工假設工程"] = ("Temporary works", "仮設工"),
                ["工程碳排估算"] = ("Construction carbon emission estimate", "工事の炭素排出量の推計"),
                ["開挖底面穩定快篩"] = ("Excavation base stability screening", "掘削底面の安定簡易照査"),
                ["水保工程減碳方案比較"] = ("Carbon reduction comparison for soil and water conservation works", "水土保持工事の炭素削減案比較"),
                ["整合專案演算"] = ("Integrated project calculation", "統合プロジェクト計算"),
                ["通用計算模組"] = ("General calculation module", "汎用計算モジュール"),
            };

        /// <summary>
        /// Returns a display title for a module key. In Chinese the key is returned without a
        /// lookup. Otherwise the dictionary supplies the Japanese title when UiI18n.IsJa holds, and
        /// the English title for any other language. For example, "箱涵配筋" becomes "Box culvert
        /// reinforcement" in English, while an unlisted key comes back unchanged in every language.
        /// </summary>
        public static string ModuleTitle(string key)
        {
            // IsZh is tested first, so a null key returns null in Chinese, whereas in other
            // languages TryGetValue throws ArgumentNullException for null.
            if (UiI18n.IsZh || !ModuleTitles.TryGetValue(key, out var titles))
            {
                return key;
            }

            return UiI18n.IsJa ? titles.Ja : titles.En;
        }

        // ===== 錯誤碼摘要 =====
        public static string CrashRaw(string errorCode, string exceptionType, string message, string stackTrace)
            => P($"錯誤代碼：{errorCode}\n例外型別：{exceptionType}\n訊息摘要：{message}\n呼叫堆疊：\n{stackTrace}",
                 $"Error code: {errorCode}\nException type: {exceptionType}\nMessage: {message}\nCall stack:\n{stackTrace}",
                 $"エラーコード：{errorCode}\n例外の型：{exceptionType}\nメッセージ概要：{message}\n呼び出し履歴：\n{stackTrace}");

        /// <summary>
        /// The timestamp uses the custom format yyyy-MM-dd HH:mm:ss with a 24-hour clock and no
        /// offset. It therefore shows the clock time of generatedAt's own offset, without saying
        /// which offset that is.
        /// </summary>
        public static string CrashHeader(DateTimeOffset generatedAt)
            => P($"【待確認之已洗白崩潰錯誤碼摘要】（產生時間：{generatedAt:yyyy-MM-dd HH:mm:ss}）",
                 $"[Scrubbed crash error-code summary awaiting confirmation] (generated: {generatedAt:yyyy-MM-dd HH:mm:ss})",
                 $"【確認待ちの伏字処理済みクラッシュエラーコード概要】（作成日時：{generatedAt:yyyy-MM-dd HH:mm:ss}）");

        public static string CrashVersionLine(string version, string errorCode)
            => P("程式版本：" + version + "｜錯誤分類碼：" + errorCode,
                 "Program version: " + version + " | Error category code: " + errorCode,
                 "プログラムのバージョン：" + version + "｜エラー分類コード：" + errorCode);

        /// <summary>
        /// Begins with a newline so that, when appended, the marker lands on its own line after the
        /// cut text. The 2,000-byte figure is only wording here and is not checked by this class.
        /// </summary>
        public static string CrashTruncated
            => P("\n…（已截斷以符合 < 2,000 位元組上限）",
                 "\n… (truncated to stay under the 2,000-byte limit)",
                 "\n…（2,000 バイトの上限内に収めるため切り詰めました）");

        public static string NoPendingCrash
            => P("目前無待傳送之錯誤碼摘要。", "There is no error-code summary waiting to be sent.", "送信待ちのエラーコード概要はありません。");

        public static string CrashSent
            => P("已送出匿名錯誤碼摘要，本機暫存檔已清除。",
                 "The anonymous error-code summary was sent and the local temporary file was deleted.",
                 "匿名のエラーコード概要を送信し、本機の一時ファイルを削除しました。");

        /// <summary>
        /// These outcome messages state that the local temporary file was deleted, but the text
        /// deletes nothing itself, so it belongs after the deletion has happened.
        /// </summary>
        public static string CrashServerStatus(int status)
            => P($"伺服器回應 {status}，已清除本機暫存檔（不於背景重試）。",
                 $"The server responded with {status}; the local temporary file was deleted (no background retry).",
                 $"サーバーの応答は {status} でした。本機の一時ファイルを削除しました（バックグラウンドでの再試行なし）。");

        /// <summary>
        /// error is embedded inside parentheses unchanged, so a multi-line exception message breaks
        /// the one-line layout.
        /// </summary>
        public static string CrashSendFailed(string error)
            => P("未完成傳送（" + error + "），已清除本機暫存檔，絕不於背景自動重試。",
                 "Sending was not completed (" + error + "); the local temporary file was deleted and will never be retried in the background.",
                 "送信を完了できませんでした（" + error + "）。本機の一時ファイルを削除しました。バックグラウンドで自動再試行することはありません。");

        // ===== 匿名技術診斷 =====
        public static string DiagOptOut
            => P("匿名技術診斷預設關閉（未勾選同意），不發送任何封包。",
                 "Anonymous technical diagnostics are off by default (consent not given), so no packets are sent.",
                 "匿名の技術診断は既定で無効です（同意なし）。パケットは一切送信しません。");

        /// <summary>
        /// The seven-day interval and the 2,000-byte limit appear only as literal text in these
        /// messages; if those thresholds change, all three variants must be edited to match.
        /// </summary>
        public static string DiagThrottled
            => P("距離上次啟動合併傳送未滿七天，依節流規範略過本次傳送。",
                 "Less than seven days have passed since the last combined startup transmission, so this one was skipped under the throttling rule.",
                 "前回の起動時のまとめ送信から 7 日未満のため、送信間隔の規定により今回の送信をスキップしました。");

        public static string DiagTooLarge
            => P("診斷摘要超過 2,000 位元組安全上限，已中止傳送。",
                 "The diagnostic summary exceeds the 2,000-byte safety limit; sending was stopped.",
                 "診断概要が 2,000 バイトの安全上限を超えたため、送信を中止しました。");

        public static string DiagSent
            => P("已完成每七天一次之匿名明文技術摘要傳送。",
                 "The weekly anonymous plain-text technical summary has been sent.",
                 "7 日に 1 回の匿名の平文技術概要の送信が完了しました。");

        public static string DiagStatus(int status)
            => P($"診斷端點回應狀態 {status}。",
                 $"The diagnostics endpoint returned status {status}.",
                 $"診断エンドポイントの応答ステータス {status}。");

        /// <summary>
        /// error is appended after the colon as given, with no closing period in any language.
        /// </summary>
        public static string DiagSkipped(string error)
            => P("診斷連線略過：" + error, "Diagnostics connection skipped: " + error, "診断の接続をスキップしました：" + error);
    }
}
