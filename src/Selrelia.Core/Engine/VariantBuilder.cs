/*
 * Builds one test variant for a publication, deterministically from two seed strings: setSeed
 * picks which questions appear and orderSeed orders them and their answer options. Questions that
 * share a case id form units that are taken and placed as a whole. SelectQuestions fills quotas
 * and general slots, retrying with differently seeded generators and reporting shortages when it
 * fails. CheckFeasibility runs the same count checks and three trial selections so that problems
 * surface before publishing. Build puts a module's non-final section questions first, in their
 * order, followed by the selected and ordered rest.
 */
using Selrelia.Core.Model;

namespace Selrelia.Core.Engine;

public static class VariantBuilder
{
    /// <summary>Замена id пары хешем с солью — чтобы в утечке не было структуры вопроса.</summary>
    public static string Obf(string id, string salt) => Ids.Sha256Hex("r:" + id + ":" + salt)[..12];

    /// <summary>Варианты ответа до перемешивания.</summary>
    public static List<string> BaseOptions(Publication pub, Question q) => q.Type switch
    {
        QuestionType.Single or QuestionType.Multiple => q.Choices.Select(c => c.Id).ToList(),
        QuestionType.Ordering => q.Choices.Select(c => c.Id).ToList(),
        QuestionType.Matching when q.Choices.Count > 0 => q.Choices.Select(c => c.Id).ToList(),
        QuestionType.Matching => q.Pairs.Select(p => Obf(p.Id, pub.Hash)).ToList(),
        _ => new List<string>(),
    };

    // Вопросы с одинаковым caseId — один неделимый кусок: идут вместе и в указанном порядке.
    sealed class Unit
    {
        /// <summary>
        /// Holds the case's questions in pool order.
        /// </summary>
        public List<Question> Qs = new();
        /// <summary>
        /// Position of the unit's first question among the units, used to restore bank order after
        /// random selection.
        /// </summary>
        public int Index;
        /// <summary>
        /// Forced units are taken before any random ones during selection.
        /// </summary>
        public bool Forced => Qs.Any(q => q.PinPosition.HasValue);
    }

    static List<Unit> BuildUnits(IEnumerable<Question> pool)
    {
        var units = new List<Unit>();
        var byCase = new Dictionary<string, Unit>();
        foreach (var q in pool)
            if (!string.IsNullOrEmpty(q.CaseId))
            {
                // The first question of a case creates the unit at that point in the list, and
                // later questions of the same case join it even if they are not adjacent in the
                // pool.
                if (!byCase.TryGetValue(q.CaseId, out var u)) { u = new Unit { Index = units.Count }; byCase[q.CaseId] = u; units.Add(u); }
                u.Qs.Add(q);
            }
            else units.Add(new Unit { Index = units.Count, Qs = { q } });
        return units;
    }

    public static List<Question> SelectQuestions(IEnumerable<Question> pool, SelectionRules rules, string setSeed)
    {
        var units = BuildUnits(pool);
        // With no N and no positive quota, the whole pool is returned, with each case's questions
        // grouped together.
        if (!rules.TakeN.HasValue && !rules.Quotas.Any(q => q.Count > 0)) return units.SelectMany(u => u.Qs).ToList();

        var quotas = rules.Quotas.Where(q => q.Count > 0).ToList();
        int quotaSum = quotas.Sum(q => q.Count);
        // N defaults to the quota sum, and filler counts slots for questions that match no quota.
        // For example, TakeN 10 with quotas of 3 and 4 gives a filler of 3.
        int N = rules.TakeN ?? quotaSum;
        int filler = N - quotaSum;
        if (filler < 0) throw new SelectionException(Loc.F("Сумма квот ({0}) больше числа вопросов в выборке ({1}).", quotaSum, N), null);
        var allQs = units.SelectMany(u => u.Qs).ToList();
        if (N > allQs.Count) throw new SelectionException(Loc.F("Нужно {0} вопросов, а в банке только {1}.", N, allQs.Count), null);

        // Несколько попыток: избыток одной группы может помешать набрать другую, когда вопросов не хватает,
        // — поэтому перебираем варианты, а при неудаче говорим, чего не хватает.
        for (int attempt = 0; attempt < 1500; attempt++)
        {
            // Each attempt gets its own seed, so the same setSeed always reproduces the same
            // result.
            var rng = new Rng(setSeed + "#sel" + attempt);
            var remaining = quotas.Select(q => q.Count).ToArray();
            int rest = filler;
            var taken = new List<Unit>();

            // Accepts a unit all or nothing by working on a copy. Each question uses the first
            // quota, in list order, that matches it and still has room. A question that matches
            // only full quotas rejects the unit instead of using filler. A question that matches
            // no quota uses filler. State is committed only on success.
            bool TryTake(Unit u)
            {
                var trial = (int[])remaining.Clone();
                int trialRest = rest;
                foreach (var q in u.Qs)
                {
                    int which = -1;
                    for (int i = 0; i < quotas.Count; i++) if (trial[i] > 0 && quotas[i].Matches(q)) { which = i; break; }
                    if (which >= 0) trial[which]--;
                    else if (quotas.Any(c => c.Matches(q))) return false;
                    else if (trialRest > 0) trialRest--;
                    else return false;
                }
                remaining = trial; rest = trialRest; taken.Add(u); return true;
            }

            bool ok = true;
            // Forced units are taken in unit order without using rng, so a failure here would
            // repeat on every attempt. That is why it throws at once.
            foreach (var u in units.Where(u => u.Forced)) if (!TryTake(u)) { ok = false; break; }
            if (!ok) throw new SelectionException(Loc.S("Закреплённые вопросы не помещаются в квоты или в общее число вопросов."), null);

            var free = units.Where(u => !u.Forced).ToList();
            rng.Shuffle(free);
            foreach (var u in free)
            {
                // Stops when every quota and the filler are exactly full. A unit that does not fit
                // is simply skipped.
                if (remaining.All(r => r == 0) && rest == 0) break;
                TryTake(u);
            }
            if (remaining.All(r => r == 0) && rest == 0)
                return taken.OrderBy(u => u.Index).SelectMany(u => u.Qs).ToList();
        }
        // The details list can be empty when the counts suffice but no attempt found a valid
        // distribution.
        throw new SelectionException(Loc.S("Не удаётся подобрать набор вопросов, удовлетворяющий всем квотам."), Shortages(allQs, quotas, filler));
    }

    /// <summary>Сколько вопросов не хватает по каждой квоте и под остальные вопросы.</summary>
    public static List<string> Shortages(List<Question> pool, List<Quota> quotas, int fillerSlots)
    {
        var problems = new List<string>();
        foreach (var q in quotas)
        {
            // Counts every matching question, even one that also matches another quota, so
            // overlapping quotas can pass here and still fail in selection.
            int have = pool.Count(p => q.Matches(p));
            if (have < q.Count)
                problems.Add(Loc.F("Группа «{0}»: нужно {1}, в банке {2} (не хватает {3}).", q.Label, q.Count, have, q.Count - have));
        }
        int filler = pool.Count(p => !quotas.Any(c => c.Matches(p)));
        if (filler < fillerSlots)
            problems.Add(Loc.F("Вопросов вне квот: нужно {0}, есть {1}.", fillerSlots, filler));
        return problems;
    }

    /// <summary>Полная проверка правил до публикации: и общее число, и каждая квота.</summary>
    public static List<string> CheckFeasibility(Project p)
    {
        var rules = p.Rules;
        var pool = p.GradedPool().ToList();
        var problems = new List<string>();
        var quotas = rules.Quotas.Where(q => q.Count > 0).ToList();
        int quotaSum = quotas.Sum(q => q.Count);
        if (rules.TakeN is { } n && n < quotaSum) problems.Add(Loc.F("Сумма квот ({0}) больше N={1}.", quotaSum, rules.TakeN));
        if (rules.TakeN is { } need && need > pool.Count) problems.Add(Loc.F("Нужно {0} вопросов, а в банке {1}.", rules.TakeN, pool.Count));
        if (problems.Count > 0) return problems;

        // The number of filler slots is clamped at zero when N is missing.
        problems.AddRange(Shortages(pool, quotas, Math.Max(0, (rules.TakeN ?? quotaSum) - quotaSum)));
        if (problems.Count > 0) return problems;

        // Не всякое распределение удовлетворяет квотам, даже если вопросов с запасом: вопросы с общими
        // группами квот «перетягиваются» друг другом. Проверяем сами — чтобы автор увидел, не у студента.
        try { foreach (var s in new[] { "chk1", "chk2", "chk3" }) SelectQuestions(pool, rules, s); }
        catch (SelectionException e) { problems.Add(e.Message); problems.AddRange(e.Details); }
        return problems;
    }

    public static Variant Build(Publication pub, string setSeed, string orderSeed)
    {
        var p = pub.Project;
        var rules = p.Rules;
        var v = new Variant { SetSeed = setSeed, OrderSeed = orderSeed };

        List<Question> chosen;
        var staticQuestions = new List<Question>();

        if (p.Kind == ProjectKind.Module)
        {
            var seen = new HashSet<string>();
            // The seen set removes duplicate ids across sections, and ids that do not resolve are
            // skipped.
            foreach (var s in p.Sections.Where(s => s.Kind != SectionKind.Final))
                foreach (var id in s.QuestionIds)
                    if (p.Q(id) is { } q && seen.Add(q.Id)) staticQuestions.Add(q);
            // Static questions are left out of the pool, so they cannot be drawn a second time.
            chosen = SelectQuestions(p.GradedPool().Where(q => !seen.Contains(q.Id)).ToList(), rules, setSeed);
        }
        else chosen = SelectQuestions(p.Questions, rules, setSeed);

        var ordered = OrderQuestions(chosen, rules, orderSeed);
        var all = staticQuestions.Concat(ordered).ToList();
        foreach (var q in all)
            v.Items.Add(new VariantItem { QuestionId = q.Id, Options = OrderOptions(pub, q, rules.ShuffleChoices, orderSeed) });

        // The id depends only on which questions were chosen, not on their order.
        v.SetId = Ids.Sha256Hex(string.Join(",", all.Select(q => q.Id).OrderBy(x => x, StringComparer.Ordinal))).Substring(0, 10);
        return v;
    }

    static List<Question> OrderQuestions(List<Question> qs, SelectionRules rules, string orderSeed)
    {
        // Without shuffling, bank order is kept and pin positions are ignored.
        if (!rules.ShuffleQuestions) return qs;
        var units = BuildUnits(qs);
        // Only single-question units count as pinned. A pin inside a multi-question case moves
        // with its unit.
        var pinned = units.Where(u => u.Qs.Count == 1 && u.Qs[0].PinPosition.HasValue)
                          .OrderBy(u => u.Qs[0].PinPosition).ToList();
        var free = units.Where(u => !pinned.Contains(u)).ToList();
        new Rng(orderSeed + "#ord").Shuffle(free);
        foreach (var u in pinned)
        {
            // Закреплённый вопрос встаёт на свою позицию среди уже расставленных.
            int target = Math.Max(0, u.Qs[0].PinPosition!.Value - 1);
            int pos = 0;
            int insertAt = free.Count;
            for (int i = 0; i < free.Count; i++)
            {
                if (pos >= target) { insertAt = i; break; }
                pos += free[i].Qs.Count;
            }
            free.Insert(insertAt, u);
        }
        return free.SelectMany(u => u.Qs).ToList();
    }

    public static List<string> OrderOptions(Publication pub, Question q, bool shuffleChoices, string orderSeed)
    {
        var baseOpts = BaseOptions(pub, q);
        // Fewer than two options are returned unchanged.
        if (baseOpts.Count < 2) return baseOpts;
        // The seed is per question, so each shuffle is independent of the other questions and of
        // their order.
        var rng = new Rng(orderSeed + "#o" + q.Id);

        if (q.Type is QuestionType.Matching)
        {
            // Matching options are always shuffled, whatever the shuffle settings. Sorting first
            // makes the result depend only on the set of ids.
            var sorted = baseOpts.OrderBy(x => x, StringComparer.Ordinal).ToList();
            rng.Shuffle(sorted);
            return sorted;
        }

        // A per-question false turns shuffling off, while null follows the global flag.
        bool doShuffle = shuffleChoices && q.ShuffleChoices != false;
        if (!doShuffle) return q.Type is QuestionType.Ordering ? baseOpts.OrderBy(x => x, StringComparer.Ordinal).ToList() : baseOpts; // не порядок верный

        // Закреплённые варианты не переставляются, перемешиваются только остальные.
        var pinnedIdx = new HashSet<int>();
        // Pin flags are read by index from Choices, which matches baseOpts for these types.
        for (int i = 0; i < q.Choices.Count; i++) if (q.Choices[i].Pinned) pinnedIdx.Add(i);
        var free = baseOpts.Where((_, i) => !pinnedIdx.Contains(i)).ToList();
        rng.Shuffle(free);
        var result = new List<string>();
        int k = 0;
        // For example, with options A, B, C, D and B pinned, a free order of D, A, C gives D, B,
        // A, C.
        for (int i = 0; i < baseOpts.Count; i++)
            result.Add(pinnedIdx.Contains(i) ? baseOpts[i] : free[k++]);
        return result;
    }
}
