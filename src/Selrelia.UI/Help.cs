/*
 * Holds the editor and participant help texts in English, Ukrainian and Russian, picks one by the
 * current interface language, and shows it in a modal window. The texts are raw string literals in
 * a light markup: "#" headings, "•" bullets and numbered steps. Constructor and Player only choose
 * a string. Show accepts any text, renders it through ModuleRender.Body and blocks until the
 * window closes. Each language keeps the same section order as the others, so an edit to one text
 * needs matching edits in the other two.
 */
using System.Windows;
using System.Windows.Controls;
using Selrelia.Core;
using Selrelia.Core.Model;

namespace Selrelia.UI;

/// <summary>Справка по эксплуатации — две краткие памятки, короткие предложения и списки.</summary>
public static class Help
{
    // === Конструктор. Тезис: 4 шага → 1 .exe; 3 способа проведения; ключ активации; ключи.
    public const string ConstructorEn =
"""
# How it works — 4 steps
1. Start → “New test” (or “Open demo project”). Add questions; images — from a file, by drag and drop or Ctrl+V.
2. The “Check” tab — fix the red errors. “Preview” — take the test as a participant.
3. “Publications and EXE export…” → “Publish” → choose the mode and folder → “Export”. You get ONE .exe file for students.
4. Results: .tmres files from students → “Results” → “Import”. If the EXE is set up to use a server, results arrive on their own.

# Three ways to run a test
• EXE file — the student opens the file, no internet needed. It cannot be revoked.
• Classroom network (LAN) — “Sessions and server” → “Start LAN server”: students enter the address and code.
• Server — your own or the owner's server: deadlines, closing, attempt control, tournaments.

# Showing correct answers (practice)
• Immediately — after answering, the “Check” button shows right/wrong and the explanation (easy mode).
• After the test — answers are shown only in the summary, with a review.
• Don't show — maximum difficulty: the student sees only the score, without right/wrong.
The “Work on mistakes” checkbox — after the summary, only the wrong questions can be taken again.

# Checking by the teacher
The student can show the summary screen (“Result: 14 of 16, check code…”) — you write it down. Or the result goes to the server on its own or as a .tmres file.

# Activation key
“License” → “Activate”: the owner's server issues the license itself. A key works on a limited number of computers.

# Keys
Ctrl+S save · Ctrl+O open · Ctrl+N new · F1 this help · Ctrl+V paste a screenshot · charts: arrows and Enter.
""";

    /// <summary>
    /// Ukrainian editor guide with the same headings and step order as the English one. The
    /// selector swaps whole texts, so nothing falls back section by section to another language.
    /// </summary>
    public const string ConstructorUk =
"""
# Як працювати — 4 кроки
1. Старт → «Новий тест» (або «Відкрити демо-проєкт»). Додайте питання; картинки — з файлу, перетягуванням або Ctrl+V.
2. Вкладка «Перевірка» — виправте червоні помилки. «Попередній перегляд» — пройти як учасник.
3. «Публікації та експорт EXE…» → «Опублікувати» → виберіть режим і папку → «Експортувати». Вийде ОДИН файл .exe для учнів.
4. Результати: файли .tmres від учнів → «Результати» → «Імпорт». Якщо EXE налаштовано на сервер, результати прийдуть самі.

# Три способи провести тест
• EXE-файл — учень відкриває файл, без інтернету. Відкликати його не можна.
• Клас у мережі (LAN) — «Сесії та сервер» → «Запустити LAN-сервер»: учні вводять адресу й код.
• Сервер — свій або сервер власника: терміни, закриття, контроль спроб, турніри.

# Показ правильності (для тренування)
• Одразу — після відповіді кнопка «Перевірити» показує правильно/неправильно і пояснення (легкий режим).
• Після тесту — відповіді видно лише в підсумку, з розбором.
• Не показувати — максимальна складність: учень бачить лише бал, без правильно/неправильно.
Позначка «Робота над помилками» — після підсумку можна пройти лише помилкові питання ще раз.

# Перевірка вчителем
Учень може показати екран із підсумком («Підсумок: 14 з 16, код перевірки…») — ви записуєте в зошит. Або результат іде на сервер сам чи файлом .tmres.

# Ключ активації
«Ліцензія» → «Активувати»: сервер власника сам видає ліцензію. Ключ працює на обмеженій кількості комп'ютерів.

# Клавіші
Ctrl+S зберегти · Ctrl+O відкрити · Ctrl+N новий · F1 ця довідка · Ctrl+V вставити скриншот · графіки: стрілки та Enter.
""";

    // === Учасник. Тезис: як ходити, закладки, завершення; кнопка «Перевірити»; робота над помилками; що віддати вчителю; ключі.
    public const string PlayerEn =
"""
# How to take the test
• Choose an answer and press “Next”. Answers are saved automatically — you can close the window and open the file later, the attempt will continue.
• “Skip” — move on; “Come back later” (flag) — mark the question; the numbers on the left — quick jump.
• “Finish” → “Submit”. After submitting, answers cannot be changed.

# If there is a “Check” button
This is practice: you see right away whether your answer is correct. If there is no button, correct answers are shown only at the end (or not at all).

# Work on mistakes
At the end press “Retry mistakes” — you will take only the questions you got wrong.

# Result
In a graded test, save the result file and give it to the teacher — or it goes to the server on its own. If the screen shows a summary with a code, show it to the teacher.

# Keys
Ctrl+→ / Ctrl+← next/previous · 1–9 choose an option · Ctrl+F flag · Ctrl+S skip · Ctrl+Enter finish · Ctrl +/− text size · Ctrl+V paste a screenshot · F1 help.
""";

    /// <summary>
    /// Ukrainian participant guide. Its shortcut list has to match the real player bindings just as
    /// the English and Russian lists do.
    /// </summary>
    public const string PlayerUk =
"""
# Як проходити тест
• Виберіть відповідь і натисніть «Далі». Відповіді зберігаються самі — можна закрити вікно й відкрити файл пізніше, спроба продовжиться.
• «Пропустити» — перейти далі; «Повернутися пізніше» (прапорець) — позначити питання; номери ліворуч — швидкий перехід.
• «Завершити» → «Здати роботу». Після здачі змінювати відповіді не можна.

# Якщо є кнопка «Перевірити»
Це тренування: ви одразу бачите, чи правильно відповіли. Якщо кнопки немає — правильні відповіді покажуть лише наприкінці (або не покажуть зовсім).

# Робота над помилками
Наприкінці натисніть «Повторити помилки» — пройдете лише ті питання, де помилилися.

# Результат
У контрольній збережіть файл результату й віддайте вчителю — або він піде на сервер сам. Якщо на екрані підсумок із кодом — покажіть його вчителю.

# Клавіші
Ctrl+→ / Ctrl+← наступне/попереднє · 1–9 вибір варіанта · Ctrl+F відкласти · Ctrl+S пропустити · Ctrl+Enter завершити · Ctrl +/− розмір тексту · Ctrl+V вставити скриншот · F1 довідка.
""";

    /// <summary>
    /// Russian editor guide. It is the default branch of Constructor, so it shows for every
    /// language value except "en" and "uk".
    /// </summary>
    public const string ConstructorRu =
"""
# Как работать — 4 шага
1. Старт → «Новый тест» (или «Открыть демо-проект»). Добавьте вопросы; картинки — из файла, перетаскиванием или Ctrl+V.
2. Вкладка «Проверка» — исправьте красные ошибки. «Предпросмотр» — пройти как участник.
3. «Публикации и экспорт EXE…» → «Опубликовать» → выберите режим и папку → «Экспортировать». Получится ОДИН файл .exe для учеников.
4. Результаты: файлы .tmres от учеников → «Результаты» → «Импорт». Если EXE настроен на сервер, результаты придут сами.

# Три способа провести тест
• EXE-файл — ученик открывает файл, без интернета. Отозвать его нельзя.
• Класс по сети (LAN) — «Сессии и сервер» → «Запустить LAN-сервер»: ученики вводят адрес и код.
• Сервер — свой или сервера владельца: сроки, закрытие, контроль попыток, турниры.

# Показ правильности (для тренировки)
• Сразу — после ответа кнопка «Проверить» показывает верно/неверно и пояснение (лёгкий режим).
• После теста — ответы видны только в итоге, с разбором.
• Не показывать — максимальная сложность: ученик видит только балл, без верно/неверно.
Галочка «Работа над ошибками» — после итога можно пройти только ошибочные вопросы ещё раз.

# Проверка у преподавателя
Ученик может показать экран с итогом («Итог: 14 из 16, код проверки…») — вы записываете в тетрадь. Либо результат уходит на сервер сам или файлом .tmres.

# Ключ активации
«Лицензия» → «Активировать ключ»: сервер владельца сам выдаёт лицензию. Один ключ работает один раз на один компьютер.

# Клавиши
Ctrl+S сохранить · Ctrl+O открыть · Ctrl+N новый · F1 эта справка · Ctrl+V вставить скриншот · графики: стрелки и Enter.
""";

    /// <summary>
    /// Russian participant guide. Player returns it for any language value other than "en" and
    /// "uk".
    /// </summary>
    public const string PlayerRu =
"""
# Как проходить тест
• Выберите ответ и нажмите «Далее». Ответы сохраняются сами — можно закрыть окно и открыть файл позже, попытка продолжится.
• «Пропустить» — перейти дальше; «Вернуться позже» (флажок) — отметить вопрос; номера слева — быстрый переход.
• «Завершить» → «Сдать работу». После сдачи менять ответы нельзя.

# Если есть кнопка «Проверить»
Это тренировка: вы сразу видите, верно ли ответили. Если кнопки нет — правильные ответы покажут только в конце (или не покажут вовсе).

# Работа над ошибками
В конце нажмите «Повторить ошибки» — пройдёте только те вопросы, где ошиблись.

# Результат
В контрольной сохраните файл результата и отдайте преподавателю — либо он уйдёт на сервер сам. Если на экране итог с кодом — покажите его преподавателю.

# Клавиши
Ctrl+→ / Ctrl+← следующий/предыдущий · 1–9 выбор варианта · Ctrl+F отложить · Ctrl+S пропустить · Ctrl+Enter завершить · Ctrl +/− размер текста · Ctrl+V вставить скриншот · F1 справка.
""";

    /// <summary>
    /// The switch matches exact, case-sensitive strings. For example, "en" gives ConstructorEn and
    /// "uk" gives ConstructorUk, while "ru", "EN", "de" or null all give ConstructorRu.
    /// </summary>
    public static string Constructor => Loc.Lang switch { "en" => ConstructorEn, "uk" => ConstructorUk, _ => ConstructorRu };
    /// <summary>
    /// This is evaluated on every get, so a language change shows up the next time Player is read.
    /// It uses the same matching rule as Constructor.
    /// </summary>
    public static string Player => Loc.Lang switch { "en" => PlayerEn, "uk" => PlayerUk, _ => PlayerRu };

    /// <summary>
    /// Opens the text as a modal dialog over owner. When title is null, the localized "Справка"
    /// caption is used.
    /// </summary>
    public static void Show(Window owner, string text, string? title = null)
    {
        // The window has a fixed size of 720×640 and is centred on the owner. ShowInTaskbar is
        // false, so the dialog gets no separate taskbar entry.
        var win = new Window { Title = title ?? Loc.S("Справка"), Width = 720, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner, ShowInTaskbar = false };
        // A resource reference, unlike a fixed brush, lets the background follow the "Bg" theme
        // resource if it is replaced while the dialog is open.
        win.SetResourceReference(Control.BackgroundProperty, "Bg");

        // Turns the markup text into elements with the same renderer that ModuleHost uses for
        // explanation and example sections.
        var body = ModuleRender.Body(text);
        var close = Ui.Btn(Loc.S("Закрыть"), () => win.Close(), "primary");
        // IsCancel makes Escape activate this button, so the dialog closes even when a child
        // control has focus.
        close.IsCancel = true;

        // The bottom-docked button border is added first and so reserves its strip. The
        // ScrollViewer, as the last child, fills the remaining space, so long help scrolls while
        // the Close button stays visible.
        win.Content = new DockPanel
        {
            Children =
            {
                new Border { Padding = new Thickness(18, 10, 18, 14), Child = close.Also(b => b.HorizontalAlignment = HorizontalAlignment.Right) }.Also(b => DockPanel.SetDock(b, Dock.Bottom)),
                new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new Border { Padding = new Thickness(24, 18, 24, 8), Child = body }
                },
            }
        };
        // F1, the key that opens help, also closes it, which gives a toggle. Escape closes it as
        // well.
        win.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.F1 || e.Key == System.Windows.Input.Key.Escape) win.Close(); };
        // Blocks the caller until the dialog closes. The dialog result is not used.
        win.ShowDialog();
    }
}
