/*
 * Holds the data model for tests and exams. A Project owns questions, case blocks, sections, media
 * references and selection rules, and a Publication embeds a Project snapshot. For each
 * participant, a Variant records the item order, AnswerData records the responses, and a
 * GradeResult collects QuestionResult items together with totals. ManualGrade keeps a reviewer's
 * score with a ManualGradeLog history. Lookups by id are linear scans that return the first match.
 */
namespace Selrelia.Core.Model;

/// <summary>Прямоугольник/эллипс на изображении для задания, где нужно указать область.</summary>
public class AreaRegion
{
    public string Id { get; set; } = Ids.New();
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    /// <summary>"rect" или "ellipse".</summary>
    public string Shape { get; set; } = "rect";
    public string? Label { get; set; }

    /// <summary>
    /// Hit test in the same units as X, Y, W and H, with points on the boundary counting as inside.
    /// Example: a rect with X=0.2 and W=0.3 contains px=0.5.
    /// </summary>
    public bool Contains(double px, double py)
    {
        if (Shape == "ellipse")
        {
            // An ellipse is the one inscribed in the bounding box; if W or H is zero or negative,
            // it contains no point.
            double cx = X + W / 2, cy = Y + H / 2, rx = W / 2, ry = H / 2;
            if (rx <= 0 || ry <= 0) return false;
            // Scales the point to a unit circle. For example, X=0 and W=4 give cx=2 and rx=2, so
            // px=3 yields dx=0.5.
            double dx = (px - cx) / rx, dy = (py - cy) / ry;
            return dx * dx + dy * dy <= 1.0;
        }
        // Any Shape other than "ellipse", including an unknown value, is tested as a rectangle. If
        // W or H is negative, no point matches.
        return px >= X && px <= X + W && py >= Y && py <= Y + H;
    }
}

/// <summary>Вопрос — центральная сущность теста. Один класс с полем Type.</summary>
public class Question
{
    public string Id { get; set; } = Ids.New();
    public QuestionType Type { get; set; }
    /// <summary>Основной текст — вопрос или задание, смотря по типу.</summary>
    public string Text { get; set; } = "";
    public string? Explanation { get; set; }
    public string? ImageId { get; set; }
    /// <summary>Ссылка на кейс проекта.</summary>
    public string? CaseId { get; set; }
    public string Topic { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    /// <summary>
    /// Quota.Matches compares this value exactly.
    /// </summary>
    public int Difficulty { get; set; } = 2;
    /// <summary>Баллы за вопрос.</summary>
    public double Points { get; set; } = 1;
    public ScoringMode Scoring { get; set; }

    // ── По типу ────────────────────────────────────────────────────────────
    /// <summary>Варианты ответа.</summary>
    public List<Choice> Choices { get; set; } = new();
    /// <summary>OpenText — принятые ответы.</summary>
    public List<string> AcceptedAnswers { get; set; } = new();
    public bool CaseSensitive { get; set; }
    /// <summary>Числовой ответ: допуск ±tolerance.</summary>
    public double? NumericTolerance { get; set; }
    /// <summary>Matching — пары.</summary>
    public List<MatchPair> Pairs { get; set; } = new();
    /// <summary>PinOnImage, DrawArea — допустимые области.</summary>
    public List<AreaRegion> Regions { get; set; } = new();
    public int? PinPosition { get; set; }
    /// <summary>Перемешивать ли пункты вопроса при показе.</summary>
    public bool? ShuffleChoices { get; set; }
    public string? Rubric { get; set; }
    public int MaxAttachments { get; set; } = 1;
    /// <summary>Файловый ответ обязателен к отправке.</summary>
    public bool AttachmentRequired { get; set; }
}

/// <summary>Кейс — одно описание ситуации, на которое опирается несколько заданий. Вопросы ссылаются по Id.</summary>
public class CaseBlock
{
    public string Id { get; set; } = Ids.New();
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string? ImageId { get; set; }
}

/// <summary>Раздел проекта-экзамена.</summary>
public class Section
{
    public string Id { get; set; } = Ids.New();
    public SectionKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public List<string> ImageIds { get; set; } = new();
    public List<string> QuestionIds { get; set; } = new();
}

public class Quota
{
    public string? Topic { get; set; }
    public int? Difficulty { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// Joins the topic part and the difficulty part with ", ", leaving out any that is unset; if
    /// both are unset, it returns a fixed text.
    /// </summary>
    public string Label
    {
        get
        {
            var parts = new[] { string.IsNullOrWhiteSpace(Topic) ? null : Loc.F("тема «{0}»", Topic), Difficulty is { } d ? Loc.F("сложность {0}", d) : null };
            var list = parts.Where(x => x != null).ToList();
            return list.Count == 0 ? Loc.S("любые") : string.Join(", ", list);
        }
    }
    /// <summary>
    /// An empty Topic or a null Difficulty matches anything. Topic compares case-insensitively and
    /// Difficulty exactly. Example: Topic "Algebra" with no difficulty matches every question whose
    /// Topic is "algebra".
    /// </summary>
    public bool Matches(Question q) =>
        (string.IsNullOrWhiteSpace(Topic) || string.Equals(q.Topic, Topic, StringComparison.OrdinalIgnoreCase)) &&
        (Difficulty is not { } dd || q.Difficulty == dd);
}

public class SelectionRules
{
    public bool ShuffleQuestions { get; set; }
    public bool ShuffleChoices { get; set; }
    public int? TakeN { get; set; }
    public List<Quota> Quotas { get; set; } = new();
}

/// <summary>Оформление проекта.</summary>
public class Theme
{
    /// <summary>Цвет акцента CSS: #RRGGBB.</summary>
    public string Accent { get; set; } = "#2F6FED";
    /// <summary>"light" | "dark".</summary>
    public string Style { get; set; } = "light";
    /// <summary>Масштаб текста.</summary>
    public double FontScale { get; set; } = 1.0;
}

public class Project
{
    public string Id { get; set; } = Ids.Long();
    /// <summary>Версия схемы файла проекта.</summary>
    public int SchemaVersion { get; set; } = 1;
    public string Title { get; set; } = Loc.S("Новый тест");
    public string Description { get; set; } = "";
    public string Instructions { get; set; } = "";
    public string Author { get; set; } = "";
    /// <summary>Обложка экзамена из медиа проекта; пусто — обложки нет.</summary>
    public string? CoverImageId { get; set; }
    public Theme Theme { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public int Difficulty { get; set; } = 2;
    public string Language { get; set; } = "ru";
    public double PassPercent { get; set; } = 60;
    /// <summary>Счётчик сохранений.</summary>
    public int Revision { get; set; }
    public ProjectKind Kind { get; set; }
    public SelectionRules Rules { get; set; } = new();
    public List<Question> Questions { get; set; } = new();
    public List<CaseBlock> Cases { get; set; } = new();
    public List<Section> Sections { get; set; } = new();
    public List<MediaRef> Media { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Q and M return the first item with the given id, or null if there is none; M also returns
    /// null for a null id.
    /// </summary>
    public Question? Q(string id) => Questions.FirstOrDefault(q => q.Id == id);
    public MediaRef? M(string? id) => id == null ? null : Media.FirstOrDefault(m => m.Id == id);
    /// <summary>
    /// TotalPoints sums every question, even for an exam, whereas GradedPool keeps only the
    /// questions from Final sections.
    /// </summary>
    public double TotalPoints => Questions.Sum(q => q.Points);

    /// <summary>Вопросы, которые идут в подсчёт итога: для теста — все; для экзамена — только из разделов Final.</summary>
    public IEnumerable<Question> GradedPool()
    {
        // Only the Test kind counts every question; every other kind is limited to Final sections.
        if (Kind == ProjectKind.Test) return Questions;
        // Filtering runs over Questions against a set, so the result keeps the order of Questions.
        // A question listed in several Final sections appears once, and section ids with no
        // matching question are ignored.
        var ids = Sections.Where(s => s.Kind == SectionKind.Final)
            .SelectMany(s => s.QuestionIds).ToHashSet();
        return Questions.Where(q => ids.Contains(q.Id));
    }
}

/// <summary>Публикация — неизменный слепок проекта.</summary>
public class Publication
{
    public string Id { get; set; } = Ids.Long();
    public string ProjectId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool StudentView { get; set; }
    public int VersionNo { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string Hash { get; set; } = "";
    public Project Project { get; set; } = new(); // готовый к участнику слепок
}

/// <summary>Порядок пунктов одного вопроса для одного участника.</summary>
public class VariantItem
{
    public string QuestionId { get; set; } = "";
    /// <summary>Порядок ID пунктов.</summary>
    public List<string> Options { get; set; } = new();
}

public class Variant
{
    /// <summary>
    /// Returns the first item for the question id, or null when this variant has no item for it.
    /// </summary>
    public VariantItem? Item(string qid) => Items.FirstOrDefault(i => i.QuestionId == qid);

    public string SetSeed { get; set; } = ""; public string OrderSeed { get; set; } = "";
    public string SetId { get; set; } = "";
    public List<VariantItem> Items { get; set; } = new();
}

public class AnswerData
{
    public string QuestionId { get; set; } = "";
    public List<string>? Choices { get; set; }
    public string? Text { get; set; }
    /// <summary>Ordering — ID в порядке, который поставил участник; Matching — пары.</summary>
    public List<string>? Order { get; set; }
    public Dictionary<string, string>? Matches { get; set; }
    /// <summary>PinOnImage/DrawArea — нормированные координаты 0..1.</summary>
    public double? X { get; set; }
    public double? Y { get; set; }
    public List<PinPoint>? Pins { get; set; }
    public List<string>? Attachments { get; set; }
    public bool Skipped { get; set; }
    public long Seq { get; set; }
    public DateTime At { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// An answer is empty when no field carries content: lists and dictionaries are null or empty,
    /// Text is blank, X is null, and Pins is null, empty or made only of null entries. Skipped and
    /// Y are not consulted.
    /// </summary>
    public bool IsEmpty => (Choices is not { Count: > 0 }) && string.IsNullOrWhiteSpace(Text)
        && (Order is not { Count: > 0 }) && (Matches is not { Count: > 0 })
        && X == null && (Pins is null || Pins.All(p => p == null)) && Attachments is not { Count: > 0 };
}

public class PinPoint
{
    public double X { get; set; }
    public double Y { get; set; }
}

public class QuestionResult
{
    public string QuestionId { get; set; } = "";
    public double Max { get; set; }
    public double Earned { get; set; }
    public QStatus Status { get; set; }
    public bool Manual { get; set; }
    public string? Comment { get; set; }
    public bool Counted { get; set; } = true;
}

public class GradeResult
{
    public double Earned { get; set; }
    public double Max { get; set; }
    /// <summary>
    /// The percentage is rounded to two decimals and is 0 when Max is 0; for example, 7 of 9 gives
    /// 77.78.
    /// </summary>
    public double Percent => Max > 0 ? Math.Round(Earned / Max * 100.0, 2) : 0;
    public bool Passed { get; set; }
    public bool PendingReview { get; set; }
    /// <summary>
    /// Incomplete always equals PendingReview.
    /// </summary>
    public bool Incomplete => PendingReview;
    public List<QuestionResult> Items { get; set; } = new();
    /// <summary>
    /// These counts are computed from Items again on every read.
    /// </summary>
    public int Correct => Items.Count(i => i.Status == QStatus.Correct);
    public int Wrong => Items.Count(i => i.Status == QStatus.Wrong);
    public int Partial => Items.Count(i => i.Status == QStatus.Partial);
    public int Skipped => Items.Count(i => i.Status == QStatus.Skipped);
    public int Pending => Items.Count(i => i.Status == QStatus.Pending);
}

/// <summary>Ручная оценка вопроса проверяющим с историей изменений.</summary>
public class ManualGrade
{
    public string QuestionId { get; set; } = "";
    public double Points { get; set; }
    public string Comment { get; set; } = "";
    public string Reviewer { get; set; } = "";
    public DateTime At { get; set; } = DateTime.UtcNow;
    public List<ManualGradeLog> History { get; set; } = new();
}

public class ManualGradeLog
{
    public double Points { get; set; }
    public string Comment { get; set; } = "";
    public string Reviewer { get; set; } = "";
    public DateTime At { get; set; }
}
