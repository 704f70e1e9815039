/*
 * Shows analytics for stored test attempts: it loads every record from the window's store, narrows
 * them to one project and session, and passes them with the remaining filters to
 * AnalyticsEngine.Compute. Render then rebuilds the whole page from that result: filter bar, KPI
 * cards, charts, an attempts grid and a per-question grid. All selections live in private fields,
 * and every control handler changes a field and calls Render again, so the page is always redrawn
 * from the fields and never patched in place. The last computed result is kept for the CSV and PDF
 * exports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DG = System.Windows.Controls.DataGrid;
using L = Selrelia.Core.Loc;
using Selrelia.Core;
using Selrelia.Core.Analytics;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.UI;
using static Selrelia.UI.Ui;

namespace Selrelia.Constructor;

public sealed class ResultsPage : IPage
{
    private readonly MainWindow _w;
    public UIElement Root => _root;
    private readonly ContentControl _root = new();

    // state
    private string? _projectId;
    /// <summary>
    /// "*" means no filter for session, group and set. Sessions use "-" as the key for records that
    /// have no SessionId.
    /// </summary>
    private string _session = "*", _group = "*", _set = "*";
    private int _version;                 // 0 — все
    private RetakeRule _rule;             // all
    private bool _inProgress = true;
    private bool _hideNames;
    private DateTime? _from, _to;
    /// <summary>
    /// Cached copy of the store's records. It is refreshed only by OnShow, so Render works on this
    /// snapshot.
    /// </summary>
    private List<AttemptRecord> _all = new();
    private AnalyticsResult? _res;
    private int _histBin = -1;            // фильтр по гистограмме (decile) или -1
    private string? _selQ;                // выбранный вопрос

    public ResultsPage(MainWindow w) => _w = w;
    public AnalyticsResult? Last => _res;

    /// <summary>
    /// Reloads records and keeps the current project if it still has records. Otherwise it picks
    /// the open workspace's project if that has records, then the first project found. With no
    /// records the project becomes null and Render shows the empty state.
    /// </summary>
    public void OnShow()
    {
        _all = _w.Store.All().ToList();
        // GroupBy followed by Key gives the distinct project ids in order of first appearance.
        var projects = _all.Select(r => r.ProjectId).GroupBy(x => x).Select(g => g.Key).ToList();
        if (_projectId is null || !projects.Contains(_projectId))
            _projectId = _w.WS.Has && projects.Contains(_w.WS.P.Id) ? _w.WS.P.Id : projects.FirstOrDefault();
        Render();
    }

    /// <summary>
    /// Resets the filters that depend on the project, plus the histogram filter. The retake rule,
    /// the in-progress flag, dates and the selected question are kept. It does not redraw, so
    /// callers must call Render themselves.
    /// </summary>
    public void SetProject(string id)
    {
        _projectId = id;
        _session = _group = "*";
        _version = 0; _set = "*";
        _histBin = -1;
    }

    private Publication? Resolve(string hash) => _w.ResolvePublication(hash);

    /// <summary>
    /// Uses the title of the publication behind the project's first record. If there is none, it
    /// falls back to a label plus the first six characters of the id. For example, "a1b2c3d4e5"
    /// gives "a1b2c3" and a three-character id is used whole.
    /// </summary>
    private string ProjectTitle(string pid)
    {
        var hash = _all.FirstOrDefault(r => r.ProjectId == pid)?.PublicationHash;
        return (hash is null ? null : Resolve(hash)?.Title) ?? (L.S("Проект ") + pid[..Math.Min(6, pid.Length)]);
    }

    /// <summary>
    /// Applies only the project and session filters. Group, version, set, rule and dates go to
    /// AnalyticsEngine through AnalyticsFilter instead.
    /// </summary>
    private IEnumerable<AttemptRecord> Scoped() => _all.Where(r =>
        r.ProjectId == _projectId && (_session == "*" || (r.SessionId ?? "-") == _session));

    // ──────────────────────────────────────────────────────────────── render

    private void Render()
    {
        var sp = V(H(L.S("Результаты и аналитика"), 26));

        // Empty state: with no records or no project there is nothing to compute, so only the
        // import and demo actions are shown.
        if (_all.Count == 0 || _projectId is null)
        {
            sp.Children.Add(M(Card(V(
                H(L.S("Пока нет результатов"), 18),
                M(Muted(L.S("Импортируйте файлы .tmres от участников автономных EXE или загрузите результаты сетевой сессии. Для знакомства откройте демо-проект на вкладке «Старт» — для него есть демо-результаты.")), 0, 6, 0, 12),
                Hs(Btn(L.S("Импорт файлов…"), () => _w.ImportResultsDialog(), "primary"),
                   Btn(L.S("Импорт папки…"), () => _w.ImportResultsDialog(true)),
                   Btn(L.S("Создать демо-результаты"), MakeDemo))), 24), 0, 12, 0, 0));
            _root.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Padding = new Thickness(28), Child = sp } };
            return;
        }

        // These lists feed the filter combos. Their order fixes the combo indexes that the
        // handlers below map back through list[i - 1].
        var projects = _all.Select(r => r.ProjectId).Distinct().ToList();
        var scoped = _all.Where(r => r.ProjectId == _projectId).ToList();
        var sessions = scoped.Select(r => r.SessionId ?? "-").Distinct().ToList();
        var groups = scoped.Where(r => r.Group != null).Select(r => r.Group!).Distinct().ToList();
        var versions = scoped.Select(r => r.VersionNo).Distinct().OrderBy(x => x).ToList();
        var sets = scoped.Select(r => r.Variant.SetId).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

        // SessionId stays null because Scoped has already dropped other sessions. A version of 0
        // and the "*" values become null, meaning no restriction.
        var f = new AnalyticsFilter
        {
            SessionId = null,                // scoped already
            Group = _group == "*" ? null : _group,
            VersionNo = _version == 0 ? null : _version,
            SetId = _set == "*" ? null : _set,
            Rule = _rule, IncludeInProgress = _inProgress, From = _from, To = _to
        };
        var scopedRecs = Scoped().ToList();
        // First publication that resolves among the scoped records. It drives the
        // missing-publication banner and the pass threshold used to colour the histogram.
        var anyPub = scopedRecs.Select(r => Resolve(r.PublicationHash)).FirstOrDefault(p => p is not null);
        // Stored in _res so the export buttons use exactly what is on screen.
        _res = AnalyticsEngine.Compute(null, scopedRecs, f, Resolve);
        var res = _res;

        // ── filters
        var fil = Wrap(
            Lab(L.S("Проект"), Combo(projects.Select(ProjectTitle), Math.Max(0, projects.IndexOf(_projectId)),
                i => { SetProject(projects[i]); Render(); }, 230)),
            Lab(L.S("Сессия / источник"), Combo(new[] { L.S("Все") }.Concat(sessions.Select(s => s == "-" ? L.S("Файлы EXE") : scoped.First(r => r.SessionId == s).SessionTitle ?? s)),
                _session == "*" ? 0 : sessions.IndexOf(_session) + 1,
                i => { _session = i == 0 ? "*" : sessions[i - 1]; _histBin = -1; Render(); }, 200)),
            Lab(L.S("Группа"), Combo(new[] { L.S("Все") }.Concat(groups), _group == "*" ? 0 : groups.IndexOf(_group) + 1,
                i => { _group = i == 0 ? "*" : groups[i - 1]; Render(); }, 130)),
            Lab(L.S("Версия"), Combo(new[] { L.S("Все") }.Concat(versions.Select(v => "v" + v)), _version == 0 ? 0 : versions.IndexOf(_version) + 1,
                i => { _version = i == 0 ? 0 : versions[i - 1]; Render(); }, 90)),
            Lab(L.S("Вариант набора"), Combo(new[] { L.S("Все") }.Concat(sets), _set == "*" ? 0 : sets.IndexOf(_set) + 1,
                i => { _set = i == 0 ? "*" : sets[i - 1]; Render(); }, 120)),
            Lab(L.S("Пересдачи"), Combo(new[] { L.S("Все попытки"), L.S("Первая"), L.S("Последняя"), L.S("Лучшая") }, (int)_rule,
                i => { _rule = (RetakeRule)i; Render(); }, 130)),
            Lab(L.S("С даты"), new DatePicker { SelectedDate = _from?.ToLocalTime(), Width = 130 }.Also(d => d.SelectedDateChanged += (_, _) => { _from = d.SelectedDate?.ToUniversalTime(); Render(); })),
            Lab(L.S("По дату"), new DatePicker { SelectedDate = _to?.ToLocalTime().AddDays(-1), Width = 130 }.Also(d => d.SelectedDateChanged += (_, _) => { _to = d.SelectedDate?.AddDays(1).ToUniversalTime(); Render(); })));
        var chk = Wrap(
            M(Check(L.S("Показывать незавершённые"), _inProgress, v => { _inProgress = v; Render(); }), 0, 4, 18, 0),
            M(Check(L.S("Скрыть имена (публичный показ)"), _hideNames, v => { _hideNames = v; Render(); }), 0, 4, 18, 0),
            M(Check(L.S("Импорт: одна попытка на код участника"), _w.ImportOneAttemptPerCode, v => _w.ImportOneAttemptPerCode = v), 0, 4, 18, 0),
            Btn(L.S("Импорт файлов…"), () => _w.ImportResultsDialog(), "secondary"),
            Btn(L.S("Импорт папки…"), () => _w.ImportResultsDialog(true), "secondary"),
            Btn(L.S("CSV: попытки"), () => ExportCsv(false), "secondary"),
            Btn(L.S("CSV: вопросы"), () => ExportCsv(true), "secondary"),
            Btn(L.S("PDF-сводка…"), ExportPdf, "primary"));
        sp.Children.Add(M(Card(V(fil, chk), 14, radius: 12), 0, 8, 0, 12));

        if (anyPub is null)
            sp.Children.Add(M(Banner(L.S("Для этих результатов не найдена публикация теста. Откройте проект-источник (.tmproj) — результаты будут оценены автоматически."), "Err"), 0, 0, 0, 12));
        if (!string.IsNullOrEmpty(res.Note))
            sp.Children.Add(M(Banner(res.Note, "Warn"), 0, 0, 0, 12));

        // ── KPI
        var kpis = Wrap(
            Kpi(L.S("Участников"), res.Participants.ToString()),
            Kpi(L.S("Стартов"), res.Starts.ToString(), L.S("все попытки, включая незавершённые и аннулированные")),
            Kpi(L.S("Сдано (учтено)"), res.Submitted.ToString(), L.F("в процессе: {0}, аннулировано: {1}", res.InProgress, res.Voided)),
            Kpi(L.S("Прошли порог"), res.Submitted == 0 ? "—" : $"{res.PassRate:0.#}%", L.F("{0} из {1} проверенных", res.Passed, res.Submitted - res.PendingReview)),
            Kpi(L.S("Средний балл"), res.Submitted == 0 ? "—" : $"{res.Mean:0.#}%"),
            Kpi(L.S("Медиана"), res.Submitted == 0 ? "—" : $"{res.Median:0.#}%"),
            Kpi(L.S("Время (ср./мед.)"), res.AvgDurationSec == 0 ? "—" : ShortDuration(res.AvgDurationSec) + " / " + ShortDuration(res.MedianDurationSec)));
        if (res.PendingReview > 0) kpis.Children.Add(Kpi(L.S("Ждут проверки"), res.PendingReview.ToString(), L.S("итог неполный")));
        sp.Children.Add(M(kpis, 0, 0, 0, 10));

        // ── charts
        var hist = new BarChart
        {
            Title = L.S("Распределение результатов (число работ)"),
            Width = 520, Height = 280, Unit = "", IntegerTicks = true
        };
        // Ten fixed bins of ten percent each; the last bin's label ends at 100. A bin is blue when
        // its lower bound reaches the project's pass percent, with 60 used when no publication is
        // found. With a pass percent of 65, bins from 70 up are blue and the 60–70 bin is orange.
        for (int i = 0; i < 10; i++)
            hist.Bars.Add(new ChartBar($"{i * 10}–{(i == 9 ? 100 : i * 10 + 10)}%", res.Distribution[i],
                L.F("{0}–{1}%: {2} работ. Нажмите, чтобы показать список.", i * 10, i == 9 ? 100 : i * 10 + 10, res.Distribution[i]),
                i * 10 >= (anyPub?.Project.PassPercent ?? 60) ? "#2F6FED" : "#C77700", i));
        // The bar's Tag is the bin index. Clicking a bar filters the attempts table to that bin.
        hist.BarActivated += b => { _histBin = (int)b.Tag!; Render(); };

        var donut = new DonutChart
        {
            Title = L.S("Порог зачёта"), Width = 380, Height = 280,
            Center = res.Submitted == 0 ? "—" : $"{res.PassRate:0.#}%",
            Slices = { new ChartBar(L.S("Прошли"), res.Passed, null, "#1F9D57"), new ChartBar(L.S("Не прошли"), Math.Max(0, res.Submitted - res.PendingReview - res.Passed), null, "#D13B3B"), new ChartBar(L.S("Ждут проверки"), res.PendingReview, null, "#2F6FED") }
        };

        var qbar = new BarChart
        {
            Title = L.S("Самые сложные вопросы (% верных от ответивших)"),
            Horizontal = true, Width = 920, Unit = "%", MaxValue = 100
        };
        // Only questions someone answered are ranked, the lowest correct share first, with up to
        // eight kept. Under 50 is red, under 75 orange, otherwise green.
        foreach (var s in res.Questions.Where(s => s.Answered > 0).OrderBy(s => s.CorrectOfAnswered).Take(8))
            qbar.Bars.Add(new ChartBar(Cut(s.Text, 60), s.CorrectOfAnswered, L.F("{0}\nПоказан: {1}, ответили: {2}, верно: {3}, пропустили: {4}", s.Text, s.Shown, s.Answered, s.Correct, s.Skipped),
                s.CorrectOfAnswered < 50 ? "#D13B3B" : s.CorrectOfAnswered < 75 ? "#C77700" : "#1F9D57", s.QuestionId));
        // About 36 px per bar plus room for the title and axis, with a minimum of 160. Eight bars
        // give 8 * 36 + 50 = 338.
        qbar.Height = Math.Max(160, qbar.Bars.Count * 36 + 50);
        // The Tag carries the QuestionId, so clicking a bar selects that question for the detail
        // block below.
        qbar.BarActivated += b => { _selQ = (string)b.Tag!; Render(); };

        var topics = new BarChart
        {
            Title = L.S("Результат по темам (% набранных баллов)"), Horizontal = true, Width = 920, Unit = "%", MaxValue = 100
        };
        foreach (var t in res.Topics)
            topics.Bars.Add(new ChartBar(t.Topic, t.Percent, L.F("{0}: {1:0.#} из {2:0.#} баллов ({3} ответов в вопросах)", t.Topic, t.Earned, t.Max, t.Questions),
                t.Percent < 50 ? "#D13B3B" : t.Percent < 75 ? "#C77700" : "#2F6FED"));
        topics.Height = Math.Max(140, topics.Bars.Count * 36 + 50);

        sp.Children.Add(Wrap(ChartCard(hist), ChartCard(donut)));
        sp.Children.Add(ChartCard(qbar));
        sp.Children.Add(ChartCard(topics));

        // ── attempts table
        var rows = res.Rows.Where(r => _histBin < 0 || (r.Counted && (int)Math.Min(9, r.Grade.Percent / 10) == _histBin))
            .OrderBy(r => r.Rec.Display).ThenBy(r => r.Rec.AttemptNumber)
            .Select(r => new AttemptVm
            {
                Participant = _hideNames ? L.S("Участник ") + (res.Rows.IndexOf(r) + 1) : r.Rec.Display,
                Code = _hideNames ? "" : r.Rec.ParticipantCode ?? "",
                N = r.Rec.AttemptNumber,
                Status = r.Status,
                Score = $"{r.Grade.Earned:0.##} / {r.Grade.Max:0.##}",
                Percent = r.Grade.Percent,
                Result = r.Grade.PendingReview ? L.S("ждёт проверки") : r.Grade.Passed ? L.S("зачёт") : L.S("не зачёт"),
                Duration = r.Rec.DurationSec > 0 ? Ui.FmtDur(r.Rec.DurationSec) : "—",
                Counted = r.Counted ? L.S("да") : L.S("нет"),
                Variant = r.Rec.Variant.SetId,
                Version = "v" + r.Rec.VersionNo,
                Row = r
            }).ToList();
        // An empty Border stands in for the clear-filter button when no bin is active, because Hs
        // always gets two children.
        var attemptsHead = Hs(H(L.S("Попытки"), 18), _histBin >= 0 ? (UIElement)M(Btn(L.F("Фильтр: {0}–{1}% ✕", _histBin * 10, _histBin == 9 ? 100 : _histBin * 10 + 10), () => { _histBin = -1; Render(); }), 14, 0, 0, 0) : new Border());
        var grid = new DG
        {
            AutoGenerateColumns = false, IsReadOnly = true, ItemsSource = rows, HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, MaxHeight = 360, FontSize = 13, RowHeight = 28,
            CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0), AlternatingRowBackground = (Brush)Application.Current.FindResource("Bg")
        };
        // Each tuple is header, binding path and width. The paths must match AttemptVm property
        // names, or the cells stay empty.
        foreach (var (h, b, wd) in new (string, string, double)[] { (L.S("Участник"), "Participant", 220), (L.S("Код"), "Code", 80), ("№", "N", 40), (L.S("Статус"), "Status", 170), (L.S("Баллы"), "Score", 100), ("%", "Percent", 60), (L.S("Зачёт"), "Result", 110), (L.S("Время"), "Duration", 100), (L.S("Учтена"), "Counted", 70), (L.S("Вариант"), "Variant", 90), (L.S("Версия"), "Version", 60) })
            grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new System.Windows.Data.Binding(b), Width = wd });
        grid.MouseDoubleClick += (_, _) =>
        {
            // The publication may resolve to null. It is passed to the detail window as is.
            if (grid.SelectedItem is AttemptVm vm) new AttemptDetailWindow(_w, vm.Row, Resolve(vm.Row!.Rec.PublicationHash)) { Owner = _w }.ShowDialog();
        };
        grid.KeyDown += (_, ev) =>
        {
            if (ev.Key == System.Windows.Input.Key.Enter && grid.SelectedItem is AttemptVm vm) new AttemptDetailWindow(_w, vm.Row, Resolve(vm.Row!.Rec.PublicationHash)) { Owner = _w }.ShowDialog();
        };
        sp.Children.Add(M(Card(V(attemptsHead, M(Muted(L.S("Двойной щелчок или Enter по строке — подробный разбор попытки. Невключённые в итог (повторы, аннулированные, незавершённые) помечены «Учтена: нет»."), 12), 0, 2, 0, 8), grid), 16, radius: 12), 0, 8, 0, 12));

        // ── per-question table + selected question detail
        var qrows = res.Questions.OrderBy(s => s.CorrectOfShown).Select(s => new QuestionVm
        {
            Text = Cut(s.Text.Replace("\n", " "), 90), Topic = s.Topic, Difficulty = s.Difficulty, Attempts = s.Attempts,
            Shown = s.Shown, NotDrawn = s.NotDrawn, Answered = s.Answered, Correct = s.Correct, Partial = s.Partial,
            Wrong = s.Wrong, Skipped = s.Skipped, Pending = s.Pending,
            PctAnswered = s.CorrectOfAnswered.ToString("0.#") + "%", PctShown = s.CorrectOfShown.ToString("0.#") + "%",
            Stat = s
        }).ToList();
        var qg = new DG
        {
            AutoGenerateColumns = false, IsReadOnly = true, ItemsSource = qrows, HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, MaxHeight = 360, FontSize = 13, RowHeight = 28,
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), SelectionMode = DataGridSelectionMode.Single
        };
        // Binding paths must match QuestionVm property names, as in the attempts grid.
        foreach (var (h, b, wd) in new (string, string, double)[] { (L.S("Вопрос"), "Text", 340), (L.S("Тема"), "Topic", 100), (L.S("Сл."), "Difficulty", 40), (L.S("Показан"), "Shown", 70), (L.S("Выпал"), "NotDrawn", 60), (L.S("Ответили"), "Answered", 75), (L.S("Верно"), "Correct", 60), (L.S("Частично"), "Partial", 75), (L.S("Неверно"), "Wrong", 70), (L.S("Пропустили"), "Skipped", 85), (L.S("Ждёт"), "Pending", 50), (L.S("% от ответивших"), "PctAnswered", 120), (L.S("% от показанных"), "PctShown", 120) })
            qg.Columns.Add(new DataGridTextColumn { Header = h, Binding = new System.Windows.Data.Binding(b), Width = wd });
        qg.SelectionChanged += (_, _) =>
        {
            // Redraws only when a different question is picked. The rebuilt grid starts with no
            // selection, and the chosen question appears in the detail block instead.
            if (qg.SelectedItem is QuestionVm q && _selQ != q.Stat.QuestionId) { _selQ = q.Stat.QuestionId; Render(); }
        };
        // The selected question may not appear in the current results after the filters change.
        // FirstOrDefault then gives null and no detail is shown.
        var detail = _selQ is null ? null : QuestionDetail(res.Questions.FirstOrDefault(s => s.QuestionId == _selQ));
        var qBlock = V(H(L.S("Вопросы"), 18), M(Muted(L.S("«Показан» — вопрос был в наборе попытки; «Выпал» — не попал в набор (выбор N из банка); «Ответили» — дали непустой ответ; «Пропустили» — нет ответа. Проценты считаются отдельно от ответивших и от показанных."), 12), 0, 2, 0, 8), qg);
        if (detail is not null) qBlock.Children.Add(detail);
        sp.Children.Add(Card(qBlock, 16, radius: 12));

        _root.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Padding = new Thickness(28, 20, 28, 28), Child = sp } };
    }

    /// <summary>
    /// Shows the two largest units and truncates the rest. 3725 s gives "1ч 2м", 125 gives "2м 5с"
    /// and 45 gives "45с".
    /// </summary>
    private static string ShortDuration(double sec) => sec >= 3600 ? L.F("{0}ч {1}м", (int)(sec / 3600), (int)(sec % 3600 / 60)) :
        sec >= 60 ? L.F("{0}м {1}с", (int)(sec / 60), (int)(sec % 60)) : L.F("{0}с", (int)sec);
    /// <summary>
    /// Keeps the first n characters and adds an ellipsis only when text was cut.
    /// </summary>
    private static string Cut(string s, int n) => s.Length > n ? s[..n] + "…" : s;

    /// <summary>
    /// Puts a small muted caption above a control. The right and bottom margin spaces the items in
    /// the wrapping filter bar.
    /// </summary>
    private static UIElement Lab(string label, UIElement el)
    {
        var sp = V(M(T(label, 11, true, "Muted"), 0, 0, 0, 2), el);
        sp.Margin = new Thickness(0, 0, 12, 6);
        return sp;
    }

    /// <summary>
    /// The optional subtitle also becomes the card's tooltip, so text clipped by MaxWidth can still
    /// be read.
    /// </summary>
    private UIElement Kpi(string title, string value, string? sub = null)
    {
        var sp = V(T(title, 12, true, "Muted"), M(T(value, 24, true, "Ink"), 0, 2, 0, 0));
        if (sub != null) sp.Children.Add(M(Muted(sub, 11), 0, 2, 0, 0));
        var b = Card(sp, 14, radius: 12);
        b.Margin = new Thickness(0, 0, 12, 12);
        b.MinWidth = 150; b.MaxWidth = 250;
        if (sub != null) b.ToolTip = sub;
        return b;
    }

    /// <summary>
    /// Wraps a chart with PNG-save and copy buttons. The title comes from a BarChart or DonutChart
    /// and falls back to a generic word, and it is also used for the file name.
    /// </summary>
    private UIElement ChartCard(FrameworkElement chart)
    {
        var title = (chart as BarChart)?.Title ?? (chart as DonutChart)?.Title ?? L.S("график");
        var save = Btn("PNG…", () => SavePng(chart, title), "ghost", L.S("Сохранить график как PNG"));
        var copy = Btn(L.S("Копировать"), () =>
        {
            // Rendered at 144 DPI for the clipboard, lower than the 192 DPI used for saved files.
            Clipboard.SetImage(ChartExport.Render(chart, chart.Width, chart.Height, 144, true));
            Toast.Info(L.S("График скопирован в буфер обмена"));
        }, "ghost", L.S("Копировать график в буфер обмена"));
        var b = Card(V(Cols(Star(new Border(), 1d), Auto(Hs(save, copy))), chart), 12, radius: 12);
        b.Margin = new Thickness(0, 0, 12, 12);
        return b;
    }

    private void SavePng(FrameworkElement chart, string title)
    {
        // The chart title is passed through MainWindow.Safe before it becomes the default file
        // name.
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = L.S("Изображение PNG (*.png)|*.png"), FileName = MainWindow.Safe(title) + ".png" };
        if (dlg.ShowDialog(_w) == true)
        {
            ChartExport.SavePng(ChartExport.Render(chart, chart.Width, chart.Height, 192, true), dlg.FileName);
            Toast.Info(L.S("График сохранён: ") + dlg.FileName);
        }
    }

    /// <summary>
    /// Returns null for a missing question so the caller can skip the block.
    /// </summary>
    private UIElement? QuestionDetail(QuestionStat? s)
    {
        if (s is null) return null;
        var sp = V(M(T(s.Text, 14, true, "Ink", true), 0, 12, 0, 4),
            Muted(L.F("Тема: {0} · сложность {1} · учтённых попыток {2}: показан {3}, выпал {4}, ответили {5} (верно {6}, частично {7}, неверно {8}, ждёт проверки {9}), пропустили {10}", s.Topic, s.Difficulty, s.Attempts, s.Shown, s.NotDrawn, s.Answered, s.Correct, s.Partial, s.Wrong, s.Pending, s.Skipped), 12));
        if (s.OptionPicks.Count > 0)
        {
            var chart = new BarChart { Title = L.S("Доли выбранных вариантов"), Horizontal = true, Width = 880, Unit = "", Height = s.OptionPicks.Count * 34 + 60 };
            // Options are listed by pick count, most first. An option id missing from OptionTexts
            // is labelled "?". The percent is out of those who answered: 12 picks out of 40
            // answers shows 30%, and zero answers shows 0 instead of dividing.
            foreach (var kv in s.OptionPicks.OrderByDescending(k => k.Value))
                chart.Bars.Add(new ChartBar(Cut(s.OptionTexts.GetValueOrDefault(kv.Key, "?"), 70), kv.Value, L.F("{0} из {1} ответивших ({2:0}%)", kv.Value, s.Answered, s.Answered == 0 ? 0.0 : 100.0 * kv.Value / s.Answered)));
            sp.Children.Add(chart);
        }
        return sp;
    }

    private void ExportCsv(bool questions)
    {
        // _res is null until Render has computed results at least once.
        if (_res is null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = L.S("Таблица CSV (*.csv)|*.csv"), FileName = questions ? L.S("вопросы.csv") : L.S("попытки.csv"), Title = L.S("Экспорт CSV") };
        if (dlg.ShowDialog(_w) != true) return;
        try
        {
            // The questions table ignores _hideNames. The attempts table includes names only when
            // they are not hidden. Only IOException is caught, so other failures propagate.
            AnalyticsEngine.WriteCsv(dlg.FileName, questions ? AnalyticsEngine.QuestionsTable(_res) : AnalyticsEngine.AttemptsTable(_res, !_hideNames), ';');
            Toast.Info(L.S("CSV сохранён (UTF-8, разделитель «;», открывается в Excel): ") + Path.GetFileName(dlg.FileName));
        }
        catch (IOException ex) { Err(L.S("Не удалось сохранить файл: ") + ex.Message, "CSV", _w); }
    }

    private void ExportPdf()
    {
        if (_res is null) return;
        // PDF export is gated by the effective licence state. CSV and PNG exports have no such
        // check.
        if (!Licensing.State.Effective.Pdf)
        { Err(L.S("PDF-сводка недоступна в ознакомительном режиме. Установите лицензию на вкладке «Лицензия». CSV и PNG доступны всегда."), "PDF", _w); return; }
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = L.S("Документ PDF (*.pdf)|*.pdf"), FileName = MainWindow.Safe(ProjectTitle(_projectId!)) + L.S(" — сводка.pdf") };
        if (dlg.ShowDialog(_w) != true) return;
        try
        {
            // Names go into the report under the same rule as the CSV attempts table.
            var pages = ReportBuilder.Pages(_res, ProjectTitle(_projectId!), !_hideNames);
            ChartExport.SavePdf(dlg.FileName, pages, L.S("Сводка: ") + ProjectTitle(_projectId!));
            Toast.Info(L.S("PDF сохранён: ") + Path.GetFileName(dlg.FileName));
        }
        catch (IOException ex) { Err(L.S("Не удалось сохранить файл: ") + ex.Message, "PDF", _w); }
    }

    private void MakeDemo()
    {
        // OnShow reloads the store and redraws, so the new demo records appear at once. Only IO
        // and invalid-operation failures are reported.
        try { DemoRunner.CreateDemoResults(_w); OnShow(); }
        catch (System.Exception ex) when (ex is IOException or InvalidOperationException) { Err(L.S("Не удалось создать демо-результаты: ") + ex.Message, owner: _w); }
    }
}
