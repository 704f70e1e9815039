/*
 * Turns plain authoring text into Question objects in one pass. Parse walks the lines, opens a
 * question on a numbered or Q:/В: line, and routes each following line to a setting, accepted
 * answer, matching pair, ordering item, choice or continuation of the question text. Per-question
 * state lives in a Ctx struct passed by ref to every helper, so Finish, ApplyMeta and ApplyProp
 * all change the same loop state. Finish runs whenever a question ends (next question, global
 * setting, topic header, end of input): it resolves answer letters, infers the type unless one was
 * set, validates, and appends the question. Errors are collected with 1-based line numbers and do
 * not stop the parse.
 */
using System.Text.RegularExpressions;
using System.Globalization;
using Selrelia.Core.Model;

namespace Selrelia.Core.Authoring;

/// <summary>
/// One problem found during import, tied to the 1-based source line where it was detected; for
/// question-level checks that is the question's opening line.
/// </summary>
public class ImportError
{
    public int Line { get; set; }
    public string Message { get; set; } = "";
    public override string ToString() => Loc.F("строка {0}: {1}", Line, Message);
}

/// <summary>
/// Collects everything Parse produces; Ok depends only on Errors, so questions can be present
/// alongside errors.
/// </summary>
public class ImportResult
{
    public List<Question> Questions { get; } = new();
    public List<ImportError> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>Вопросы, ссылающиеся на картинку из библиотеки: (имя файла, номер строки).</summary>
    public List<(string Name, int Line)> ImageRefs { get; } = new();
    public bool Ok => Errors.Count == 0;
}

public static class TextImporter
{
    /// <summary>
    /// A question starts with a number followed by '.' or ')', or with 'Q:' or 'В:'; group 2 is the
    /// rest of the line, e.g. '12) What is it?' gives 'What is it?'.
    /// </summary>
    private static readonly Regex QStart =
        new(@"^\s*(?:(\d+)\s*[.)]|Q\s*:|В\s*:)\s*(.*)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// A lettered option is one Latin or Cyrillic letter, then ')' or '.', then at least one space,
    /// e.g. 'b) Alt+F4' gives letter b and text Alt+F4.
    /// </summary>
    private static readonly Regex Letter =
        new(@"^\s*([a-zа-яё])\s*[).]\s+(.*)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// In a bulleted option, '+' or '[x]' with a Latin or Cyrillic x marks it correct, while '-' or
    /// '[ ]' leaves it unmarked; whitespace must follow the marker.
    /// </summary>
    private static readonly Regex Bullet =
        new(@"^\s*(\+|-|\[x\]|\[ \]|\[х\])\s+(.*)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Inline settings at the end of a question line, such as '[type=multiple; points=2]'; the
    /// brackets must contain an '=' and end the line.
    /// </summary>
    private static readonly Regex Meta =
        new(@"\[([^\]]+=[^\]]*)\]\s*$");

    /// <summary>
    /// Errors are only collected, never thrown, so the caller decides whether to skip the line or
    /// carry on.
    /// </summary>
    private static void Error(int line, string msg, ref Ctx a) =>
        a.res.Errors.Add(new ImportError { Line = line, Message = msg });

    private static void Finish(ref Ctx a)
    {
        if (a.q is null) return;
        var q = a.q;
        a.q = null;

        // Letters from Answer lines are resolved only here, so an Answer line may come before or
        // after the options it names; an unknown letter is reported against the question's line.
        foreach (var letter in a.correctLetters)
        {
            if (a.choiceByLetter.TryGetValue(letter, out var ch))
                ch.Correct = true;
            else
                Error(a.qLine, Loc.F("в «Ответ:» указан вариант «{0}», которого нет в списке вариантов.", letter), ref a);
        }

        // Order matters: ordering items are also stored in Choices, so hasOrder is checked before
        // the choice count, and an '=' line outranks everything. E.g. two '+' options give
        // Multiple, one correct option gives Single, no choices and no markers give Open.
        if (!a.typeForced)
        {
            if (a.hasEq) q.Type = QuestionType.ShortText;
            else if (a.hasMatch) q.Type = QuestionType.Matching;
            else if (a.hasOrder) q.Type = QuestionType.Ordering;
            else if (q.Choices.Count > 0)
                q.Type = q.Choices.Count(c => c.Correct) > 1 ? QuestionType.Multiple : QuestionType.Single;
            else q.Type = QuestionType.Open;
        }

        // Continuation lines were joined with '\n', so trimming here removes only outer
        // whitespace.
        q.Text = q.Text.Trim();
        if (string.IsNullOrWhiteSpace(q.Text))
            Error(a.qLine, Loc.S("пустой текст вопроса."), ref a);

        // Checks run against the final type, forced or inferred; e.g. 'type=single' with two
        // starred options fails the single-answer check.
        switch (q.Type)
        {
            case QuestionType.Single or QuestionType.Multiple:
                // The conditions are exclusive, so only the first failing one is reported for a
                // choice question.
                if (q.Choices.Count < 2)
                    Error(a.qLine, Loc.S("нужно минимум два варианта ответа (a) …, b) … или - …, + …)."), ref a);
                else if (!q.Choices.Any(c => c.Correct))
                    Error(a.qLine, Loc.S("не отмечен правильный ответ (добавьте * в конце варианта, + в начале или строку «Ответ: a»)."), ref a);
                else if (q.Type == QuestionType.Single && q.Choices.Count(c => c.Correct) > 1)
                    Error(a.qLine, Loc.S("тип «один ответ», но отмечено несколько правильных."), ref a);
                break;
            case QuestionType.ShortText:
                if (q.AcceptedAnswers.Count == 0)
                    Error(a.qLine, Loc.S("не задан допустимый ответ (строка «= ответ1 | ответ2»)."), ref a);
                break;
            case QuestionType.Matching:
                if (q.Pairs.Count < 2)
                    Error(a.qLine, Loc.S("для сопоставления нужно минимум две строки вида «левое => правое»."), ref a);
                break;
            case QuestionType.Ordering:
                if (q.Choices.Count < 2)
                    Error(a.qLine, Loc.S("для порядка нужно минимум две строки «~ элемент» в правильном порядке."), ref a);
                break;
            case QuestionType.Area:
                if (q.Regions.Count == 0)
                    Error(a.qLine, Loc.S("для выбора области нужна строка «Область: x, y, ширина, высота» (в долях 0–1 или процентах) и «Картинка: имя»."), ref a);
                break;
            case QuestionType.Pins:
                if (q.Regions.Count == 0)
                    Error(a.qLine, Loc.S("для меток нужны строки «Область: x, y, ширина, высота | подпись» — по одной на каждую метку, по порядку."), ref a);
                break;
            default: break; // Open / Screenshot: без проверок
        }

        // The question is kept even when checks above failed, so Questions can hold invalid
        // entries whenever Ok is false.
        a.res.Questions.Add(q);
        a.correctLetters.Clear();
        a.choiceByLetter.Clear();
        // Ctx is reused for the next question, so per-question flags and lookups are cleared here;
        // qLine is overwritten when the next question opens.
        a.typeForced = a.hasEq = a.hasMatch = a.hasOrder = a.optionMarkedAny = false;
    }

    /// <summary>
    /// Splits the bracket content on ';' and each part only at its first '=', so a value may itself
    /// contain '='; e.g. 'points=2; tags=a,b' sets points 2 and tags a and b.
    /// </summary>
    private static bool ApplyMeta(string body, int ln, Question target, ref Ctx a)
    {
        foreach (var part in body.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            if (kv.Length < 2) { Error(ln, Loc.F("не понятна настройка «{0}», ожидалось «ключ=значение».", part.Trim()), ref a); continue; }
            ApplyProp(target, kv[0].Trim().ToLowerInvariant(), kv[1].Trim(), ln, ref a);
        }
        return true;
    }

    /// <summary>
    /// Shared by inline '[k=v]' settings and 'Key: value' lines; the key arrives lowercased, and an
    /// invalid value reports an error and leaves the question field unchanged.
    /// </summary>
    private static void ApplyProp(Question target, string key, string val, int ln, ref Ctx a)
    {
        switch (key)
        {
            case "тема" or "topic":
                target.Topic = val;
                break;
            case "сложность" or "difficulty":
                if (!int.TryParse(val, out var d) || d is < 1 or > 5) { Error(ln, Loc.F("сложность должна быть числом от 1 до 5, получено «{0}».", val), ref a); break; }
                target.Difficulty = d;
                break;
            case "баллы" or "points":
                // A decimal comma is turned into a dot before invariant parsing, so '1,5' gives
                // 1.5; the value must be above 0 and at most 1000.
                if (!double.TryParse(val.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) || p <= 0 || p > 1000) { Error(ln, Loc.F("баллы должны быть положительным числом, получено «{0}».", val), ref a); break; }
                target.Points = p;
                break;
            case "type" or "тип":
                // typeForced stops Finish from inferring the type; it is cleared again when the
                // name is not recognised, so inference still applies then.
                a.typeForced = true;
                if (!SetType(target, val)) { a.typeForced = false; Error(ln, $"неизвестный тип «{val}» (один, несколько, коротко, открытый, скриншот, соответствие, порядок, область, метки).", ref a); }
                break;
            case "зачёт" or "зачет" or "scoring":
                // Any value starting with 'част' or 'part', ignoring case, means partial scoring;
                // every other value, including an empty one, means full.
                target.Scoring = val.StartsWith("част", StringComparison.OrdinalIgnoreCase) || val.StartsWith("part", StringComparison.OrdinalIgnoreCase)
                    ? ScoringMode.Partial : ScoringMode.Full;
                break;
            case "теги" or "tags":
                // Tags are comma-separated, with entries trimmed and blanks dropped, and replace
                // any earlier list.
                target.Tags = val.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                break;
            case "пояснение" or "explanation":
                target.Explanation = val;
                break;
            case "критерии" or "rubric":
                target.Rubric = val;
                break;
            case "картинка" or "image":
                // The name is recorded with its line in ImageRefs and stored on the question with
                // an '@' prefix.
                a.res.ImageRefs.Add((val, ln));
                target.ImageId = "@" + val;
                break;
            case "блок" or "case":
                target.CaseId = val;
                break;
            case "закрепить" or "pin":
                if (!int.TryParse(val, out var pin) || pin < 1) { Error(ln, Loc.S("позиция закрепления должна быть целым числом ≥ 1."), ref a); break; }
                target.PinPosition = pin;
                break;
            case "ответ" or "answer":
                // Letters may be separated by commas, spaces or semicolons and may end in ')' or
                // '.', so 'a), c.' yields a and c; they accumulate over several Answer lines until
                // Finish.
                foreach (var l in val.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    a.correctLetters.Add(l.Trim().ToLowerInvariant().TrimEnd(')', '.'));
                break;
            case "область" or "region":
                string? rlabel = null;
                var bar = val.IndexOf('|');
                // Text after the first '|' is the region label; an empty label becomes null.
                if (bar >= 0) { rlabel = val[(bar + 1)..].Trim(); val = val[..bar]; if (rlabel.Length == 0) rlabel = null; }
                // The first attempt splits on spaces and semicolons and trims stray commas, which
                // keeps decimal commas: '0,1 0,2 0,3 0,4' gives four parts read as 0.1, 0.2, 0.3,
                // 0.4, and '10, 20, 30, 40' also gives four.
                var parts = val.Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim(',')).Where(x => x != "").ToList();
                // E.g. '0.1,0.2,0.3,0.4' has no spaces, so it stays one part until this fallback
                // splits it into four.
                if (parts.Count != 4) parts = val.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList(); // запятая — разделитель, а не десятичная
                // Each part becomes a number with a trailing '%' dropped, or null when it does not
                // parse.
                var nums = parts
                    .Select(x => double.TryParse(x.Replace(',', '.').TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (double?)v : null).ToList();
                if (nums.Count != 4 || nums.Any(n => n is null)) { Error(ln, Loc.S("область: нужны четыре числа x, y, ширина, высота."), ref a); break; }
                var r = nums.Select(n => n!.Value).ToArray();
                // All four are scaled together once any one exceeds 1, so '10, 20, 30, 40' becomes
                // 0.1, 0.2, 0.3, 0.4, while values that are all at most 1 are kept as fractions.
                if (r.Any(q => q > 1.0)) r = r.Select(q => q / 100.0).ToArray();          // значения заданы в %
                // A region needs a positive size and a non-negative origin, and x+w and y+h may
                // not exceed 1.0001; e.g. x 0.7 with w 0.4 sums to 1.1 and is rejected.
                if (r[2] <= 0 || r[3] <= 0 || r[0] < 0 || r[1] < 0 || r[0] + r[2] > 1.0001 || r[1] + r[3] > 1.0001)
                    { Error(ln, Loc.S("область выходит за границы изображения (0–100%) или имеет нулевой размер."), ref a); break; }
                // Each valid region line adds one region, so Pins questions collect their labelled
                // regions in the order of the lines.
                target.Regions.Add(new AreaRegion { X = r[0], Y = r[1], W = r[2], H = r[3], Label = rlabel });
                break;
            default:
                Error(ln, Loc.F("неизвестная настройка «{0}».", key), ref a);
                break;
        }
    }

    /// <summary>
    /// Maps Russian or English type names, trimmed and ignoring case, to a QuestionType; an unknown
    /// name returns false and leaves the current type as it was.
    /// </summary>
    internal static bool SetType(Question target, string v)
    {
        var t = v.Trim().ToLowerInvariant() switch
        {
            "один" or "single" or "одиночный" => (QuestionType?)QuestionType.Single,
            "несколько" or "multiple" or "множественный" => QuestionType.Multiple,
            "короткий" or "коротко" or "текст" or "short" => QuestionType.ShortText,
            "open" or "открытый" => QuestionType.Open,
            "скриншот" or "screenshot" => QuestionType.Screenshot,
            "matching" or "сопоставление" or "соответствие" => QuestionType.Matching,
            "ordering" or "порядок" or "упорядочивание" => QuestionType.Ordering,
            "area" or "область" => QuestionType.Area,
            "pins" or "метки" or "метка" => QuestionType.Pins,
            _ => null,
        };
        if (t is null) return false;
        target.Type = t.Value;
        return true;
    }

    /// <summary>
    /// Sample inputs covering single, multiple, short-text, matching, ordering, open and screenshot
    /// questions, along with global, inline and 'Key:' settings.
    /// </summary>
    public const string SampleEn = "# Topic: Windows basics\n@difficulty: 1\n@points: 1\n\n1. Which key combination opens Task Manager?\na) Ctrl+Shift+Esc *\nb) Alt+F4\nc) Win+L\nExplanation: Ctrl+Shift+Esc opens Task Manager directly, bypassing the security screen.\n\n2. Select all ways to take a screenshot in Windows 11. [type=multiple; difficulty=2; points=2; scoring=partial]\n+ Win+Shift+S\n+ PrtScn\n- Ctrl+Alt+Del\n- Alt+Tab\n\n3. What is the Windows program for browsing files and folders called?\n= File Explorer | Explorer\n\n4. Match the shortcut with the action.\nType: matching\nCtrl+C => Copy\nCtrl+V => Paste\nCtrl+X => Cut\n\n5. Put the app installation steps in order.\nType: ordering\n~ Download the installer\n~ Run the installer\n~ Accept the terms\n~ Click “Finish”\n\n6. Describe how to switch between open windows.\nType: open\nRubric: mentions Alt+Tab or Win+Tab\n\n7. Attach a screenshot of the Settings window and mark where the System section is.\nType: screenshot\n";
    public const string SampleUk = "# Topic: Основи Windows\n@difficulty: 1\n@points: 1\n\n1. Яке поєднання клавіш відкриває диспетчер завдань?\na) Ctrl+Shift+Esc *\nb) Alt+F4\nc) Win+L\nExplanation: Ctrl+Shift+Esc відкриває диспетчер завдань одразу, оминаючи екран безпеки.\n\n2. Виберіть усі способи зробити скриншот у Windows 11. [type=multiple; difficulty=2; points=2; scoring=partial]\n+ Win+Shift+S\n+ PrtScn\n- Ctrl+Alt+Del\n- Alt+Tab\n\n3. Як називається програма Windows для перегляду файлів і папок?\n= Провідник | Explorer | File Explorer\n\n4. Зіставте клавішу й дію.\nType: matching\nCtrl+C => Копіювати\nCtrl+V => Вставити\nCtrl+X => Вирізати\n\n5. Розташуйте кроки встановлення застосунку по порядку.\nType: ordering\n~ Завантажити інсталятор\n~ Запустити інсталятор\n~ Прийняти умови\n~ Натиснути «Готово»\n\n6. Опишіть, як перемикатися між відкритими вікнами.\nType: open\nRubric: згадка Alt+Tab або Win+Tab\n\n7. Додайте скриншот вікна «Параметри» й позначте, де розділ «Система».\nType: screenshot\n";

    /// <summary>
    /// Any language other than 'en' or 'uk' falls back to the Russian sample.
    /// </summary>
    public static string SampleFor(string lang) => lang switch
    {
        "en" => SampleEn,
        "uk" => SampleUk,
        _ => Sample
    };

    public const string Sample = "# Тема: Основы Windows\n@сложность: 1\n@баллы: 1\n\n1. Какая комбинация клавиш открывает диспетчер задач?\na) Ctrl+Shift+Esc *\nb) Alt+F4\nc) Win+L\nПояснение: Ctrl+Shift+Esc открывает диспетчер задач сразу, минуя экран безопасности.\n\n2. Выберите все способы сделать скриншот в Windows 11. [тип=несколько; сложность=2; баллы=2; зачёт=частичный]\n+ Win+Shift+S\n+ PrtScn\n- Ctrl+Alt+Del\n- Alt+Tab\n\n3. Как называется программа Windows для просмотра файлов и папок?\n= Проводник | Explorer | File Explorer\n\n4. Сопоставьте клавишу и действие.\nТип: соответствие\nCtrl+C => Копировать\nCtrl+V => Вставить\nCtrl+X => Вырезать\n\n5. Расположите шаги установки приложения по порядку.\nТип: порядок\n~ Скачать установщик\n~ Запустить установщик\n~ Принять условия\n~ Нажать «Готово»\n\n6. Опишите, как переключиться между открытыми окнами.\nТип: открытый\nКритерии: упоминание Alt+Tab или Win+Tab\n\n7. Приложите скриншот окна «Параметры» и подпишите, где находится раздел «Система».\nТип: скриншот\n";

    /// <summary>
    /// Bad lines are reported in Errors and skipped rather than ending the parse.
    /// </summary>
    public static ImportResult Parse(string text, string defaultTopic = "")
    {
        var ctx = new Ctx
        {
            res = new ImportResult(),
            q = null,
            qLine = 0,
            correctLetters = new List<string>(),
            choiceByLetter = new Dictionary<string, Choice>(),
        };
        // Turns '\r\n' and a lone '\r' into '\n', so each line break counts once in the line
        // numbers.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // Defaults copied into each question when it opens, so a change affects only later
        // questions.
        string topic = defaultTopic;
        int difficulty = 2;
        double points = 1;
        // Tracks whether the previous line was question text, so an unrecognised line can continue
        // it; a blank line or any option, answer or setting line ends that run.
        bool lastWasQuestion = false;

        for (var i = 0; i < lines.Length; i++)
        {
            int ln = i + 1;
            string line = lines[i].TrimEnd();
            if (string.IsNullOrWhiteSpace(line)) { lastWasQuestion = false; continue; }

            string t = line.Trim();
            if (t.StartsWith("//")) continue;

            // '#' lines are comments unless they set a topic; a topic header first closes the open
            // question, so the new topic reaches only later ones.
            if (t.StartsWith("#"))
            {
                var m = Regex.Match(t, @"^#\s*(тема|topic)\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (m.Success) { Finish(ref ctx); topic = m.Groups[2].Value.Trim(); }
                continue;
            }
            if (t.StartsWith("@"))
            {
                // Closes the open question before changing defaults, because defaults are captured
                // when a question is created.
                Finish(ref ctx);
                // Key and value may be separated by ':' or '=', e.g. '@points = 1,5' sets points
                // to 1.5.
                var m = Regex.Match(t, @"^@\s*([^:=\s]+)\s*[:=]\s*(.+)$");
                if (!m.Success) { Error(ln, Loc.S("настройка вида «@ключ: значение»."), ref ctx); continue; }
                var key = m.Groups[1].Value.ToLowerInvariant();
                var val = m.Groups[2].Value.Trim();
                if (key is "сложность" or "difficulty") { if (int.TryParse(val, out var d) && d is >= 1 and <= 5) difficulty = d; else Error(ln, Loc.S("сложность — число 1–5."), ref ctx); }
                else if (key is "баллы" or "points") { if (double.TryParse(val.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && p > 0) points = p; else Error(ln, Loc.S("баллы — положительное число."), ref ctx); }
                else if (key is "тема" or "topic") topic = val;
                else Error(ln, Loc.F("неизвестная глобальная настройка «{0}».", key), ref ctx);
                continue;
            }

            var qm = QStart.Match(t);
            // A question-start line opens a new question unless one is already open and the line
            // also matches the lettered-option pattern.
            if (qm.Success && (ctx.q is null || !Letter.IsMatch(t)))
            {
                Finish(ref ctx);
                // Current defaults are copied in here; later inline or 'Key:' settings override
                // them for this question only.
                ctx.q = new Question { Topic = topic, Difficulty = difficulty, Points = points, Text = qm.Groups[2].Value.Trim() };
                ctx.qLine = ln;
                lastWasQuestion = true;
                // A trailing '[k=v; …]' is cut from the text and applied, e.g. 'Pick two.
                // [type=multiple]' leaves 'Pick two.' with the type forced.
                var mm = Meta.Match(ctx.q.Text);
                if (mm.Success)
                {
                    ctx.q.Text = ctx.q.Text[..mm.Index].Trim();
                    ApplyMeta(mm.Groups[1].Value, ln, ctx.q, ref ctx);
                }
                if (string.IsNullOrWhiteSpace(ctx.q.Text)) { lastWasQuestion = true; }
                continue;
            }

            // Any other line before the first question is an error and is skipped.
            if (ctx.q is null)
            {
                Error(ln, Loc.S("текст вне вопроса. Вопрос начинается с «1.» или «1)»."), ref ctx);
                continue;
            }
            var q = ctx.q;

            // 'Key: value' lines use the same keys as inline settings; the key is lowercased
            // before ApplyProp.
            var pm = Regex.Match(t, @"^(Тема|Сложность|Баллы|Тип|Зачёт|Зачет|Теги|Пояснение|Критерии|Картинка|Блок|Закрепить|Ответ|Область|Topic|Difficulty|Points|Type|Scoring|Tags|Explanation|Rubric|Image|Case|Pin|Answer|Region)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (pm.Success)
            {
                ApplyProp(q, pm.Groups[1].Value.ToLowerInvariant(), pm.Groups[2].Value.Trim(), ln, ref ctx);
                lastWasQuestion = false;
                continue;
            }

            // A leading '=' (but not '=>') lists accepted short answers separated by '|', e.g. '=
            // File Explorer | Explorer' adds two.
            if (t.StartsWith("=") && !t.StartsWith("=>"))
            {
                ctx.hasEq = true;
                foreach (var a in t[1..].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    q.AcceptedAnswers.Add(a);
                lastWasQuestion = false;
                continue;
            }
            // Any line containing '=>' is a matching pair split at its first '=>'; both sides must
            // be non-blank.
            if (t.Contains("=>"))
            {
                var parts = t.Split("=>", 2);
                if (string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
                { Error(ln, Loc.S("в паре «левое => правое» одна из частей пуста."), ref ctx); continue; }
                ctx.hasMatch = true;
                q.Pairs.Add(new MatchPair { Left = parts[0].Trim(), Right = parts[1].Trim() });
                lastWasQuestion = false;
                continue;
            }
            // '~' items are stored as Choices in source order, and hasOrder makes Finish treat
            // them as an ordering question.
            if (t.StartsWith("~"))
            {
                ctx.hasOrder = true;
                var txt = t[1..].Trim();
                if (txt == "") { Error(ln, Loc.S("пустой элемент порядка."), ref ctx); continue; }
                q.Choices.Add(new Choice { Text = txt });
                lastWasQuestion = false;
                continue;
            }

            // Lettered options take their letter from the line; bulleted ones take correctness
            // from their marker.
            var ml = Letter.Match(t);
            var mb = Bullet.Match(t);
            if (ml.Success || mb.Success)
            {
                string? letter = null;
                bool correct = false;
                string raw;
                if (ml.Success) { letter = ml.Groups[1].Value.ToLowerInvariant(); raw = ml.Groups[2].Value.Trim(); }
                else { var mk = mb.Groups[1].Value.ToLowerInvariant(); correct = mk is "+" or "[x]" or "[х]"; raw = mb.Groups[2].Value.Trim(); }

                // A trailing ' *', a leading '* ' or a trailing '✓' also marks an option correct
                // and is stripped, e.g. 'a) Ctrl+Shift+Esc *' gives the correct text
                // 'Ctrl+Shift+Esc'.
                if (Regex.IsMatch(raw, @"\s\*$|^\*\s|✓\s*$"))
                {
                    correct = true;
                    raw = Regex.Replace(raw, @"\s\*$|^\*\s|\s*✓\s*$", "").Trim();
                }
                if (raw == "") { Error(ln, Loc.S("пустой вариант ответа."), ref ctx); continue; }

                var ch = new Choice { Text = raw, Correct = correct };
                q.Choices.Add(ch);
                // A bullet gets a letter from its position among the question's choices, capped at
                // 'z': the third choice becomes 'c', so 'Answer: c' can refer to it.
                letter ??= ((char)('a' + Math.Min(q.Choices.Count - 1, 25))).ToString();
                // A repeated letter is an error but the choice stays in the list; only the first
                // choice with that letter can be reached from Answer lines.
                if (!ctx.choiceByLetter.TryAdd(letter, ch))
                    Error(ln, Loc.F("повторяется обозначение варианта «{0})».", letter), ref ctx);
                if (correct) ctx.optionMarkedAny = true;
                lastWasQuestion = false;
                continue;
            }

            // Unrecognised text continues the question when it follows question text or when the
            // question has no choices, answers or pairs yet; otherwise it is an error.
            if (lastWasQuestion || (q.Choices.Count == 0 && q.AcceptedAnswers.Count == 0 && q.Pairs.Count == 0))
            {
                q.Text += "\n" + t;
                lastWasQuestion = true;
                continue;
            }
            // Only the first 40 characters of the line are quoted in the message.
            Error(ln, Loc.F("не удалось распознать строку «{0}».", t.Length > 40 ? t[..40] + "…" : t), ref ctx);
        }
        // Closes the last question, since no later line will.
        Finish(ref ctx);

        // Input without questions and without other errors still gets one error, so Ok is false
        // whenever no question was found.
        if (ctx.res.Questions.Count == 0 && ctx.res.Errors.Count == 0)
            ctx.res.Errors.Add(new ImportError { Line = 1, Message = Loc.S("не найдено ни одного вопроса. Пример: «1. Текст вопроса» и варианты «a) вариант *».") });

        return ctx.res;
    }

    // ref-обёртка вокруг локального состояния цикла
    private struct Ctx
    {
        public ImportResult res;
        /// <summary>
        /// The question being built, null between questions; Finish takes it and clears this field.
        /// </summary>
        public Question? q;
        /// <summary>
        /// Set while reading the current question and read by Finish to choose its type.
        /// </summary>
        public bool typeForced, hasEq, hasMatch, hasOrder;
        /// <summary>
        /// Letters from Answer lines, resolved against choiceByLetter in Finish.
        /// </summary>
        public List<string> correctLetters;
        public Dictionary<string, Choice> choiceByLetter;
        /// <summary>
        /// Line where the current question began; question-level errors from Finish are reported
        /// there.
        /// </summary>
        public int qLine;
        public bool optionMarkedAny;
    }
}
