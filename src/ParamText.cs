/*
 * Holds one text in Chinese, English and Japanese and returns the one for the current UI language
 * through UiI18n.Pick. A null English or Japanese text falls back to the Chinese one, and a null
 * Chinese text becomes empty. Join, Head and Tail apply the same fallback to each language before
 * combining or splitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HydroStudio
{
    /// <summary>
    /// 共用的三語文字值。
    /// 用於彈窗內容、狀態文字等無法用 x:Uid 的情境。
    /// </summary>
    /// <param name="Zh">繁體中文（zh-TW）。</param>
    /// <param name="En">英文（en-US）。</param>
    /// <param name="Ja">日文（ja-JP）。</param>
    public readonly record struct ParamText(string Zh, string En, string Ja)
    {
        /// <summary>依當前 UI 語言回傳對應文字。</summary>
        public string Text => UiI18n.Pick(Zh ?? "", En ?? Zh ?? "", Ja ?? Zh ?? "");

        /// <summary>三語同字（如數字、不需翻譯的片段）。</summary>
        public static ParamText Same(string s) => new(s, s, s);

        /// <summary>
        /// Lets a three-string tuple literal be used wherever a ParamText is expected, in Chinese,
        /// English, Japanese order.
        /// </summary>
        public static implicit operator ParamText((string Zh, string En, string Ja) t)
            => new(t.Zh, t.En, t.Ja);

        /// <summary>以分隔符連接多個片段（各語各自連接）。</summary>
        public static ParamText Join(string sep, IEnumerable<ParamText> parts)
        {
            // Reuses the sequence when it is already a list; otherwise it is materialized once, so
            // the three Select passes don't enumerate the source three times.
            var list = parts as IList<ParamText> ?? parts.ToList();
            return new ParamText(
                string.Join(sep, list.Select(p => p.Zh ?? "")),
                string.Join(sep, list.Select(p => p.En ?? p.Zh ?? "")),
                string.Join(sep, list.Select(p => p.Ja ?? p.Zh ?? "")));
        }

        /// <summary>
        /// The cast makes the call pick the IEnumerable overload instead of recursing into this
        /// params overload.
        /// </summary>
        public static ParamText Join(string sep, params ParamText[] parts)
            => Join(sep, (IEnumerable<ParamText>)parts);

        /// <summary>
        /// 取首個分隔符之前的片段（無分隔符時為整段文字）。
        /// </summary>
        public ParamText Head(string sep)
            => new(HeadOf(Zh, sep), HeadOf(En ?? Zh, sep), HeadOf(Ja ?? Zh, sep));

        /// <summary>取首個分隔符之後的片段（無分隔時為空字串）。</summary>
        public ParamText Tail(string sep)
            => new(TailOf(Zh, sep), TailOf(En ?? Zh, sep), TailOf(Ja ?? Zh, sep));

        private static string HeadOf(string s, string sep)
        {
            s ??= "";
            // The search is ordinal, so it ignores culture rules; for example, HeadOf("a|b|c",
            // "|") gives "a".
            int idx = s.IndexOf(sep, StringComparison.Ordinal);
            return idx >= 0 ? s[..idx] : s;
        }

        private static string TailOf(string s, string sep)
        {
            s ??= "";
            int idx = s.IndexOf(sep, StringComparison.Ordinal);
            // Skips the whole separator, not one character; for example, TailOf("a|b|c", "|")
            // gives "b|c".
            return idx >= 0 ? s[(idx + sep.Length)..] : "";
        }

        public override string ToString() => Text;
    }
}
