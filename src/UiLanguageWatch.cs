/*
 * Runs a callback after the UI language changes by checking UiI18n.CurrentLanguage on each
 * LayoutUpdated of the element. The captured last value makes it fire once per change, not every
 * layout pass.
 */
using System;
using System.Windows;

namespace HydroStudio
{
    /// <summary>
    /// 當 UI 語言切換時執行回呼（於 LayoutUpdated 時檢查語言是否變更）。
    /// </summary>
    internal static class UiLanguageWatch
    {
        public static void Attach(FrameworkElement fe, Action onChanged)
        {
            string last = UiI18n.CurrentLanguage;
            fe.LayoutUpdated += (_, _) =>
            {
                string current = UiI18n.CurrentLanguage;
                if (string.Equals(current, last, StringComparison.Ordinal))
                    return;
                last = current;
                onChanged();
            };
        }
    }
}
