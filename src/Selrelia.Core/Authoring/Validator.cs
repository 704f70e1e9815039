/*
 * Validate checks a project for authoring problems and returns them as a list of issues instead of
 * throwing. Each issue is marked as an error or a warning and carries a code, a localized message,
 * and optionally a question id, field or section id. It checks project fields first, then each
 * question by its type, then duplicates across questions, linked blocks, the selection rules and
 * pinned positions, and finally sections when the project is a module. An empty list means no
 * check fired.
 */
using Selrelia.Core.Engine;
using Selrelia.Core.Model;

namespace Selrelia.Core.Authoring;

public static class Validator
{
    /// <param name="mediaExists">Проверка наличия файла медиа по id (для папки — по файлу, для пакета — по записи).</param>
    public static List<Issue> Validate(Project p, Func<string, bool>? mediaExists = null)
    {
        var res = new List<Issue>();
        // A null id always counts as missing. If a mediaExists delegate is supplied, its answer
        // alone decides; without one, the id must match an entry in p.Media.
        bool MExist(string? id) => id is not null && (mediaExists?.Invoke(id) ?? p.Media.Any(m => m.Id == id));
        // E and W only append to res. From a question, just its Id is kept on the issue.
        void E(string code, string msg, Question? q = null, string? field = null, string? sec = null) => res.Add(new Issue { Severity = Severity.Error, Code = code, Message = msg, QuestionId = q?.Id, Field = field, SectionId = sec });
        void W(string code, string msg, Question? q = null, string? field = null, string? sec = null) => res.Add(new Issue { Severity = Severity.Warning, Code = code, Message = msg, QuestionId = q?.Id, Field = field, SectionId = sec });

        if (string.IsNullOrWhiteSpace(p.Title)) E("title", Loc.S("Не задано название."), field: "title");
        if (p.PassPercent < 0 || p.PassPercent > 100) E("pass", Loc.S("Порог зачёта должен быть от 0 до 100%."), field: "pass");
        if (p.Questions.Count == 0) E("empty", Loc.S("В проекте нет вопросов."));
        if (string.IsNullOrWhiteSpace(p.Instructions)) W("instructions", Loc.S("Не заполнена инструкция для участника."), field: "instructions");
        if (p.CoverImageId is not null && !MExist(p.CoverImageId)) E("cover", Loc.S("Обложка недоступна (файл изображения отсутствует)."), field: "cover");

        // n is the 1-based position in p.Questions and is used only for the "Question N" prefix in
        // messages, whatever the pins or shuffling.
        int n = 0;
        foreach (var q in p.Questions)
        {
            n++;
            string tag = Loc.F("Вопрос {0}", n);
            // A question with an image but no text passes this check.
            if (string.IsNullOrWhiteSpace(q.Text) && q.ImageId is null) E("q.empty", Loc.F("{0}: пустой текст вопроса.", tag), q, "text");
            // NaN is tested explicitly because every comparison with NaN is false, so it would
            // slip past both range tests. The valid range is above 0 and up to 1000 inclusive.
            if (double.IsNaN(q.Points) || double.IsInfinity(q.Points) || q.Points <= 0 || q.Points > 1000) E("q.points", Loc.F("{0}: некорректный балл ({1}). Допустимо больше 0 и не больше 1000.", tag, q.Points), q, "points");
            if (q.Difficulty < 1 || q.Difficulty > 5) E("q.difficulty", Loc.F("{0}: сложность должна быть от 1 до 5.", tag), q, "difficulty");
            if (q.ImageId is not null && !MExist(q.ImageId)) E("q.image", Loc.F("{0}: изображение недоступно.", tag), q, "image");
            // Each choice whose image is missing adds its own issue, so one question can produce
            // several q.choiceimage errors.
            foreach (var c in q.Choices.Where(c => c.ImageId is not null && !MExist(c.ImageId)))
                E("q.choiceimage", Loc.F("{0}: изображение варианта недоступно.", tag), q, "choices");
            // A null or empty CaseId means the question is not linked to a block, so both block
            // checks are skipped.
            if (!string.IsNullOrEmpty(q.CaseId) && p.Cases.All(c => c.Id != q.CaseId))
                E("q.case", Loc.F("{0}: связанный блок не найден.", tag), q, "case");
            if (!string.IsNullOrEmpty(q.CaseId) && q.PinPosition is not null)
                E("q.pincase", Loc.F("{0}: вопрос из связанного блока нельзя закрепить на месте — блок перемещается целиком.", tag), q, "pin");

            switch (q.Type)
            {
                case QuestionType.Single:
                case QuestionType.Multiple:
                    if (q.Choices.Count < 2) E("q.choices", Loc.F("{0}: нужно минимум два варианта ответа.", tag), q, "choices");
                    if (q.Choices.Any(c => string.IsNullOrWhiteSpace(c.Text) && c.ImageId is null)) E("q.choice.empty", Loc.F("{0}: есть пустой вариант ответа.", tag), q, "choices");
                    int correct = q.Choices.Count(c => c.Correct);
                    if (correct == 0) E("q.nocorrect", Loc.F("{0}: не отмечен правильный ответ.", tag), q, "choices");
                    if (q.Type == QuestionType.Single && correct > 1) E("q.manycorrect", Loc.F("{0}: в вопросе с одним ответом отмечено несколько правильных ({1}).", tag, correct), q, "choices");
                    // This warns only with shuffling on and two or more choices, all pinned. For
                    // example, 3 of 3 pinned warns, but 2 of 3 pinned does not.
                    if (q.Choices.Count(c => c.Pinned) == q.Choices.Count && q.Choices.Count > 1 && p.Rules.ShuffleChoices)
                        W("q.allpinned", Loc.F("{0}: все варианты закреплены — перемешивание не действует.", tag), q, "choices");
                    break;

                case QuestionType.ShortText:
                    // A list such as ["", " "] also fails, because every entry is blank.
                    if (q.AcceptedAnswers.Count == 0 || q.AcceptedAnswers.All(string.IsNullOrWhiteSpace))
                        E("q.noanswer", Loc.F("{0}: не задан ни один допустимый ответ.", tag), q, "answers");
                    break;

                case QuestionType.Matching:
                    if (q.Pairs.Count < 2) E("q.pairs", Loc.F("{0}: нужно минимум две пары для сопоставления.", tag), q, "pairs");
                    if (q.Pairs.Any(x => string.IsNullOrWhiteSpace(x.Left) || string.IsNullOrWhiteSpace(x.Right)))
                        E("q.pair.empty", Loc.F("{0}: в паре есть пустая часть.", tag), q, "pairs");
                    break;

                case QuestionType.Ordering:
                    // With else-if, the two-element warning fires only when the count error has
                    // not.
                    if (q.Choices.Count < 2) E("q.order", Loc.F("{0}: нужно минимум два элемента для упорядочивания.", tag), q, "choices");
                    else if (q.Choices.Count == 2) W("q.order2", Loc.F("{0}: из двух элементов порядок угадывается с вероятностью 50%.", tag), q, "choices");
                    // Unlike single and multiple choice, an ordering item with an image but no
                    // text is still reported as empty.
                    if (q.Choices.Any(c => string.IsNullOrWhiteSpace(c.Text))) E("q.order.empty", Loc.F("{0}: есть пустой элемент.", tag), q, "choices");
                    break;

                case QuestionType.Area:
                    if (q.ImageId is null) E("q.area.noimage", Loc.F("{0}: для выбора области нужно изображение.", tag), q, "image");
                    if (q.Regions.Count == 0) E("q.area.noregion", Loc.F("{0}: не задана правильная область.", tag), q, "regions");
                    // Regions must have positive size and lie within 0–1 on both axes, with 0.0001
                    // slack for rounding. X=0.6, W=0.4 sums to 1.0 and passes; X=0.7, W=0.4 sums
                    // to 1.1 and fails.
                    foreach (var r in q.Regions.Where(g => g.W <= 0 || g.H <= 0 || g.X < 0 || g.Y < 0 || g.X + g.W > 1.0001 || g.Y + g.H > 1.0001))
                        E("q.area.bad", Loc.F("{0}: область выходит за границы изображения или имеет нулевой размер.", tag), q, "regions");
                    break;

                case QuestionType.Pins:
                    if (q.ImageId is null) E("q.pins.noimage", Loc.F("{0}: для меток нужно изображение.", tag), q, "image");
                    if (q.Regions.Count == 0) E("q.pins.none", Loc.F("{0}: не нарисовано ни одной зоны для меток.", tag), q, "regions");
                    // Up to 20 zones are allowed; 21 is an error.
                    if (q.Regions.Count > 20) E("q.pins.many", Loc.F("{0}: слишком много зон (больше 20).", tag), q, "regions");
                    // This uses the same bounds test and the same q.area.bad code as area
                    // questions.
                    foreach (var r in q.Regions.Where(g => g.W <= 0 || g.H <= 0 || g.X < 0 || g.Y < 0 || g.X + g.W > 1.0001 || g.Y + g.H > 1.0001))
                        E("q.area.bad", Loc.F("{0}: область выходит за границы изображения или имеет нулевой размер.", tag), q, "regions");
                    if (q.Regions.Any(g => string.IsNullOrWhiteSpace(g.Label))) W("q.pins.nolabel", Loc.F("{0}: у некоторых зон нет подписи — ученик увидит только номер метки. Объясните номера в тексте вопроса или подпишите зоны.", tag), q, "regions");
                    break;

                case QuestionType.Screenshot:
                    // Screenshot questions allow 1 to 10 attachments inclusive.
                    if (q.MaxAttachments < 1 || q.MaxAttachments > 10) E("q.attach", Loc.F("{0}: число вложений должно быть от 1 до 10.", tag), q, "attachments");
                    break;
            }
            // This runs after the switch for every question type and rejects only positions below
            // 1. Positions too large for the set are checked further down.
            if (q.PinPosition is not null && q.PinPosition < 1) E("q.pin", Loc.F("{0}: позиция закрепления должна быть не меньше 1.", tag), q, "pin");
        }

        // Blank texts are skipped, and texts are compared after trimming and lowercasing, so
        // "Paris?" and " paris? " form one group. Each group gives one warning with its size,
        // attached to the first question.
        foreach (var g in p.Questions.Where(q => !string.IsNullOrWhiteSpace(q.Text)).GroupBy(q => q.Text.Trim().ToLowerInvariant()).Where(g => g.Count() > 1))
            W("q.dup", Loc.F("Повторяющийся текст вопроса: «{0}» ({1} раза).", Cut(g.First().Text), g.Count()), g.First(), "text");
        // Each repeated id gives a single error, attached to the first question with that id.
        foreach (var g in p.Questions.GroupBy(q => q.Id).Where(g => g.Count() > 1))
            E("q.dupid", Loc.S("Повторяющийся идентификатор вопроса."), g.First());

        foreach (var c in p.Cases)
        {
            // An empty block is only a warning, but a missing block image is an error.
            if (!p.Questions.Any(q => q.CaseId == c.Id)) W("case.empty", Loc.F("Блок «{0}» не содержит вопросов.", c.Title));
            if (c.ImageId is not null && !MExist(c.ImageId)) E("case.image", Loc.F("Блок «{0}»: изображение недоступно.", c.Title));
        }

        // The pin checks below use GradedPool, not all of p.Questions, so pins on questions
        // outside the pool are not compared here.
        var pool = p.GradedPool().ToList();
        var rules = p.Rules;
        // A TakeN below 1 is reported and feasibility is not checked. Otherwise every message from
        // CheckFeasibility becomes its own error, with a prefix added.
        if (rules.TakeN is int tn && tn < 1) E("rules.n", Loc.S("Число вопросов N должно быть положительным."), field: "rules");
        else foreach (var x in VariantBuilder.CheckFeasibility(p)) E("rules.infeasible", Loc.S("Правила выбора невыполнимы: ") + x, field: "rules");
        // Negative quota counts are errors; a zero quota is accepted.
        foreach (var qo in rules.Quotas)
            if (qo.Count < 0) E("rules.quota", Loc.F("Квота «{0}»: отрицательное значение.", qo.Label), field: "rules");
        // Each position used by more than one pooled question gives one error, attached to the
        // first of them.
        foreach (var g in pool.Where(q => q.PinPosition is not null).GroupBy(q => q.PinPosition).Where(g => g.Count() > 1))
            E("rules.pin.dup", Loc.F("Несколько вопросов закреплены на позиции {0}.", g.Key), g.First(), "pin");
        // The set size is TakeN when it is set, otherwise the pool size. With TakeN 5, a pin at 7
        // fails; with no TakeN and a pool of 12, a pin at 12 passes.
        int outCount = rules.TakeN ?? pool.Count;
        foreach (var q in pool.Where(q => q.PinPosition is int pp && pp > outCount))
            E("rules.pin.range", Loc.F("Закреплённая позиция {0} больше числа вопросов в наборе ({1}).", q.PinPosition, outCount), q, "pin");
        // This is only a warning: with question shuffling off, pins have no effect and the
        // authored order stays.
        if (pool.Any(q => q.PinPosition is not null) && !rules.ShuffleQuestions)
            W("rules.pin.noshuffle", Loc.S("Есть закреплённые вопросы, но перемешивание вопросов выключено — они остаются на авторских местах."), field: "rules");

        // Section checks run only for modules. Other project kinds skip them even if they have
        // sections.
        if (p.Kind == ProjectKind.Module)
        {
            if (p.Sections.Count == 0) E("mod.empty", Loc.S("В модуле нет разделов."));
            if (!p.Sections.Any(s => s.Kind == SectionKind.Final)) E("mod.final", Loc.S("В модуле нет итоговой проверки."));
            foreach (var s in p.Sections)
            {
                if (string.IsNullOrWhiteSpace(s.Title)) E("sec.title", Loc.S("У раздела нет названия."), sec: s.Id);
                // Explanation and Example sections need body text; other kinds may leave it empty.
                if (s.Kind is SectionKind.Explanation or SectionKind.Example && string.IsNullOrWhiteSpace(s.Body)) E("sec.body", Loc.F("Раздел «{0}»: пустой текст.", s.Title), sec: s.Id);
                // Exercises, MiniTest and Final sections must list at least one question.
                if (s.Kind is SectionKind.Exercises or SectionKind.MiniTest or SectionKind.Final && s.QuestionIds.Count == 0) E("sec.noq", Loc.F("Раздел «{0}»: не выбраны вопросы.", s.Title), sec: s.Id);
                // Each listed id for which p.Q returns null gives a separate error.
                foreach (var id in s.QuestionIds.Where(id => p.Q(id) is null)) E("sec.qmissing", Loc.F("Раздел «{0}»: вопрос из банка не найден.", s.Title), sec: s.Id);
                // Each missing image id in a section gives a separate error.
                foreach (var id in s.ImageIds.Where(id => !MExist(id))) E("sec.image", Loc.F("Раздел «{0}»: изображение недоступно.", s.Title), sec: s.Id);
            }
        }
        return res;
    }

    /// <summary>
    /// Texts longer than 50 characters are cut to their first 50 plus "…", so a 60-character text
    /// shows as 50 characters and an ellipsis.
    /// </summary>
    private static string Cut(string s) => s.Length > 50 ? s[..50] + "…" : s;
}
