using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrelia.Core
{
    /// <summary>
    /// Localization. The source language of the UI strings is Russian: calls are
    /// written as Loc.S("текст"). The table lives in Strings.tsv (embedded resource):
    /// three columns — Russian (the key, must match the literal exactly), Ukrainian,
    /// English. An empty cell means "fall back to the Russian string". Editing
    /// the .tsv re-translates everything without touching the code.
    ///
    /// Server contexts read the language of the admin's own session from
    /// <see cref="Lang"/>; client programs go through <see cref="Set"/>, which
    /// raises <see cref="Changed"/> when the language actually changes.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Codes and Names are index-aligned: Names[i] is the display name of Codes[i].
        /// </summary>
        public static readonly string[] Codes = { "ru", "uk", "en" };
        public static readonly string[] Names = { "Русский", "Українська", "English" };

        private static string _lang = "ru";
        public static string Lang
        {
            get => _lang;
            // Normalizes the value but, unlike Set, never raises Changed.
            set => _lang = Norm(value);
        }

        /// <summary>Raised after <see cref="Set"/> actually switches the language.</summary>
        public static event System.Action Changed;

        public static void Set(string code)
        {
            string c = Norm(code);
            // The comparison is made after normalizing, so an unknown code while Russian is active
            // raises no event.
            if (c == _lang) return;
            _lang = c;
            Changed?.Invoke();
        }

        /// <summary>
        /// OS-UI language → our code. English is the fallback only: an unsupported
        /// UI language should not make a whole new user-facing language appear.
        /// </summary>
        public static string System
        {
            get
            {
                string iso = global::System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return iso switch
                {
                    "uk" => "uk",
                    "ru" or "be" or "kk" => "ru",
                    _ => "en"
                };
            }
        }

        /// <summary>A catalog code passes through as itself; anything else follows the OS.</summary>
        public static string Resolve(string code) => code is "ru" or "uk" or "en" ? code : System;

        /// <summary>
        /// Comparison is case-sensitive. Null, "EN" or any unknown code becomes "ru". Resolve, by
        /// contrast, falls back to the OS language.
        /// </summary>
        private static string Norm(string c) => c is "uk" or "en" ? c : "ru";

        // ---- table -----------------------------------------------------------

        private static Dictionary<string, (string uk, string en)> _t;
        /// <summary>
        /// Loaded once on first lookup. If the resource is missing, the table is empty and every
        /// lookup returns the Russian text.
        /// </summary>
        private static Dictionary<string, (string uk, string en)> Table =>
            _t ??= LoadTable();

        private static Dictionary<string, (string, string)> LoadTable()
        {
            var d = new Dictionary<string, (string, string)>(global::System.StringComparer.Ordinal);
            using var s = typeof(Loc).Assembly.GetManifestResourceStream("Selrelia.Strings.tsv");
            if (s == null) return d;
            using var r = new StreamReader(s);
            string line;
            while ((line = r.ReadLine()) != null)
            {
                // Rows with fewer than three columns are skipped, and extra columns are ignored. A
                // repeated key overwrites the earlier row.
                if (line.Length == 0 || line.StartsWith("##")) continue;
                var p = line.Split('\t');
                if (p.Length < 3) continue;
                d[Unescape(p[0])] = (Unescape(p[1]), Unescape(p[2]));
            }
            return d;
        }

        // The TSV has no quoting: a real newline or tab inside a string would start
        // a new row, so multi-line text is stored with the two-character escapes
        // \n and \t and decoded here.
        private static string Unescape(string s) =>
            !s.Contains('\\') ? s : s.Replace("\\n", "\n").Replace("\\t", "\t");

        /// <summary>Whether a Russian string has a catalog entry at all (debug/tests).</summary>
        public static bool Has(string ru) => Table.ContainsKey(ru);

        /// <summary>Every Russian key in the catalog.</summary>
        public static IEnumerable<string> Keys => Table.Keys;

        /// <summary>Translate a Russian string. Missing translation → the Russian string itself.</summary>
        public static string S(string ru) => Tr(ru, _lang);

        /// <summary>Translate into an explicit language — for strings produced for another
        /// person (participant feedback follows that participant's language, not the admin's).</summary>
        public static string Tr(string ru, string lang)
        {
            // Russian never touches the table, and a null key is returned as null.
            if (lang == "ru" || ru == null) return ru;
            if (!Table.TryGetValue(ru, out var v)) return ru;
            string t = lang == "uk" ? v.uk : v.en;
            return string.IsNullOrEmpty(t) ? ru : t;
        }

        /// <summary>Russian template with {0}-placeholders, translated and filled in one step.</summary>
        public static string F(string ru, params object[] a)
            => string.Format(global::System.Globalization.CultureInfo.CurrentCulture, S(ru), a);

        /// <summary>Point .NET's own UI culture at the chosen language.</summary>
        public static void ApplyUiCulture()
        {
            // Only the UI culture changes. CurrentCulture, which F uses for number and date
            // formatting, is left as it was.
            var ci = new System.Globalization.CultureInfo(_lang switch
            {
                "uk" => "uk-UA",
                "en" => "en-US",
                _ => "ru-RU"
            });
            // The default affects threads created later. The current thread has to be set
            // separately.
            global::System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
            global::System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }

        // ---- inline pick: the Ukrainian text is given at the call site,
        // English still comes from the catalog by the Russian key.

        public static string T(string ru, string uk) => _lang switch
        {
            "uk" => uk,
            "en" => Tr(ru, "en"),
            _ => ru
        };
    }
}
