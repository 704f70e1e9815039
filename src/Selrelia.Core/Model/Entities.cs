/*
 * Supplies display titles and grading-related checks for question types, and defines plain data
 * records for stored media, answer options and matching pairs.
 */
namespace Selrelia.Core.Model;


public static class QuestionTypeInfo
{
    /// <summary>
    /// Enum values without a case fall back to the enum name via ToString, so a new type still gets
    /// a title.
    /// </summary>
    public static string Title(QuestionType t) => t switch
    {
        QuestionType.Single => Loc.S("Один ответ"),
        QuestionType.Multiple => Loc.S("Несколько ответов"),
        QuestionType.ShortText => Loc.S("Короткий текст"),
        QuestionType.Open => Loc.S("Открытый ответ"),
        QuestionType.Screenshot => Loc.S("Ответ со скриншотом"),
        QuestionType.Matching => Loc.S("Сопоставление"),
        QuestionType.Ordering => Loc.S("Упорядочивание"),
        QuestionType.Area => Loc.S("Выбор области на изображении"),
        QuestionType.Pins => Loc.S("Метки на изображении"),
        _ => t.ToString(),
    };

    /// <summary>Types that need manual review.</summary>
    public static bool NeedsManualReview(QuestionType t) => t is QuestionType.Open or QuestionType.Screenshot;
    /// <summary>
    /// Matching and Ordering count as option-based, like Single and Multiple. Text, screenshot,
    /// area and pin types do not.
    /// </summary>
    public static bool HasOptions(QuestionType t) => t is QuestionType.Single or QuestionType.Multiple or QuestionType.Matching or QuestionType.Ordering;
}

/// <summary>An image/attachment stored in the project.</summary>
public class MediaRef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to PNG until a caller sets another type.
    /// </summary>
    public string Mime { get; set; } = "image/png";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>A choice option or an element of an ordering task.</summary>
public class Choice
{
    /// <summary>
    /// Each new instance gets a fresh 12-character hex id. An id present in JSON replaces it on
    /// deserialization.
    /// </summary>
    public string Id { get; set; } = Ids.New();
    public string Text { get; set; } = "";
    public string? ImageId { get; set; }
    public bool Correct { get; set; }
    public bool Pinned { get; set; }
}

public class MatchPair
{
    public string Id { get; set; } = Ids.New();
    public string Left { get; set; } = "";
    public string Right { get; set; } = "";
}
