/*
 * Validates a name a user entered and returns the text to store, an ok flag and, if the name is
 * rejected, a reason.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Selrelia.Core.Model;

/// <summary>Проверка имён: буквы любых алфавитов, цифры, пробелы, дефис и апостроф.</summary>
public static class NameRules
{
    static readonly Regex Bad = new(@"[\p{Cc}\p{Cf}\u2028\u2029]");
    static readonly Regex Good = new(@"^[\p{L}\p{M}\p{N}][\p{L}\p{M}\p{N} .\-'’ʼ`]*$");

    /// <summary>Нормализует (NFC), ужимает пробелы, проверяет и возвращает то, что сохранится.</summary>
    public static (bool ok, string cleaned, string? why) Clean(string? raw, bool required, string? what = null)
    {
        what ??= Loc.S("Имя");
        string s = (raw ?? "").Normalize(NormalizationForm.FormC).Trim();
        // Any run of whitespace, including tabs and line breaks, becomes one space. For example, "
        // a   b " ends up as "a b".
        s = Regex.Replace(s, @"\s+", " ");
        // An empty result is accepted only when the field is not required.
        if (s.Length == 0) return required ? (false, "", Loc.F("{0}: поле обязательно.", what)) : (true, "", null);
        // Length counts UTF-16 units after cleaning, and the cleaned text is returned even when
        // the check fails.
        if (s.Length > 100) return (false, s, Loc.F("{0}: не длиннее 100 символов.", what));
        // Good needs a letter, mark or digit as the first character, so a leading hyphen or
        // apostrophe fails. Bad rejects control and format characters such as zero-width joiners.
        if (Bad.IsMatch(s) || !Good.IsMatch(s))
            return (false, s, Loc.F("{0}: допускаются буквы любых алфавитов, цифры, пробелы, дефис и апостроф.", what));
        return (true, s, null);
    }
}
