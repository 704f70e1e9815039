using Selrelia.Core.Engine;
using Selrelia.Core.IO;
using Selrelia.Core.Model;

namespace Selrelia.Core.Analytics;

/// <summary>Фильтр среза для расчётов: сессия, группа, версия, период, набор и т. п.</summary>
public class AnalyticsFilter
{
    public string? SessionId { get; set; }
    public string? Group { get; set; }
    public int? VersionNo { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    /// <summary>
    /// In-progress attempts are part of the slice unless this is turned off.
    /// </summary>
    public bool IncludeInProgress { get; set; } = true;
    public string? SetId { get; set; }
    public RetakeRule? Rule { get; set; }
    public string? ParticipantKey { get; set; }
}

public class AttemptRow
{
    /// <summary>
    /// Both are created empty so that Status can read them on a fresh row without a null check.
    /// </summary>
    public AttemptRecord Rec { get; set; } = new();
    public GradeResult Grade { get; set; } = new();
    /// <summary>Попытка учитывается в согласованных расчётах (не аннулирована, не просрочена без балла, не дубликат из-за правил).</summary>
    public bool Counted { get; set; }
    /// <summary>
    /// Order decides the label when several flags hold at once. Voided beats everything, and an
    /// expired attempt never shows as suspicious or duplicate. A suspicious attempt awaiting review
    /// shows the suspicious label, not the review one.
    /// </summary>
    public string Status => Rec.State == "voided" ? Loc.S("Аннулирована")
        : Rec.State == "in_progress" ? Loc.S("В процессе")
        : (Rec.State == "expired" && !Grade.PendingReview) ? Loc.S("Время вышло")
        : Rec.State == "expired" ? Loc.S("Время вышло · ожидает проверки")
        : Rec.Suspicious ? Loc.S("Файл изменён?")
        : Grade.PendingReview ? Loc.S("Ожидает проверки")
        : Rec.Duplicate ? Loc.S("Дубликат")
        : Loc.S("Сдана");
}

public class QuestionStat
{
    public string QuestionId { get; set; } = "";
    public string Text { get; set; } = "";
    public string Topic { get; set; } = "";
    public int Difficulty { get; set; }

    /// <summary>Сколько попыток в срезе (по ним считается видимость вопроса).</summary>
    public int Attempts { get; set; }
    /// <summary>Сколько раз вопрос попадал в набор.</summary>
    public int Shown { get; set; }
    /// <summary>Сколько попыток, в которых вопрос не попал в набор.</summary>
    public int NotDrawn => Attempts - Shown;
    /// <summary>Ответ в попытках, где вопрос показывался.</summary>
    public int Answered { get; set; }
    public int Correct { get; set; }
    public int Partial { get; set; }
    public int Wrong { get; set; }
    public int Skipped { get; set; }
    public int Pending { get; set; }
    /// <summary>
    /// Returns 0 rather than dividing by zero when nothing was answered. Rounds to one decimal, so
    /// 2 correct of 3 answered gives 66.7.
    /// </summary>
    public double CorrectOfAnswered => Answered == 0 ? 0 : Math.Round(100.0 * Correct / Answered, 1);
    /// <summary>
    /// Uses shown rather than answered as the base, so skipped questions lower it. 2 correct of 4
    /// shown gives 50.0.
    /// </summary>
    public double CorrectOfShown => Shown == 0 ? 0 : Math.Round(100.0 * Correct / Shown, 1);

    /// <summary>Варианты выбора: id варианта → сколько раз выбран. Только для вопросов типа «один/несколько ответов».</summary>
    public Dictionary<string, int> OptionPicks { get; set; } = new();
    /// <summary>Подпись варианта по id — берётся из банка (на случай, когда указан только id).</summary>
    public Dictionary<string, string> OptionTexts { get; set; } = new();
}

public class TopicStat
{
    public string Topic { get; set; } = "";
    public double Earned { get; set; }
    public double Max { get; set; }
    /// <summary>
    /// A zero or negative maximum yields 0 instead of dividing by it.
    /// </summary>
    public double Percent => Max <= 0 ? 0 : Math.Round(100.0 * Earned / Max, 1);
    public int Questions { get; set; }
}

public class AnalyticsResult
{
    /// <summary>Все попытки (строки без фильтра + статус).</summary>
    public List<AttemptRow> Rows { get; set; } = new();

    public int Participants { get; set; }
    public int Starts { get; set; }
    public int Submitted { get; set; }
    public int InProgress { get; set; }
    public int Voided { get; set; }
    public int PendingReview { get; set; }
    public int Passed { get; set; }
    public double PassRate { get; set; }
    public double Mean { get; set; }
    public double Median { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double AvgDurationSec { get; set; }
    public double MedianDurationSec { get; set; }

    /// <summary>Гистограмма: 10 интервалов от 0 до 100%.</summary>
    public int[] Distribution { get; set; } = new int[10];

    public List<QuestionStat> Questions { get; set; } = new();
    public List<TopicStat> Topics { get; set; } = new();

    public string Note { get; set; } = "";
}
