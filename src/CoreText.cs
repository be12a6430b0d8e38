using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace HydroStudio
{
    /// <summary>
    /// English/Japanese text for zh literals, looked up through the native translation table
    /// and cached per literal. Literals the table does not cover pass through unchanged.
    /// </summary>
    internal static class CoreText
    {
        /// Cached English/Japanese pairs keyed by the exact literal text they translate.
        private static readonly Dictionary<string, (string En, string Ja)?> Cache =
            new Dictionary<string, (string En, string Ja)?>(StringComparer.Ordinal);

        /// Cached plain-English variants keyed by the exact literal text.
        private static readonly Dictionary<string, string?> Plain =
            new Dictionary<string, string?>(StringComparer.Ordinal);

        /// <summary>
        /// Guards both Cache and Plain. The native query runs outside this lock, so two threads
        /// missing the same literal may both query it; the later write simply overwrites the
        /// earlier one.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>Translation for the current locale (zh_TW returns the argument unchanged).</summary>
        public static string Pick(string zh)
        {
            // Chinese locales never touch the table or the native library; an empty literal is
            // never looked up, and null comes back as an empty string.
            if (string.IsNullOrEmpty(zh) || UiI18n.IsZh)
            {
                return zh ?? "";
            }

            var pair = Lookup(zh);
            // Either side missing counts as no translation, so the caller gets the zh literal
            // rather than a half-translated pair.
            return pair == null || pair.Value.En == null || pair.Value.Ja == null
                ? zh
                : (UiI18n.IsJa ? pair.Value.Ja : pair.Value.En);
        }

        public static string En(string zh)
        {
            if (string.IsNullOrEmpty(zh))
            {
                return zh ?? "";
            }

            var pair = Lookup(zh);
            return pair == null || pair.Value.En == null ? zh : pair.Value.En;
        }

        public static string Ja(string zh)
        {
            if (string.IsNullOrEmpty(zh))
            {
                return zh ?? "";
            }

            var pair = Lookup(zh);
            return pair == null || pair.Value.Ja == null ? zh : pair.Value.Ja;
        }

        /// Plain-English variant when the table provides one, otherwise the English text.
        public static string EnPlain(string zh)
        {
            if (string.IsNullOrEmpty(zh))
            {
                return zh ?? "";
            }

            var pair = Lookup(zh);
            if (pair == null || pair.Value.En == null)
            {
                return zh;
            }

            // The Plain entry was written under this lock together with the Cache entry that
            // Lookup just returned.
            lock (Gate)
            {
                // A null plain entry means the table had no en_plain for this literal, so the
                // regular English text is used.
                return Plain.TryGetValue(zh, out var plain) && plain != null ? plain : pair.Value.En;
            }
        }

        /// Fetches translations for the supplied literals that are not cached yet in a
        /// single call. Untranslatable content is simply absent from the table and passes
        /// through unchanged.
        public static void Prefetch(IEnumerable<string> texts)
        {
            // Duplicates are removed with ordinal comparison, matching the cache keys, so each
            // literal is sent to the native side at most once per call.
            var missing = texts
                .Where(t => !string.IsNullOrEmpty(t))
                .Select(t => t)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            lock (Gate)
            {
                // Literals cached as unresolved are skipped too, since a null entry still counts
                // as a key, so a failed lookup is not retried here.
                missing.RemoveAll(Cache.ContainsKey);
            }

            if (missing.Count > 0)
            {
                Query(missing);
            }
        }

        /// <summary>
        /// Returns null both when the table has no entry and when the native call failed; either
        /// result is cached, so later calls for the literal skip the native side.
        /// </summary>
        private static (string En, string Ja)? Lookup(string zh)
        {
            lock (Gate)
            {
                if (Cache.TryGetValue(zh, out var hit))
                {
                    return hit;
                }
            }

            // The lock is released before the native call so other lookups are not blocked while
            // it runs.
            Query(new List<string> { zh });
            lock (Gate)
            {
                // Query always writes an entry for every requested literal, so this normally finds
                // one; null here means unresolved.
                return Cache.TryGetValue(zh, out var hit) ? hit : null;
            }
        }

        private static void Query(List<string> texts)
        {
            // Slots stay null unless the response fills them, which covers short replies and
            // failed calls.
            var resolved = new (string En, string Ja)?[texts.Count];
            var enPlain = new string?[texts.Count];
            try
            {
                var json = JsonSerializer.Serialize(texts);
                using var document = JsonDocument.Parse(Native.CoreTextL10n(json));
                if (document.RootElement.TryGetProperty("items", out var items)
                    && items.ValueKind == JsonValueKind.Array)
                {
                    var index = 0;
                    foreach (var item in items.EnumerateArray())
                    {
                        // Results are matched to requests by position, so extra items past the
                        // request count are ignored; a short reply leaves the remaining literals
                        // unresolved.
                        if (index >= resolved.Length)
                        {
                            break;
                        }

                        // An item missing either key leaves its slot null, but the index still
                        // advances so later items stay aligned.
                        if (item.ValueKind == JsonValueKind.Object
                            && item.TryGetProperty("en", out var en)
                            && item.TryGetProperty("ja", out var ja))
                        {
                            // A JSON null for one language falls back to the zh literal for that
                            // language only.
                            resolved[index] = (en.GetString() ?? texts[index], ja.GetString() ?? texts[index]);
                            if (item.TryGetProperty("en_plain", out var plain)
                                && plain.ValueKind == JsonValueKind.String)
                            {
                                enPlain[index] = plain.GetString();
                            }
                        }

                        index++;
                    }
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                           or JsonException or BadImageFormatException or InvalidOperationException)
            {
                // No native library (or an unexpected payload): leave results unresolved,
                // which falls back to the zh literals.
            }

            lock (Gate)
            {
                // Every requested literal gets an entry, resolved or not, so the same texts are
                // not queried again in this process.
                for (var index = 0; index < texts.Count; index++)
                {
                    Cache[texts[index]] = resolved[index];
                    Plain[texts[index]] = enPlain[index];
                }
            }
        }
    }
}
