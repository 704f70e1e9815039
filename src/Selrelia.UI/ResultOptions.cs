/*
 * ResultOptions describes what one result screen shows and which callbacks its buttons run.
 * ResultView reads it once in its constructor, together with a play session and an optional grade,
 * and builds a fixed top-to-bottom layout: title and message, card lines, then a score card or a
 * "submitted" banner, then notes, buttons, history and a per-question review. The view is built
 * only at construction, so changing the options afterwards does not alter an existing view. A null
 * grade hides the score card, the retry button and the review.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Selrelia.Core.Model;
using Selrelia.Core.Play;
using static Selrelia.Core.Loc;

namespace Selrelia.UI;

/// <summary>Шаблон экрана результата: тренировка / сессия / зачёт / курс — одна вёрстка.</summary>
public class ResultOptions
{
    public string Title { get; set; } = "";
    public string? Message { get; set; }
    public bool ShowScore { get; set; } = true;
    public bool ShowReview { get; set; } = true;
    public bool ShowBreakdown { get; set; } = true;
    /// <summary>
    /// Its button appears only when a grade exists and has at least one wrong, partial or skipped
    /// item.
    /// </summary>
    public Action? RetryMistakes { get; set; }
    /// <summary>
    /// When set, its button is primary and the retry button is demoted to secondary.
    /// </summary>
    public Action? SaveResult { get; set; }
    public Action? Close { get; set; }
    public string? SavedPath { get; set; }
    public string? ExtraNote { get; set; }
    /// <summary>
    /// Keyed by question Id; a matching entry is appended under that question in the review.
    /// </summary>
    public Dictionary<string, string>? Comments { get; set; }
    /// <summary>
    /// Only the first two elements of each entry are shown, joined by a dash, so every entry needs
    /// at least two; only the first eight entries are listed.
    /// </summary>
    public List<string[]>? History { get; set; }
    /// <summary>Правильный ответ в виде текста для каждого вопроса, когда ключа в сессии нет.</summary>
    public Func<Question, string?>? CorrectFor { get; set; }
    /// <summary>Пояснения к ответам из отдельного файла-ключа; используются, когда ключа в сессии нет.</summary>
    public Dictionary<string, string>? Explanations { get; set; }
    /// <summary>Строки карточки в начале экрана: тема, попытка, номер карточки — что угодно.</summary>
    public List<string>? CardLines { get; set; }
    /// <summary>
    /// Added as-is after the note banners and before the saved-path banner.
    /// </summary>
    public UIElement? Extra { get; set; }
}

public class ResultView : System.Windows.Controls.UserControl
{
    public ResultView(PlaySession s, GradeResult? g, ResultOptions o)
    {
        var root = Ui.V();
        root.Children.Add(Ui.M(Ui.H(o.Title, 24), 0, 0, 0, 4));
        if (!string.IsNullOrEmpty(o.Message)) root.Children.Add(Ui.M(Ui.T(o.Message!, 15, color: "Muted"), 0, 0, 0, 12));
        if (o.CardLines is { Count: > 0 })
        {
            var head = Ui.V();
            foreach (var line in o.CardLines)
                head.Children.Add(Ui.M(Ui.T(line, head.Children.Count == 0 ? 18 : 15, head.Children.Count == 0, "Ink", true), 0, 0, 0, 3));
            root.Children.Add(Ui.M(Ui.Card(head, 18, "AccentSoft", 12, "Accent"), 0, 0, 0, 12));
        }
        if (g != null && o.ShowScore)
        {
            double pass = s.Pub.Project.PassPercent;
            // Without a breakdown, an empty Border takes the chart's column so the stats column
            // keeps its place.
            var chart = o.ShowBreakdown
                ? new DonutChart
                {
                    Center = $"{g.Percent:0.#}%", Width = 330, Height = 200, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Slices =
                {
                    new(S("Верно"), g.Correct, null, "#1F9D57", null),
                    new(S("Частично"), g.Partial, null, "#E0A030", null),
                    new(S("Неверно"), g.Wrong, null, "#D13B3B", null),
                    new(S("Пропущено"), g.Skipped, null, "#9AA6BB", null),
                    new(S("Ждёт проверки"), g.Pending, null, "#2F6FED", null),
                }
                }
                : null;
            var stats = Ui.V(
                Ui.T(F("{0:0.##} из {1:0.##} баллов", g.Earned, g.Max), 22, true),
                Ui.M(Ui.T(g.PendingReview ? S("Итог неполный: часть ответов ждёт проверки преподавателя")
                    : g.Passed ? F("Зачёт пройден (порог {0:0.#}%)", pass) : F("Порог зачёта {0:0.#}% не достигнут", pass),
                    14, true, color: g.PendingReview ? "Warn" : g.Passed ? "Ok" : "Err"), 0, 4));
            // Time appears only if a start was recorded and the work was submitted; the cast
            // truncates to whole seconds, e.g. 95.7 s becomes 95.
            if (s.S.StartedAt != default && s.S.SubmittedAt != null)
                stats.Children.Add(Ui.M(Ui.Muted(F("Время: {0}", Ui.FmtDur((int)(s.S.SubmittedAt.Value - s.S.StartedAt).TotalSeconds)), 13), 0, 4));
            root.Children.Add(Ui.M(Ui.Card(Ui.Cols((Ui.Auto(chart ?? (System.Windows.UIElement)new System.Windows.Controls.Border())), (Ui.Star(stats.Also(i => i.VerticalAlignment = System.Windows.VerticalAlignment.Center), 1)) ), 16, "Surface", 12, "Line"), 0, 0, 0, 12));
        }
        else if (g == null)
            root.Children.Add(Ui.M(Ui.Banner(S("Работа сдана. Результат будет доступен после проверки преподавателем."), "Ok"), 0, 0, 0, 12));
        // This banner depends only on the grade, so it also appears when ShowScore is false.
        if (g is { PendingReview: true })
            root.Children.Add(Ui.M(Ui.Banner(S("Открытые задания проверяет преподаватель. Итоговый балл станет окончательным после проверки."), "Warn"), 0, 0, 0, 12));
        if (!string.IsNullOrEmpty(o.ExtraNote)) root.Children.Add(Ui.M(Ui.Banner(o.ExtraNote!, "Warn"), 0, 0, 0, 12));
        if (o.Extra != null) root.Children.Add(o.Extra);
        if (!string.IsNullOrEmpty(o.SavedPath)) root.Children.Add(Ui.M(Ui.Banner(S("Результат сохранён: ") + o.SavedPath, "Ok"), 0, 0, 0, 12));

        var btns = Ui.Wrap();
        if (o.SaveResult != null) btns.Children.Add(Ui.Btn(S("Сохранить результат…"), o.SaveResult, "primary"));
        // Pending answers do not count here: a grade of 8 correct and 2 pending shows no retry
        // button.
        if (o.RetryMistakes != null && g != null && g.Wrong + g.Partial + g.Skipped > 0)
            btns.Children.Add(Ui.Btn(S("Повторить ошибки"), o.RetryMistakes, o.SaveResult == null ? "primary" : "secondary"));
        if (o.Close != null) btns.Children.Add(Ui.Btn(S("Закрыть"), o.Close, "secondary"));
        root.Children.Add(Ui.M(btns, 0, 0, 0, 14));

        if (o.History is { Count: > 0 } hist)
        {
            root.Children.Add(Ui.M(Ui.T(S("История тренировок"), 15, true), 0, 4, 0, 6));
            foreach (var h in hist.Take(8))
                root.Children.Add(Ui.M(Ui.Muted(h[0] + " — " + h[1], 13), 0, 0, 0, 2));
            root.Children.Add(new System.Windows.Controls.Border { Height = 10 });
        }

        if (g != null && o.ShowReview)
        {
            root.Children.Add(Ui.M(Ui.T(S("Разбор"), 17, true), 0, 6, 0, 8));
            // n is incremented before the missing-question check, so skipped items still use up a
            // number and numbering follows the grade's item order.
            int n = 0;
            foreach (var r in g.Items)
            {
                n++;
                var q = s.Pub.Project.Q(r.QuestionId);
                if (q == null) continue;
                var ans = s.Answer(q.Id);
                var color = r.Status switch { QStatus.Correct => "Ok", QStatus.Partial => "Warn", QStatus.Wrong => "Err", _ => "Muted" };
                var mark = r.Status switch { QStatus.Correct => "✓", QStatus.Partial => "◐", QStatus.Wrong => "✗", QStatus.Pending => "…", _ => "–" };
                var head = Ui.Cols((Ui.Px(Ui.T(mark, 18, true, color), 30)),
                    (Ui.Star(Ui.T($"{n}. {q.Text}", 14, true), 1)),
                    (Ui.Auto(Ui.T(r.Status == QStatus.Pending ? S("ждёт проверки") : $"{r.Earned:0.##}/{r.Max:0.##}", 13, true, color, false))));
                var det = Ui.V(Ui.M(Ui.T(S("Ваш ответ: ") + QuestionPanel.DescribeAnswer(s, q, ans), 13), 30, 4));
                // With the key in the session, the correct answer is derived from the question
                // itself, and only for wrong, partial or skipped items. For Ordering it is the
                // choices in their stored order.
                if (s.HasKey && r.Status != QStatus.Correct && r.Status != QStatus.Pending)
                {
                    var truth = q.Type switch
                    {
                        QuestionType.Single or QuestionType.Multiple => string.Join("; ", q.Choices.Where(c => c.Correct).Select(c => c.Text)),
                        QuestionType.ShortText => string.Join(" / ", q.AcceptedAnswers),
                        QuestionType.Matching => string.Join("; ", q.Pairs.Select(p => p.Left + " → " + p.Right)),
                        QuestionType.Ordering => string.Join(" → ", q.Choices.Select(c => c.Text)),
                        _ => ""
                    };
                    if (truth != "") det.Children.Add(Ui.M(Ui.T(S("Правильно: ") + truth, 13, color: "Ok"), 30, 2));
                }
                // Without a key, the text comes from the CorrectFor callback instead; a null or
                // empty result adds nothing.
                if (!s.HasKey && r.Status != QStatus.Correct && r.Status != QStatus.Pending && o.CorrectFor?.Invoke(q) is { Length: > 0 } correct)
                    det.Children.Add(Ui.M(Ui.T(S("Правильно: ") + correct, 13, color: "Ok"), 30, 2));
                // The explanation source switches with the key: without it only the external
                // Explanations map is used, with it only the question's own Explanation.
                var exp = !s.HasKey ? o.Explanations?.GetValueOrDefault(q.Id) : q.Explanation;
                if (!string.IsNullOrWhiteSpace(exp)) det.Children.Add(Ui.M(Ui.T(S("Пояснение: ") + exp, 13, color: "Muted"), 30, 2));
                if (o.Comments != null && o.Comments.TryGetValue(q.Id, out var c))
                    det.Children.Add(Ui.M(Ui.T(S("Комментарий преподавателя: ") + c, 13, color: "Accent"), 30, 2));
                root.Children.Add(Ui.M(Ui.Card(Ui.V(head, det), 12, "Surface", 12, "Line"), 0, 0, 0, 8));
            }
        }
        var scroll = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        // Content is capped at 900 pixels wide and centered, so wide windows add side margins
        // instead of stretching the text.
        scroll.Content = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(24), Child = root, MaxWidth = 900, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        Content = scroll;
    }
}
