/*
 * Turns plain module text into a vertical stack of WPF elements, one per input line. A blank line
 * becomes a 6-pixel spacer, "# " and "## " lines become headings at sizes 19 and 16, and "- " or
 * "• " lines become indented items with a bullet glyph. Every other line is a paragraph. Body
 * sorts each line into one of these cases and passes item and paragraph text to Inline, which
 * turns **…** spans into bold runs.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Selrelia.UI;

/// <summary>
/// Отрисовка учебных модулей (кнопки «??»): небольшой markdown-подобный рендер в WPF.
/// Поддерживается: «# заголовок», «## подзаголовок», «- пункт»/«• пункт», «**полужирный**», строки-абзацы.
/// </summary>
public static class ModuleRender
{
    public static StackPanel Body(string text)
    {
        var panel = Ui.V();
        // Null text is treated as empty, and splitting "" yields one empty line, so null input
        // renders as a single spacer.
        foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0) { panel.Children.Add(new Border { Height = 6 }); continue; }
            if (line.StartsWith("# ")) { panel.Children.Add(Ui.M(Ui.H(line[2..], 19), 0, 6, 0, 4)); continue; }
            if (line.StartsWith("## ")) { panel.Children.Add(Ui.M(Ui.T(line[3..], 16, true), 0, 4, 0, 2)); continue; }
            // Trailing spaces were already trimmed, so a line of just "- " becomes "-" and renders
            // as a plain paragraph, not a bullet.
            bool bullet = line.StartsWith("- ") || line.StartsWith("• ");
            var tb = Inline(bullet ? line[2..] : line);
            // The item text is non-empty after trimming, so Inline returned at least one run and
            // FirstInline exists to insert the glyph before.
            if (bullet) { tb.Margin = new(18, 1, 0, 1); tb.Inlines.InsertBefore(tb.Inlines.FirstInline, new Run("•  ")); }
            panel.Children.Add(tb);
        }
        return panel;
    }

    /// <summary>«**жирный**» посреди строки → Run с FontWeight Bold.</summary>
    private static TextBlock Inline(string s)
    {
        var tb = Ui.T("", 15);
        tb.Text = null; // переходим на Inlines
        // The capture group keeps the matched delimiters in the split result, e.g. "a **b** c"
        // gives "a ", "**b**", " c"; an unclosed "**x" stays literal text.
        foreach (var part in Regex.Split(s, @"(\*\*[^*]+\*\*)"))
        {
            if (part.StartsWith("**") && part.EndsWith("**") && part.Length > 4)
                tb.Inlines.Add(new Run(part[2..^2]) { FontWeight = System.Windows.FontWeights.Bold });
            else if (part.Length > 0)
                tb.Inlines.Add(new Run(part));
        }
        return tb;
    }
}
