using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows;

namespace HydroStudio;

/// <summary>
/// The <c>Microsoft.Win32</c> file dialogs with a test seam on them.
/// <c>CommonDialog.ShowDialog()</c> is what <see cref="Show"/> calls unless
/// <see cref="TestHook"/> is set. Same reason as <see cref="UiMessageBox"/>.
/// </summary>
internal static class UiFileDialogs
{
    /// <summary>When non-null, answers the dialog instead of displaying it.</summary>
    internal static Func<CommonItemDialog, bool?>? TestHook { get; set; }

    /// <summary>
    /// Shows the dialog, or hands it to <see cref="TestHook"/> and logs it.
    /// </summary>
    public static bool? Show(CommonItemDialog dialog, Window? owner = null)
    {
        // Copied to a local so the check and the call see the same delegate.
        var hook = TestHook;
        if (hook is not null)
        {
            var answer = hook(dialog);
            // Only FileDialog subclasses have a Filter; any other dialog kind logs an empty
            // filter, and a null filter or title is logged as empty.
            var filter = dialog is FileDialog fd ? fd.Filter ?? "" : "";
            TestLog.Add(new Record(dialog.GetType().Name, dialog.Title ?? "", filter, answer, UiI18n.CurrentLanguage));
            return answer;
        }
        // Dialog text is not translated here; callers must set the title and filter already in the
        // UI language.
        return owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
    }

    /// <summary>Everything <see cref="TestHook"/> was asked about, in order.</summary>
    internal static List<Record> TestLog { get; } = [];

    /// <summary>One intercepted dialog.</summary>
    internal sealed record Record(string Kind, string Title, string Filter,
        bool? Answer, string Language);
}
