/*
 * Builds demo projects and everything around them: published test and module files, player EXEs,
 * simulated participant results with partial manual grading, analytics CSV and PDF, and PNG
 * screenshots of the constructor and player UI. Run is the full pipeline and first points
 * Paths.Root at an isolated appdata folder, while CreateDemoResults writes into the live window's
 * store under the current root. BuildResults is shared by both paths and expects the project to
 * already have a publication. ShotScreens drives real windows through the dispatcher, and every
 * Snap also collects visible Russian strings into Cyrillic.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Selrelia.Core.Analytics;
using Selrelia.Core.Authoring;
using Selrelia.Core.Demo;
using Selrelia.Core.Engine;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.Core.Play;
using Selrelia.UI;

namespace Selrelia.Constructor;

/// <summary>демонстрационные проекты, их результаты и скриншоты интерфейса — без сервера, под каталогом вывода</summary>
public static class DemoRunner
{
    /// <summary>
    /// Idempotent across calls: an existing file is loaded as is, a new one is generated and saved,
    /// and a publication is added only if none exists yet.
    /// </summary>
    public static ProjectFile EnsureDemoProject(string dir)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "Демо — Основы Windows 11.tmproj");
        var pf = File.Exists(path) ? ProjectFile.Load(path) : DemoContent.Test(DemoImages.Make);
        if (!File.Exists(path)) pf.Save(path);
        // Saving again right after Publish keeps the file on disk in step with the in-memory
        // publication list.
        if (pf.Publications.Count == 0) { pf.Publish("Демо-публикация v1"); pf.Save(path); }
        return pf;
    }

    /// <summary>результаты участников к свежей публикации</summary>
    public static (List<string> Files, ResultStore R) BuildResults(ProjectFile pf, string outDir, ResultStore store)
    {
        // Last() throws on an empty list, so callers must publish first, as EnsureDemoProject and
        // Run both do.
        var pub = pf.Publications.Last();
        var media = pf.MediaFor(pub);
        // The publication and its media go into the store before any results are imported for it.
        store.SavePublication(pub, media);
        // Simulated attempts are stamped three hours in the past, and each one gets an attachment
        // made from the "settings" demo image.
        var sims = DemoContent.SimulateResults(pub, media, "control", "demo-seal", DateTime.UtcNow.AddHours(-3),
            () => DemoImages.Make("settings"));
        var resultsDir = Path.Combine(outDir, "results");
        Directory.CreateDirectory(resultsDir);
        var files = new List<string>();
        foreach (var (pkg, attach) in sims)
        {
            // The name is built from participant code plus attempt number, so two packages with
            // the same pair overwrite one file.
            var file = Path.Combine(resultsDir, $"{pkg.Participant.Code}-попытка{pkg.AttemptNumber}.tmres");
            File.WriteAllBytes(file, ResultIO.Write(pkg, attach));
            files.Add(file);
        }
        store.ImportMany([resultsDir], false);
        // у части открытых ответов выставим оценку, у части оставим на проверку — аналитика покажет «проверено/нет»
        var rowIndex = 0;
        // The fixed sort order makes the alternating rowIndex below pick the same results on every
        // run.
        foreach (var r in store.All().Where(r => r.ProjectId == pub.ProjectId).OrderBy(r => r.ParticipantCode).ThenBy(r => r.AttemptNumber))
        {
            foreach (var q in pub.Project.Questions.Where(q => QuestionTypeInfo.NeedsManualReview(q.Type)))
            {
                // Only even-numbered rows with a non-empty answer are graded. With rows 0–3, rows
                // 0 and 2 get manual grades and rows 1 and 3 stay pending review.
                if (!r.Answers.TryGetValue(q.Id, out var a) || a.IsEmpty || rowIndex % 2 != 0) continue;
                // Answers longer than 12 characters get full points and shorter ones get half. For
                // example, with Points 4, a 20-character answer scores 4 and a 5-character one
                // scores 2.
                r.Manual[q.Id] = new ManualGrade { QuestionId = q.Id, Points = (a.Text?.Length ?? 0) > 12 ? q.Points : q.Points / 2, Comment = "Проверено (демо)", Reviewer = "Демо-преподаватель" };
            }
            // Every result of the project is re-saved, including those that received no manual
            // grade.
            store.Save(r);
            // Counted per result, not per question, so all open questions in one result share the
            // same graded or pending state.
            rowIndex++;
        }
        return (files, store);
    }

    /// <summary>для пункта «демо-данные» в окне программы: свежий проект, опубликованный, с результатами — прямо в основном хранилище</summary>
    public static void CreateDemoResults(MainWindow w)
    {
        // Uses the current Paths.Root, so in normal use the demo lands in the program's main data
        // folder.
        var dir = Path.Combine(Paths.Root, "demo");
        var pf = EnsureDemoProject(dir);
        BuildResults(pf, dir, w.Store);
        w.Results.SetProject(pf.Project.Id);
    }

    public static void Run(string outDir, Action<string> log)
    {
        Directory.CreateDirectory(outDir);
        var screens = Path.Combine(outDir, "screens");
        Directory.CreateDirectory(screens);
        // Paths.Root is global and stays reassigned after Run returns, so all later code in the
        // process uses this folder.
        Paths.Root = Path.Combine(outDir, "appdata");            // изолированное хранилище — основные данные не трогаются
        Directory.CreateDirectory(Paths.Root);
        Licensing.Load();                                        // на машине без лицензии — пробный вариант

        // ---------- демо-тест «Основы Windows 11» ----------
        var pf = DemoContent.Test(DemoImages.Make);
        // Unlike EnsureDemoProject, Run always regenerates the test and overwrites any existing
        // file at testPath.
        pf.Publish("Демо-публикация v1");
        var testPath = Path.Combine(outDir, "Демо — Основы Windows 11.tmproj");
        pf.Save(testPath);

        // ---------- демо-модуль «Первые шаги» ----------
        var mod = DemoContent.Module(pf, DemoImages.Make);
        mod.Publish("Демо-модуль v1");
        var modPath = Path.Combine(outDir, "Демо — Модуль Первые шаги.tmproj");
        mod.Save(modPath);

        log($"проект: вопросов {pf.Project.Questions.Count}, публикаций {pf.Publications.Count}; модуль: разделов {mod.Project.Sections.Count}");
        // The callback tells the validator whether a media id is present in the project's embedded
        // media. Only Error-severity issues are kept.
        var issues = Validator.Validate(pf.Project, id => pf.MediaData.ContainsKey(id))
            .Where(i => i.Severity == Severity.Error).ToList();
        log($"валидация демо-теста: ошибок {issues.Count}");
        foreach (var i in issues) log("  " + i);

        // ---------- EXE ----------
        byte[]? stub = null;
        // Without a license the stub call throws, and stub stays null, so the EXE step is skipped
        // with a warning.
        try { stub = Activation.PlayerStub(); } catch (LicenseRequiredException) { /* пробный вариант */ }
        var exeDir = Path.Combine(outDir, "exe");
        Directory.CreateDirectory(exeDir);
        if (stub != null)
        {
            var pub = pf.Publications.Last();
            var media = pf.MediaFor(pub);
            // Two bundles are built from one publication. Only the control one uses
            // StudentView.Make and requires a participant code.
            foreach (var kind in new[] { "practice", "control" })
            {
                var config = new ExeConfig { Kind = kind, Title = pub.Title, PassPercent = 60, DurationMinutes = 25,
                    RequireName = true, RequireCode = kind == "control", MaxAttempts = 2 };
                var path = Path.Combine(exeDir, kind == "control" ? "Демо-контрольная.exe" : "Демо-тренировка.exe");
                ExeBundle.Build(stub, path, PackageIO.Write(kind == "control" ? StudentView.Make(pub) : pub, media, config));
                // Bytes divided by 1048576 give MB. For example, 3670016 bytes prints as "3.5".
                log($"EXE: {path} ({new FileInfo(path).Length / 1048576.0:0.#} МБ)");
            }
            var pubM = mod.Publications.Last();
            var pathM = Path.Combine(exeDir, "Демо-модуль.exe");
            // The module bundle sets only Kind and Title; other ExeConfig fields keep their
            // defaults.
            ExeBundle.Build(stub, pathM, PackageIO.Write(pubM, mod.MediaFor(pubM),
                new ExeConfig { Kind = "practice", Title = pubM.Title }));
        }
        else log("ВНИМАНИЕ: заготовка проигрывателя не найдена — EXE не собраны");

        // ---------- демо-результаты ----------
        var store = new ResultStore(Path.Combine(outDir, "fresh-store"));
        // Result files are written to outDir/results and reused below for the duplicate check.
        var (files, _) = BuildResults(pf, outDir, store);
        log($"файлов результатов: {files.Count}; в хранилище: {store.All().Count()}");

        // повторный импорт тех же файлов — дубликаты:
        var re = store.ImportMany(files, false);
        log($"повторный импорт: дубликатов {re.Count(r => r.Outcome == ImportOutcome.Duplicate)} из {re.Count}");

        // ---------- аналитика + экспорт ----------
        var testPub = pf.Publications.Last();
        // RetakeRule.All makes analytics consider every attempt, not just one per participant.
        var analytics = AnalyticsEngine.Compute(testPub, store.All(), new AnalyticsFilter { Rule = RetakeRule.All });
        log($"аналитика: участников {analytics.Participants}, стартов {analytics.Starts}, учтено {analytics.Submitted}, зачёт {analytics.PassRate}%, средний {analytics.Mean}%, медиана {analytics.Median}%, ждут проверки {analytics.PendingReview}");
        AnalyticsEngine.WriteCsv(Path.Combine(outDir, "попытки.csv"), AnalyticsEngine.AttemptsTable(analytics, true));
        AnalyticsEngine.WriteCsv(Path.Combine(outDir, "вопросы.csv"), AnalyticsEngine.QuestionsTable(analytics));
        ChartExport.SavePdf(Path.Combine(outDir, "сводка.pdf"), ReportBuilder.Pages(analytics, testPub.Title, true), "Сводка: " + testPub.Title);
        log("CSV и PDF сохранены");

        // ---------- скриншоты интерфейса ----------
        ShotScreens(pf, mod, store, screens, log);
    }

    /// <summary>
    /// A synchronous Invoke of an empty action at ApplicationIdle priority returns only after the
    /// dispatcher has run all higher-priority work such as layout and rendering.
    /// </summary>
    static void Pump() => Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    /// <summary>русские строки, попавшие на снимки интерфейса</summary>
    public static readonly SortedSet<string> Cyrillic = new();
    /// <summary>
    /// Walks the visual tree depth-first and passes each kind of visible text to Note. Recursion is
    /// limited to Visual and Visual3D because VisualTreeHelper works only on those.
    /// </summary>
    static void ScanText(DependencyObject? d)
    {
        if (d is null) return;
        if (d is TextBlock tb) Note(tb.Text);
        if (d is TextBox tbx) Note(tbx.Text);
        if (d is ContentControl cc) Note(cc.Content);
        if (d is HeaderedContentControl hc) Note(hc.Header);
        // Only items that are plain strings are recorded; Note ignores data objects.
        if (d is ItemsControl ic) foreach (var it in ic.Items) Note(it);
        if (d is FrameworkElement fe) Note(fe.ToolTip);
        if (d is Window w) Note(w.Title);
        Note(System.Windows.Automation.AutomationProperties.GetName(d));
        if (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++) ScanText(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
    }
    /// <summary>
    /// Keeps a string if it contains at least one Cyrillic or Ukrainian letter. Newlines become a
    /// visible marker so each entry fits on one line, and the SortedSet removes duplicates.
    /// </summary>
    internal static void Note(object? o) { if (o is string s && System.Text.RegularExpressions.Regex.IsMatch(s, @"[А-Яа-яЁёІіЇїЄє]")) Cyrillic.Add(s.Replace("\n", " ⏎ ")); }
    static void Snap(FrameworkElement el, string path)
    {
        Pump();                                                  // вертикальные списки докладывают элементы только в цикле диспетчера
        // An element that has not been laid out reports ActualWidth 0, and the clamp to 1 keeps
        // RenderTargetBitmap from getting a zero size.
        var w = Math.Max(1, (int)el.ActualWidth); var h = Math.Max(1, (int)el.ActualHeight);
        // на прозрачном фоне нарисованный в памяти интерфейс проступает сквозь всё, что под окном — рисуем подложку
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen()) dc.DrawRectangle(Ui.R("Bg"), null, new Rect(0, 0, w, h));
        // At 96 DPI, one bitmap pixel equals one WPF device-independent unit.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(dv);
        // Rendering order matters: the opaque background goes first and the element is drawn over
        // it.
        rtb.Render(el);
        ChartExport.SavePng(rtb, path);
        ScanText(el);
    }
    /// <summary>
    /// Lazily yields every matching descendant in pre-order, including matches nested inside other
    /// matches.
    /// </summary>
    static IEnumerable<T> Descendants<T>(DependencyObject d) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = System.Windows.Media.VisualTreeHelper.GetChild(d, i);
            if (c is T t) yield return t;
            foreach (var x in Descendants<T>(c)) yield return x;
        }
    }

    static void ShotScreens(ProjectFile pf, ProjectFile mod, ResultStore store, string dir, Action<string> log)
    {
        // Without this, closing the main window below could shut the application down before the
        // player screenshots are taken.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Ui.ApplyTheme(new Theme());
        var win = new MainWindow { Left = 20, Top = 20, Width = 1360, Height = 860, WindowStartupLocation = WindowStartupLocation.Manual };
        // The setup action runs before Pump, so its changes are laid out by the time Snap captures
        // the window.
        void Shot(string tab, string name, Action? setup = null)
        {
            setup?.Invoke();
            Pump();
            Snap((FrameworkElement)win.Content, Path.Combine(dir, name + ".png"));
            log("скриншот: " + name);
        }
        // демо-результаты — в хранилище окна
        foreach (var r in store.All())
        {
            // The window has its own store, so results are copied into it, along with whichever
            // attachments the source store can return.
            win.Store.Save(r);
            var att = new Dictionary<string, byte[]>();
            foreach (var a in r.Attachments) { var by = store.Attachment(r.Id, a.Id); if (by != null) att[a.Id] = by; }
            if (att.Count > 0) win.Store.SaveAttachments(r.Id, att);
        }
        win.WS.Use(pf);
        win.RegisterPublicationsForImport();
        win.Show();
        Pump();
        Shot("start", "01-старт", () => win.Show("start"));
        win.Editor.Load();
        Shot("editor", "02-редактор-вопрос", () => win.Show("editor"));
        win.Editor.ShowTab("rules");
        Shot("rules", "03-правила-выбора");
        win.Editor.ShowTab("check");
        Shot("check", "04-проверка");
        // First throws if the demo test has no question of this type, so the demo content must
        // include Area, Pins and Matching questions.
        var area = pf.Project.Questions.First(q => q.Type == QuestionType.Area);
        win.Editor.SelectQuestion(area.Id);
        Shot("area", "05-область-на-изображении");
        win.Editor.SelectQuestion(pf.Project.Questions.First(q => q.Type == QuestionType.Pins).Id);
        Shot("pins", "05b-метки-на-изображении");
        // Pumps before the scroll so the viewers have real sizes, scrolls the widest ScrollViewer
        // down 700 units, then pumps again so the new offset is rendered.
        Shot("pins", "05c-метки-зоны", () => { Pump(); Descendants<ScrollViewer>((DependencyObject)win.Content).OrderByDescending(v => v.ActualWidth).FirstOrDefault()?.ScrollToVerticalOffset(700); Pump(); });
        win.Editor.SelectQuestion(pf.Project.Questions.First(q => q.Type == QuestionType.Matching).Id);
        Shot("match", "06-сопоставление");
        win.Show("sessions");
        Shot("sessions", "07-сессии");
        win.Results.SetProject(pf.Project.Id);
        win.Show("results");
        Shot("results", "08-аналитика");
        win.Show("license");
        Shot("license", "09-лицензия");
        // экспорт — без файловых диалогов
        var pw = new PublishWindow(win) { Owner = win, Left = 30, Top = 20, Width = 980, Height = 900, WindowStartupLocation = WindowStartupLocation.Manual };
        pw.Show();
        Pump();
        Snap((FrameworkElement)pw.Content, Path.Combine(dir, "09b-экспорт-exe.png"));
        log("скриншот: 09b-экспорт-exe");
        pw.Close();
        // справка конструктора (F1) — модульный рендер, без окна
        var helpEl = new Border { Background = Ui.R("Bg"), Padding = new Thickness(24, 18, 24, 18), Child = ModuleRender.Body(Help.Constructor), Width = 760 };
        ChartExport.SavePng(ChartExport.Render(helpEl, 760, 900, 144, true), Path.Combine(dir, "09c-справка-F1.png"));
        log("скриншот: 09c-справка-F1");
        win.Close();

        // ---------- плеер: вопросы, ввод, проверка, итог ----------
        var pub = pf.Publications.Last();
        var media = pf.MediaFor(pub);
        // A practice session is used so answers can be checked and feedback shown per question.
        var s = PlaySession.StartNew(pub, media, "practice", new ParticipantInfo { Name = "Демо" });
        var host = new Window { Width = 1120, Height = 780, Left = 20, Top = 20, WindowStartupLocation = WindowStartupLocation.Manual, ShowInTaskbar = false };
        host.SetResourceReference(Control.BackgroundProperty, "Bg");
        host.Show();
        // Returns -1 when the session has no item of that type.
        int Find(QuestionType t) => s.Items.FindIndex(i => i.Q.Type == t);
        void Play(int idx, string name, bool check = false)
        {
            var opt = new PlayerOptions { Title = pub.Title, ModeLabel = "Тренировка" };
            // The index is set before the view is built, so the view opens on that item.
            s.S.Index = idx;
            var view = new PlayerView(s, opt);
            host.Content = new Border { Padding = new Thickness(20, 14, 20, 16), Child = view };
            // The check runs after the view exists, so Refresh is needed to show the feedback.
            if (check) { s.Check(s.Items[idx].Q.Id); view.Refresh(); }
            Pump();
            Snap((FrameworkElement)host.Content, Path.Combine(dir, name + ".png"));
            log("скриншот: " + name);
        }
        var iCh = Find(QuestionType.Single);
        // The correct choice is chosen, so the checked screenshot shows a correct answer.
        s.SetChoice(s.Items[iCh].Q.Id, s.Items[iCh].Q.Choices.First(c => c.Correct).Id, true, true);
        Play(iCh, "10-участник-вопрос", check: true);
        Play(Find(QuestionType.Area), "11-участник-область");
        var iPin = Find(QuestionType.Pins);
        // If the session's item list has no Pins question, one is appended from the publication
        // with the next index, so the pins screenshots can still be taken.
        if (iPin < 0) { var pinsQ = pub.Project.Questions.FirstOrDefault(x => x.Type == QuestionType.Pins); if (pinsQ != null) { s.Items.Add(new PlayItem { Q = pinsQ, V = new VariantItem { QuestionId = pinsQ.Id }, Index = s.Items.Count }); iPin = s.Items.Count - 1; } }
        if (iPin >= 0)
        {
            var q = s.Items[iPin].Q; var dq = pub.Project.Q(q.Id); var n = dq.Regions.Count;
            // все метки, кроме последней, — в центры своих зон
            for (int i = 0; i < n - 1; i++) s.SetPin(q.Id, i, n, dq.Regions[i].X + dq.Regions[i].W / 2, dq.Regions[i].Y + dq.Regions[i].H / 2);
            Play(iPin, "12-участник-метки");
            // The last pin is placed at a fixed point rather than a zone centre, and the next
            // screenshot shows it after checking.
            s.SetPin(q.Id, n - 1, n, 0.55, 0.45);
            Play(iPin, "13-участник-метки-проверка", check: true);
        }
        Play(Find(QuestionType.Matching), "12-участник-сопоставление");
        Play(Find(QuestionType.Ordering), "13-участник-порядок");
        var iCase = s.Items.FindIndex(i => i.Q.CaseId != null);
        if (iCase >= 0) Play(iCase, "16-участник-задание-по-вариантам");
        Play(Find(QuestionType.Screenshot), "15-участник-скриншот-ответ");
        // незаполненные вопросы с выбором — заполнить и показать итог
        foreach (var i in s.Items) if (!s.IsAnswered(i.Q.Id) && i.Q.Type == QuestionType.Single) s.SetChoice(i.Q.Id, i.V.Options[0], true, true);
        s.MarkSubmitted("submitted");
        // The retry and save callbacks are empty because the result screen is only captured here.
        host.Content = new ResultView(s, s.GradeLocal(), new ResultOptions { Title = "Результат тренировки", Message = pub.Title, RetryMistakes = () => { } , SaveResult = () => { } });
        Pump();
        Snap((FrameworkElement)host.Content, Path.Combine(dir, "16-участник-результат.png"));
        log("скриншот: 16-участник-результат");
        // модуль — в теме самого модуля
        var modPub = mod.Publications.Last();
        var modSession = PlaySession.StartNew(modPub, mod.MediaFor(modPub), "practice", new ParticipantInfo { Name = "Демо" });
        // Switches from the constructor theme to the module's own theme before its view is built.
        Ui.ApplyTheme(modPub.Project.Theme);
        host.Content = new Border { Padding = new Thickness(16), Child = new ModuleHost(modSession, new PlayerOptions { Title = modPub.Title }, modPub.Project, () => { }).Root };
        Pump();
        Snap((FrameworkElement)host.Content, Path.Combine(dir, "17-модуль.png"));
        log("скриншот: 17-модуль");
        host.Close();
    }
}
