/*
 * Supplies the Chinese, English and Japanese messages for time-witness signing and public
 * hydrology and geology data queries. Every member routes its three variants through P, so the
 * language is chosen each time a member is read. Status codes are inserted into each variant
 * unchanged.
 */
namespace HydroStudio
{
    internal static class NetGuardText
    {
        /// <summary>
        /// Forwards the variants to UiI18n.Pick in zh, en, ja order, and every member below depends
        /// on that argument order.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        public static string TimestampNoServer
            => P("未指定時間見證伺服器網址，維持本機離線簽章。",
                 "No time-witness server URL was specified; the local offline signature is kept.",
                 "時刻証明サーバーの URL が指定されていないため、本機のオフライン署名のままとします。");

        public static string TimestampDone
            => P("已完成雲端時間見證簽章。",
                 "The cloud time-witness signature is complete.",
                 "クラウドの時刻証明署名が完了しました。");

        public static string TimestampHttpStatus(int status)
            => P($"時間見證伺服器回應狀態 {status}",
                 $"The time-witness server returned status {status}",
                 $"時刻証明サーバーの応答ステータス {status}");

        public static string PublicDataOk
            => P("線上公開水文地質資料查詢成功。",
                 "The online public hydrology / geology data query succeeded.",
                 "公開水文・地質データのオンライン照会に成功しました。");

        public static string PublicDataHttpStatus(int status)
            => P($"公開資料服務回應狀態 {status}",
                 $"The public data service returned status {status}",
                 $"公開データサービスの応答ステータス {status}");
    }
}
