/*
 * Builds and runs the question editor screen. The left column lists the project's questions with a
 * search box and three filter combos. The right column shows one of six tabs, rebuilt from the
 * model on every switch. Edits write straight into the project held by the main window, then call
 * Mark, and then RenderList or ShowTab where the change is visible. Revalidate reruns the
 * validator before tabs are drawn, so error badges follow the latest edits. Normalize keeps
 * questions that share a case id next to each other, and MoveSelected relies on that to move whole
 * runs.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Selrelia.Core.Authoring;
using Selrelia.Core.Engine;
using Selrelia.Core.Model;
using Selrelia.UI;
using Microsoft.Win32;
using Selrelia.Core;
using static Selrelia.UI.Ui;
using Selrelia.Core.IO;

namespace Selrelia.Constructor;

/// <summary>
/// Рабочий стол конструктора: список вопросов слева с фильтром, карточка вопроса
/// в центре, вкладки настроек, оформления и проверки. Фильтр и порядок вопросов
/// никогда не портят друг друга: перестановка блокируется, пока активен поиск или фильтр.
/// </summary>
public sealed class EditorPage : IPage
{
    /// <summary>
    /// Main window that owns the workspace. PF, P and Mark all reach through it, and it supplies
    /// the save and save-as commands.
    /// </summary>
    private readonly MainWindow _w;
    private readonly Grid _root = new();
    private readonly StackPanel _list = new();
    private readonly ContentControl _center = new();
    /// <summary>
    /// Every text change re-renders the list, so the search filter applies while typing.
    /// </summary>
    private readonly TextBox _search = Input("", hint: Loc.S("Поиск по тексту, теме, тегам"));
    /// <summary>
    /// Assigned in BuildShell, which the constructor calls, so they are set before any other member
    /// reads them.
    /// </summary>
    private ComboBox _fTopic = null!, _fDiff = null!, _fType = null!;
    private readonly TextBlock _count = T("", 13, true, "Muted", false);
    private readonly Button _validBtn = Btn(Loc.S("Проверка"));
    /// <summary>
    /// Selection is kept as an id, not a list index, so it survives reordering, filtering and full
    /// list rebuilds. It is null when nothing is selected or the project is empty.
    /// </summary>
    private string? _selId;
    /// <summary>
    /// Key of the tab to show. OnShow reopens this tab when the page becomes visible again.
    /// </summary>
    private string _tab = "question";
    /// <summary>
    /// Index of the section being edited on the sections tab. It is clamped each time that tab is
    /// built, so it can go stale between builds without harm.
    /// </summary>
    private int _secIdx;
    /// <summary>
    /// Last result of Validator.Validate. The list badges, the question tab's local banners and the
    /// check tab all read this list instead of revalidating themselves.
    /// </summary>
    private List<Issue> _issues = [];
    /// <summary>
    /// Maps a question id to the title TextBlock of its list row. Typing the question text can then
    /// update that row without a full RenderList. It is cleared and refilled on each render, so it
    /// only holds questions that passed the filters.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _titles = new();

    public UIElement Root => _root;

    public EditorPage(MainWindow w)
    {
        _w = w;
        // Fixed 380-pixel left column for the question list. The second column takes the rest of
        // the width.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        BuildShell();
    }

    /// <summary>
    /// Both properties read through the workspace on every access, so after another project is
    /// loaded they point at it without extra wiring.
    /// </summary>
    private ProjectFile PF => _w.WS.File;
    private Project P => _w.WS.P;
    /// <summary>
    /// Every editing handler on this page calls this right after changing the model.
    /// </summary>
    private void Mark() => _w.WS.Mark();

    // ================= Жизненный цикл =================

    public void OnShow()
    {
        // With no project open, the centre shows a placeholder card and the list is emptied, so no
        // stale questions from an earlier project stay visible.
        if (!_w.WS.Has)
        {
            _center.Content = Card(V(H(Loc.S("Проект не открыт"), 22),
                    M(Muted(Loc.S("Создайте тест или откройте файл на вкладке «Старт»."), 13), 0, 6, 0, 0)), 24, "Surface", 12, "Line")
                .Also(c => c.Margin = new Thickness(24));
            _list.Children.Clear();
            return;
        }
        // Validation runs first so the list and the tab are drawn with current error counts.
        Revalidate();
        RenderList();
        ShowTab(_tab);
    }

    /// <summary>Вызывается после загрузки проекта: выбирает первый вопрос, строит левый список.</summary>
    public void Load()
    {
        // Null when the project has no questions; QuestionTab then shows its "choose a question"
        // card.
        _selId = P.Questions.FirstOrDefault()?.Id;
        _tab = "question";
        // Normalize runs before validation and rendering so case blocks are contiguous from the
        // start.
        Normalize();
        Revalidate();
        RenderList();
    }

    // ================= Каркас рабочего стола =================

    private readonly Border _listCard = new();
    private readonly List<Button> _tabBtns = [];

    private void BuildShell()
    {
        // ---- Левая колонка: список ----
        var addMenu = new ContextMenu();
        // One menu entry per QuestionType value; clicking an entry adds a question of that type.
        foreach (var t in Enum.GetValues<QuestionType>())
        {
            var mi = new MenuItem { Header = QuestionTypeInfo.Title(t) };
            mi.Click += (_, _) => AddQuestion(t);
            addMenu.Items.Add(mi);
        }
        var addBtn = Btn(Loc.S("＋ Добавить ▾"), null, "primary");
        // A left click on the button opens the menu under it instead of waiting for a right click.
        addBtn.Click += (_, _) => { addMenu.PlacementTarget = addBtn; addMenu.IsOpen = true; };
        var dupBtn = Btn(Loc.S("Дублировать"), DuplicateSelected);
        var delBtn = Btn(Loc.S("Удалить"), DeleteSelected, "danger");
        // Moves the selected question, or its whole case block, by one block.
        var upBtn = Btn("▲", () => MoveSelected(-1), tip: Loc.S("Выше (блок кейса двигается целиком)"));
        var downBtn = Btn("▼", () => MoveSelected(1), tip: Loc.S("Ниже"));

        // Starts with only the "all topics" entry; RenderList fills in the real topics from the
        // questions.
        _fTopic = Combo([Loc.S("Все темы")], 0, _ => RenderList(), 120);
        // The item index equals the difficulty level: index 3 means difficulty 3, and index 0
        // means any difficulty.
        _fDiff = Combo([Loc.S("Любая сложность"), "1", "2", "3", "4", "5"], 0, _ => RenderList(), 110);
        // Items follow Enum.GetValues order after the "all types" entry, so RenderList maps index
        // k back to enum value k − 1.
        _fType = Combo([Loc.S("Все типы"), .. Enum.GetValues<QuestionType>().Select(QuestionTypeInfo.Title)],
            0, _ => RenderList(), 140);
        foreach (var c in new[] { _fTopic, _fDiff, _fType })
        {
            c.Margin = new Thickness(0, 0, 4, 4); c.FontSize = 12; c.MinWidth = 90;
        }
        _search.TextChanged += (_, _) => RenderList();

        var head = V(
            Cols(Star(H(Loc.S("Вопросы"), 18), 1), Auto(_count)),
            M(_search, 0, 8, 0, 6),
            Wrap(_fTopic, _fDiff, _fType));
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _list,
            Padding = new Thickness(0, 0, 6, 0)
        };
        var bottom = Wrap(addBtn, dupBtn, delBtn, upBtn, downBtn);
        bottom.Margin = new Thickness(0, 8, 0, 0);
        // DockPanel gives its last child the remaining space. Head and bottom are docked first, so
        // the scrolling list fills what is left between them.
        var innerDock = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        innerDock.Children.Add(head);
        innerDock.Children.Add(bottom);
        innerDock.Children.Add(scroll);

        _listCard.Child = innerDock;
        _listCard.Padding = new Thickness(14);
        _listCard.Margin = new Thickness(16, 16, 8, 16);
        _listCard.CornerRadius = new CornerRadius(12);
        _listCard.BorderThickness = new Thickness(1);
        // Resource references, rather than fixed brushes, let a theme change recolour the card.
        _listCard.SetResourceReference(Border.BackgroundProperty, "Surface");
        _listCard.SetResourceReference(Border.BorderBrushProperty, "Line");
        Grid.SetColumn(_listCard, 0);
        _root.Children.Add(_listCard);

        // ---- Центральная колонка ----
        var saveBtn = Btn(Loc.S("💾 Сохранить"), () => _w.SaveProject(), "primary", "Ctrl+S");
        var preview = Btn(Loc.S("Предпросмотр «как участник»"), Preview);
        // The check button only switches tabs; its caption and style are set by Revalidate.
        _validBtn.Click += (_, _) => ShowTab("check");
        var bulk = Btn(Loc.S("Массовая вставка…"), BulkImport);
        // Both dialogs are modal and owned by the main window.
        var versions = Btn(Loc.S("История версий…"), () => new VersionsWindow(_w) { Owner = _w }.ShowDialog());
        var publish = Btn(Loc.S("Публикации и экспорт EXE…"), () => new PublishWindow(_w) { Owner = _w }.ShowDialog());
        var copy = Btn(Loc.S("Копия теста…"), _w.SaveAs);
        var tabs = Wrap(
            Tab("question", Loc.S("Вопрос")), Tab("settings", Loc.S("О тесте")), Tab("rules", Loc.S("Выбор и перемешивание")),
            Tab("theme", Loc.S("Оформление")), Tab("sections", Loc.S("Разделы модуля")), Tab("check", Loc.S("Проверка")));
        var centerHead = V(Wrap(saveBtn, preview, _validBtn, bulk, versions, publish, copy), M(tabs, 0, 4, 0, 0));
        centerHead.Margin = new Thickness(8, 16, 16, 8);

        var centerDock = new DockPanel();
        DockPanel.SetDock(centerHead, Dock.Top);
        centerDock.Children.Add(centerHead);
        centerDock.Children.Add(_center);
        Grid.SetColumn(centerDock, 1);
        _root.Children.Add(centerDock);
    }

    /// <summary>
    /// The key is stored in Tag so ShowTab can tell which button belongs to the active tab.
    /// </summary>
    private Button Tab(string key, string text)
    {
        var b = Btn(text, () => ShowTab(key), "ghost");
        b.Tag = key;
        _tabBtns.Add(b);
        return b;
    }

    public void ShowTab(string key)
    {
        _tab = key;
        // Highlights the active tab's button. This happens even without a project, so the
        // highlight stays in step with _tab.
        foreach (var b in _tabBtns)
            b.Style = (string)b.Tag == key ? S("PrimaryButton") : S("GhostButton");
        if (!_w.WS.Has)
            return;
        Revalidate();
        // Any unknown key falls back to the question tab.
        UIElement tabContent = key switch
        {
            "settings" => SettingsTab(),
            "rules" => RulesTab(),
            "theme" => ThemeTab(),
            "sections" => SectionsTab(),
            "check" => CheckTab(),
            _ => QuestionTab()
        };
        // Tab content is built from scratch on each call and the old controls are dropped. This
        // works because every handler writes to the model, not to retained controls.
        var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        sv.Content = new Border { Padding = new Thickness(8, 8, 20, 24), Child = tabContent };
        _center.Content = sv;
    }

    /// <summary>Пересчитывает замечания и обновляет кнопку «Проверка».</summary>
    private void Revalidate()
    {
        if (!_w.WS.Has)
            return;
        // The predicate tells the validator whether a media id has stored bytes, so references to
        // missing images can be reported.
        _issues = Validator.Validate(P, id => PF.MediaData.ContainsKey(id));
        var errs = _issues.Count(i => i.Severity == Severity.Error);
        // Every issue that is not an error is counted as a warning.
        var warns = _issues.Count - errs;
        // Example: 2 errors and 3 warnings give the error caption with 2 and the danger style; 0
        // errors and 3 warnings give the remarks caption with 3; none of either gives the
        // check-mark caption.
        _validBtn.Content = errs > 0
            ? Loc.F("⚠ Проверка: ошибок {0}", errs)
            : warns > 0 ? Loc.F("Проверка: замечаний {0}", warns) : Loc.S("✓ Проверка");
        _validBtn.Style = errs > 0 ? S("DangerButton") : S("GhostButton");
    }

    /// <summary>Блоки кейсов лежат непрерывно (сборка варианта опирается на это).</summary>
    private void Normalize()
    {
        // Each case's members are gathered at the position of its first member. Questions without
        // a case stay in place, and order inside a case is kept. Example: [A1, X, A2, Y] becomes
        // [A1, A2, X, Y]. The seen set skips A2 when the loop reaches it a second time.
        var ordered = new List<Question>();
        var seen = new HashSet<string>();
        foreach (var q in P.Questions)
        {
            if (string.IsNullOrEmpty(q.CaseId)) { ordered.Add(q); continue; }
            if (!seen.Add(q.CaseId))
                continue;
            ordered.AddRange(P.Questions.Where(x => x.CaseId == q.CaseId));
        }
        // The same list instance is cleared and refilled, so anything holding a reference to
        // P.Questions sees the new order.
        P.Questions.Clear();
        P.Questions.AddRange(ordered);
    }

    // ================= Список =================

    private bool FilterActive =>
        !string.IsNullOrWhiteSpace(_search.Text) || _fTopic.SelectedIndex > 0 ||
        _fDiff.SelectedIndex > 0 || _fType.SelectedIndex > 0;

    private void RenderList()
    {
        if (!_w.WS.Has)
            return;
        // Distinct non-blank topics, sorted, feed the topic filter combo.
        var topics = P.Questions.Select(q => q.Topic).Where(t => !string.IsNullOrWhiteSpace(t))
                      .Distinct().OrderBy(t => t).ToList();
        // Only a real topic selection counts; index 0 is the "all topics" entry.
        var currentTopic = _fTopic.SelectedIndex > 0 ? _fTopic.SelectedItem as string : null;
        // The combo is rebuilt when the number of topics changed or the selected topic no longer
        // exists. Otherwise its items and selection stay untouched.
        if (_fTopic.Items.Count != topics.Count + 1 || (currentTopic != null && !topics.Contains(currentTopic)))
        {
            _fTopic.Items.Clear();
            _fTopic.Items.Add(Loc.S("Все темы"));
            foreach (var t in topics)
                _fTopic.Items.Add(t);
            // Restores the previous topic by its position in the new list. Example: topics
            // [Algebra, Geometry] with Geometry selected gives index 2 after the "all topics"
            // entry. A vanished topic falls back to 0.
            _fTopic.SelectedIndex = currentTopic != null && topics.Contains(currentTopic) ? topics.IndexOf(currentTopic) + 1 : 0;
        }
        _list.Children.Clear();
        _titles.Clear();
        // Lower-cased once here; each field below is lower-cased the same way, so the search
        // ignores case.
        var query = _search.Text.Trim().ToLowerInvariant();
        var topic = _fTopic.SelectedIndex > 0 ? _fTopic.SelectedItem as string : null;
        var diff = _fDiff.SelectedIndex;
        // Index 0 means no type filter; otherwise the index minus one picks the enum value in the
        // same order the combo was filled.
        var type = _fType.SelectedIndex <= 0 ? (QuestionType?)null : Enum.GetValues<QuestionType>()[_fType.SelectedIndex - 1];

        int shown = 0, total = 0;
        string? prevCase = null;
        foreach (var q in P.Questions)
        {
            total++;
            // A question passes the search if the query appears in its text, topic, any tag or its
            // explanation. A null explanation is treated as empty.
            if (query.Length > 0 && !q.Text.ToLowerInvariant().Contains(query) && !q.Topic.ToLowerInvariant().Contains(query)
                && !q.Tags.Any(t => t.ToLowerInvariant().Contains(query)) && !(q.Explanation ?? "").ToLowerInvariant().Contains(query))
                continue;
            if (topic != null && q.Topic != topic)
                continue;
            // The difficulty combo index equals the level, so it can be compared with Difficulty
            // directly.
            if (diff > 0 && q.Difficulty != diff)
                continue;
            if (type != null && q.Type != type)
                continue;
            shown++;

            var title = T(Snip(q), 13, true, "Ink", false);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            _titles[q.Id] = title;
            // Only errors raise the red number and warning mark on a row; warnings do not.
            var issueCount = _issues.Count(i => i.QuestionId == q.Id && i.Severity == Severity.Error);
            var extra = Hs(
                Chip(QuestionTypeInfo.Title(q.Type)),
                Chip(Loc.F("{0:0.##} б", q.Points)));
            if (!string.IsNullOrWhiteSpace(q.Topic))
                extra.Children.Add(Chip(q.Topic));
            if (q.PinPosition != null)
                extra.Children.Add(Chip("📌 " + q.PinPosition));

            var line = Cols(
                Px(T(total.ToString(), 13, true, issueCount > 0 ? "Err" : "Muted", false), 30),
                Star(V(_titles[q.Id], M(extra, 0, 3, 0, 0)), 1),
                Auto(issueCount > 0 ? (UIElement)T("⚠", 16, true, "Err", false) : new Border()));

            var item = new Border
            {
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(q.Id == _selId ? 2 : 1),
                Margin = new Thickness(q.CaseId != null && q.CaseId == prevCase ? 14 : 0, 0, 0, 5),
                Cursor = Cursors.Hand,
                Child = line
            };
            item.SetResourceReference(Border.BackgroundProperty, q.Id == _selId ? "AccentSoft" : "Surface");
            // The selection border takes priority over the case colour. Case members otherwise get
            // the warning colour, and plain questions get the line colour.
            item.SetResourceReference(Border.BorderBrushProperty, q.Id == _selId ? "Accent" : q.CaseId != null ? "Warn" : "Line");
            if (q.CaseId is not null)
                item.ToolTip = Loc.S("Связанный вопрос: ") + (P.Cases.FirstOrDefault(c => c.Id == q.CaseId)?.Title ?? Loc.S("кейс"));
            // Clicking a row selects it, redraws the list to move the highlight, and opens its
            // question tab. The lambda captures this iteration's q.
            item.MouseLeftButtonUp += (_, _) =>
            {
                this._selId = q.Id;
                this._tab = "question";
                this.RenderList();
                this.ShowTab("question");
            };
            _list.Children.Add(item);
            prevCase = q.CaseId;
        }

        // With a filter active the counter reads "shown of total", for example "4 of 12";
        // otherwise it shows only the total.
        _count.Text = FilterActive ? Loc.F("{0} из {1}", shown, P.Questions.Count) : P.Questions.Count.ToString();
        // The empty hint appears only when the project has no questions. A filter that hides every
        // row leaves the list blank.
        if (P.Questions.Count == 0)
            _list.Children.Add(Muted(Loc.S("Вопросов пока нет. Нажмите «Добавить» или «Массовая вставка…»."), 13));
    }

    private static string Snip(Question q)
    {
        // Newlines become spaces so the snippet stays on one line. Text over 70 characters is cut
        // to 70 plus an ellipsis, and text of exactly 70 is kept whole.
        var t = (q.Text ?? "").Replace("\n", " ").Trim();
        return t.Length == 0 ? Loc.S("(без текста)") : t.Length <= 70 ? t : t[..70] + "…";
    }

    /// <summary>
    /// Looks the id up on every access, so it is null once the selected question is deleted or the
    /// id is null.
    /// </summary>
    private Question? Sel => P.Questions.FirstOrDefault(q => q.Id == _selId);

    public void SelectQuestion(string id)
    {
        _selId = id;
        _tab = "question";
        RenderList();
        ShowTab("question");
    }

    // ================= Структура вопросов =================

    private void AddQuestion(QuestionType t)
    {
        // A new question inherits the selected question's topic, so a series on one topic needs no
        // retyping.
        var q = new Question { Type = t, Text = "", Topic = Sel?.Topic ?? "" };
        EnsureShape(q);
        // Inserted right after the selection, or at the end when nothing is selected.
        var at = Sel is null ? P.Questions.Count : P.Questions.IndexOf(Sel) + 1;
        // When the selection belongs to a case, the new question joins that case and goes after
        // its last member, keeping the block contiguous. Example: [A1, A2, B] with A1 selected
        // inserts at index 2.
        if (Sel?.CaseId is { } c)
        {
            q.CaseId = c;
            at = P.Questions.FindLastIndex(x => x.CaseId == c) + 1;
        }
        P.Questions.Insert(at, q);
        _selId = q.Id;
        Mark();
        RenderList();
        ShowTab("question");
    }

    /// <summary>
    /// Pads a question to the minimum parts its type needs and leaves existing content alone. It is
    /// called on creation and on every type change, so switching types never leaves too few choices
    /// or pairs.
    /// </summary>
    private static void EnsureShape(Question q)
    {
        switch (q.Type)
        {
            case QuestionType.Single or QuestionType.Multiple:
                while (q.Choices.Count < 2)
                    q.Choices.Add(new Choice());
                // Switching from Multiple to Single with several correct choices keeps only the
                // first correct one.
                if (q.Type == QuestionType.Single && q.Choices.Count(c => c.Correct) > 1)
                {
                    var keep = q.Choices.First(c => c.Correct);
                    foreach (var c in q.Choices) c.Correct = c == keep;
                }
                break;
            case QuestionType.Matching:
                while (q.Pairs.Count < 2)
                    q.Pairs.Add(new MatchPair());
                break;
            case QuestionType.Ordering:
                while (q.Choices.Count < 3)
                    q.Choices.Add(new Choice());
                // For ordering, the list order itself is the answer, so correct flags from an
                // earlier type are cleared.
                foreach (var c in q.Choices) c.Correct = false;
                break;
        }
    }

    private void DuplicateSelected()
    {
        var q = Sel;
        if (q is null)
            return;
        // Deep copy through JSON. The question, choices, pairs and regions all get new ids, so no
        // id is shared with the original.
        var copy = Json.Clone(q);
        copy.Id = Ids.New();
        foreach (var c in copy.Choices) c.Id = Ids.New();
        foreach (var p in copy.Pairs) p.Id = Ids.New();
        foreach (var r in copy.Regions) r.Id = Ids.New();
        // The copy is not pinned, so it does not claim the original's fixed position.
        copy.PinPosition = null;
        // The copy goes right after the original. Since it keeps the case id, it stays inside the
        // same case block.
        P.Questions.Insert(P.Questions.IndexOf(q) + 1, copy);
        _selId = copy.Id;
        Mark();
        RenderList();
        ShowTab("question");
    }

    private void DeleteSelected()
    {
        var q = Sel;
        if (q is null)
            return;
        if (!Ask(Loc.F("Удалить вопрос «{0}»? Опубликованные версии теста и результаты это не затронет.", Snip(q)),
            Loc.S("Удаление"), _w))
            return;
        var at = P.Questions.IndexOf(q);
        P.Questions.Remove(q);
        // The id is also removed from every section's list, so modules do not keep a reference to
        // a deleted question.
        foreach (var s in P.Sections)
            s.QuestionIds.Remove(q.Id);
        // Selection moves to the question that took the removed index, or to the new last one.
        // Example: deleting index 4 of 5 leaves 4 questions and selects index Min(4, 3) = 3.
        _selId = P.Questions.Count == 0 ? null : P.Questions[Math.Min(at, P.Questions.Count - 1)].Id;
        Mark();
        RenderList();
        ShowTab("question");
    }

    private void MoveSelected(int d)
    {
        var q = Sel;
        if (q is null)
            return;
        // Blocks are computed from the full list, while a filter shows only part of it. Moving is
        // refused so an invisible neighbour is never swapped.
        if (FilterActive)
        {
            Toast.Error(Loc.S("Сбросьте поиск и фильтры, чтобы менять порядок."));
            return;
        }
        // Перемещаем блок (вопрос или кейс) целиком.
        var blocks = new List<List<Question>>();
        string? prevCase = null;
        foreach (var x in P.Questions)
        {
            if (x.CaseId is not null && x.CaseId == prevCase)
                blocks[^1].Add(x);
            else
                blocks.Add([x]);
            prevCase = x.CaseId;
        }
        var i = blocks.FindIndex(b => b.Contains(q));
        var j = i + d;
        // At either end of the list the move does nothing.
        if (j < 0 || j >= blocks.Count)
            return;
        (blocks[i], blocks[j]) = (blocks[j], blocks[i]);
        P.Questions.Clear();
        foreach (var b in blocks)
            P.Questions.AddRange(b);
        Mark();
        RenderList();
    }

    // ================= Экран предпросмотра =================

    private void Preview()
    {
        // Revalidates first so the error count reflects the latest edits.
        Revalidate();
        var errors = _issues.Where(i => i.Severity == Severity.Error).ToList();
        // With errors, the user must confirm; declining opens the check tab instead of the
        // preview.
        if (errors.Count > 0 && !Ask(Loc.F("В тесте есть ошибки ({0}), предпросмотр может вести себя неожиданно. Всё равно открыть?", errors.Count),
            Loc.S("Предпросмотр"), _w))
        {
            ShowTab("check");
            return;
        }
        // The preview window is modeless, so the editor stays usable while it is open.
        new PreviewWindow(_w) { Owner = _w }.Show();
    }

    private void BulkImport()
    {
        var win = new BulkImportWindow(_w) { Owner = _w };
        if (win.ShowDialog() == true)
        {
            // Normalize regroups any case members the import left apart before the list is
            // redrawn.
            Normalize();
            // If the dialog reports no first added id, the current selection stays.
            _selId = win.FirstAddedId ?? _selId;
            Mark();
            RenderList();
            ShowTab("question");
        }
    }

    // ================= Проверка =================

    private UIElement CheckTab()
    {
        Revalidate();
        var panel = V(
            H(Loc.S("Проверка перед экспортом и публикацией"), 20),
            M(Muted(Loc.S("Ошибки блокируют экспорт и публикацию. Нажмите на пункт, чтобы перейти к месту в редакторе."), 13), 0, 4, 0, 12));
        // The success banner appears only when there are no issues at all, warnings included.
        if (_issues.Count == 0)
            panel.Children.Add(Banner(Loc.S("Всё в порядке: ошибок и замечаний нет. Тест готов к экспорту."), "Ok"));
        // Issues are listed in order of their Severity value. Each row is a button that jumps to
        // the issue's location.
        foreach (var it in _issues.OrderBy(i => i.Severity))
        {
            var row = new Button
            {
                Style = S("GhostButton"),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 4),
                Content = Hs(
                    M(T(it.Severity == Severity.Error ? "⛔" : "⚠", 15, true,
                        it.Severity == Severity.Error ? "Err" : "Warn", false), 0, 0, 10, 0),
                    T(it.Message, 14, wrap: true, color: "Ink"))
            };
            row.Click += (_, _) => GoToIssue(it);
            panel.Children.Add(M(Card(row, 0, it.Severity == Severity.Error ? "ErrSoft" : "WarnSoft", 8, null), 0, 0, 0, 4));
        }
        return panel;
    }

    private void GoToIssue(Issue it)
    {
        // The most specific target wins. A question id opens that question; a section id opens the
        // sections tab; the rules field opens the rules tab; anything else opens the settings tab.
        if (it.QuestionId is { } id)
        {
            SelectQuestion(id);
            return;
        }
        if (it.SectionId is not null)
        {
            ShowTab("sections");
            return;
        }
        if (it.Field == "rules")
        {
            ShowTab("rules");
            return;
        }
        ShowTab("settings");
    }
    /// <summary>Текущие замечания проверки (для контроля доступа и экспорта).</summary>
    public IReadOnlyList<Issue> CurrentIssues { get { Revalidate(); return _issues; } }



    // ================= Компонент выбора изображения =================

    private UIElement ImagePicker(string label, string? id, Action<string?> set, double thumbH = 120, bool required = false)
    {
        // The host keeps its place in the layout while Refresh swaps its content after each image
        // change.
        var host = new ContentControl();
        void Refresh()
        {
            var panel = V();
            // The id parameter is captured and reassigned by the local functions below, so each
            // Refresh shows the image most recently set.
            byte[]? bytes = id is not null && PF.MediaData.TryGetValue(id, out var b) ? b : null;
            // An id with no stored bytes gets an error banner instead of a thumbnail, prompting
            // the user to pick the image again.
            if (id is not null && bytes is null)
                panel.Children.Add(M(Banner(Loc.S("Изображение недоступно: файл отсутствует в проекте. Выберите заново."), "Err"), 0, 0, 0, 6));
            else if (bytes is not null)
                panel.Children.Add(M(Picture(bytes, label, thumbH), 0, 0, 0, 6));
            else
                panel.Children.Add(M(Muted(required
                    ? Loc.S("Изображение обязательно: перетащите файл сюда, нажмите Ctrl+V или выберите файл.")
                    : Loc.S("Перетащите файл сюда, нажмите Ctrl+V или выберите файл."), 12), 0, 0, 0, 6));
            var row = Hs(
                Btn(Loc.S("Выбрать файл…"), () =>
                {
                    var dlg = new OpenFileDialog
                    {
                        Filter = Loc.S("Изображения|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp"),
                        Title = Loc.S("Выберите изображение")
                    };
                    // Read failures are reported in a message box; the image stays as it was.
                    if (dlg.ShowDialog(_w) == true)
                        try { AddImage(File.ReadAllBytes(dlg.FileName), dlg.FileName); }
                        catch (IOException ex) { Err(Loc.S("Не удалось прочитать файл: ") + ex.Message, Loc.S("Изображение"), _w); }
                }, "secondary"),
                Btn(Loc.S("Вставить скриншот (Ctrl+V)"), Paste, "secondary"));
            // The remove button appears only when an image is set. It clears the model through set
            // and then resets the local id.
            if (id is not null)
                row.Children.Add(Btn(Loc.S("Убрать"), () => { set(null); id = null; Mark(); Refresh(); }, "ghost"));
            panel.Children.Add(row);

            var box = new Border
            {
                Child = panel,
                Padding = new Thickness(10),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                AllowDrop = true,
                Focusable = true,
                Background = Brushes.Transparent
            };
            box.SetResourceReference(Border.BorderBrushProperty, "Line");
            // Ctrl+V is handled only while the box has keyboard focus. The mouse-down handler
            // below gives it focus on click.
            box.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    Paste();
                    e.Handled = true;
                }
            };
            box.DragOver += (_, e) =>
            {
                // Files and bitmaps are accepted as copies; any other dragged data shows the "no
                // drop" cursor.
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Bitmap)
                    ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
                box.SetResourceReference(Border.BorderBrushProperty, "Accent");
            };
            box.DragLeave += (_, _) => box.SetResourceReference(Border.BorderBrushProperty, "Line");
            box.Drop += (_, e) =>
            {
                box.SetResourceReference(Border.BorderBrushProperty, "Line");
                // Only the first dropped file is used.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                    try { AddImage(File.ReadAllBytes(files[0]), files[0]); }
                    catch (IOException ex) { Err(Loc.S("Не удалось прочитать файл: ") + ex.Message, Loc.S("Изображение"), _w); }
                else if (e.Data.GetData(DataFormats.Bitmap) is BitmapSource bmp)
                    AddImage(ToPng(bmp), Loc.S("изображение.png"));
            };
            box.MouseLeftButtonDown += (_, _) => box.Focus();
            host.Content = box;
        }
        void Paste()
        {
            try
            {
                // An empty clipboard gets a hint on taking a screenshot instead of an error.
                if (!Clipboard.ContainsImage())
                    Msg(Loc.S("В буфере обмена нет изображения. Сделайте скриншот (Win+Shift+S) и нажмите Ctrl+V."),
                        Loc.S("Вставка"), _w);
                else if (Clipboard.GetImage() is { } src)
                    AddImage(ToPng(src), Loc.S("скриншот.png"));
            }
            catch (ExternalException ex) { Err(Loc.S("Не удалось прочитать буфер обмена: ") + ex.Message, Loc.S("Вставка"), _w); }
        }
        void AddImage(byte[] bytes, string name)
        {
            try
            {
                // The bytes are stored in the project file, and only the returned id is written to
                // the model. Rejected files raise InvalidFileException, whose reason, and location
                // when present, go to the message box.
                var m = PF.AddMedia(bytes, name);
                set(m.Id);
                id = m.Id;
                Mark();
                Refresh();
            }
            catch (InvalidFileException ex) { Err(ex.Reason + (ex.Where is null ? "" : "\n" + ex.Where), Loc.S("Изображение"), _w); }
        }
        Refresh();
        return Field(label, host);
    }

    // ================= Карточка вопроса =================

    private UIElement QuestionTab()
    {
        // With no selection the tab shows an invitation card instead of an editor.
        var q = Sel;
        if (q is null)
            return Card(V(H(Loc.S("Выберите вопрос слева"), 18), M(Muted(Loc.S("или создайте новый кнопкой «Добавить»."), 13), 0, 4, 0, 0)), 24, "Surface", 12, "Line");

        var body = V();
        // One-based position in the full list, matching the number shown in the left column.
        var index = P.Questions.IndexOf(q) + 1;
        // Changing the type reshapes the question, then rebuilds the list chip and the whole tab,
        // because the answer editor differs per type.
        var typeCombo = Combo(Enum.GetValues<QuestionType>().Select(QuestionTypeInfo.Title), (int)q.Type, i =>
        {
            q.Type = (QuestionType)i;
            EnsureShape(q);
            Mark();
            RenderList();
            ShowTab("question");
        }, 260);
        body.Children.Add(M(Card(V(
            Cols(Star(H(Loc.F("Вопрос {0}", index), 20), 1),
                Auto(Hs(M(T(Loc.S("Тип:"), 13, true, "Muted", false), 0, 6, 8, 0), typeCombo))),
            M(Field(Loc.S("Текст вопроса"), Input(q.Text, t => { q.Text = t; if (_titles.TryGetValue(q.Id, out var tt)) tt.Text = Snip(q); Mark(); },
                true, null, Loc.S("Условие вопроса"), 4), null), 0, 10, 0, 0))), 0, 0, 0, 12));
        body.Children.Add(CaseCard(q));

        // Изображение вопроса
        var imageRequired = q.Type is QuestionType.Area or QuestionType.Pins;
        body.Children.Add(M(Card(ImagePicker(
            q.Type == QuestionType.Area ? Loc.S("Изображение для выбора области (обязательно)")
            : q.Type == QuestionType.Pins ? Loc.S("Изображение для меток (обязательно)") : Loc.S("Изображение или скриншот к вопросу (необязательно)"),
            q.ImageId, v => { q.ImageId = v; ShowTab("question"); }, 140, imageRequired), 16), 0, 0, 0, 12));

        // Вкладки вариантов по типу вопроса
        body.Children.Add(M(Card(AnswerEditor(q)), 0, 0, 0, 12));

        // Тема / сложность / баллы / теги / позиция
        var topics = new ComboBox { IsEditable = true, Text = q.Topic, MinWidth = 200, FontSize = 14 };
        topics.Padding = new Thickness(8, 6, 8, 6);
        foreach (var t in P.Questions.Select(x => x.Topic).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct())
            topics.Items.Add(t);
        // TextChanged is caught as a routed event from the combo's inner text box, so both typing
        // and picking an item update the topic.
        topics.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => { q.Topic = topics.Text; Mark(); }));
        var diff = Combo([Loc.S("1 — очень легко"), Loc.S("2 — легко"), Loc.S("3 — средне"), Loc.S("4 — сложно"), Loc.S("5 — очень сложно")],
            Math.Clamp(q.Difficulty, 1, 5) - 1, i => { q.Difficulty = i + 1; Mark(); RenderList(); }, 180);
        var points = Input(q.Points.ToString("0.##", CultureInfo.CurrentCulture),
            t => { if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) { q.Points = v; Mark(); } else { q.Points = double.NaN; Mark(); } }, false, 80);
        // Tags are split on commas, trimmed, and blanks dropped: "a, , b" becomes [a, b].
        var tags = Input(string.Join(", ", q.Tags), t => { q.Tags = [.. t.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]; Mark(); }, false, 260);
        // Only a positive integer pins the question. "0", a negative number or non-numeric text
        // clears the pin, and the list redraws to update the pin chip.
        var pin = Input(q.PinPosition?.ToString() ?? "", t => { q.PinPosition = int.TryParse(t, out var v) && v > 0 ? v : null; Mark(); RenderList(); },
            false, 70, Loc.S("Номер позиции, на которой вопрос всегда стоит при перемешивании"));
        var meta = Wrap(M(Field(Loc.S("Тема"), topics), 0, 0, 14, 0), M(Field(Loc.S("Сложность"), diff), 0, 0, 14, 0),
            M(Field(Loc.S("Баллы"), points), 0, 0, 14, 0), M(Field(Loc.S("Теги"), tags), 0, 0, 14, 0),
            Field(Loc.S("Закрепить на позиции"), pin, Loc.S("пусто — не закреплён")));

        // Правило зачёта (для вопросов с частичным зачётом)
        var scoringBlock = V(meta);
        // The scoring rule is offered only for the types that can be partly right. The combo index
        // is cast straight to ScoringMode.
        if (q.Type is QuestionType.Multiple or QuestionType.Matching or QuestionType.Ordering or QuestionType.Pins)
            scoringBlock.Children.Add(Field(Loc.S("Правило зачёта"),
                Combo([Loc.S("Полный балл — только за полностью верный ответ"), Loc.S("Частичный балл — пропорционально верным частям")],
                    (int)q.Scoring, i => { q.Scoring = (ScoringMode)i; Mark(); }, 420)));
        if (q.Type is QuestionType.Single or QuestionType.Multiple)
            scoringBlock.Children.Add(Check(Loc.S("Не перемешивать варианты этого вопроса"),
                q.ShuffleChoices == false, v => { q.ShuffleChoices = v ? false : null; Mark(); }));

        body.Children.Add(M(Card(scoringBlock), 0, 0, 0, 12));

        // Пояснение
        body.Children.Add(M(Card(Field(Loc.S("Пояснение (показывается в тренировке и в разборе, если разрешено)"),
            Input(q.Explanation ?? "", t => { q.Explanation = string.IsNullOrWhiteSpace(t) ? null : t; Mark(); }, true))), 0, 0, 0, 12));

        // Локальные замечания
        var own = _issues.Where(i => i.QuestionId == q.Id).ToList();
        if (own.Count > 0)
        {
            var panel = V();
            foreach (var i in own)
                panel.Children.Add(M(Banner(i.Message, i.Severity == Severity.Error ? "Err" : "Warn"), 0, 0, 0, 4));
            body.Children.Add(panel);
        }
        return body;
    }

    private UIElement CaseCard(Question q)
    {
        var cases = P.Cases;
        var items = new List<string> { Loc.S("Не связан") };
        items.AddRange(cases.Select(c => string.IsNullOrWhiteSpace(c.Title) ? Loc.S("(без названия)") : c.Title));
        items.Add(Loc.S("＋ Новый кейс…"));
        // Index 0 means not linked, and a case at position k shows at k + 1. A case id pointing to
        // a missing case gives FindIndex −1, so the combo shows "not linked".
        var index = q.CaseId is null ? 0 : cases.FindIndex(c => c.Id == q.CaseId) + 1;
        var combo = Combo(items, Math.Max(0, index), i =>
        {
            // Picking the last item creates a new case titled with the next number, for example
            // "Case 3" when two exist, and links the question to it.
            if (i == 0)
                q.CaseId = null;
            else if (i == items.Count - 1)
            {
                var nc = new CaseBlock { Title = Loc.S("Кейс ") + (cases.Count + 1) };
                cases.Add(nc);
                q.CaseId = nc.Id;
            }
            else
                q.CaseId = cases[i - 1].Id;
            // A question that joins a case loses its pinned position.
            if (q.PinPosition is not null && q.CaseId is not null)
                q.PinPosition = null;
            // Normalize moves the question next to the other members of its new case before the
            // list and tab are redrawn.
            Normalize();
            Mark();
            RenderList();
            ShowTab("question");
        }, 280);
        var panel = V(Hs(M(T(Loc.S("Связанные вопросы (общий скриншот или условие):"), 13, true, "Muted", false), 0, 6, 10, 0), combo));
        var cb = q.CaseId is null ? null : cases.FirstOrDefault(c => c.Id == q.CaseId);
        if (cb is not null)
        {
            panel.Children.Add(M(Field(Loc.S("Название кейса"), Input(cb.Title, t => { cb.Title = t; Mark(); }, false, 400)), 0, 10, 0, 0));
            panel.Children.Add(Field(Loc.S("Общее условие"), Input(cb.Text, t => { cb.Text = t; Mark(); }, true)));
            // The picker's own add and remove paths call Mark, so this setter only stores the id.
            panel.Children.Add(ImagePicker(Loc.S("Общее изображение кейса"), cb.ImageId, id => cb.ImageId = id, 140));
            // Counts every question linked to this case, including the current one.
            panel.Children.Add(Muted(Loc.F("Вопросов в блоке: {0}. Блок перемещается целиком, попадает в набор целиком и показывается с общим условием.",
                P.Questions.Count(x => x.CaseId == cb.Id)), 12));
        }
        return Card(panel, 14);
    }

    // ================= Редактор вариантов для каждого типа вопроса =================

    private UIElement AnswerEditor(Question q)
    {
        switch (q.Type)
        {
            case QuestionType.Single or QuestionType.Multiple:
                return ChoicesEditor(q);

            case QuestionType.ShortText:
            {
                // One accepted answer per line; lines are trimmed and blank lines dropped.
                var box = Input(string.Join("\n", q.AcceptedAnswers),
                    t => { q.AcceptedAnswers = [.. t.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]; Mark(); RenderListLight(); },
                    true, null, Loc.S("Один допустимый ответ в строке"));
                // The tolerance takes a comma or a dot. A negative or unparsable value stores
                // null.
                var tol = Input(q.NumericTolerance?.ToString(CultureInfo.CurrentCulture) ?? "",
                    t => { q.NumericTolerance = double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : null; Mark(); }, false, 100);
                return V(
                    T(Loc.S("Допустимые ответы"), 15, true, "Ink", true),
                    M(Muted(Loc.S("Один вариант в строке. Сравнение без учёта регистра, лишних пробелов и «ё/е»."), 13), 0, 2, 0, 8),
                    box,
                    Hs(M(Check(Loc.S("Учитывать регистр"), q.CaseSensitive, v => { q.CaseSensitive = v; Mark(); }), 0, 10, 20, 0),
                       M(T(Loc.S("Допуск для чисел ±"), 13, wrap: false, color: "Muted"), 0, 10, 6, 0),
                       M(tol, 0, 6, 0, 0)));
            }
            case QuestionType.Open:
                return V(
                    T(Loc.S("Открытый ответ"), 15, true, "Ink", true),
                    M(Muted(Loc.S("Участник пишет текст; оценивает преподаватель в очереди проверки («Ожидает проверки»)."), 13), 0, 2, 0, 8),
                    Field(Loc.S("Критерии для проверяющего (участнику не показываются)"),
                          Input(q.Rubric ?? "", t => { q.Rubric = t; Mark(); }, true)));
            case QuestionType.Screenshot:
                return V(
                    T(Loc.S("Ответ со скриншотом"), 15, true, "Ink", true),
                    M(Muted(Loc.S("Участник пишет ответ и по желанию прикладывает скриншот (файл или Ctrl+V). Оценивает преподаватель; изображение показывается рядом с условием."), 13), 0, 2, 0, 8),
                    Field(Loc.S("Критерии для проверяющего"),
                          Input(q.Rubric ?? "", t => { q.Rubric = t; Mark(); }, true)),
                    Hs(M(T(Loc.S("Максимум вложений:"), 13, wrap: false, color: "Muted"), 0, 6, 8, 0),
                       Input(q.MaxAttachments.ToString(), t => { if (int.TryParse(t, out var n)) { q.MaxAttachments = n; Mark(); } }, false, 60)));
            case QuestionType.Matching:
                return MatchingEditor(q);
            case QuestionType.Ordering:
                return OrderingEditor(q);
            case QuestionType.Area:
                return AreaEditor(q);
            case QuestionType.Pins:
                return AreaEditor(q, pins: true);
            default:
                // Any other type gets an empty editor.
                return new Border();
        }
    }

    private void RenderListLight() { }

    private UIElement ChoicesEditor(Question q)
    {
        var multi = q.Type == QuestionType.Multiple;
        var rows = V();
        void Build()
        {
            rows.Children.Clear();
            // The radio group name is unique per question, so its radio buttons do not interact
            // with other radio groups in the window.
            var group = "c" + q.Id;
            for (var i = 0; i < q.Choices.Count; i++)
            {
                var idx = i;
                var ch = q.Choices[idx];
                ToggleButton mark = multi ? new CheckBox() : new RadioButton { GroupName = group };
                mark.IsChecked = ch.Correct;
                mark.ToolTip = Loc.S("Правильный ответ");
                mark.VerticalAlignment = VerticalAlignment.Center;
                mark.Margin = new Thickness(0, 0, 8, 0);
                // For a single-answer question, checking one option clears all the others in the
                // model, not just in the UI.
                mark.Checked += (_, _) =>
                {
                    if (!multi)
                        foreach (var c in q.Choices) c.Correct = c == ch;
                    else ch.Correct = true;
                    Mark();
                };
                // Unchecking is acted on only for multiple choice. A radio button unchecks only
                // when another one is checked, and that Checked handler already updated the model.
                mark.Unchecked += (_, _) => { if (multi) { ch.Correct = false; Mark(); } };

                var txt = Input(ch.Text, t => { ch.Text = t; Mark(); }, false, null, Loc.S("Текст варианта"));
                txt.MinWidth = 280;
                var pin = new CheckBox { Content = "📌", IsChecked = ch.Pinned, ToolTip = Loc.S("Закрепить вариант на месте при перемешивании (например, «Все перечисленное»)"), Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
                pin.Checked += (_, _) => { ch.Pinned = true; Mark(); };
                pin.Unchecked += (_, _) => { ch.Pinned = false; Mark(); };
                // The button label gains a check mark when the choice has an image. The rows are
                // rebuilt after the dialog, whatever it returned.
                var imgBtn = Btn(ch.ImageId is null ? "🖼" : "🖼✓", () =>
                {
                    ImageDialog(ch.ImageId, id => ch.ImageId = id);
                    Build();
                }, "ghost", Loc.S("Картинка к варианту"));
                // Swaps the choice with its neighbour and rebuilds, so the captured indices of
                // every row are renewed.
                var up = Btn("▲", () => { if (idx > 0) { (q.Choices[idx], q.Choices[idx - 1]) = (q.Choices[idx - 1], q.Choices[idx]); Mark(); Build(); } }, "ghost");
                var down = Btn("▼", () => { if (idx < q.Choices.Count - 1) { (q.Choices[idx], q.Choices[idx + 1]) = (q.Choices[idx + 1], q.Choices[idx]); Mark(); Build(); } }, "ghost");
                var del = Btn("✕", () =>
                {
                    // Deleting is refused at two choices, the same minimum EnsureShape guarantees.
                    if (q.Choices.Count <= 2)
                    {
                        Toast.Error(Loc.S("Нужно минимум два варианта."));
                        return;
                    }
                    q.Choices.RemoveAt(idx); Mark(); Build();
                }, "ghost", Loc.S("Удалить вариант"));

                rows.Children.Add(M(Cols(Auto(mark), Star(txt, 1), Auto(Hs(pin, imgBtn, up, down, del))), 0, 0, 0, 6));
            }
        }
        Build();
        var addRow = Btn(Loc.S("＋ Добавить вариант"), () => { q.Choices.Add(new Choice()); Mark(); Build(); }, "secondary");
        return V(
            T(multi ? Loc.S("Варианты ответа (отметьте все правильные)") : Loc.S("Варианты ответа (отметьте один правильный)"), 15, true, "Ink", true),
            M(Muted(Loc.S("📌 закрепляет вариант на месте, когда включено перемешивание вариантов."), 13), 0, 2, 0, 8),
            rows, addRow);
    }

    /// <summary>
    /// Картинка варианта: выбранный файл, иначе изображение из буфера обмена,
    /// иначе предложение убрать уже заданную картинку.
    /// Возвращает <c>true</c>, если картинка варианта изменилась.
    /// </summary>
    private bool ImageDialog(string? id, Action<string?> set)
    {
        var dlg = new OpenFileDialog
        {
            Filter = Loc.S("Изображения|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp"),
            Title = Loc.S("Картинка к варианту (Отмена — убрать)")
        };
        if (dlg.ShowDialog(_w) == true)
        {
            try
            {
                set(PF.AddMedia(File.ReadAllBytes(dlg.FileName), dlg.FileName).Id);
                Mark();
                return true;
            }
            catch (Exception ex) when (ex is InvalidFileException or IOException)
            {
                Err(ex.Message, Loc.S("Изображение"), _w);
            }
        }
        else if (Clipboard.ContainsImage())
        {
            // A clipboard image is converted to PNG and stored under a fixed file name.
            try { set(PF.AddMedia(ToPng(Clipboard.GetImage()), Loc.S("вариант.png")).Id); Mark(); return true; }
            catch (InvalidFileException ex) { Err(ex.Reason, Loc.S("Изображение"), _w); }
        }
        else if (id is not null && Ask(Loc.S("Убрать картинку варианта?"), Loc.S("Картинка"), _w))
        {
            set(null);
            Mark();
            return true;
        }
        return false;
    }

    private UIElement MatchingEditor(Question q)
    {
        var rows = V();
        void Build()
        {
            rows.Children.Clear();
            for (var i = 0; i < q.Pairs.Count; i++)
            {
                var idx = i;
                var p = q.Pairs[i];
                var left = Input(p.Left, t => { p.Left = t; Mark(); }, false, null, Loc.S("Слева"));
                var right = Input(p.Right, t => { p.Right = t; Mark(); }, false, null, Loc.S("Справа (правильная пара)"));
                // Deleting stops at two pairs, matching EnsureShape's minimum for matching
                // questions.
                var del = Btn("✕", () => { if (q.Pairs.Count <= 2) { Toast.Error(Loc.S("Нужно минимум две пары.")); return; } q.Pairs.RemoveAt(idx); Mark(); Build(); }, "ghost");
                rows.Children.Add(M(Cols(Star(left, 1), Px(T("→", 16, true, "Muted", false).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center), 36),
                    Star(right, 1), Auto(del)), 0, 0, 0, 6));
            }
        }
        Build();
        return V(
            T(Loc.S("Пары для сопоставления"), 15, true, "Ink", true),
            M(Muted(Loc.S("Правая колонка у участника всегда перемешана."), 13), 0, 2, 0, 8),
            rows,
            Btn(Loc.S("＋ Добавить пару"), () => { q.Pairs.Add(new MatchPair()); Mark(); Build(); }, "secondary"));
    }

    private UIElement OrderingEditor(Question q)
    {
        var rows = V();
        void Build()
        {
            rows.Children.Clear();
            for (var i = 0; i < q.Choices.Count; i++)
            {
                var c = q.Choices[i];
                var idx = i;
                // The row order is the correct answer order, so the arrows below edit the key
                // itself.
                var txt = Input(c.Text, t => { c.Text = t; Mark(); }, false, null, Loc.S("Элемент"));
                var up = Btn("▲", () => { if (idx > 0) { (q.Choices[idx], q.Choices[idx - 1]) = (q.Choices[idx - 1], q.Choices[idx]); Mark(); Build(); } }, "ghost");
                var down = Btn("▼", () => { if (idx < q.Choices.Count - 1) { (q.Choices[idx], q.Choices[idx + 1]) = (q.Choices[idx + 1], q.Choices[idx]); Mark(); Build(); } }, "ghost");
                // At least two elements must remain after a delete, although EnsureShape creates
                // three for a new ordering question.
                var del = Btn("✕", () => { if (q.Choices.Count <= 2) { Toast.Error(Loc.S("Нужно минимум два элемента.")); return; } q.Choices.RemoveAt(idx); Mark(); Build(); }, "ghost");
                rows.Children.Add(M(Cols(Px(M(T(i + 1 + ".", 14, true, "Muted", false), 0, 6, 0, 0), 30), Star(txt, 1), Auto(Hs(up, down, del))), 0, 0, 0, 6));
            }
        }
        Build();
        return V(
            T(Loc.S("Элементы в ПРАВИЛЬНОМ порядке"), 15, true, "Ink", true),
            M(Muted(Loc.S("Участнику элементы показываются перемешанными."), 13), 0, 2, 0, 8),
            rows,
            Btn(Loc.S("＋ Добавить элемент"), () => { q.Choices.Add(new Choice()); Mark(); Build(); }, "secondary"));
    }

    private UIElement AreaEditor(Question q, bool pins = false)
    {
        // The image bytes come from the project file by the question's image id; without them no
        // image source is built.
        var bytes = q.ImageId is not null && PF.MediaData.TryGetValue(q.ImageId, out var b) ? b : null;
        var img = Img(bytes);
        var panel = pins
            ? V(T(Loc.S("Зоны для меток 1, 2, 3…"), 15, true, "Ink", true),
                M(Muted(Loc.S("Обведите мышью зону для каждой метки по порядку: первая зона — метка 1, вторая — метка 2 и т. д. Подпишите зоны — ученик увидит подписи с номерами и поставит каждую метку на изображение. Метка засчитывается, если стоит внутри своей зоны."), 13), 0, 2, 0, 8))
            : V(T(Loc.S("Правильная область на изображении"), 15, true, "Ink", true),
                M(Muted(Loc.S("Выделите мышью прямоугольник или овал (кнопка ниже). Можно несколько областей — засчитается попадание в любую."), 13), 0, 2, 0, 8));
        // Regions are placed relative to the image, so without one only a warning is shown and the
        // editor stops here.
        if (img is null)
        {
            panel.Children.Add(Banner(Loc.S("Сначала добавьте изображение выше."), "Warn"));
            return panel;
        }
        // Выделение: тянем мышью на изображении, своя область рисуется поверх (Canvas).
        Canvas canvas = null!;
        Image image = null!;
        Grid grid = null!;
        StackPanel list = null!;
        bool ellipse = false;
        Point start = default;
        Rectangle? drag = null;
        Ellipse? dragE = null;
        void Redraw()
        {
            canvas.Children.Clear();
            // Before layout ActualWidth is 0, so nothing is drawn until a size is known.
            var w = image.ActualWidth;
            var h = image.ActualHeight;
            if (w <= 0)
                return;
            for (var i = 0; i < q.Regions.Count; i++)
            {
                var r = q.Regions[i];
                Shape box = r.Shape == "ellipse" ? new Ellipse() : new Rectangle();
                // Regions are stored as fractions of the displayed image. Example: on a 400×200
                // image, X 0.25, Y 0.25, W 0.5, H 0.5 draw a 200×100 box at (100, 50).
                box.Width = r.W * w;
                box.Height = r.H * h;
                box.Stroke = R("Ok");
                box.StrokeThickness = 2.5;
                box.Fill = new SolidColorBrush(Color.FromArgb(50, 31, 157, 87));
                Canvas.SetLeft(box, r.X * w);
                Canvas.SetTop(box, r.Y * h);
                canvas.Children.Add(box);
                if (pins)
                {
                    // In pin mode the region's list position is its label number, so region 1 gets
                    // badge 1.
                    var pinBadge = PinBadge.Make(i + 1, "Ok", false);
                    Canvas.SetLeft(pinBadge, r.X * w - 4);
                    Canvas.SetTop(pinBadge, r.Y * h - 4);
                    canvas.Children.Add(pinBadge);
                }
            }
            // Список областей с удалением и подписями.
            list.Children.Clear();
            for (var i = 0; i < q.Regions.Count; i++)
            {
                var r = q.Regions[i];
                var idx = i;
                // Deleting renumbers every later pin zone, because numbers come from list order.
                var del = Btn(Loc.S("Удалить"), () => { q.Regions.RemoveAt(idx); Mark(); Redraw(); }, "ghost");
                if (!pins)
                    list.Children.Add(Hs(M(T($"{(r.Shape == "ellipse" ? Loc.S("Овал") : Loc.S("Прямоугольник"))} {i + 1}: x {r.X * 100:0}%, y {r.Y * 100:0}%, {r.W * 100:0}×{r.H * 100:0}%",
                        13, wrap: false, color: "Ink"), 0, 6, 10, 0), del));
                else
                {
                    // A blank label is stored as null.
                    var label = Input(r.Label ?? "", t => { r.Label = string.IsNullOrWhiteSpace(t) ? null : t; Mark(); }, false, null,
                        Loc.S("Подпись: что здесь находится (например, «Процессор»)"));
                    AutomationProperties.SetName(label, Loc.F("Подпись метки {0}", i + 1));
                    // Swapping with a neighbour swaps their pin numbers.
                    var up = Btn("▲", () => { if (idx > 0) { (q.Regions[idx], q.Regions[idx - 1]) = (q.Regions[idx - 1], q.Regions[idx]); Mark(); Redraw(); } }, "ghost", Loc.S("Поменять номер с предыдущей"));
                    var down = Btn("▼", () => { if (idx < q.Regions.Count - 1) { (q.Regions[idx], q.Regions[idx + 1]) = (q.Regions[idx + 1], q.Regions[idx]); Mark(); Redraw(); } }, "ghost", Loc.S("Поменять номер со следующей"));
                    list.Children.Add(M(Cols(Px(M(PinBadge.Make(i + 1, "Ok", false), 0, 4, 0, 0), 40), Star(label, 1),
                        Auto(M(Hs(up, down, del), 8, 0, 0, 0))), 0, 0, 0, 6));
                }
            }
            if (pins && q.Regions.Count == 0)
                list.Children.Add(M(Muted(Loc.S("Зон пока нет. Обведите мышью на изображении место, куда должна встать метка 1."), 13), 0, 4, 0, 0));
        }
        image = new Image { Source = img, Stretch = Stretch.Uniform, MaxHeight = 420, MaxWidth = 840 };
        // The overlay canvas ignores hit testing, so mouse events reach the grid. The grid's
        // transparent background keeps it clickable.
        canvas = new Canvas { IsHitTestVisible = false };
        grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left, Background = Brushes.Transparent, Cursor = Cursors.Cross };
        grid.Children.Add(image);
        grid.Children.Add(canvas);

        list = V();
        // The start point is taken relative to the image. The mouse is captured so move and
        // release arrive even outside the grid.
        grid.MouseLeftButtonDown += (_, e) =>
        {
            if (image.ActualWidth <= 0)
                return;
            start = e.GetPosition(image);
            grid.CaptureMouse();
            // A dashed preview shape of the chosen form follows the drag.
            if (ellipse)
            {
                dragE = new Ellipse { Stroke = R("Accent"), StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 4, 3 } };
                canvas.Children.Add(dragE);
            }
            else
            {
                drag = new Rectangle { Stroke = R("Accent"), StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 4, 3 } };
                canvas.Children.Add(drag);
            }
        };
        grid.MouseMove += (_, e) =>
        {
            if (!grid.IsMouseCaptured)
                return;
            var p = e.GetPosition(image);
            // Whichever preview shape exists is resized. Min and Abs let the drag go in any
            // direction.
            var shape = (Shape?)drag ?? dragE;
            if (shape is null)
                return;
            var x = Math.Min(start.X, p.X);
            var y = Math.Min(start.Y, p.Y);
            shape.Width = Math.Abs(p.X - start.X);
            shape.Height = Math.Abs(p.Y - start.Y);
            Canvas.SetLeft(shape, x);
            Canvas.SetTop(shape, y);
        };
        grid.MouseLeftButtonUp += (_, e) =>
        {
            if (!grid.IsMouseCaptured)
                return;
            grid.ReleaseMouseCapture();
            var p = e.GetPosition(image);
            var w = image.ActualWidth;
            var h = image.ActualHeight;
            // The drag is converted to fractions and clamped to the image. Example: on a 400×200
            // image, dragging from (300, 150) to (100, 50) gives X 0.25, Y 0.25, W 0.5, H 0.5.
            var x = Math.Clamp(Math.Min(start.X, p.X) / w, 0, 1);
            var y = Math.Clamp(Math.Min(start.Y, p.Y) / h, 0, 1);
            var x2 = Math.Clamp(Math.Max(start.X, p.X) / w, 0, 1);
            var y2 = Math.Clamp(Math.Max(start.Y, p.Y) / h, 0, 1);
            drag = null;
            dragE = null;
            // Drags smaller than 1% of the width or height are treated as clicks and add no
            // region.
            if (x2 - x > 0.01 && y2 - y > 0.01)
            {
                q.Regions.Add(new AreaRegion { X = x, Y = y, W = x2 - x, H = y2 - y, Shape = ellipse ? "ellipse" : "rect" });
                Mark();
            }
            // Redraw clears the canvas, which also removes the dashed preview shape.
            Redraw();
        };
        // Redrawing on load and on resize keeps the regions aligned when the image is scaled.
        image.SizeChanged += (_, _) => Redraw();
        grid.Loaded += (_, _) => Redraw();
        var shapeBtn = Btn(Loc.S("Форма: прямоугольник"), null, "secondary");
        // Toggles the shape used by the next drag; regions already drawn keep their shape.
        shapeBtn.Click += (_, _) => { ellipse = !ellipse; shapeBtn.Content = ellipse ? Loc.S("Форма: овал") : Loc.S("Форма: прямоугольник"); };
        panel.Children.Add(new Border { Child = grid, BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left }
            .Also(x => x.SetResourceReference(Border.BorderBrushProperty, "Line")));
        panel.Children.Add(M(Hs(shapeBtn,
            Btn(pins ? Loc.S("Удалить все зоны") : Loc.S("Очистить области"),
                () => { if (!pins || q.Regions.Count == 0 || Ask(Loc.S("Удалить все зоны вместе с подписями?"), Loc.S("Метки"), _w)) { q.Regions.Clear(); Mark(); Redraw(); } }, "ghost")
        ), 0, 8, 0, 4));
        panel.Children.Add(list);
        return panel;
    }

    // ================= О тесте =================

    private UIElement SettingsTab()
    {
        var p = P;
        var panel = V(M(H(p.Kind == ProjectKind.Module ? Loc.S("Об учебном модуле") : Loc.S("О тесте"), 20), 0, 0, 0, 10));
        var card = V(
            Field(Loc.S("Название"), Input(p.Title, t => { p.Title = t; Mark(); }, hint: Loc.S("Название проекта")), null),
            Field(Loc.S("Описание (видят участники на стартовом экране)"), Input(p.Description, t => { p.Description = t; Mark(); }, true), null),
            Field(Loc.S("Инструкция для участника"), Input(p.Instructions, t => { p.Instructions = t; Mark(); }, true, null, null, 4), null),
            Wrap(M(Field(Loc.S("Автор"), Input(p.Author, t => { p.Author = t; Mark(); }, false, 240), null), 0, 0, 14, 0),
                 M(Field(Loc.S("Теги (через запятую)"), Input(string.Join(", ", p.Tags),
                    t => { p.Tags = [.. t.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]; Mark(); }, false, 300), null), 0, 0, 14, 0),
                 M(Field(Loc.S("Сложность"), Combo(["1", "2", "3", "4", "5"], Math.Clamp(p.Difficulty, 1, 5) - 1, i => { p.Difficulty = i + 1; Mark(); }, 80)), 0, 0, 14, 0),
                 M(Field(Loc.S("Порог зачёта, %"), Input(p.PassPercent.ToString("0.#", CultureInfo.CurrentCulture),
                    t => { if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) { p.PassPercent = v; Mark(); } }, false, 90)), 0, 0, 14, 0),
                 Field(Loc.S("Язык интерфейса для участника"), Combo([Loc.S("Как в системе участника"), "Русский", "Українська", "English"],
                    Math.Max(0, Array.IndexOf(new[] { "auto", "ru", "uk", "en" }, p.Language)), i => { p.Language = new[] { "auto", "ru", "uk", "en" }[i]; Mark(); }, 220),
                    Loc.S("Язык кнопок и сообщений проигрывателя (EXE и сервер). Содержание теста пишется на любом языке."))),
            ImagePicker(Loc.S("Обложка"), p.CoverImageId, id => p.CoverImageId = id, 140));
        panel.Children.Add(Card(card));
        panel.Children.Add(M(Muted(Loc.F("Идентификатор проекта: {0}… · ревизия {1} · создан {2:dd.MM.yyyy} · изменён {3:dd.MM.yyyy HH:mm}",
            p.Id[..8], p.Revision, p.CreatedAt.ToLocalTime(), p.UpdatedAt.ToLocalTime()), 12), 4, 10, 0, 0));
        return panel;
    }

    // ================= Выбор вопросов и перемешивание =================

    private UIElement RulesTab()
    {
        var p = P;
        var r = p.Rules;
        var msg = V();
        void ShowFeasibility()
        {
            msg.Children.Clear();
            // An empty message list means the rules can be met, and the success banner is shown.
            var f = VariantBuilder.CheckFeasibility(p);
            if (f.Count == 0)
            {
                // The promised count is TakeN when set, otherwise the sum of the quotas. Without
                // either, every question is used.
                msg.Children.Add(Banner(r.TakeN is not null || r.Quotas.Any(q => q.Count > 0)
                    ? Loc.F("Правила выполнимы: в каждой попытке будет {0} вопросов без повторов.", r.TakeN ?? r.Quotas.Sum(q => q.Count))
                    : Loc.S("Все вопросы входят в каждый вариант."), "Ok"));
            }
            else
                foreach (var m in f)
                    msg.Children.Add(M(Banner(m, "Err"), 0, 0, 0, 4));
        }

        // The pool is counted once when the tab is built and is also used for the default N below.
        var pool = p.GradedPool().ToList();
        var panel = V(
            H(Loc.S("Выбор вопросов и перемешивание"), 20),
            M(Muted(Loc.F("Три независимых переключателя. Оценивание идёт по устойчивым идентификаторам, поэтому балл правильного ответа не зависит от порядка. В банке вопросов: {0}.", pool.Count), 13), 0, 4, 0, 12));
        panel.Children.Add(M(Card(V(
            Check(Loc.S("Перемешивать вопросы"), r.ShuffleQuestions, v => { r.ShuffleQuestions = v; Mark(); ShowFeasibility(); }),
            Check(Loc.S("Перемешивать варианты ответов (закреплённые 📌 остаются на месте)"), r.ShuffleChoices, v => { r.ShuffleChoices = v; Mark(); }),
            Hs(M(Check(Loc.S("Взять N вопросов из банка без повторов:"), r.TakeN != null, v =>
            {
                // Enabling N defaults it to half the pool, at least 1. Example: a pool of 7 gives
                // 3, and an empty pool gives 1.
                r.TakeN = v ? Math.Min(Math.Max(1, pool.Count / 2), Math.Max(1, pool.Count)) : null;
                // The tab is rebuilt so the number box appears or disappears with the check box.
                Mark(); ShowTab("rules");
            }), 0, 4, 10, 0),
               r.TakeN is null ? new Border() : (UIElement)Input(r.TakeN.ToString()!, t => { if (int.TryParse(t, out var n) && n > 0) { r.TakeN = n; Mark(); ShowFeasibility(); } }, false, 70)))), 0, 0, 0, 12));

        panel.Children.Add(M(Card(V(
            T(Loc.S("Квоты по темам и сложности"), 15, true, "Ink", true),
            M(Muted(Loc.S("Точное число вопросов в каждой группе. Остальные места (N минус сумма квот) заполняются вопросами вне групп. Блоки кейсов берутся целиком."), 13), 0, 2, 0, 8),
            QuotasEditor(r, ShowFeasibility), msg)), 0, 0, 0, 12));
        // Runs once at build time so the banner is shown before any edit.
        ShowFeasibility();
        panel.Children.Add(Card(V(
            T(Loc.S("Правила попытки в сетевых сессиях и автономных EXE"), 14, true, "Ink", true),
            M(Muted(Loc.S("Набор и порядок вопросов фиксируются при старте попытки и восстанавливаются после обрыва. В турнире по умолчанию один набор для всех участников с независимым порядком. Число попыток, время, зачёт первой/последней/лучшей и момент открытия результатов задаются при создании сессии."), 13), 0, 4, 0, 0)), 16, "AccentSoft", 12, null));
        return panel;
    }

    private UIElement QuotasEditor(SelectionRules r, Action check)
    {
        var rows = V();
        // Topics are collected once per build; a topic added later appears after the tab is
        // rebuilt.
        var topics = P.Questions.Select(q => q.Topic).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().OrderBy(t => t).ToList();
        void Build()
        {
            rows.Children.Clear();
            for (var i = 0; i < r.Quotas.Count; i++)
            {
                var idx = i;
                var q = r.Quotas[i];
                // A quota whose topic no longer exists gives IndexOf −1 and shows as any topic,
                // while its stored topic is left unchanged until the user picks another.
                var topic = Combo(new[] { Loc.S("Любая тема") }.Concat(topics), q.Topic == null ? 0 : Math.Max(0, topics.IndexOf(q.Topic) + 1),
                    k => { q.Topic = k == 0 ? null : topics[k - 1]; Mark(); check(); }, 200);
                // The index equals the difficulty level, and 0 stores null for any difficulty.
                var diff = Combo([Loc.S("Любая сложность"), "1", "2", "3", "4", "5"], q.Difficulty ?? 0,
                    k => { q.Difficulty = k == 0 ? null : k; Mark(); check(); }, 140);
                // Zero is allowed, so a quota can be kept without drawing any questions.
                var cnt = Input(q.Count.ToString(), t => { if (int.TryParse(t, out var v) && v >= 0) { q.Count = v; Mark(); check(); } }, false, 60);
                var del = Btn("✕", () => { r.Quotas.RemoveAt(idx); Mark(); Build(); check(); }, "ghost");
                // Shows how many graded questions match this quota, so the author can compare it
                // with the requested count.
                var inPool = P.GradedPool().Count(x => q.Matches(x));
                rows.Children.Add(M(Hs(M(topic, 0, 0, 8, 0), M(diff, 0, 0, 8, 0), M(T(Loc.S("число:"), 13, false, "Muted", false), 0, 6, 6, 0), cnt,
                    M(Muted(Loc.F("  в банке: {0}", inPool), 12), 0, 6, 0, 0), del), 0, 0, 0, 6));
            }
        }
        Build();
        // A new quota starts at a count of 1 with any topic and any difficulty.
        return V(rows, Btn(Loc.S("＋ Добавить квоту"), () => { r.Quotas.Add(new Quota { Count = 1 }); Mark(); Build(); check(); }, "secondary"));
    }

    // ================= Оформление =================

    private UIElement ThemeTab()
    {
        var th = P.Theme;
        var panel = V(H(Loc.S("Оформление"), 20), M(Muted(Loc.S("Цвет акцента, светлая или тёмная тема и масштаб текста для участников. Участник может дополнительно увеличивать текст клавишами Ctrl и +/−."), 13), 0, 4, 0, 12));
        var colors = Wrap();
        foreach (var c in new[] { "#2F6FED", "#1F9D57", "#D1561F", "#8A3FD1", "#C2185B", "#00897B", "#455A64", "#E0A030" })
        {
            // The current accent gets a thicker border. Clicking a swatch stores it and rebuilds
            // the tab to move that border.
            var b = new Button { Width = 40, Height = 40, Margin = new Thickness(0, 0, 8, 8), Background = B(c), BorderThickness = new Thickness(th.Accent == c ? 3 : 1), ToolTip = c };
            b.Click += (_, _) => { th.Accent = c; Mark(); ShowTab("theme"); };
            colors.Children.Add(b);
        }
        // Only a full #RRGGBB value is stored; partial typing leaves the accent unchanged.
        var custom = Input(th.Accent, v => { if (System.Text.RegularExpressions.Regex.IsMatch(v, "^#[0-9A-Fa-f]{6}$")) { th.Accent = v; Mark(); } }, false, 110);
        var style = Combo([Loc.S("Светлая"), Loc.S("Тёмная")], th.Style == "dark" ? 1 : 0, i => { th.Style = i == 1 ? "dark" : "light"; Mark(); }, 160);
        // The scale is found by comparing within 0.01. A value that matches no preset shows as
        // 100%, the third entry.
        var scale = Combo(["80%", "90%", "100%", "110%", "125%", "150%", "180%"], new[] { 0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.8 }.ToList()
            .FindIndex(x => Math.Abs(x - th.FontScale) < 0.01).Let(i => i < 0 ? 2 : i),
            i => { th.FontScale = new[] { 0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.8 }[i]; Mark(); }, 120);
        panel.Children.Add(Card(V(Field(Loc.S("Акцентный цвет"), colors), Field(Loc.S("Свой цвет (#RRGGBB)"), custom),
            Wrap(M(Field(Loc.S("Тема"), style), 0, 0, 14, 0), Field(Loc.S("Масштаб текста"), scale)),
            Muted(Loc.S("Чтобы увидеть результат, нажмите «Предпросмотр «как участник»»."), 12))));
        return panel;
    }

    // ================= Разделы модуля =================

    private UIElement SectionsTab()
    {
        var p = P;
        // Sections apply only to modules. Other projects get a card offering conversion.
        if (p.Kind != ProjectKind.Module)
            return Card(V(H(Loc.S("Разделы есть только в учебном модуле"), 18),
                M(Muted(Loc.S("Создайте проект типа «Учебный модуль» на вкладке «Старт». Банк вопросов у модуля общий с тестом: вопросы раздела выбираются из банка и переиспользуются."), 13), 0, 6, 0, 10),
                Btn(Loc.S("Превратить этот тест в модуль"), () =>
                {
                    if (Ask(Loc.S("Превратить проект в учебный модуль? Существующие вопросы останутся банком; добавится итоговая проверка."),
                        Loc.S("Модуль"), _w))
                    {
                        p.Kind = ProjectKind.Module;
                        p.Sections.Add(new Section { Title = Loc.S("Введение"), Kind = SectionKind.Explanation, Body = Loc.S("# Введение\nКороткое пояснение к теме.") });
                        // The final check starts with the first ten questions of the bank, or
                        // fewer if the bank is smaller.
                        p.Sections.Add(new Section { Title = Loc.S("Итоговая проверка"), Kind = SectionKind.Final, QuestionIds = p.Questions.Take(10).Select(q => q.Id).ToList() });
                        Mark();
                        ShowTab("sections");
                    }
                }, "secondary")), 24, "Surface", 12);
        // Keeps the index inside the section list; with no sections it stays 0.
        _secIdx = Math.Clamp(_secIdx, 0, Math.Max(0, p.Sections.Count - 1));
        var left = V();
        var edit = new ContentControl();
        void Redraw()
        {
            left.Children.Clear();
            for (var i = 0; i < p.Sections.Count; i++)
            {
                var idx = i;
                var s = p.Sections[i];
                // The caption array is indexed by the section kind, so it holds one entry per kind
                // in enum order.
                var b = Btn($"{i + 1}. {s.Title}  ·  {(new[] { Loc.S("пояснение"), Loc.S("пример"), Loc.S("упражнения"), Loc.S("мини-тест"), Loc.S("итог") })[(int)s.Kind]}", () => { _secIdx = idx; Redraw(); ShowSection(); }, idx == _secIdx ? "primary" : "secondary");
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                b.Margin = new Thickness(0, 0, 0, 4);
                left.Children.Add(b);
            }
            left.Children.Add(M(Wrap(
                Btn(Loc.S("＋ Раздел"), () => { p.Sections.Add(new Section { Title = Loc.S("Новый раздел") }); _secIdx = p.Sections.Count - 1; Mark(); Redraw(); ShowSection(); }, "secondary"),
                Btn("▲", () => { if (_secIdx > 0) { (p.Sections[_secIdx], p.Sections[_secIdx - 1]) = (p.Sections[_secIdx - 1], p.Sections[_secIdx]); _secIdx--; Mark(); Redraw(); } }, "secondary"),
                Btn("▼", () => { if (_secIdx < p.Sections.Count - 1) { (p.Sections[_secIdx], p.Sections[_secIdx + 1]) = (p.Sections[_secIdx + 1], p.Sections[_secIdx]); _secIdx++; Mark(); Redraw(); } }, "secondary"),
                Btn(Loc.S("Удалить"), () => { if (p.Sections.Count > 0 && Ask(Loc.S("Удалить раздел?"), Loc.S("Раздел"), _w)) { p.Sections.RemoveAt(_secIdx); _secIdx = 0; Mark(); Redraw(); ShowSection(); } }, "danger")
            ), 0, 8, 0, 0));
        }

        // Fills the right side with the editor for the selected section, or a hint when there are
        // none.
        void ShowSection()
        {
            if (p.Sections.Count == 0)
            {
                edit.Content = Muted(Loc.S("Разделов нет — добавьте первый."), 13);
                return;
            }
            var s = p.Sections[_secIdx];
            var panel = V(
                Field(Loc.S("Название раздела"), Input(s.Title, t => { s.Title = t; Mark(); }, false, 420)),
                Field(Loc.S("Тип раздела"), Combo([Loc.S("Пояснение"), Loc.S("Пример"), Loc.S("Упражнения (с проверкой сразу)"), Loc.S("Мини-тест"), Loc.S("Итоговая проверка (определяет зачёт)")],
                    (int)s.Kind, i => { s.Kind = (SectionKind)i; Mark(); Redraw(); ShowSection(); }, 360)));
            if (s.Kind is SectionKind.Explanation or SectionKind.Example)
            {
                panel.Children.Add(Field(Loc.S("Текст раздела"), Input(s.Body, t => { s.Body = t; Mark(); }, true, null,
                    Loc.S("# Заголовок, ## подзаголовок, - пункт, **жирный**"), 10), Loc.S("Разметка: «# Заголовок», «- пункт», «**жирный**».")));
                var imgs = V(T(Loc.S("Изображения раздела"), 13, true, "Muted", true));
                for (var k = 0; k < s.ImageIds.Count; k++)
                {
                    var pos = k;
                    var id = s.ImageIds[k];
                    // Removing an image deletes its slot and rebuilds, so later images move up.
                    // Replacing one writes the new id into the same slot.
                    imgs.Children.Add(ImagePicker(Loc.F("Изображение {0}", k + 1), id, v =>
                    {
                        if (v is null)
                        {
                            s.ImageIds.RemoveAt(pos);
                            ShowSection();
                        }
                        else
                            s.ImageIds[pos] = v;
                    }, 100));
                }
                imgs.Children.Add(Btn(Loc.S("＋ Добавить изображение"), () =>
                {
                    var dlg = new OpenFileDialog
                    {
                        Filter = Loc.S("Изображения|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp")
                    };
                    if (dlg.ShowDialog(_w) == true)
                        try
                        {
                            // The file is stored in the project and its id appended; rejected or
                            // unreadable files are reported and nothing is added.
                            s.ImageIds.Add(PF.AddMedia(File.ReadAllBytes(dlg.FileName), dlg.FileName).Id);
                            Mark();
                            ShowSection();
                        }
                        catch (Exception ex) when (ex is InvalidFileException or IOException)
                        {
                            Err(ex.Message, Loc.S("Изображение"), _w);
                        }
                }, "secondary"));
                panel.Children.Add(imgs);
            }
            else
            {
                panel.Children.Add(M(T(Loc.F("Вопросы раздела (из общего банка, всего {0})", p.Questions.Count), 14, true, "Ink", true), 0, 4, 0, 6));
                if (s.Kind == SectionKind.Final)
                    panel.Children.Add(M(Muted(Loc.S("К вопросам итоговой проверки применяются правила выбора и перемешивания; балл модуля — только за итоговую проверку."), 12), 0, 0, 0, 6));
                // Every question in the bank gets a check box; checked ones belong to the section.
                foreach (var q in p.Questions)
                {
                    var cb = Check(Snip(q) + "  ·  " + QuestionTypeInfo.Title(q.Type), s.QuestionIds.Contains(q.Id), v =>
                    {
                        if (v)
                        {
                            // The id is added only if missing, so the section never lists a
                            // question twice.
                            if (!s.QuestionIds.Contains(q.Id)) s.QuestionIds.Add(q.Id);
                        }
                        else
                            s.QuestionIds.Remove(q.Id);
                        Mark();
                    });
                    panel.Children.Add(cb);
                }
            }
            edit.Content = Card(panel);
        }

        // Draws the section list and the editor once; buttons redraw them afterwards.
        Redraw();
        ShowSection();
        var container = new Grid();
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var leftCard = Card(left, 14);
        leftCard.VerticalAlignment = VerticalAlignment.Top;
        leftCard.Margin = new Thickness(0, 0, 14, 0);
        Grid.SetColumn(leftCard, 0);
        Grid.SetColumn(edit, 1);
        container.Children.Add(leftCard);
        container.Children.Add(edit);
        return V(M(H(Loc.S("Разделы учебного модуля"), 20), 0, 0, 0, 8), container);
    }
}
