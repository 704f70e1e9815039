using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selrelia.Core.Model;

/// <summary>Тип опубликованного документа: тест — сдаётся и оценивается, модуль — библиотека тем,
/// отдельно сдаваться не может (его вопросы подключает тест в блоках подбора).</summary>
public enum ProjectKind { Test, Module }

/// <summary>Итог по вопросу в оценке попытки.</summary>
public enum QStatus { Correct, Partial, Wrong, Skipped, Pending, NotShown }

/// <summary>
/// Only Open and Screenshot go to manual review (QuestionTypeInfo.NeedsManualReview). Every other
/// type is expected to be scored automatically.
/// </summary>
public enum QuestionType
{
    Single,             // один из списка
    Multiple,           // несколько из списка, частичный балл по правилу
    ShortText,          // короткая строка, нормализация
    Open,               // развёрнутый ответ, ручная проверка
    Screenshot,         // скриншот / файл, ручная проверка
    Matching,           // сопоставление левых элементов с правыми
    Ordering,           // последовательность
    Area,               // область на иллюстрации (прямоугольник/окружность, порог пересечения)
    Pins,               // точки на иллюстрации, каждая — со своим допуском попадания
}

/// <summary>Тип блока исходного документа: такие блоки собираются в разделы модуля,
/// вопросы из них как из банка выбираются блоками подбора в карте теста.</summary>
public enum SectionKind { Explanation, Example, Exercises, MiniTest, Final }

public enum ScoringMode { Full, Partial }
