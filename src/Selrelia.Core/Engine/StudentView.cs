/*
 * Makes a student copy of a publication from Json.Clone, then strips explanations, rubrics,
 * accepted answers, tolerances and correct flags. Matching and ordering choices are sorted by id,
 * so their layout does not reveal the answers. Scorer accepts the Obf ids used here.
 */
using Selrelia.Core.Model;

namespace Selrelia.Core.Engine;

/// <summary>Облегчённая публикация для ученика: без ответов и хвостов.</summary>
public static class StudentView
{
    public static Publication Make(Publication full)
    {
        var sp = Json.Clone(full);
        sp.StudentView = true;
        foreach (var q in sp.Project.Questions)
        {
            q.Explanation = null; q.Rubric = null;
            q.AcceptedAnswers = new();
            q.NumericTolerance = null;
            // Pins regions keep only their label, with ids p1, p2, … and zero size.
            q.Regions = q.Type == QuestionType.Pins
                ? q.Regions.Select((g, i) => new AreaRegion { Id = "p" + (i + 1), Label = g.Label, W = 0, H = 0 }).ToList()
                : new();
            foreach (var c in q.Choices) c.Correct = false;
            if (q.Type == QuestionType.Matching)
            {
                // Right-hand texts move into Choices keyed by Obf ids, sorted ordinally, and are
                // cleared from the pairs.
                q.Choices = q.Pairs.Select(pr => new Choice { Id = VariantBuilder.Obf(pr.Id, full.Hash), Text = pr.Right })
                    .OrderBy(c => c.Id, StringComparer.Ordinal).ToList();
                foreach (var pr in q.Pairs) pr.Right = "";
            }
            if (q.Type == QuestionType.Ordering)
                q.Choices = q.Choices.OrderBy(c => c.Id, StringComparer.Ordinal).ToList(); // не порядок верный
        }
        return sp;
    }

    /// <summary>Правая колонка сопоставления для ученика (перемешана).</summary>
    public static List<(string id, string text)> RightItems(Publication pub, Question q)
    {
        // Student views already carry the matching choices; otherwise the list is rebuilt from the
        // pairs, unsorted.
        if (q.Choices.Count > 0) return q.Choices.Select(c => (c.Id, c.Text)).ToList();
        return q.Pairs.Select(pr => (VariantBuilder.Obf(pr.Id, pub.Hash), pr.Right)).ToList();
    }

    public static string ComputeHash(Project p) =>
        Ids.Sha256Hex(Json.Ser(p, pretty: false));
}
