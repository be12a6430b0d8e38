/*
 * Supplies the display strings for the peer referral and renewal-credit panel. Each property or
 * method builds its Chinese, English and Japanese variants and passes them to UiI18n.Pick on every
 * read, so a language change shows up the next time the value is read. Parameterised entries put
 * caller-supplied values (rates, counts, codes, dates, error details) into all three variants
 * before the choice is made. Status and Plan turn server codes into labels. Percent,
 * ZhDiscountFactor and Money format numbers into the strings these templates expect.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;

namespace HydroStudio
{
    /// <summary>
    /// Display literals for the peer referral and renewal credit section, in the
    /// <c>P(zh, en, ja)</c> trilingual pattern.
    /// </summary>
    internal static class ReferralText
    {
        /// <summary>
        /// All three arguments are built before the call, including any interpolation, and
        /// UiI18n.Pick returns one of them.
        /// </summary>
        private static string P(string zh, string en, string ja) =>
            UiI18n.Pick(zh, en, ja);

        /// <summary>
        /// These are expression-bodied properties, so nothing is cached and each read asks for the
        /// current language again.
        /// </summary>
        public static string BannerTitle =>
            P("同業推薦與續約折抵金", "Peer referrals & renewal credits", "同業紹介と更新クレジット");

        public static string BannerNote =>
            P("推薦同業首次購買正式授權，貴所即可取得只能折抵續約、升級或加購席次之折抵金。本區預設不連線；按下方按鈕後，才以本機已儲存之授權金鑰向授權伺服器查詢（免輸入信箱驗證碼）。",
              "Refer peer firms to their first license purchase and your firm earns credits that apply only to renewals, upgrades or extra seats. Nothing is sent until you click the button below; the board is then loaded from the license server with the license key stored on this computer (no e-mail code needed).",
              "同業の方が正式ライセンスを初めて購入されると、貴社には更新・アップグレード・追加シートにのみ充当できるクレジットが付与されます。この欄は既定では通信しません。下のボタンを押した時だけ、本機に保存されたライセンスキーでライセンスサーバーに照会します（メール認証コードは不要）。");

        public static string ViewButton =>
            P("查看我的同業推薦碼與續約折抵額度", "View my referral code & renewal credits", "同業紹介コードと更新クレジット残高を表示");

        public static string ViewButtonTip =>
            P("以本機已儲存之授權金鑰連線授權伺服器（POST /v1/self-service/referral-summary），只傳送授權金鑰；不傳送專案、電腦名稱或帳號",
              "Connects to the license server with the license key stored on this computer (POST /v1/self-service/referral-summary). Only the license key is sent — no project data, computer name or account.",
              "本機に保存されたライセンスキーでライセンスサーバーに接続します（POST /v1/self-service/referral-summary）。送信するのはライセンスキーのみで、プロジェクト・コンピューター名・アカウントは送信しません");

        public static string RefreshButton =>
            P("重新整理看板", "Refresh board", "ボードを更新");

        public static string Loading =>
            P("正在載入同業推薦看板…", "Loading the referral board…", "紹介ボードを読み込んでいます…");

        public static string Loaded =>
            P("✓ 已以授權金鑰驗證所有權並載入同業推薦看板。",
              "✓ License ownership verified with the license key. The referral board is loaded.",
              "✓ ライセンスキーで所有を確認し、紹介ボードを読み込みました。");

        public static string NoStoredKey =>
            P("本機未儲存雲端授權金鑰（離線授權檔不含金鑰）。請在「線上啟用與換機」頁籤之「授權金鑰」欄貼上金鑰後再按一次，或至官網以授權編號＋信箱驗證碼查看。",
              "No cloud license key is stored on this computer (offline license files do not contain one). Paste the license key into the “License key” box on the “Online activation & PC change” tab and click again, or view the board on the website with the license number and an e-mail code.",
              "本機にクラウドのライセンスキーが保存されていません（オフラインライセンスファイルにはキーが含まれません）。「オンライン有効化・PC 入替え」タブの「ライセンスキー」欄にキーを貼り付けてからもう一度押すか、公式サイトでライセンス番号とメール認証コードを使って表示してください。");

        public static string NoServer =>
            P("請先於「線上啟用與換機」頁籤設定授權伺服器網址。",
              "Set the license server URL on the “Online activation & PC change” tab first.",
              "先に「オンライン有効化・PC 入替え」タブでライセンスサーバー URL を設定してください。");

        /// <summary>
        /// The detail text is added to every variant as it is, so it stays in whatever language the
        /// caller produced it.
        /// </summary>
        public static string LoadFailed(string detail) =>
            P("同業推薦看板載入未完成：" + detail,
              "The referral board could not be loaded: " + detail,
              "紹介ボードを読み込めませんでした：" + detail);

        public static string ConnectFailed(string detail) =>
            P("連線授權伺服器失敗：" + detail,
              "Failed to connect to the license server: " + detail,
              "ライセンスサーバーへの接続に失敗しました：" + detail);

        /// <summary>
        /// The status code is inserted as a plain integer, for example "HTTP 404".
        /// </summary>
        public static string HttpStatus(int code) =>
            P($"授權伺服器回應 HTTP {code}", $"The license server responded with HTTP {code}", $"ライセンスサーバーが HTTP {code} を返しました");

        public static string BadResponse =>
            P("授權伺服器之回應格式無法辨識", "the response from the license server could not be read", "ライセンスサーバーの応答形式を解釈できません");

        public static string ProgramDisabled =>
            P("同業推薦方案目前未開放，暫不受理新推薦。",
              "The peer referral program is not currently available and new referrals are not being accepted.",
              "同業紹介プログラムは現在ご利用いただけず、新しい紹介は受け付けていません。");

        public static string NotEligible =>
            P("此授權目前不配發同業推薦碼（免費試用、審查委員或教學免費授權，或尚無線上付款紀錄之授權）。若為已付款之正式授權，請洽 DalleRen 核定。",
              "This license is not eligible for a referral code (free trial, reviewer or teaching license, or a license without an online payment record). If this is a paid license, please contact DalleRen.",
              "このライセンスには紹介コードを発行していません（無料試用、審査委員・教育用無償ライセンス、またはオンライン決済の記録がないライセンス）。有償の正式ライセンスの場合は DalleRen までお問い合わせください。");

        public static string CodeLabel =>
            P("專屬推薦碼", "Your referral code", "紹介コード");

        public static string LinkLabel =>
            P("帶碼計價連結", "Pricing link with your code", "紹介コード付き料金ページのリンク");

        public static string CopyCode =>
            P("複製推薦碼", "Copy code", "コードをコピー");

        public static string CopyMessage =>
            P("複製推薦訊息範本", "Copy referral message", "紹介メッセージをコピー");

        public static string CopyMessageTip =>
            P("複製含推薦碼、帶碼連結、線上工作台試用說明與受薦折讓率之訊息，可直接貼到 LINE 或工程同業群組",
              "Copies a message with your code, the links with your code, how to try the online workbench and the referred-firm discount, ready to paste into LINE or an engineering group chat",
              "紹介コード、コード付きリンク、オンライン作業台のお試し案内、ご紹介先の値引率を含むメッセージをコピーします。LINE や技術者のグループにそのまま貼り付けられます");

        public static string CopiedCode(string code) =>
            P("已複製推薦碼 " + code + "。", "Copied referral code " + code + ".", "紹介コード " + code + " をコピーしました。");

        public static string CopiedMessage =>
            P("已複製推薦訊息範本（含推薦碼、帶碼連結、線上工作台試用說明與受薦折讓），可直接貼到 LINE 或工程同業群組。",
              "Copied the referral message (code, links with your code, how to try the online workbench and the referred-firm discount). Paste it into LINE or an engineering group chat.",
              "紹介メッセージ（紹介コード、コード付きリンク、オンライン作業台のお試し案内、ご紹介先の値引き）をコピーしました。LINE や技術者のグループに貼り付けてください。");

        public static string CopyFailed(string detail) =>
            P("無法存取剪貼簿：" + detail,
              "Cannot access the clipboard: " + detail,
              "クリップボードにアクセスできません：" + detail);

        /// <summary>
        /// The rate, credit and ratio values arrive as finished strings, for example Percent(0.1)
        /// gives "10". The lockDays and months values are inserted as integers.
        /// </summary>
        public static string Rules(string rate, string credit, int lockDays, string ratio, int months) =>
            P($"受薦同業首次新購常駐年繳或永久買斷方案享未稅 {rate}% 折讓；貴單位取得受薦訂單實付未稅淨額 {credit}% 之續約折抵金，付款滿 {lockDays} 天且無退款後生效，單筆最多折抵 {ratio}%，自生效日起 {months} 個月內依先進先出使用。",
              $"A referred firm receives {rate}% off the pre-tax price of its first new annual or perpetual purchase. Your organization receives a renewal credit of {credit}% of the referred order's net pre-tax payment once the payment has passed {lockDays} days without a refund. Each order can use credits for up to {ratio}% of its amount, and credits are used first-in, first-out within {months} months.",
              $"ご紹介先は年間または永久ライセンスの初回新規購入で税抜 {rate}% の値引きを受けられます。貴社にはご紹介先の税抜実支払額の {credit}% が更新クレジットとして付与され、お支払いから {lockDays} 日間返金がなければ有効になります。1 件あたり {ratio}% まで充当でき、有効になってから {months} か月以内に先入先出で使用します。");

        public static string KpiQuoted => P("評估報價中", "Quotes in evaluation", "見積検討中");

        public static string KpiConfirmed => P("已生效推薦席次", "Confirmed referred seats", "確定した紹介席数");

        public static string KpiPending => P("鎖定期內待生效折抵金", "Credits in lock period", "ロック期間中のクレジット");

        public static string KpiAvailable => P("立即可用續約折抵金", "Credits available now", "今すぐ使える更新クレジット");

        /// <summary>
        /// Only the English text changes between singular and plural, and it does so only when the
        /// count is exactly 1. The Chinese and Japanese texts never change with the count.
        /// </summary>
        public static string PendingSeatsNote(long seats) =>
            P($"鎖定期內 {seats} 席",
              seats == 1 ? "1 seat in lock period" : $"{seats} seats in lock period",
              $"ロック期間中 {seats} 席");

        public static string Extra(string reserved, string redeemed) =>
            P($"報價授權鎖定中 {reserved}；已核銷 {redeemed}。",
              $"Reserved by quotation authorizations: {reserved}. Redeemed: {redeemed}.",
              $"見積承認で確保中：{reserved}。充当済み：{redeemed}。");

        public static string RecordsTitle =>
            P("近期推薦紀錄（去識別化）", "Recent referrals (de-identified)", "最近のご紹介（匿名化）");

        public static string NoRecords =>
            P("目前尚無推薦紀錄。分享推薦碼給同業後，受薦單位付款即會顯示於此。",
              "No referrals yet. Once a firm you referred has paid, it will appear here.",
              "まだご紹介の記録はありません。紹介コードを共有し、ご紹介先がお支払いを済ませるとここに表示されます。");

        public static string ColMonth => P("年月", "Month", "年月");

        public static string ColPlan => P("方案大類", "Plan type", "プラン区分");

        public static string ColSeats => P("席次", "Seats", "席数");

        public static string ColStatus => P("狀態", "Status", "状態");

        public static string ColAmount => P("折抵金", "Credit", "クレジット");

        /// <summary>
        /// This follows the same plural rule as PendingSeatsNote: the English text is "1 seat" for
        /// one and "{n} seats" for anything else, including 0.
        /// </summary>
        public static string Seats(long n) =>
            P($"{n} 席", n == 1 ? "1 seat" : $"{n} seats", $"{n} 席");

        /// <summary>
        /// Labels are looked up by exact, case-sensitive code. Any code that is not listed,
        /// including a null one, falls to the default branch and comes back unchanged.
        /// </summary>
        public static string Status(string code)
        {
            switch (code)
            {
                case "pending_lock": return P("鎖定期內", "In lock period", "ロック期間中");
                case "available": return P("可用", "Available", "利用可能");
                case "reserved": return P("已鎖定", "Reserved", "確保中");
                case "redeemed": return P("已核銷", "Redeemed", "充当済み");
                case "expired": return P("已到期", "Expired", "期限切れ");
                case "clawed_back": return P("已沖回（退款或爭議）", "Reversed (refund or dispute)", "取消（返金・異議申立て）");
                // An unknown code is shown raw instead of being hidden, so new server statuses
                // still appear.
                default: return code;
            }
        }

        /// Inline note giving the date a credit becomes available.
        public static string UnlockOn(string date) =>
            P("（" + date + " 生效）", " (available on " + date + ")", "（" + date + " から利用可能）");

        /// <summary>
        /// This maps a plan code to its display name by exact match. Codes that are not listed are
        /// returned as they are, and a null code reaches the default branch and comes back as null.
        /// </summary>
        public static string Plan(string code)
        {
            switch (code)
            {
                case "solo_hydro":
                    return P("專業單科版（水文水理）", "Solo Hydrology & Hydraulics", "専門単科版（水文・水理）");
                case "solo_geo":
                    return P("專業單科版（大地邊坡）", "Solo Geotechnical & Slope", "専門単科版（地盤・斜面）");
                case "pro":
                    return P("全功能旗艦版", "Pro All-in-One", "全機能統合版");
                case "firm":
                    return P("事務所團隊共享版", "Firm Floating", "事務所共有版");
                case "enterprise":
                    return P("大型顧問／公部門版", "Enterprise & Public Sector", "大手建設コンサル・官公庁版");
                // An empty plan code shows a dash so that the table cell is not blank.
                case "":
                    return "—";
                default:
                    return code;
            }
        }

        public static string Ethics =>
            P("本同業推薦回饋僅供折抵原授權單位之軟體續期、升級或擴充席次費用，不可兌換現金或轉讓予個人，符合工程倫理與企業採購內控規範。",
              "Referral credits apply solely toward license renewals, upgrades, or seat expansions for the licensed entity. Credits have no cash value and are non-transferable to individuals, ensuring full compliance with professional engineering ethics and corporate procurement policies.",
              "本紹介プログラムの特典は、契約法人・事務所様のライセンス更新・アップグレード・追加シート費用への充当（お値引き）に限定されており、個人への現金支払いや換金は一切行いません（技術者倫理および企業コンプライアンス準拠）。");

        /// Ready-to-share message template carrying the referral code, the online
        /// workbench and plan links, and the referred-firm discount rate.
        public static string MessageTemplate(int? toolCount, string studioUrl, string shareUrl, string code, string rate, string zhFactor)
        {
            // When toolCount is null, all three count fragments become empty. Their spaces are
            // placed so that each sentence still reads correctly with or without the number.
            var zhUnits = toolCount.HasValue ? $" {toolCount.Value} 項" : "";
            var enCount = toolCount.HasValue ? $"{toolCount.Value} " : "";
            // The Japanese counter fragment includes its own leading space, in the same way as the
            // Chinese one.
            var jaUnits = toolCount.HasValue ? $" {toolCount.Value} 種類" : "";
            // Only the Chinese message gets the discount-factor note. A null zhFactor, which is
            // what ZhDiscountFactor returns for rates it cannot express, removes the note, for
            // example "9" becomes "（9 折）".
            var zhNote = zhFactor != null ? "（" + zhFactor + " 折）" : "";
            // All three full messages are built on every call, and only the one P selects is
            // returned.
            return P(
                "【DalleRen 同業推薦】\n" +
                $"推薦您試用 DalleRen 水利・水保・大地整合計算軟體。官網「線上工作台」提供{zhUnits}速算工具（計算式與依據逐步列出），免安裝、免註冊即可在瀏覽器試算：\n{studioUrl}\n" +
                $"常駐年繳或永久買斷方案首次新購時，於報價單或結帳頁輸入同業推薦碼 {code}（由本訊息之連結進入會自動帶入），可享未稅金額 {rate}% 同業首購折讓{zhNote}。\n" +
                $"方案與報價：{shareUrl}",
                "[DalleRen peer referral]\n" +
                $"I'd like to recommend DalleRen, integrated hydraulics, soil & water conservation and geotechnical design software. The online workbench on its website offers {enCount}quick-calculation tools that show every formula and reference step by step; try them in your browser with no installation or sign-up:\n{studioUrl}\n" +
                $"For a first new purchase of an annual or perpetual plan, enter peer referral code {code} on the quotation or checkout page (it is filled in automatically when you open the links in this message) to get {rate}% off the pre-tax price.\n" +
                $"Plans & quotations: {shareUrl}",
                "【DalleRen 同業紹介】\n" +
                $"河川・砂防・地盤の統合計算ソフト DalleRen をご紹介します。公式サイトの「オンライン作業台」では、計算式と根拠を順を追って表示する簡易計算ツール{jaUnits}を、インストールや登録なしでブラウザーからお試しいただけます：\n{studioUrl}\n" +
                $"年額または買い切りプランを初めて新規購入される際、見積書または決済画面で同業紹介コード {code} を入力すると（このメッセージのリンクから開くと自動入力されます）、税抜価格から {rate}% の同業初回購入値引きが適用されます。\n" +
                $"プランと見積：{shareUrl}");
        }

        /// <summary>
        /// This multiplies by 100 and keeps at most two decimals using invariant culture, so 0.125
        /// gives "12.5" and 0.1 gives "10" even though the multiplication is not exact.
        /// </summary>
        public static string Percent(double ratio) =>
            (ratio * 100.0).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// This turns a discount ratio into the Chinese factor: 0.1 gives "9", 0.15 gives "85" and
        /// 0.07 gives "93".
        /// </summary>
        public static string? ZhDiscountFactor(double ratio)
        {
            // Rounding to six decimals absorbs floating-point noise, for example 0.07 * 100 is
            // 7.000000000000001, which becomes 7 here.
            var pct = Math.Round(ratio * 100.0, 6);
            // Only whole percentages strictly between 0 and 100 can be expressed, so values such
            // as 12.5%, 0% or 100% are rejected.
            if (pct <= 0 || pct >= 100 || Math.Abs(pct - Math.Round(pct)) > 1e-9)
            {
                return null;
            }

            // For a 10% rate the remainder is 90. Because 90 is a multiple of 10 it becomes 9,
            // while 85 stays as 85.
            var rem = 100 - (int)Math.Round(pct);
            return (rem % 10 == 0 ? rem / 10 : rem).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This formats an amount with a currency prefix. The currency code is matched without
        /// regard to case or surrounding spaces, and a null code is treated as empty.
        /// </summary>
        public static string Money(string currency, decimal amount)
        {
            var c = (currency ?? "").Trim().ToUpperInvariant();
            // These four currencies are shown with no decimals. All others, including an empty
            // code, get two decimals.
            var decimals = (c == "TWD" || c == "JPY" || c == "KRW" || c == "VND") ? 0 : 2;
            // Ties are rounded away from zero, so 1234.5 TWD becomes "NT$ 1,235" and 12.345 USD
            // becomes "US$ 12.35".
            var rounded = Math.Round(amount, decimals, MidpointRounding.AwayFromZero);
            // Invariant culture makes sure commas group the thousands and a period marks the
            // decimal, whatever the machine's locale is.
            var digits = rounded.ToString(decimals == 0 ? "#,0" : "#,0.00", CultureInfo.InvariantCulture);
            // Codes without a listed symbol are shown with the code itself as a prefix, for
            // example "EUR 1,234.50". An empty code gives the bare digits.
            return c switch
            {
                "TWD" => "NT$ " + digits,
                "USD" => "US$ " + digits,
                "JPY" => "¥" + digits,
                "" => digits,
                _ => c + " " + digits,
            };
        }
    }
}
