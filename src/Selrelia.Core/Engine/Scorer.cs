/*
 * Scores answers against a publication's questions. Grade walks a variant's items, finds each
 * answer and optional manual grade, and calls ScoreQuestion. For manual-review types,
 * ScoreQuestion uses the manual grade or reports Pending or Skipped; every other type earns a
 * fraction of its points by type-specific rules. Grade totals only counted questions and passes an
 * attempt only when nothing awaits review.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Selrelia.Core.Model;

namespace Selrelia.Core.Engine;

public static class Scorer
{
    // ---- нормализация для коротких ответов ----
    public static string Normalize(string? s, bool caseSensitive)
    {
        // Without case sensitivity, "  Ёлка!! " becomes "ёлка!!", then "елка!!" after the ё→е
        // fold, then "елка" once trailing dots, exclamation marks and spaces are cut.
        s = s!.Trim().Replace('\u00A0', ' ');
        s = Regex.Replace(s, @"\s+", " ");
        if (!caseSensitive) s = s.ToLowerInvariant().Replace('ё', 'е');
        return s.TrimEnd('.', '!', ' ');
    }

    private static bool TryNum(string? s, out double d)
    {
        // Accepts a comma or a dot as the decimal separator and drops ordinary spaces, so "1
        // 234,5" parses as 1234.5.
        s = s!.Trim().Replace(',', '.').Replace(" ", "");
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out d);
    }

    public static bool ShortTextMatches(Question q, string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return false;
        var norm = Normalize(input, q.CaseSensitive);
        foreach (var acc in q.AcceptedAnswers)
        {
            if (norm == Normalize(acc, q.CaseSensitive)) return true;
            // The numeric fallback parses the raw input, not its normalized form. For example,
            // accepted "3,14" with tolerance 0.01 matches input "3.145" (difference 0.005); with
            // no tolerance, only differences up to 1e-12 pass.
            if (TryNum(input, out var a) && TryNum(acc, out var b))
                if (Math.Abs(a - b) <= (q.NumericTolerance ?? 0) + 1e-12) return true;
        }
        return false;
    }

    /// <summary>Пустой ли ответ.</summary>
    private static bool IsEmptyAnswer(Question q, AnswerData? a)
    {
        // Being skipped alone does not make an answer empty; only a missing answer or IsEmpty
        // does.
        if (a is null) return true;
        if (a.Skipped && a.IsEmpty) return true;
        return a.IsEmpty;
    }

    public static QuestionResult ScoreQuestion(Publication full, Question q, AnswerData? a,
                                               ManualGrade? manual = null)
    {
        var r = new QuestionResult { QuestionId = q.Id, Max = q.Points };

        if (QuestionTypeInfo.NeedsManualReview(q.Type))
        {
            if (manual != null)
            {
                r.Manual = true;
                // The manual score is clamped to 0..Points: full points give Correct, anything
                // above zero gives Partial, and zero gives Wrong.
                r.Earned = Math.Clamp(manual.Points, 0, q.Points);
                r.Comment = manual.Comment;
                r.Status = r.Earned >= q.Points ? QStatus.Correct
                         : r.Earned > 0 ? QStatus.Partial : QStatus.Wrong;
                return r;
            }
            // не проверено: пустые → «без ответа», иначе «на проверке»
            r.Status = IsEmptyAnswer(q, a) ? QStatus.Skipped : QStatus.Pending;
            return r;
        }

        if (IsEmptyAnswer(q, a)) { r.Status = QStatus.Skipped; return r; }

        // The caller's answer object is changed in place.
        a!.QuestionId = q.Id;
        double f = 0;          // доля 0..1
        bool fullMatch = false;

        switch (q.Type)
        {
            case QuestionType.Single:
            {
                // Only the first selected id counts; no selection, or an id not among the choices,
                // scores zero.
                var sel = a.Choices?.FirstOrDefault();
                var ch = q.Choices.FirstOrDefault(x => x.Id == sel);
                fullMatch = ch is { Correct: true };
                f = fullMatch ? 1 : 0;
                break;
            }
            case QuestionType.Multiple:
            {
                var correct = q.Choices.Where(c => c.Correct).Select(c => c.Id).ToHashSet();
                var chosen = (a.Choices ?? new()).Distinct().ToList();
                int hits = chosen.Count(correct.Contains);
                int extra = chosen.Count - hits;
                // Duplicate picks are removed first. Partial scoring subtracts wrong picks from
                // hits: with correct {A,B,C} and chosen A,B,D, the result is (2−1)/3 ≈ 0.33, and
                // it floors at 0. A question with no correct choices always scores 0.
                fullMatch = hits == correct.Count && extra == 0 && correct.Count > 0;
                f = fullMatch ? 1.0
                    : q.Scoring == ScoringMode.Partial && correct.Count > 0
                        ? Math.Max(0, (double)(hits - extra) / correct.Count) : 0;
                break;
            }
            case QuestionType.ShortText:
                fullMatch = ShortTextMatches(q, a.Text);
                f = fullMatch ? 1 : 0;
                break;
            case QuestionType.Matching:
            {
                int total = q.Pairs.Count, hit = 0;
                foreach (var pr in q.Pairs)
                {
                    // A pair counts when its plain id, or its VariantBuilder.Obf form for this
                    // hash, maps to either form of the same id. StudentView gives the right column
                    // those Obf ids.
                    if (a.Matches is not null && a.Matches.TryGetValue(pr.Id, out var rid) &&
                        (rid == pr.Id || rid == VariantBuilder.Obf(pr.Id, full.Hash))) hit++;
                    else if (a.Matches is not null && a.Matches.TryGetValue(VariantBuilder.Obf(pr.Id, full.Hash), out rid) &&
                             (rid == pr.Id || rid == VariantBuilder.Obf(pr.Id, full.Hash))) hit++;
                }
                fullMatch = total > 0 && hit == total;
                f = fullMatch ? 1.0 : q.Scoring == ScoringMode.Partial && total > 0 ? (double)hit / total : 0;
                break;
            }
            case QuestionType.Ordering:
            {
                // The correct order is the authoring order of q.Choices. With right A,B,C and
                // answer A,C,B, the partial score is 1/3; full credit also needs equal length.
                var right = q.Choices.Select(c => c.Id).ToList();
                var order = a.Order ?? new List<string>();
                int hit = 0;
                for (int i = 0; i < right.Count && i < order.Count; i++)
                    if (order[i] == right[i]) hit++;
                fullMatch = right.Count > 0 && hit == right.Count && order.Count == right.Count;
                f = fullMatch ? 1.0 : q.Scoring == ScoringMode.Partial && right.Count > 0 ? (double)hit / right.Count : 0;
                break;
            }
            case QuestionType.Area:
                fullMatch = a.X is not null && a.Y is not null && q.Regions.Any(g => g.Contains(a.X.Value, a.Y.Value));
                f = fullMatch ? 1 : 0;
                break;
            case QuestionType.Pins:
            {
                int n = q.Regions.Count, hit = PinsHit(q, a);
                fullMatch = n > 0 && hit == n;
                f = fullMatch ? 1.0 : q.Scoring == ScoringMode.Partial && n > 0 ? (double)hit / n : 0;
                break;
            }
        }

        // Earned is rounded to four decimals, so 2 points at f = 1/3 give 0.6667.
        r.Earned = Math.Round(q.Points * f, 4);
        r.Status = fullMatch ? QStatus.Correct : f > 0 ? QStatus.Partial : QStatus.Wrong;
        return r;
    }

    /// <summary>Сколько поставленных ответом точек попало в соответствующие им области (для типа «Точки»).</summary>
    public static int PinsHit(Question q, AnswerData? a)
    {
        int hit = 0;
        for (int i = 0; i < q.Regions.Count; i++)
        {
            // Each pin is checked only against the region at the same index; missing or null pins
            // score nothing.
            if (a?.Pins is { Count: > 0 } pins && i < pins.Count && pins[i] is { } pin &&
                q.Regions[i].Contains(pin.X, pin.Y)) hit++;
        }
        return hit;
    }

    /// <summary>Сводка по вариантной проверке (общий подсчёт баллов по вопросам варианта).</summary>
    public static GradeResult Grade(Publication full, Variant variant,
        IReadOnlyDictionary<string, AnswerData> answers,
        IReadOnlyDictionary<string, ManualGrade>? manual = null,
        double? passPercent = null)
    {
        var g = new GradeResult();
        var p = full.Project;
        // для модулей считаются только вопросы экзамена; блоки тренировки — в справку
        HashSet<string>? graded = p.Kind == ProjectKind.Module
            ? p.GradedPool().Select(q => q.Id).ToHashSet() : null;
        foreach (var it in variant.Items)
        {
            // Items whose question is not found are dropped from the result entirely.
            var q = p.Q(it.QuestionId);
            if (q is null) continue;
            answers.TryGetValue(q.Id, out var a);
            ManualGrade? m = null;
            manual?.TryGetValue(q.Id, out m);
            var r = ScoreQuestion(full, q, a, m);
            // In a module, items outside GradedPool are still listed but add nothing to Max,
            // Earned or PendingReview.
            r.Counted = graded is null || graded.Contains(q.Id);
            g.Items.Add(r);
            if (!r.Counted) continue;               // тренировочный вопрос без баллов
            g.Max += r.Max;
            g.Earned += r.Earned;
            if (r.Status == QStatus.Pending) g.PendingReview = true;
        }
        g.Earned = Math.Round(g.Earned, 4);
        // Any pending item fails the attempt. Otherwise, Percent must reach passPercent, or the
        // project's PassPercent by default, with 1e-9 slack.
        g.Passed = !g.PendingReview && g.Percent + 1e-9 >= (passPercent ?? p.PassPercent);
        return g;
    }
}
