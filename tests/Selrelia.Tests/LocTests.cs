/*
 * Checks the localization table Loc. The first test translates source strings with Tr and switches
 * the process-wide language with Set, reading messages produced by the Core and Client libraries
 * in each language. It restores the earlier language in finally. The second test scans every .cs
 * file of the repository for literal keys passed to localization calls and fails with a list of
 * every Cyrillic key the table lacks.
 */
using System.Text.RegularExpressions;
using Selrelia.Client;
using Selrelia.Core;
using Selrelia.Core.Licensing;
using Xunit;

namespace Selrelia.Tests;

// Loc.Set меняет общий язык процесса: эти тесты идут отдельно от остальных классов.
[CollectionDefinition("Loc", DisableParallelization = true)] public class LocCollection { }

[Collection("Loc")]
public class LocTests
{
    [Fact]
    public void SetSwitchesEveryPartAndFFillsPlaceholders()
    {
        // Tr takes the language as an argument, so these lookups work without Set.
        Assert.Equal("Sessions and server", Loc.Tr("Сессии и сервер", "en"));          // Constructor
        Assert.Equal("Повторити помилки", Loc.Tr("Повторить ошибки", "uk"));             // UI
        // The current language is saved before switching, so the finally block can restore it even
        // when an assertion inside throws.
        string was = Loc.Lang, ukLic, ukAddr, ukT, enLic, enAddr, enT, enF;
        try
        {
            Loc.Set("uk");
            ukLic = LicenseCodec.Evaluate(null).Message;                                  // Core
            ukAddr = Assert.Throws<ClientException>(() => ServerAddress.Parse(" ", out _)).Message; // Client
            ukT = Loc.T("Проверить", "Перевірити");
            Loc.Set("en");
            enLic = LicenseCodec.Evaluate(null).Message;
            enAddr = Assert.Throws<ClientException>(() => ServerAddress.Parse(" ", out _)).Message;
            enT = Loc.T("Проверить", "Перевірити");
            // F translates the template first and then fills its placeholders, giving "Section 2
            // of 5".
            enF = Loc.F("Раздел {0} из {1}", 2, 5);
        }
        finally { Loc.Set(was); }
        Assert.Equal(("Ознайомчий режим: ліцензію не встановлено.", "Вкажіть адресу сервера.", "Перевірити"), (ukLic, ukAddr, ukT));
        Assert.Equal(("Trial mode: no license is installed.", "Enter the server address.", "Check", "Section 2 of 5"), (enLic, enAddr, enT, enF));
        // A string that is not in the table is returned unchanged.
        string none = "Нет такой строки";
        Assert.Equal(none, Loc.Tr(none, "en"));
    }

    // Литералы "…" (и их склейки) в Loc.S/F/Tr/T, Lg.T, L.S/F (using L = Selrelia.Core.Loc)
    // и голых S/F при using static Selrelia.Core.Loc должны быть строками Strings.tsv.
    [Fact]
    public void EveryLiteralKeyHasARow()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Selrelia.slnx"))) root = root.Parent!;
        // lit matches one double-quoted regular string with escapes and no line break. tail
        // matches an opening parenthesis, one or more such literals joined by +, and a following
        // comma or closing parenthesis. A call whose first argument is anything else is not
        // matched.
        const string lit = @"""(?:[^""\\\n]|\\.)*""", tail = @"\(\s*(" + lit + @"(?:\s*\+\s*" + lit + @")*)(?=\s*[,)])";
        // Verbatim strings, regular strings, char literals and comments share one alternation, so
        // a "//" inside a string is consumed as part of the string and never taken as a comment.
        var comments = new Regex(@"@""(?:[^""]|"""")*""|" + lit + @"|'(?:[^'\\\n]|\\.)*'|//[^\n]*|/\*[\s\S]*?\*/");
        var missing = new List<string>();
        foreach (var f in root.EnumerateFiles("*.cs", SearchOption.AllDirectories))
        {
            // Build output under bin and obj is skipped.
            if (f.FullName.Split(Path.DirectorySeparatorChar).Any(d => d is "bin" or "obj")) continue;
            // Only matches starting with '/', that is comments, become a space, so call names
            // inside comments are not counted while string literals stay.
            string src = comments.Replace(File.ReadAllText(f.FullName), m => m.Value.StartsWith('/') ? " " : m.Value);
            // Bare S and F are looked for only in files with the static using. The lookbehind
            // rejects them as part of a longer identifier or a member access.
            string bare = src.Contains("using static Selrelia.Core.Loc;") ? @"|(?<![\w.])[SF]" : "";
            foreach (Match m in Regex.Matches(src, @"(?:\b(?:Loc\.(?:S|F|Tr|T)|Lg\.T|L\.[SF])" + bare + ")" + tail))
            {
                // The pieces are unquoted, unescaped and joined, so "ab" + "c" gives the key
                // "abc".
                string key = string.Concat(Regex.Matches(m.Groups[1].Value, lit).Select(l => Regex.Unescape(l.Value[1..^1])));
                // Only keys containing Cyrillic letters (the А–я range plus Ё and ё) must have a
                // row.
                if (Regex.IsMatch(key, "[А-яЁё]") && !Loc.Has(key)) missing.Add(f.Name + ": " + key);
            }
        }
        // Requiring more than 1000 keys keeps an empty or unloaded table from passing just because
        // nothing was missing.
        Assert.True(Loc.Keys.Count() > 1000 && missing.Count == 0, string.Join("\n", missing));
    }
}
