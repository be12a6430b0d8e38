using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows;

namespace HydroStudio;

/// <summary>
/// Every message box the user sees goes through here instead of straight
/// to <see cref="MessageBox"/>. The reasons it is one place:
///
/// 1. <b>Language.</b> Text that may contain a fragment coming from the OS
///    is passed through <see cref="OsErrorText.Localize"/> here, once.
/// 2. <b>Captions.</b> Text and caption go through
///    <see cref="UiEnglishDisplay.Display"/> so they render in the UI language.
/// 3. <b>Testability.</b> <see cref="TestHook"/> lets tests intercept without a
///    message loop and assert on the exact (caption, text, answer, language)
///    tuples actually shown.
/// </summary>
internal static class UiMessageBox
{
    // Every parameter's default repeats WPF's own MessageBox.Show so that
    // replacing `MessageBox.Show(text, caption)` with `UiMessageBox.Show(text,
    // caption)` cannot change behaviour beyond the translation.

    public static MessageBoxResult Show(string text)
        => Core(null, text, "",
            MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);

    /// <summary>
    /// All overloads funnel into Core so translation and interception cannot be skipped by choosing
    /// a different signature.
    /// </summary>
    public static MessageBoxResult Show(string text, string caption)
        => Core(null, text, caption,
            MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        => Core(null, text, caption,
            button, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption,
        MessageBoxButton button, MessageBoxImage image)
        => Core(null, text, caption, button, image, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button,
        MessageBoxImage image, MessageBoxResult defaultResult)
        => Core(null, text, caption, button, image, defaultResult);

    public static MessageBoxResult Show(Window? owner, string text)
        => Core(owner, text, "",
            MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(Window? owner, string text, string caption)
        => Core(owner, text, caption,
            MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(Window? owner, string text, string caption,
        MessageBoxButton button)
        => Core(owner, text, caption,
            button, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(Window? owner, string text, string caption,
        MessageBoxButton button, MessageBoxImage image)
        => Core(owner, text, caption, button, image, MessageBoxResult.None);

    public static MessageBoxResult Show(Window? owner, string text, string caption,
        MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        => Core(owner, text, caption, button, image, defaultResult);

    private static MessageBoxResult Core(Window? owner, string text, string caption,
        MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
    {
        // Localize runs before Display so that an OS-supplied fragment is already translated
        // before the whole text is rendered for the UI language. Only the text gets Localize; the
        // caption is passed to Display alone.
        text = UiEnglishDisplay.Display(OsErrorText.Localize(text));
        caption = UiEnglishDisplay.Display(caption);

        // The hook is read into a local once, so a test clearing it between the null check and the
        // call cannot cause a null invocation here.
        var hook = TestHook;
        if (hook is not null)
        {
            // The hook receives the translated caption and text, so tests assert on what the user
            // would actually have read, not on the source strings.
            var answer = hook(caption, text, button, image);
            // The log entry is written after the hook returns, so a hook that throws leaves no
            // record. The language is captured at this point, not when the text was translated.
            TestLog.Add(new Record(caption, text, button, image, answer, UiI18n.CurrentLanguage));
            // The answer goes back unchanged even if it is not one the chosen buttons can produce;
            // defaultResult is never consulted while the hook is set.
            return answer;
        }

        // Owner null maps to the ownerless WPF overload rather than passing null through, matching
        // what a direct MessageBox.Show(text, caption) call would do.
        return owner is null
            ? MessageBox.Show(text, caption, button, image, defaultResult)
            : MessageBox.Show(owner, text, caption, button, image, defaultResult);
    }

    /// <summary>
    /// When non-null, <see cref="Show(string)"/> invokes it instead of displaying a
    /// window. Process-global; tests that assert on <see cref="TestLog"/> must
    /// serialise on it.
    /// </summary>
    internal static Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult>? TestHook
    {
        get; set;
    }

    /// <summary>Everything <see cref="TestHook"/> was asked about, in order.</summary>
    internal static List<Record> TestLog { get; } = [];

    /// <summary>
    /// One intercepted dialog: exactly what the user would have been
    /// shown — post-translation — and the automated answer.
    /// </summary>
    internal sealed record Record(string Caption, string Text,
        MessageBoxButton Button, MessageBoxImage Image,
        MessageBoxResult Answer, string Language);
}
