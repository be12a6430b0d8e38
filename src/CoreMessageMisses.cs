/*
 * Stores diagnostic strings in one static set behind a single lock, so concurrent Record and Take
 * calls never interleave and exact duplicates collapse to one entry; HasHan is an independent
 * per-character range test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HydroStudio;

/// <summary>
/// 核心訊息目錄比對未命中的診斷紀錄。每筆記錄種類、當前語系與訊息文字，重複者只留一筆；
/// 由 <see cref="Take"/> 取出顯示。
/// </summary>
internal static class CoreMessageMisses
{
    private static readonly HashSet<string> Seen = new();
    private static readonly object Gate = new();

    public static void Record(string kind, string message)
    {
        lock (Gate)
        {
            // Joining with tabs means the same message recorded under another language stays a
            // separate entry.
            Seen.Add($"{kind}\t{UiI18n.CurrentLanguage}\t{message}");
        }
    }

    /// <summary>
    /// 取出後清除。回傳依序數排序的診斷紀錄。
    /// </summary>
    public static List<string> Take()
    {
        lock (Gate)
        {
            var snapshot = Seen.OrderBy(x => x, StringComparer.Ordinal).ToList();
            // Clearing after the snapshot means a second Take returns an empty list until Record
            // runs again.
            Seen.Clear();
            return snapshot;
        }
    }

    /// <summary>
    /// 字串是否含 CJK 漢字（擴充 A 區、基本區、相容區）。
    /// </summary>
    public static bool HasHan(string s)
    {
        foreach (var c in s)
        {
            if ((c >= '\u3400' && c <= '\u4DBF') || (c >= '\u4E00' && c <= '\u9FFF') || (c >= '\uF900' && c <= '\uFAFF'))
                return true;
        }

        return false;
    }
}
