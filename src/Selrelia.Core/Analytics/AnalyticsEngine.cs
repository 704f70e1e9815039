/*
 * Computes statistics over a set of test attempt records and turns them into CSV tables. Compute
 * filters the records, grades each one against the publication matching its hash, and marks which
 * attempts count under the retake rule. From the counted rows it then builds totals, score
 * statistics, a ten-bucket distribution, the pass rate, durations, and per-question and per-topic
 * figures. AttemptsTable and QuestionsTable flatten the result into string rows with a header
 * first, and Csv or WriteCsv serialize those rows with cell escaping.
 */
using System.Text;
using Selrelia.Core.Engine;
using Selrelia.Core.IO;
using Selrelia.Core.Model;

namespace Selrelia.Core.Analytics;

/// <summary>
/// All counts every eligible attempt; First, Last and Best keep exactly one attempt per participant
/// key.
/// </summary>
public enum RetakeRule { All, First, Last, Best }

public static class AnalyticsEngine
{
    /// <summary>Аналитика по публикации и попыткам. Правило пересдач по участнику.
    /// Средний/медианный балл — по всем учтённым попыткам, включая ожидающие проверки; доля зачётов — по проверенным.
    /// pubResolver — публикация по хешу для попыток других версий; passOverride — порог сессии (null — из публикации).</summary>
    public static AnalyticsResult Compute(Publication fullPub, IEnumerable<AttemptRecord> recs, AnalyticsFilter f,
        Func<string, Publication?>? pubResolver = null, double? passOverride = null)
    {
        var res = new AnalyticsResult();
        // The cache also stores null results, so within one call the resolver runs at most once
        // per hash; fullPub is matched first and never goes into the cache.
        var cache = new Dictionary<string, Publication?>();
        Publication? PubOf(string hash) => fullPub?.Hash == hash ? fullPub
            : cache.TryGetValue(hash, out var p) ? p : cache[hash] = pubResolver?.Invoke(hash);
        // A null filter field means no restriction. The date range uses StartedAt, falling back to
        // SubmittedAt, and both bounds are inclusive; a record with neither date fails any set
        // bound, because a lifted comparison with null is false.
        var list = recs.Where(r => (f.SessionId == null || r.SessionId == f.SessionId)
            && (f.Group == null || r.Group == f.Group)
            && (f.VersionNo == null || r.VersionNo == f.VersionNo)
            && (f.SetId == null || r.Variant.SetId == f.SetId)
            && (f.From == null || (r.StartedAt ?? r.SubmittedAt) >= f.From)
            && (f.To == null || (r.StartedAt ?? r.SubmittedAt) <= f.To)
            && (f.ParticipantKey == null || r.ParticipantKey == f.ParticipantKey)).ToList();
        if (!f.IncludeInProgress) list = list.Where(r => r.State != "in_progress").ToList();

        foreach (var r in list)
        {
            var pub = PubOf(r.PublicationHash);
            // Without a publication the row gets an empty GradeResult; such rows are left out of
            // the score figures below.
            var grade = pub != null
                ? Scorer.Grade(pub, r.Variant, r.Answers, r.Manual, passOverride)
                : new GradeResult();
            res.Rows.Add(new AttemptRow { Rec = r, Grade = grade });
        }

        // правило пересдач по участнику: учитывать либо все, либо одну (по правилу)
        var attempted = res.Rows.Where(r => r.Rec.Counts).ToList(); // кроме черновиков и аннулированных
        // Every countable row starts as counted; a single-attempt rule then clears all but one row
        // per participant.
        foreach (var g in attempted) g.Counted = true;
        if (f.Rule != RetakeRule.All)
            foreach (var grp in attempted.GroupBy(r => r.Rec.ParticipantKey))
            {
                // Best takes the highest Percent, and ties go to the lower attempt number: 80% on
                // attempt 1 and 80% on attempt 3 picks attempt 1.
                AttemptRow pick = f.Rule switch
                {
                    RetakeRule.First => grp.OrderBy(x => x.Rec.AttemptNumber).ThenBy(x => x.Rec.StartedAt).First(),
                    RetakeRule.Last => grp.OrderByDescending(x => x.Rec.AttemptNumber).ThenByDescending(x => x.Rec.StartedAt).First(),
                    _ => grp.OrderByDescending(x => x.Grade.Percent).ThenBy(x => x.Rec.AttemptNumber).First(),
                };
                // Reference identity marks exactly the chosen row, even if two rows hold equal
                // values.
                foreach (var x in grp) x.Counted = ReferenceEquals(x, pick);
            }

        var counted = res.Rows.Where(r => r.Counted).ToList();
        // Starts and Participants cover every filtered row, including in-progress and voided ones,
        // while Submitted counts only counted rows.
        res.Starts = res.Rows.Count;
        res.Participants = res.Rows.Select(r => r.Rec.ParticipantKey).Distinct().Count();
        res.Submitted = counted.Count;
        res.InProgress = res.Rows.Count(r => r.Rec.State == "in_progress");
        res.Voided = res.Rows.Count(r => r.Rec.State == "voided");
        res.PendingReview = counted.Count(r => r.Grade.PendingReview);

        var scored = counted.Where(r => PubOf(r.Rec.PublicationHash) != null).ToList(); // без публикации — не оценены
        // Sorting ascending makes First and Last the minimum and maximum and gives Median the
        // order it needs.
        var scores = scored.Select(r => r.Grade.Percent).OrderBy(x => x).ToList();
        if (scores.Count > 0)
        {
            res.Mean = Math.Round(scores.Average(), 1);
            res.Median = Median(scores);
            res.Min = scores.First();
            res.Max = scores.Last();
            // The bucket is floor(p/10) capped at 9, so 47.5 goes to bucket 4 and 100 shares
            // bucket 9 with 90–99.
            foreach (var p in scores) res.Distribution[Math.Min(9, (int)(p / 10))]++;
        }
        var graded = scored.Where(r => !r.Grade.PendingReview).ToList();
        res.Passed = graded.Count(r => r.Grade.Passed);
        // Rows awaiting review are left out of the denominator: 3 passed of 4 graded gives 75.0.
        res.PassRate = graded.Count == 0 ? 0 : Math.Round(100.0 * res.Passed / graded.Count, 1);
        // Zero or negative durations are ignored, so they do not pull the average down.
        var durations = counted.Where(r => r.Rec.DurationSec > 0).Select(r => (double)r.Rec.DurationSec).OrderBy(x => x).ToList();
        if (durations.Count > 0)
        {
            res.AvgDurationSec = Math.Round(durations.Average());
            res.MedianDurationSec = Median(durations);
        }
        if (res.PendingReview > 0)
            res.Note = Loc.F("Итог неполный: {0} работ(ы) ожидают ручной проверки — их баллы пока без открытых заданий.", res.PendingReview);
        // A space is added only when Note already holds the pending-review text.
        if (res.Rows.Any(r => PubOf(r.Rec.PublicationHash) == null))
            res.Note += (res.Note == "" ? "" : " ") + Loc.S("Для части попыток не найдена публикация — они не оценены.");

        // статистика вопросов и тем — по выпавшим в варианте и фактически показанным вопросам
        var qstats = new Dictionary<string, QuestionStat>();
        var topics = new Dictionary<string, TopicStat>();
        foreach (var row in counted)
        {
            var pub = PubOf(row.Rec.PublicationHash);
            if (pub == null) continue;
            var drawn = row.Rec.Variant.Items.Select(i => i.QuestionId).ToHashSet();
            foreach (var q in pub.Project.Questions)
            {
                if (!qstats.TryGetValue(q.Id, out var st))
                    qstats[q.Id] = st = new QuestionStat { QuestionId = q.Id, Text = q.Text, Topic = q.Topic, Difficulty = q.Difficulty };
                // Attempts rises for every counted attempt whose publication contains the
                // question, even when the variant did not draw it; only the undelivered case below
                // is rolled back.
                st.Attempts++;
                if (!drawn.Contains(q.Id)) continue;
                var qr = row.Grade.Items.FirstOrDefault(i => i.QuestionId == q.Id);
                if (qr == null || !qr.Counted) { st.Attempts--; continue; } // упавший показ: вопрос не доставлен — в статистику не идёт
                st.Shown++; // вопрос фактически показан участнику
                // Skipped adds to Shown but not to Answered, so CorrectOfAnswered and
                // CorrectOfShown can differ.
                switch (qr.Status)
                {
                    case QStatus.Correct: st.Correct++; st.Answered++; break;
                    case QStatus.Partial: st.Partial++; st.Answered++; break;
                    case QStatus.Wrong: st.Wrong++; st.Answered++; break;
                    case QStatus.Pending: st.Pending++; st.Answered++; break;
                    case QStatus.Skipped: st.Skipped++; break;
                }
                // Option picks are tallied by choice id only for Single and Multiple questions
                // that have recorded choices.
                if ((q.Type == QuestionType.Single || q.Type == QuestionType.Multiple)
                    && row.Rec.Answers.TryGetValue(q.Id, out var ad) && ad.Choices != null)
                    foreach (var c in ad.Choices) st.OptionPicks[c] = st.OptionPicks.GetValueOrDefault(c) + 1;
                // Option texts are rewritten on each pass with the same values from the question.
                foreach (var c in q.Choices) st.OptionTexts[c.Id] = c.Text;
                // Blank topics are grouped under a localized placeholder, while QuestionStat.Topic
                // keeps the raw value.
                var topicName = string.IsNullOrWhiteSpace(q.Topic) ? Loc.S("(без темы)") : q.Topic;
                if (!topics.TryGetValue(topicName, out var ts)) topics[topicName] = ts = new TopicStat { Topic = topicName };
                // Questions counts shown occurrences, not distinct questions, so one question seen
                // by 5 attempts adds 5.
                ts.Earned += qr.Earned; ts.Max += qr.Max; ts.Questions++;
            }
        }
        // Questions that were never shown are dropped, and ordering ascending by CorrectOfShown
        // puts the hardest questions first.
        res.Questions = qstats.Values.Where(s => s.Shown > 0).OrderBy(s => s.CorrectOfShown).ToList();
        res.Topics = topics.Values.OrderBy(t => t.Percent).ToList();
        return res;
    }

    /// <summary>
    /// Expects ascending input and returns 0 for an empty list: [1,3,8] gives 3, and [2,4,7,9]
    /// gives (4+7)/2 = 5.5.
    /// </summary>
    public static double Median(List<double> sorted)
    {
        if (sorted.Count == 0) return 0;
        int n = sorted.Count;
        double m = n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
        return Math.Round(m, 1);
    }

    /// <summary>
    /// Writes one line per row, each cell escaped against the same delimiter that joins the cells.
    /// </summary>
    public static string Csv(IEnumerable<string[]> rows, char delim = ';')
    {
        var sb = new StringBuilder();
        foreach (var c in rows)
            sb.AppendLine(string.Join(delim, c.Select(v => Esc(v, delim))));
        return sb.ToString();
    }
    private static string Esc(string c, char delim)
    {
        // A null cell becomes an empty string before any checks.
        c ??= "";
        // защита CSV-инъекций: всегда строковый формат, кроме настоящих чисел (-5 остаётся, =1+1 — экранируется)
        if (c.Length > 0 && "=+-@".Contains(c[0]) && !double.TryParse(c, System.Globalization.NumberStyles.Float,
             System.Globalization.CultureInfo.InvariantCulture, out _)) c = "'" + c;
        // Cells containing the delimiter, a quote or a line break are wrapped in quotes with inner
        // quotes doubled: a"b;c becomes "a""b;c".
        return c.IndexOfAny(new[] { delim, '"', '\n', '\r' }) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c;
    }
    /// <summary>BOM обязателен: без него Excel в РФ читает UTF-8 как кодировку Windows-1251 и ломает кириллицу.</summary>
    public static void WriteCsv(string path, IEnumerable<string[]> rows, char delim = ';')
        => File.WriteAllText(path, Csv(rows, delim), new UTF8Encoding(true));

    /// <summary>Таблица «по попыткам». includeNames=false — обезличенный экспорт: участники видны только по коду.</summary>
    public static List<string[]> AttemptsTable(AnalyticsResult a, bool includeNames = true)
    {
        // The header has 14 columns, in the same order as each data row below.
        var rows = new List<string[]>
        {
            new[] { Loc.S("Участник"), Loc.S("Код"), Loc.S("Попытка"), Loc.S("Вариант"), Loc.S("Версия"), Loc.S("Статус"), Loc.S("Учтена"),
                Loc.S("Баллы"), Loc.S("Максимум"), Loc.S("Процент"), Loc.S("Зачёт"), Loc.S("Длительность, с"), Loc.S("Начало"), Loc.S("Сдача") }
        };
        // Rows are ordered by Display even in the anonymized export; start and submit times are
        // converted to local time.
        foreach (var r in a.Rows.OrderBy(r => r.Rec.Display))
            rows.Add(new[]
            {
                includeNames ? r.Rec.Display : "—", r.Rec.ParticipantCode ?? "", r.Rec.AttemptNumber.ToString(), r.Rec.Variant.SetId,
                "v" + r.Rec.VersionNo, r.Status, r.Counted ? Loc.S("да") : Loc.S("нет"),
                F(r.Grade.Earned), F(r.Grade.Max), F(r.Grade.Percent),
                r.Grade.PendingReview ? Loc.S("ожидает проверки") : r.Grade.Passed ? Loc.S("да") : Loc.S("нет"),
                r.Rec.DurationSec.ToString(), r.Rec.StartedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "", r.Rec.SubmittedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? ""
            });
        return rows;
    }

    /// <summary>Таблица «по вопросам».</summary>
    public static List<string[]> QuestionsTable(AnalyticsResult a)
    {
        // The header has 14 columns, matching the order of the values in each data row.
        var rows = new List<string[]>
        {
            new[] { Loc.S("Вопрос"), Loc.S("Тема"), Loc.S("Сложность"), Loc.S("Учтённых попыток"), Loc.S("Показан"), Loc.S("Выпал"), Loc.S("Ответили"), Loc.S("Верно"), Loc.S("Частично"),
                Loc.S("Неверно"), Loc.S("Пропустили"), Loc.S("Ждёт проверки"), Loc.S("Верно от ответивших, %"), Loc.S("Верно от показанных, %") }
        };
        // Line breaks in question text are replaced with spaces, so each question stays on one
        // physical CSV line.
        foreach (var q in a.Questions)
            rows.Add(new[] { q.Text.Replace("\n", " "), q.Topic, q.Difficulty.ToString(), q.Attempts.ToString(), q.Shown.ToString(),
                q.NotDrawn.ToString(), q.Answered.ToString(), q.Correct.ToString(), q.Partial.ToString(),
                q.Wrong.ToString(), q.Skipped.ToString(), q.Pending.ToString(), F(q.CorrectOfAnswered), F(q.CorrectOfShown) });
        return rows;
    }
    /// <summary>
    /// Uses ru-RU formatting with a comma decimal separator and at most two decimals: 12.5 becomes
    /// "12,5" and 3 becomes "3".
    /// </summary>
    private static string F(double d) => d.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
}
