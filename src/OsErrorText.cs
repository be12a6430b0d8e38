using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace HydroStudio
{
    /// <summary>
    /// Describes an exception from the OS or runtime as "header：detail". The header names the
    /// kind of failure in the UI language of the moment; the detail is the exception's own message.
    /// <see cref="Localize"/> swaps a header written in another language for the current one, so a
    /// message built before a language switch still reads in the new language.
    /// </summary>
    internal static class OsErrorText
    {
        private static readonly (string Zh, string En, string Ja)[] Headers =
        {
            ("存取遭拒", "Access denied", "アクセスが拒否されました"),
            ("找不到檔案或資料夾", "File or folder not found", "ファイルまたはフォルダーが見つかりません"),
            ("檔案讀寫錯誤", "File read/write error", "ファイルの読み書きエラー"),
            ("網路連線錯誤", "Network connection error", "ネットワーク接続エラー"),
            ("作業逾時或已取消", "The operation timed out or was cancelled", "操作がタイムアウトしたか取り消されました"),
            ("資料格式錯誤", "Invalid data format", "データ形式エラー"),
            ("系統錯誤", "System error", "システムエラー"),
        };

        private static string Sep(int lang) => lang == 1 ? ": " : "：";

        private static string Header(int kind, int lang) => lang switch { 1 => Headers[kind].En, 2 => Headers[kind].Ja, _ => Headers[kind].Zh };

        private static int CurrentLang => UiI18n.IsZh ? 0 : UiI18n.IsJa ? 2 : 1;

        public static string Describe(Exception ex)
        {
            int kind = ex switch
            {
                UnauthorizedAccessException => 0,
                FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException => 1,
                IOException => 2,
                HttpRequestException or SocketException => 3,
                OperationCanceledException or TimeoutException => 4,
                FormatException or System.Text.Json.JsonException or InvalidDataException => 5,
                _ => 6,
            };
            int lang = CurrentLang;
            var detail = (ex.Message ?? "").Trim();
            return detail.Length == 0 ? Header(kind, lang) : Header(kind, lang) + Sep(lang) + detail;
        }

        /// <summary>Replaces the first header found in any language with its current-language form.</summary>
        public static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            int cur = CurrentLang;
            for (int kind = 0; kind < Headers.Length; kind++)
                for (int lang = 0; lang < 3; lang++)
                {
                    var h = Header(kind, lang) + Sep(lang);
                    int at = text.IndexOf(h, StringComparison.Ordinal);
                    if (at < 0) continue;
                    if (lang == cur) return text;
                    return text[..at] + Header(kind, cur) + Sep(cur) + text[(at + h.Length)..];
                }
            return text;
        }

        /// <summary>The length of the current language's header and separator that begin the text, else 0.</summary>
        public static int HeaderLength(string text)
        {
            for (int kind = 0; kind < Headers.Length; kind++)
            {
                var h = Header(kind, CurrentLang) + Sep(CurrentLang);
                if (text.StartsWith(h, StringComparison.Ordinal)) return h.Length;
            }
            return 0;
        }

        /// <summary>True when the text begins with an OS error header in any language.</summary>
        public static bool StartsWithDescription(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            for (int kind = 0; kind < Headers.Length; kind++)
                for (int lang = 0; lang < 3; lang++)
                    if (text.StartsWith(Header(kind, lang), StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
