/*
 * Builds demo data: a sample test project with images, questions of every kind, a case block and
 * topic quotas; a learning module made of cloned questions from that test; and simulated result
 * packages for a fixed group of participants. Test has to run before Module, because Module finds
 * its questions in the returned test by text prefix and copies their images from it. Image bytes
 * come from the caller's img callback, keyed by name. SimulateResults plays a publication through
 * PlaySession once per participant and attempt. Each answer is chosen from an Rng seeded by
 * participant code and attempt, weighed against skill and question difficulty.
 */
using Selrelia.Core.Engine;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.Core.Play;

namespace Selrelia.Core.Demo;

/// <summary>Демо-контент об основах Windows 11 — «нарисованные» актуальные скриншоты интерфейса (тематические, а не скриншоты игр).</summary>
public static class DemoContent
{
    /// <summary>
    /// Builds a single-choice question where correct is a zero-based index into opts; only the
    /// choice at that index gets Correct, so an out-of-range index leaves no correct choice.
    /// Example: four options with correct 0 mark only the first. The default weight is 1 point.
    /// </summary>
    private static Question S(string text, string topic, int diff, string[] opts, int correct, string? expl = null, double pts = 1)
    {
        var q = new Question { Type = QuestionType.Single, Text = text, Topic = topic, Difficulty = diff, Points = pts, Explanation = expl };
        for (int i = 0; i < opts.Length; i++) q.Choices.Add(new Choice { Text = opts[i], Correct = i == correct });
        return q;
    }
    /// <summary>
    /// Builds a multiple-choice question with Partial scoring and a default of 2 points. Each
    /// option whose index appears in correct is marked Correct. Example: [0, 1] over four options
    /// gives two correct and two wrong choices. Duplicate or out-of-range indices have no extra
    /// effect.
    /// </summary>
    private static Question M(string text, string topic, int diff, string[] opts, int[] correct, string? expl = null, double pts = 2)
    {
        var q = new Question { Type = QuestionType.Multiple, Text = text, Topic = topic, Difficulty = diff, Points = pts, Explanation = expl, Scoring = ScoringMode.Partial };
        for (int i = 0; i < opts.Length; i++) q.Choices.Add(new Choice { Text = opts[i], Correct = correct.Contains(i) });
        return q;
    }
    /// <summary>
    /// Short-text questions are fixed at 1 point and take a copy of the accepted answers. Order
    /// matters: SimulateResults types AcceptedAnswers[0] as its correct reply, so the first entry
    /// should be the canonical answer.
    /// </summary>
    private static Question T(string text, string topic, int diff, string[] answers, string? expl = null) =>
        new() { Type = QuestionType.ShortText, Text = text, Topic = topic, Difficulty = diff, Points = 1,
            AcceptedAnswers = answers.ToList(), Explanation = expl };

    /// <summary>
    /// Calls img with the keys "cover", "settings", "taskmgr" and "explorer". Each returned byte
    /// array is stored through AddMedia, and questions, the case and the cover refer to the media
    /// only by its returned Id.
    /// </summary>
    public static ProjectFile Test(Func<string, byte[]> img)
    {
        var pf = ProjectFile.NewTest("Основы Windows 11: интерфейс, файлы и безопасность");
        var p = pf.Project;
        p.Description = "Учебный тест для вымышленного курса «Цифровая грамотность». Все скриншоты нарисованы специально для демонстрации.";
        p.Instructions = "На тест отводится 25 минут. Вопросы разных типов: выбор, короткий ответ, сопоставление, порядок, область на скриншоте, открытый ответ и задание со скриншотом. К вопросам можно возвращаться, отложенные помечайте флажком. Порог зачёта — 60%.";
        p.Author = "Демо-преподаватель";
        p.PassPercent = 60;
        p.Tags = ["Windows", "ИТ-основы", "демо"];
        p.Difficulty = 2;
        p.Theme = new Theme { Accent = "#2F6FED", Style = "light", FontScale = 1 };
        var cover = pf.AddMedia(img("cover"), "cover.png"); p.CoverImageId = cover.Id;
        var settingsImage = pf.AddMedia(img("settings"), "settings.png");
        var taskmgrImage = pf.AddMedia(img("taskmgr"), "taskmgr.png");
        var explorerImage = pf.AddMedia(img("explorer"), "explorer.png");

        var qs = new List<Question>();
        // This is the only question given a PinPosition; CloneModuleQuestion resets it to null
        // when the question is copied into the module.
        var q1 = S("Как называется полоса значков в нижней части экрана Windows 11, где находятся кнопка «Пуск» и закреплённые приложения?", "Интерфейс", 1,
            ["Панель задач", "Строка состояния", "Боковая панель", "Док"], 0,
            "Это панель задач: на ней «Пуск», поиск, закреплённые и запущенные приложения.");
        q1.PinPosition = 1; qs.Add(q1);
        qs.Add(S("Какая комбинация клавиш открывает диспетчер задач напрямую?", "Интерфейс", 1,
            ["Ctrl+Shift+Esc", "Alt+F4", "Win+L", "Ctrl+Alt+Tab"], 0, "Ctrl+Shift+Esc открывает диспетчер задач сразу, минуя экран безопасности."));
        qs.Add(M("Выберите все способы сделать снимок экрана в Windows 11.", "Интерфейс", 2,
            ["Win+Shift+S", "PrtScn", "Ctrl+Alt+Del", "Alt+Tab"], [0, 1], "Win+Shift+S — выбор области, PrtScn — весь экран. Остальные сочетания не создают снимков.", 2));
        // The target is taken from DemoLayout.UpdateItem, so the correct region stays aligned with
        // the drawn settings image. SimulateResults aims its correct clicks at the centre of
        // Regions[0], so this region must stay first.
        var qa = new Question { Type = QuestionType.Area, Text = "На скриншоте окна «Параметры» нажмите на раздел, где проверяют наличие обновлений системы.",
            Topic = "Интерфейс", Difficulty = 2, Points = 2, ImageId = settingsImage.Id, Explanation = "Обновления находятся в разделе «Центр обновления Windows» в самом низу списка." };
        var ud = DemoLayout.UpdateItem; qa.Regions.Add(new AreaRegion { X = ud.X, Y = ud.Y, W = ud.W, H = ud.H }); qs.Add(qa);
        var qpin = new Question { Type = QuestionType.Pins, Text = "Поставьте метки на скриншоте окна «Параметры»: где находится каждый раздел?",
            Topic = "Интерфейс", Difficulty = 2, Points = 3, Scoring = ScoringMode.Partial, ImageId = settingsImage.Id,
            Explanation = "«Система» — первый пункт списка, «Персонализация» — четвёртый, «Центр обновления Windows» — последний." };
        // Each tuple pairs a DemoLayout.NavItem list position with its label. Positions 0, 3 and
        // 10 match the explanation's first, fourth and last items. The order in which regions are
        // added becomes the pin index k that SimulateResults uses.
        foreach (var (idx, label) in new[] { (0, "Система"), (3, "Персонализация"), (10, "Центр обновления Windows") })
        {
            var d = DemoLayout.NavItem(idx);
            qpin.Regions.Add(new AreaRegion { X = d.X, Y = d.Y, W = d.W, H = d.H, Label = label });
        }
        qs.Add(qpin);
        var qa2 = new Question { Type = QuestionType.Area, Text = "В окне «Проводник» нажмите кнопку создания нового файла или папки.",
            Topic = "Интерфейс", Difficulty = 1, Points = 1, ImageId = explorerImage.Id,
            Explanation = "Кнопка «Создать» расположена в левой части командной панели." };
        var newButton = DemoLayout.ExplorerNew;
        // This is the only region given an ellipse shape; all other regions keep the default
        // Shape.
        qa2.Regions.Add(new AreaRegion { X = newButton.X, Y = newButton.Y, W = newButton.W, H = newButton.H, Shape = "ellipse" }); qs.Add(qa2);
        // Кейс с диспетчером задач
        pf.Project.Cases.Add(new CaseBlock { Id = "case-taskmgr", Title = "Кейс: компьютер тормозит",
            Text = "Студент жалуется, что компьютер работает медленно. Он открыл диспетчер задач и прислал скриншот вкладки «Процессы».", ImageId = taskmgrImage.Id });
        // The three case questions link to the case block through the literal "case-taskmgr",
        // which must equal the CaseBlock Id added just above.
        var qk1 = S("Какой процесс сильнее всего нагружает процессор?", "Интерфейс", 2,
            ["TestoGame.exe", "Browser.exe", "Explorer.exe", "Антивирус (служба)"], 0, "У TestoGame.exe загрузка ЦП 38,1% — это максимум в таблице.");
        qk1.CaseId = "case-taskmgr"; qs.Add(qk1);
        // Accepted answers list spelling variants (plain, with a space as thousands separator,
        // with a unit) so that several typed forms of the same number count as correct.
        var qk2 = T("Сколько мегабайт памяти использует Browser.exe? Введите число.", "Интерфейс", 2, ["1340", "1 340", "1340 МБ"], "В колонке «Память» у Browser.exe указано 1340 МБ.");
        qk2.CaseId = "case-taskmgr"; qs.Add(qk2);
        var qk3 = M("Что из перечисленного можно сделать с зависшим процессом в диспетчере задач?", "Интерфейс", 3,
            ["Снять задачу", "Открыть расположение файла", "Заменить процесс другим", "Перезагрузить монитор"], [0, 1], "Через контекстное меню можно снять задачу и открыть расположение файла.", 2);
        qk3.CaseId = "case-taskmgr"; qs.Add(qk3);
        qs.Add(S("Что произойдёт при нажатии Win+D?", "Интерфейс", 1,
            ["Свернутся все окна и откроется рабочий стол", "Откроется поиск", "Выключится компьютер", "Откроется диспетчер устройств"], 0));
        // файлы
        qs.Add(S("Как называется программа Windows для просмотра файлов и папок?", "Файлы", 1,
            ["Проводник", "Блокнот", "Калькулятор", "Планировщик"], 0));
        // A lowercase, spaced variant is listed explicitly next to the canonical form, so it is
        // accepted without relying on any normalisation in answer checking.
        qs.Add(T("Какое сочетание клавиш копирует выделенные файлы? (например, Ctrl+X)", "Файлы", 1, ["Ctrl+C", "ctrl + c", "Ctrl+Insert"], "Копирование — Ctrl+C; вставка — Ctrl+V; вырезание — Ctrl+X."));
        // Each MatchPair holds one correct left–right link. SimulateResults answers a pair
        // correctly by sending the pair's Id passed through VariantBuilder.Obf.
        var qmatch = new Question { Type = QuestionType.Matching, Text = "Сопоставьте сочетание клавиш и действие.", Topic = "Файлы", Difficulty = 2, Points = 3, Scoring = ScoringMode.Partial,
            Explanation = "Ctrl+C — копировать, Ctrl+V — вставить, Ctrl+X — вырезать, Ctrl+Z — отменить." };
        foreach (var (l, r) in new[] { ("Ctrl+C", "Копировать"), ("Ctrl+V", "Вставить"), ("Ctrl+X", "Вырезать"), ("Ctrl+Z", "Отменить") })
            qmatch.Pairs.Add(new MatchPair { Left = l, Right = r });
        qs.Add(qmatch);
        var qord = new Question { Type = QuestionType.Ordering, Text = "Расположите шаги переименования файла в правильном порядке.", Topic = "Файлы", Difficulty = 2, Points = 2, Scoring = ScoringMode.Partial,
            Explanation = "Сначала выделить файл, затем вызвать переименование (F2), ввести имя и подтвердить." };
        // Steps are added in the correct order and carry no Correct flag; the stored order itself
        // is the answer. SimulateResults submits this order for a good answer and swaps the first
        // two steps for a bad one.
        foreach (var s in new[] { "Выделить файл", "Нажать F2", "Ввести новое имя", "Нажать Enter" }) qord.Choices.Add(new Choice { Text = s });
        qs.Add(qord);
        qs.Add(S("Где по умолчанию хранятся удалённые файлы, пока вы не очистили их окончательно?", "Файлы", 1,
            ["В корзине", "На рабочем столе", "В папке «Документы»", "В облаке"], 0));
        qs.Add(S("Какое расширение имеют исполняемые файлы программ в Windows?", "Файлы", 2,
            [".exe", ".txt", ".png", ".docx"], 0, "Файлы .exe запускают программу — открывать их из незнакомых источников опасно."));
        qs.Add(M("Какие из перечисленных расширений относятся к изображениям?", "Файлы", 1,
            [".png", ".jpg", ".mp3", ".zip"], [0, 1]));
        // безопасность
        qs.Add(S("Что следует сделать, если письмо от «банка» просит срочно ввести пароль по ссылке?", "Безопасность", 1,
            ["Не переходить по ссылке и проверить адрес отправителя", "Перейти и ввести пароль", "Переслать письмо друзьям", "Ответить с кодом из SMS"], 0,
            "Это типичный фишинг: настоящий банк не просит пароль по ссылке из письма."));
        qs.Add(S("Какой пароль надёжнее?", "Безопасность", 2,
            ["Длинная фраза из нескольких слов с цифрами", "12345678", "qwerty", "Ваше имя и год рождения"], 0));
        qs.Add(M("Что помогает защитить учётную запись?", "Безопасность", 2,
            ["Двухфакторная аутентификация", "Уникальные пароли", "Один пароль для всех сайтов", "Отключение обновлений"], [0, 1]));
        qs.Add(T("Как называется встроенная защита Windows от вредоносных программ? (одно слово)", "Безопасность", 2,
            ["Защитник", "Defender", "Защитник Windows", "Microsoft Defender"]));
        qs.Add(S("Для чего нужны обновления системы?", "Безопасность", 1,
            ["Устраняют уязвимости и ошибки", "Только меняют обои", "Замедляют компьютер", "Удаляют файлы пользователя"], 0));
        // сеть
        qs.Add(S("Какой порт по умолчанию использует защищённый протокол HTTPS?", "Сеть", 2,
            ["443", "80", "21", "25"], 0));
        qs.Add(S("Что показывает значок замка рядом с адресом сайта?", "Сеть", 1,
            ["Соединение с сайтом зашифровано", "Сайт гарантированно безопасен", "Сайт заблокирован", "Включён родительский контроль"], 0,
            "Замок означает шифрование соединения, но не гарантирует честность владельца сайта."));
        qs.Add(T("Как называется служба, которая переводит имя сайта в IP-адрес? Введите аббревиатуру.", "Сеть", 3, ["DNS", "dns", "ДНС"]));
        qs.Add(S("Что делает перезагрузка роутера при пропавшем интернете?", "Сеть", 1,
            ["Заново устанавливает соединение с провайдером", "Удаляет вирусы с ноутбука", "Ускоряет процессор", "Меняет пароль от Wi-Fi"], 0));
        qs.Add(M("Какие сети считаются небезопасными для ввода банковских данных?", "Сеть", 3,
            ["Открытый Wi-Fi в кафе", "Домашняя сеть с надёжным паролем", "Общая сеть без пароля", "Мобильный интернет оператора"], [0, 2], null, 2));
        // открытые
        qs.Add(new Question { Type = QuestionType.Open, Text = "Опишите своими словами, как переключаться между открытыми окнами и закрепить окно в половине экрана. Укажите не менее двух способов.",
            Topic = "Практика", Difficulty = 2, Points = 4, Rubric = "Засчитывать: Alt+Tab / Win+Tab; Win+←/→; перетаскивание к краю. Два способа — 4 балла, один — 2.",
            Explanation = "Примеры: Alt+Tab, Win+Tab, Win+← / Win+→, перетаскивание окна к краю экрана." });
        // The screenshot task allows one attachment; the simulation attaches exactly one image,
        // and only for a good answer.
        qs.Add(new Question { Type = QuestionType.Screenshot, Text = "Откройте «Параметры» → «Система» и приложите скриншот этого окна. Укажите в ответе, сколько памяти у вашего компьютера.",
            Topic = "Практика", Difficulty = 2, Points = 4, MaxAttachments = 1, Rubric = "Нужен скриншот именно раздела «Система» и указанный объём ОЗУ.",
            Explanation = "Объём памяти указан в разделе «Система» → «О системе»." });

        // Topic counts in the list: Интерфейс 10, Файлы 7, Безопасность 5, Сеть 5, Практика 2,
        // which is 29 questions in all.
        pf.Project.Questions.AddRange(qs);
        // The quotas add up to 5+4+3+2=14 out of TakeN 16, and each quota topic has at least as
        // many questions as its count. Практика has no quota.
        pf.Project.Rules = new SelectionRules
        {
            ShuffleQuestions = true, ShuffleChoices = true, TakeN = 16,
            Quotas = { new Quota { Topic = "Интерфейс", Count = 5 }, new Quota { Topic = "Файлы", Count = 4 }, new Quota { Topic = "Безопасность", Count = 3 }, new Quota { Topic = "Сеть", Count = 2 } }
        };
        return pf;
    }

    /// <summary>
    /// Needs the project returned by Test: questions are looked up in test by text prefix, and
    /// their images are read from test's media. The settings image is also loaded afresh through
    /// img for the example section.
    /// </summary>
    public static ProjectFile Module(ProjectFile test, Func<string, byte[]> img)
    {
        var pf = ProjectFile.NewTest("Модуль: первые шаги в Windows 11");
        var p = pf.Project; p.Kind = ProjectKind.Module;
        p.Description = "Короткий учебный модуль: объяснения, пример со скриншотом, упражнения, мини-тест и итоговая проверка.";
        p.Instructions = "Проходите разделы по порядку. В упражнениях можно проверять себя сразу, мини-тест проверяется в конце раздела. Итоговая проверка определяет зачёт (порог 70%).";
        p.PassPercent = 70; p.Theme = new Theme { Accent = "#1F9D57", Style = "light" };
        var cover = pf.AddMedia(img("cover"), "cover.png"); p.CoverImageId = cover.Id;
        var settingsImage = pf.AddMedia(img("settings"), "settings.png");

        // Returns a fresh clone of the first test question whose text starts with the prefix. LINQ
        // First throws InvalidOperationException if nothing matches, so these prefixes must stay
        // in sync with the texts in Test. The topic argument is never passed here, so clones keep
        // their original topic.
        Question get(string text, string? topic = null) =>
            CloneModuleQuestion(test.Project.Questions.First(q => q.Text.StartsWith(text)), test, pf, topic);

        var q_desktop = get("Как называется полоса значков");
        var q_taskmgr = get("Какая комбинация клавиш открывает диспетчер");
        var q_winD = get("Что произойдёт при нажатии Win+D");
        var q_ext = get("Какие из перечисленных расширений");
        var q_recycle = get("Где по умолчанию хранятся");
        var q_match = get("Сопоставьте сочетание");
        var q_phish = get("Что следует сделать, если письмо");
        var q_pass = get("Какой пароль надёжнее");
        var q_2fa = get("Что помогает защитить");
        var q_update = get("Для чего нужны обновления");
        // This area question carries an image, so cloning adds another copy of the settings
        // picture to the module, named after the source media Id.
        var q_settings = get("На скриншоте окна «Параметры»");
        var q_defender = get("Как называется встроенная защита");
        // Questions must be added to the project with their new clone Ids, because the sections
        // below refer to them only by Id.
        pf.Project.Questions.AddRange([q_desktop, q_taskmgr, q_winD, q_ext, q_recycle, q_match, q_phish, q_pass, q_2fa, q_update, q_settings, q_defender]);

        // Sections are shown in list order. Each of the 12 cloned questions appears in exactly one
        // section: three in the exercises, three in the mini-test and six in the final check. Body
        // texts use markdown-style headings, lists and bold.
        p.Sections = new List<Section>
        {
            new() { Title = "Рабочий стол и меню «Пуск»", Kind = SectionKind.Explanation, Body =
                "# Что вы видите на экране\n" +
                "После входа в Windows 11 вы попадаете на **рабочий стол**. Внизу находится **панель задач**: кнопка «Пуск», поиск и значки приложений.\n\n" +
                "## Меню «Пуск»\n- открывает список закреплённых приложений;\n- позволяет найти любой файл или программу;\n- содержит кнопку питания: сон, перезагрузка, выключение.\n\n" +
                "Чтобы быстро вернуться на рабочий стол, нажмите **Win+D**." },
            new() { Title = "Пример: окно «Параметры»", Kind = SectionKind.Example, ImageIds = { settingsImage.Id }, Body =
                "Откройте «Пуск» → «Параметры». Слева — разделы настроек, справа — их содержимое. В самом низу списка находится **Центр обновления Windows**: именно там проверяют и устанавливают обновления." },
            new() { Title = "Упражнения: интерфейс", Kind = SectionKind.Exercises, QuestionIds = { q_desktop.Id, q_taskmgr.Id, q_winD.Id } },
            new() { Title = "Файлы и Проводник", Kind = SectionKind.Explanation, Body =
                "# Работа с файлами\n**Проводник** показывает диски, папки и файлы. Основные действия:\n- **Ctrl+C** — копировать, **Ctrl+V** — вставить, **Ctrl+X** — вырезать;\n- **F2** — переименовать;\n- **Delete** — отправить в корзину.\n\n" +
                "Удалённое в корзине можно восстановить, пока она не очищена." },
            new() { Title = "Мини-тест: файлы", Kind = SectionKind.MiniTest, QuestionIds = { q_ext.Id, q_recycle.Id, q_match.Id } },
            new() { Title = "Итоговая проверка", Kind = SectionKind.Final, QuestionIds = { q_phish.Id, q_pass.Id, q_2fa.Id, q_update.Id, q_settings.Id, q_defender.Id } }
        };
        // No TakeN or quotas are set, so unlike the test the module has no per-topic selection
        // rules.
        p.Rules = new SelectionRules { ShuffleChoices = true, ShuffleQuestions = true };
        return pf;
    }

    /// <summary>Клон вопроса тестового проекта с новыми Id: медиа копируются в новый проект, привязка к кейсу сбрасывается.</summary>
    private static Question CloneModuleQuestion(Question src, ProjectFile srcFile, ProjectFile pf, string? topic)
    {
        // After the copy, every Id of the question, its choices, its pairs and its regions is
        // replaced, so module entities never share Ids with the test. CaseId is cleared because
        // the module has no case blocks, and PinPosition is cleared as well.
        var q = Json.Clone(src);
        q.Id = Ids.New();
        q.CaseId = null;
        q.PinPosition = null;
        foreach (var c in q.Choices) c.Id = Ids.New();
        foreach (var pr in q.Pairs) pr.Id = Ids.New();
        foreach (var r in q.Regions) r.Id = Ids.New();
        // The pattern binds a non-null ImageId. The bytes are copied from the source project into
        // pf under a new media entry, and the clone points at that new Id.
        if (src.ImageId is { } img)
            q.ImageId = pf.AddMedia(srcFile.GetMedia(img), img + ".png").Id;
        if (topic != null) q.Topic = topic;
        return q;
    }

    /// <summary>Симуляция группы участников: воспроизводимые ответы по уровню подготовки → пакеты результатов.</summary>
    public static List<(ResultPackage pkg, Dictionary<string, byte[]> media)> SimulateResults(
        Publication fullPub, IReadOnlyDictionary<string, byte[]> media, string mode, string sealKey,
        DateTime baseTime, Func<byte[]> screenshot)
    {
        // Only "control" mode plays the StudentView built from the publication; every other mode
        // plays fullPub itself. Correct answers are still always read from fullPub.
        var view = StudentView.Make(fullPub);
        var list = new List<(ResultPackage, Dictionary<string, byte[]>)>();
        foreach (var sp in Group)
        {
            // Attempts run from 0 to Retakes inclusive, so Retakes 1 gives two packages, passed to
            // StartNew as attempt numbers 1 and 2.
            for (int attempt = 0; attempt <= sp.Retakes; attempt++)
            {
                // The seed string includes participant code and attempt, so every attempt draws a
                // different answer sequence.
                var rng = new Rng($"demo:{sp.Code}:{attempt}");
                var play = PlaySession.StartNew(
                    mode == "control" ? view : fullPub, media, mode,
                    new ParticipantInfo { Name = sp.Name, Code = sp.Code }, 25, "demo-export", attempt + 1);
                // Each retake raises skill by 0.12, capped to [0, 1]. Example: 0.68 becomes 0.80
                // on the second attempt.
                double skill = Math.Clamp(sp.Skill + attempt * 0.12, 0, 1);
                foreach (var item in play.Items)
                {
                    var q = fullPub.Project.Q(item.Q.Id);
                    // Participants with SkipSome skip a question when the roll Int(100) is below
                    // 18. That roll is taken before the answer roll, so their random sequence
                    // differs from that of participants without SkipSome.
                    if (sp.SkipSome && rng.Int(100) < 18) { play.Skip(q.Id); continue; }
                    // The chance of a good answer is skill × (1.05 − 0.07 × difficulty). Example:
                    // skill 0.75 at difficulty 2 gives 0.75 × 0.91 = 0.6825, so a roll
                    // Int(1000)/1000 below that counts as good. The factor is 0.98 at difficulty 1
                    // and 0.84 at difficulty 3.
                    bool good = rng.Int(1000) / 1000.0 < skill * (1.05 - 0.07 * q.Difficulty);
                    switch (q.Type)
                    {
                        case QuestionType.Single:
                        {
                            // The correct Id comes from the full question, while wrong options
                            // come from the variant's shown options minus that Id. If no other
                            // option exists, the correct choice is sent even for a bad answer.
                            var correct = q.Choices.First(c => c.Correct).Id;
                            var wrong = item.V.Options.Where(o => o != correct).ToList();
                            play.SetChoice(q.Id, good || wrong.Count == 0 ? correct : wrong[rng.Int(wrong.Count)], true, true);
                            break;
                        }
                        case QuestionType.Multiple:
                        {
                            var truth = q.Choices.Where(c => c.Correct).Select(c => c.Id).ToList();
                            var noise = q.Choices.Where(c => !c.Correct).Select(c => c.Id).ToList();
                            // A bad answer is not random: it sends the first true choice plus the
                            // first false one. Example: for correct indices [0, 1] it picks choice
                            // 0 and choice 2, which partial scoring rates as half right.
                            var pick = good ? truth : truth.Take(1).Concat(noise.Take(1)).ToList();
                            foreach (var id in pick) play.SetChoice(q.Id, id, true, false);
                            break;
                        }
                        case QuestionType.ShortText:
                            // Indexing [0] requires at least one accepted answer; every short-text
                            // question built by T supplies one.
                            play.SetText(q.Id, good ? q.AcceptedAnswers[0] : "не знаю");
                            break;
                        case QuestionType.Matching:
                            foreach (var pr in q.Pairs)
                            {
                                var other = item.V.Options.Where(r => r != VariantBuilder.Obf(pr.Id, fullPub.Hash)).ToList();
                                play.SetMatch(q.Id, pr.Id, good || rng.Int(100) < 40 ? VariantBuilder.Obf(pr.Id, fullPub.Hash) : other[rng.Int(other.Count)]);
                            }
                            break;
                        case QuestionType.Ordering:
                        {
                            var order = q.Choices.Select(c => c.Id).ToList();
                            // A bad answer swaps the first two steps; a single-step list is left
                            // as it is.
                            if (!good && order.Count > 1) (order[0], order[1]) = (order[1], order[0]);
                            play.SetOrder(q.Id, order);
                            break;
                        }
                        case QuestionType.Area:
                        {
                            var r = q.Regions[0];
                            // A good answer clicks the centre of the first region, X + W/2 and Y +
                            // H/2; a bad one always clicks the fixed point (0.6, 0.3).
                            if (good) play.SetPoint(q.Id, r.X + r.W / 2, r.Y + r.H / 2);
                            else play.SetPoint(q.Id, 0.6, 0.3);
                            break;
                        }
                        case QuestionType.Pins:
                            for (int k = 0; k < q.Regions.Count; k++)
                            {
                                var r = q.Regions[k];
                                bool onTarget = good || rng.Int(100) < 50;
                                // Each pin k goes to its region's centre when good, or with a 50%
                                // roll otherwise. Off-target pins land at x 0.7 and y 0.2 + 0.1·k,
                                // so misses do not overlap each other. The roll, again, is only
                                // drawn when good is false.
                                play.SetPin(q.Id, k, q.Regions.Count, onTarget ? r.X + r.W / 2 : 0.7, onTarget ? r.Y + r.H / 2 : 0.2 + 0.1 * k);
                            }
                            break;
                        case QuestionType.Open:
                            play.SetText(q.Id, good ? "Alt+Tab, Win+Tab и перетаскивание окна к краю экрана (Win+← / Win+→)." : "Мышкой");
                            break;
                        case QuestionType.Screenshot:
                            play.SetText(q.Id, good ? "16 ГБ" : "не нашёл");
                            if (good) play.AddAttachment(q.Id, screenshot(), $"{sp.Code}-system.png");
                            break;
                    }
                }
                // Order matters: submit, build the sealed package, overwrite the timestamps, then
                // compute Seal again with the same key. That way the final seal is taken after the
                // timestamps have been rewritten.
                play.MarkSubmitted("submitted");
                var (pkg, attachments) = play.BuildResult(sealKey);
                // Start time is baseTime plus 90 minutes per attempt plus 2 minutes per position
                // in Group. Example: the third participant's second attempt starts 90 + 2×2 = 94
                // minutes after baseTime.
                pkg.StartedAt = baseTime.AddMinutes(attempt * 90 + Array.IndexOf(Group, sp) * 2);
                // Duration is 420 seconds plus a roll Int(900) plus (1 − Skill) × 400. It uses the
                // base Skill, not the raised one. Example: Skill 0.75 adds 100 seconds.
                // DurationSec is then taken from the difference so the three values agree.
                pkg.SubmittedAt = pkg.StartedAt.AddSeconds(420 + rng.Int(900) + (int)((1 - sp.Skill) * 400));
                pkg.DurationSec = (int)(pkg.SubmittedAt - pkg.StartedAt).TotalSeconds;
                pkg.Seal = pkg.ComputeSeal(sealKey);
                list.Add((pkg, attachments));
            }
        }
        return list;
    }

    /// <summary>
    /// The simulated group has 16 participants with unique codes A-01 to A-16. Codes feed the Rng
    /// seed and attachment file names. Three participants have one retake and three skip questions,
    /// so SimulateResults returns 19 packages.
    /// </summary>
    public static readonly SimParticipant[] Group =
    {
        new() { Name = "Анна Ковальчук", Code = "A-01", Skill = 0.92 }, new() { Name = "Борис Мельник", Code = "A-02", Skill = 0.75 },
        new() { Name = "Вера Шевченко", Code = "A-03", Skill = 0.68, Retakes = 1 }, new() { Name = "Глеб Бондаренко", Code = "A-04", Skill = 0.40, SkipSome = true },
        new() { Name = "Дарья Ткаченко", Code = "A-05", Skill = 0.85 }, new() { Name = "Егор Кравченко", Code = "A-06", Skill = 0.55, Retakes = 1 },
        new() { Name = "Жанна Олейник", Code = "A-07", Skill = 0.97 }, new() { Name = "Захар Лисенко", Code = "A-08", Skill = 0.62 },
        new() { Name = "Ирина Мороз", Code = "A-09", Skill = 0.30, SkipSome = true }, new() { Name = "Кирилл Савченко", Code = "A-10", Skill = 0.78 },
        new() { Name = "Лариса Поліщук", Code = "A-11", Skill = 0.70 }, new() { Name = "Максим О'Коннор-Шевчук", Code = "A-12", Skill = 0.50 },
        new() { Name = "Нина Іваненко", Code = "A-13", Skill = 0.88 }, new() { Name = "Олег Петренко", Code = "A-14", Skill = 0.45, Retakes = 1 },
        new() { Name = "Полина Гончар", Code = "A-15", Skill = 0.80, SkipSome = true }, new() { Name = "Руслан Яковенко", Code = "A-16", Skill = 0.65 }
    };

    /// <summary>
    /// Settings for one simulated participant, read by SimulateResults.
    /// </summary>
    public class SimParticipant
    {
        /// <summary>
        /// Base probability factor from 0 to 1; each retake raises it before it is clamped, and the
        /// base value also stretches the simulated duration.
        /// </summary>
        public double Skill;
        /// <summary>
        /// Number of extra attempts after the first one.
        /// </summary>
        public int Retakes;
        /// <summary>
        /// When true, roughly 18% of questions are skipped in each attempt.
        /// </summary>
        public bool SkipSome;
        public bool Cheater;
        public string Name = "";
        public string Code = "";
    }
}
