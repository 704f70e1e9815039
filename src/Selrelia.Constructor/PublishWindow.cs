/*
 * Lets an author freeze the current draft into a numbered, unchangeable publication, pick one
 * publication and export it as a standalone EXE with its own settings. The constructor builds a
 * fixed layout around two panels, _pubs and _export, which RenderPubs and RenderExport clear and
 * rebuild from scratch whenever the selection, kind or folder changes. _sel, _kind and _cfg are
 * shared state that outlives these rebuilds. Publish and Export both run Preflight first. Export
 * works on a clone of the settings, may ask a connected server for a per-export seal key, then
 * calls ExeExporter and shows the resulting file in Explorer.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Selrelia.Client;
using Selrelia.Core;
using Selrelia.Core.Authoring;
using Selrelia.Core.Engine;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.UI;
using static Selrelia.UI.Ui;
using static Selrelia.Core.Loc;

namespace Selrelia.Constructor;

/// <summary>
/// Публикации и экспорт. Экспорт EXE — только для опубликованных версий: тренировка или контрольная,
/// время, попытки, защита от ИИ, отправка на сервер.
/// </summary>
public sealed class PublishWindow : DialogBase
{
    /// <summary>
    /// Owning main window: the source of the workspace, project file, editor tab switching and the
    /// server session clients.
    /// </summary>
    readonly MainWindow _w;
    /// <summary>
    /// Publication list container, cleared and refilled by RenderPubs.
    /// </summary>
    readonly StackPanel _pubs = new();
    /// <summary>
    /// Export settings container, cleared and refilled by RenderExport.
    /// </summary>
    readonly StackPanel _export = new();
    /// <summary>
    /// Export kind, either "practice" or "control". Changing it through Radio re-renders, so the
    /// feedback card appears only for practice.
    /// </summary>
    string _kind = "practice";
    /// <summary>
    /// Selected publication. Rows treat one as selected when its Hash matches, not when it is the
    /// same reference. It stays null until a render picks the highest version by default.
    /// </summary>
    Publication? _sel;
    /// <summary>
    /// Edited directly by the checkbox and input callbacks and kept for the window's lifetime, so
    /// values survive re-renders. Export clones it before setting ExportId and SealKey, so those
    /// two values never stay here.
    /// </summary>
    readonly ExeConfig _cfg = new();
    /// <summary>
    /// Loaded once when the window is created. The folder picker writes to it and saves
    /// immediately.
    /// </summary>
    readonly AppSettings _set = AppSettings.Load();

    public PublishWindow(MainWindow w) : base(Loc.S("Публикации и экспорт EXE"), 980, 900)
    {
        _w = w;

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                Padding = new Thickness(22),
                Child = V(
                H(Loc.S("Публикации")),
                    M(Muted(Loc.S("Публикация — неизменяемая версия теста. Результаты всегда привязаны к публикации, поэтому правки автора не меняют старые баллы."), 13), bottom: 10),
                M(Btn(Loc.S("Опубликовать текущий черновик…"), Publish, "primary"), bottom: 8),
                new ScrollViewer { Content = _pubs, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                M(H(Loc.S("Экспорт автономного EXE"), 20), top: 16, bottom: 4),
                _export)
            }
        };
        // RenderPubs runs first so that, when publications exist, _sel already points at the
        // newest one before the export section is built.
        RenderPubs();
        RenderExport();
    }

    /// <summary>
    /// Read through _w on every access, so it always reflects the workspace's current file.
    /// </summary>
    ProjectFile PF => _w.WS.File;

    /// <summary>
    /// True when nothing is published yet, or when the draft's hash differs from that of the last
    /// publication in the list. The draft is normalized first, so changes only to revision or
    /// timestamps do not count as edits.
    /// </summary>
    bool DraftDiffers() => PF.Publications.Count == 0 || StudentView.ComputeHash(PF.Publications.Last().Project) != StudentView.ComputeHash(Normalized(_w.WS.P, PF.Publications.Last().Project));

    /// <summary>
    /// The clone keeps the live draft untouched. Copying Revision, UpdatedAt and CreatedAt from the
    /// publication removes them from the hash comparison.
    /// </summary>
    static Project Normalized(Project p, Project like) { var c = Json.Clone(p); c.Revision = like.Revision; c.UpdatedAt = like.UpdatedAt; c.CreatedAt = like.CreatedAt; return c; }

    /// <summary>Проверка перед созданием публикации и экспортом.</summary>
    bool Preflight(out string? err)
    {
        err = null;
        // Only Error-severity issues block. The lambda tells the validator which media ids
        // actually have data in the project file.
        var bad = Validator.Validate(_w.WS.P, id => PF.MediaData.ContainsKey(id)).Where(i => i.Severity == Severity.Error).ToList();
        if (bad.Count > 0)
        {
            // At most eight messages are listed. For example, 11 errors give eight bullets
            // followed by "… и ещё 3".
            err = Loc.S("Нельзя продолжить — есть ошибки:\n• ") + string.Join("\n• ", bad.Take(8).Select(i => i.Message)) + (bad.Count > 8 ? Loc.F("\n… и ещё {0}", bad.Count - 8) : "") + Loc.S("\n\nИсправьте их на вкладке «Проверка».");
            return false;
        }
        // The license check runs only after validation passes. A non-null string is the reason
        // creation is refused.
        var lic = Licensing.CheckCreate(_w.WS.P, true);
        if (lic != null) { err = lic; return false; }
        return true;
    }

    void Publish()
    {
        if (!Preflight(out var err))
        {
            // If the user agrees, this dialog closes and the editor switches to the check tab.
            if (Ask(err! + Loc.S("\n\nПерейти на вкладку «Проверка»?"), Loc.S("Публикация"), this)) { Close(); _w.Editor.ShowTab("check"); }
            return;
        }
        // The suggested number is one above the highest VersionNo, or 1 when there are none. For
        // example, v1, v2 and v4 give v5. Cancelling returns null and aborts, while an empty note
        // is accepted.
        var note = Prompt(Loc.S("Публикация"), Loc.F("Заметка к публикации v{0} (что изменилось):", PF.Publications.Count == 0 ? 1 : PF.Publications.Max(p => p.VersionNo) + 1), "", this);
        if (note == null) return;
        var pub = PF.Publish(note);
        // The new publication is registered for result import, and the workspace is marked as
        // changed so it gets saved.
        _w.RegisterPublicationsForImport();
        _w.WS.Mark();
        // The fresh publication becomes the selection, so the next export targets it.
        _sel = pub;
        RenderPubs(); RenderExport();
        Toast.Info(Loc.F("Опубликована версия v{0}", pub.VersionNo));
    }

    void RenderPubs()
    {
        _pubs.Children.Clear();
        if (PF.Publications.Count == 0) { _pubs.Children.Add(Banner(Loc.S("Публикаций ещё нет. Экспорт и сессии работают только с опубликованными версиями."), "Warn")); return; }
        // Newest versions are listed first. Each row shows the note or a placeholder, the local
        // creation time, the question count and the first ten characters of the hash.
        foreach (var pub in PF.Publications.OrderByDescending(x => x.VersionNo))
        {
            var grid = Cols(Px(T("v" + pub.VersionNo, 15, true, "Ink"), 50), Star(V(T(string.IsNullOrWhiteSpace(pub.Notes) ? Loc.S("(без заметки)") : pub.Notes, 13, true), Muted(Loc.F("{0:dd.MM.yyyy HH:mm} · вопросов {1} · хэш {2}…", pub.CreatedAt.ToLocalTime(), pub.Project.Questions.Count, pub.Hash[..10]), 12)), 1),
                Auto(Hs(Btn(_sel?.Hash == pub.Hash ? Loc.S("✓ выбрана") : Loc.S("Выбрать"), () => { _sel = pub; RenderPubs(); RenderExport(); }, _sel?.Hash == pub.Hash ? "primary" : "secondary"),
                    Btn(Loc.S("Пакет .tmpub…"), () => SavePackage(pub), "secondary"))));
            // The "select" button re-renders both sections so the button labels and the export
            // header follow the new choice.
            _pubs.Children.Add(M(Card(grid, 10, "Surface", 12), bottom: 6));
        }
        // The default is the highest version. The early return above guarantees that at least one
        // publication exists here.
        _sel ??= PF.Publications.OrderByDescending(x => x.VersionNo).First();
    }

    void SavePackage(Publication pub)
    {
        // The package includes the answer key, which is why the dialog title and the toast both
        // warn about it.
        var dlg = new SaveFileDialog { Filter = Loc.S("Пакет публикации (*.tmpub)|*.tmpub"), FileName = MainWindow.Safe(pub.Title) + $"-v{pub.VersionNo}.tmpub", Title = Loc.S("Сохранить пакет публикации (содержит ключ ответов)") };
        if (dlg.ShowDialog(this) != true) return;
        // Only the media that this publication needs, as chosen by MediaFor, is written into the
        // package.
        File.WriteAllBytes(dlg.FileName, PackageIO.Write(pub, PF.MediaFor(pub)));
        Toast.Info(Loc.S("Пакет сохранён. Он содержит правильные ответы — не передавайте участникам."));
    }

    void RenderExport()
    {
        _export.Children.Clear();
        // FirstOrDefault is used because this can run before anything has been published. In that
        // case only a hint is shown.
        _sel ??= PF.Publications.OrderByDescending(x => x.VersionNo).FirstOrDefault();
        if (_sel == null) { _export.Children.Add(Muted(Loc.S("Сначала опубликуйте тест."))); return; }

        // This is only a warning. The export still uses _sel, not the draft.
        if (DraftDiffers()) _export.Children.Add(M(Banner(Loc.S("В черновике есть изменения после последней публикации. EXE создаётся из выбранной публикации; чтобы включить правки, опубликуйте черновик."), "Warn"), bottom: 8));

        _export.Children.Add(M(T(Loc.F("Публикация v{0} · {1}", _sel.VersionNo, _sel.Project.Title), 14, true), bottom: 8));

        // The kind radios share the group "kind". Their texts state that control EXEs carry no
        // answer key.
        var kp = V();
        kp.Children.Add(Radio("practice", Loc.S("Тренировка"), Loc.S("Ответы и пояснения находятся внутри EXE. Участник сразу видит проверку, разбор, повторяет ошибки. Файл не защищён от просмотра ответов.")));
        kp.Children.Add(Radio("control", Loc.S("Автономная контрольная"), Loc.S("В EXE нет ключа ответов. Участник сохраняет файл результата; баллы считаются у вас после импорта. Число попыток контролируется только на компьютере участника.")));
        _export.Children.Add(M(Card(kp, 14, "Surface", 12), bottom: 8));

        // Time limit: an empty, non-numeric or non-positive entry clears it to null, meaning no
        // limit, while "30" stores 30. For max attempts, invalid input is ignored and the previous
        // value stays.
        var who = V(
            Hs(M(Check(Loc.S("Запрашивать фамилию и имя"), _cfg.RequireName, v => _cfg.RequireName = v), right: 18),
               M(Check(Loc.S("Запрашивать код участника"), _cfg.RequireCode, v => _cfg.RequireCode = v), right: 18),
               M(Check(Loc.S("Разрешить псевдоним"), _cfg.AllowNickname, v => _cfg.AllowNickname = v), right: 18),
               Check(Loc.S("Анонимно"), _cfg.Anonymous, v => _cfg.Anonymous = v)),
            Hs(M(T(Loc.S("Время, мин (пусто — без ограничения):"), 13, false, "Muted", false), top: 6, right: 8),
   Input(_cfg.DurationMinutes?.ToString() ?? "", t => _cfg.DurationMinutes = int.TryParse(t, out var m) && m > 0 ? m : null, width: 70),
   M(T(Loc.S("   Попыток на компьютере:"), 13, false, "Muted", false), top: 6, right: 8),
   Input(_cfg.MaxAttempts.ToString(), t => { if (int.TryParse(t, out var m) && m > 0) _cfg.MaxAttempts = m; }, width: 60)));
        // This only sets _cfg.AiGuard. The explanation below describes what the exported test does
        // with it.
        who.Children.Add(M(Check(Loc.S("🛡 Защита от ИИ (тестируется)"), _cfg.AiGuard, v => _cfg.AiGuard = v), top: 10));
        who.Children.Add(M(Muted(Loc.S("Окно теста невидимо для скриншотов, записи экрана и ИИ-агентов (ChatGPT, Copilot и др.) до сдачи; после сдачи — обычное. Ученику об этом не сообщается. Фото экрана телефоном не блокируется."), 12), left: 22));
        _export.Children.Add(M(Card(who, 14, "Surface", 12), bottom: 8));

        // The feedback card is shown only for practice. In control mode, Feedback and AllowRetry
        // keep their previous values in _cfg.
        if (_kind == "practice")
        {
            var fbp = V(T(Loc.S("Показ правильности (сложность)"), 14, true),
                FbRadio("immediate", Loc.S("Лёгкий — сразу видно, верно ли ответил"), Loc.S("кнопка «Проверить», пояснение после каждого вопроса")),
                FbRadio("after", Loc.S("Средний — правильные ответы только в итоге"), Loc.S("разбор всех вопросов после «Сдать»")),
                FbRadio("none", Loc.S("Максимальный — без показа правильных ответов"), Loc.S("ученик видит только балл; повторить ошибки нельзя (иначе они станут видны)")),
                M(Check(Loc.S("Работа над ошибками: после итога пройти только ошибочные вопросы ещё раз"), _cfg.AllowRetry, v => _cfg.AllowRetry = v), top: 8));
            _export.Children.Add(M(Card(fbp, 14, "Surface", 12), bottom: 8));
        }

        // Blank server fields become null. Other values are trimmed before they are stored.
        var srv = V(T(Loc.S("Куда отправлять результаты"), 14, true),
            M(Muted(Loc.S("Необязательно. Если указать сервер и код сессии, EXE сам отправит результат преподавателю по окончании (если интернет/сеть есть); иначе ученик сохранит файл. Сессия на сервере должна быть создана для ЭТОЙ публикации."), 12), top: 2, bottom: 6),
            Wrap(M(Field(Loc.S("Адрес сервера"), Input(_cfg.UploadUrl ?? "", t => _cfg.UploadUrl = string.IsNullOrWhiteSpace(t) ? null : t.Trim(), width: 330, hint: Loc.S("https://… или http://192.168.x.x:5280"))), right: 12),
                   Field(Loc.S("Код приёмной сессии"), Input(_cfg.UploadCode ?? "", t => _cfg.UploadCode = string.IsNullOrWhiteSpace(t) ? null : t.Trim(), width: 160))));
        _export.Children.Add(M(Card(srv, 14, "Surface", 12), bottom: 8));

        // Long folder paths are cut with an ellipsis instead of wrapping.
        var path = T(_set.ExportFolder, 13, true, "Accent", false);
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        _export.Children.Add(M(Card(V(T(Loc.S("Папка для готовых файлов"), 14, true),
            M(Cols(Star(path, 1), Auto(Hs(Btn(Loc.S("Выбрать…"), () =>
            {
                var d = new OpenFolderDialog { Title = Loc.S("Папка для экспорта"), InitialDirectory = _set.ExportFolder };
                // The picker writes ExportDir and saves the settings, then re-renders so the label
                // reads ExportFolder again.
                if (d.ShowDialog(this) == true) { _set.ExportDir = d.FolderName; _set.Save(); RenderExport(); }
            }, "secondary"), Btn(Loc.S("Открыть"), () => { Directory.CreateDirectory(_set.ExportFolder); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _set.ExportFolder + "\"") { UseShellExecute = true }); }, "secondary")))), top: 4)), 14, "Surface", 12), bottom: 8));

        _export.Children.Add(M(Banner(Loc.S("Важно: уже выданный автономный EXE нельзя закрыть или отозвать с сервера — он работает без сети. Для закрытия, строгих сроков и контроля попыток используйте сетевую сессию (вкладка «Сессии и сервер»)."), "Warn"), bottom: 8));
        _export.Children.Add(M(Banner(Loc.S("При первом запуске Windows SmartScreen может показать предупреждение «Windows защитила ваш компьютер», потому что файл не имеет подписи издателя. Нажмите «Подробнее» → «Выполнить в любом случае». В организациях такие файлы может блокировать политика (AppLocker/WDAC) — тогда используйте сетевую сессию или подпишите файл сертификатом организации."), "Warn"), bottom: 10));
        // A non-null value means export is blocked. The button is still added, because Export
        // repeats this check.
        var block = Activation.ExportBlock();
        if (block != null) _export.Children.Add(Banner(Lg.T("Экспорт EXE сейчас недоступен: ", "Експорт EXE зараз недоступний: ") + block + Lg.T(" Откройте вкладку «Лицензия».", " Відкрийте вкладку «Ліцензія»."), "Err"));
        _export.Children.Add(Btn(Loc.S("Экспортировать EXE…"), Export, "primary"));
    }

    RadioButton FbRadio(string key, string title, string sub)
    {
        // The group "fb" keeps the three feedback radios exclusive. Checking one only writes the
        // key, since nothing else depends on it.
        var rb = new RadioButton { GroupName = "fb", IsChecked = _cfg.Feedback == key, Content = V(T(title, 13, true), Muted(sub, 11)) };
        rb.Checked += (_, _) => _cfg.Feedback = key;
        return rb;
    }

    RadioButton Radio(string key, string title, string sub)
    {
        var rb = new RadioButton { GroupName = "kind", IsChecked = _kind == key, Content = V(T(title, 14, true), Muted(sub, 12)) };
        // IsChecked is set before the handler is attached, so building the radio does not fire it.
        // The guard avoids a needless rebuild when the same key is checked again.
        rb.Checked += (_, _) => { if (_kind != key) { _kind = key; RenderExport(); } };
        return rb;
    }

    /// <summary>
    /// This is async void because it is a button callback. The only awaited step is the seal key
    /// request.
    /// </summary>
    async void Export()
    {
        if (_sel == null) return;
        // The checks run in this order: validation and license, then the activation block, and
        // only then any file or network work.
        if (!Preflight(out var err)) { Err(err!, Loc.S("Экспорт"), this); return; }
        var block = Activation.ExportBlock();
        if (block != null) { Err(block, Loc.S("Экспорт"), this); return; }
        // Only IO, access and invalid-file exceptions are reported. IO errors get an extra hint
        // about disk space and permissions.
        try
        {
            Directory.CreateDirectory(_set.ExportFolder);
            var folder = _set.ExportFolder;
            // The name is built as the sanitized title, then " — ", then the kind word and the
            // version. For example, a control export of v3 ends in "контрольная v3.exe".
            var fileName = MainWindow.Safe(_sel.Title) + " — " + (_kind == "control" ? Loc.S("контрольная") : Loc.S("тренировка")) + $" v{_sel.VersionNo}.exe";
            var path = System.IO.Path.Combine(folder, fileName);

            // Привязка к серверу: ключ печати, свой на каждый экспортированный файл.
            if (!string.IsNullOrEmpty(_cfg.UploadUrl))
            {
                // Parsing only validates the address; the parsed value is discarded. The
                // ClientException message is shown as it is.
                try { ServerAddress.Parse(_cfg.UploadUrl, out _); }
                catch (ClientException cex) { Err(cex.Message, Loc.S("Адрес сервера"), this); return; }
                // A server address without a session code is rejected rather than exported
                // half-configured.
                if (string.IsNullOrEmpty(_cfg.UploadCode)) { Err(Loc.S("Укажите код приёмной сессии или очистите адрес сервера."), Loc.S("Экспорт"), this); return; }
            }
            // Cloning keeps the per-export ExportId and SealKey out of the window's shared
            // settings.
            var cfg = Json.Clone(_cfg);
            bool hasSeal = false;
            if (!string.IsNullOrEmpty(cfg.UploadUrl))
            {
                // A client exists only if the user has already connected and signed in to this
                // address; otherwise the export stops.
                var sealClient = _w.Sessions.ClientFor(cfg.UploadUrl!);
                if (sealClient == null) { Err(Loc.S("Чтобы EXE мог отправлять результаты на сервер, сначала подключитесь к этому серверу и войдите: вкладка «Сессии и сервер». Сервер выдаст ключ печати, защищающий результаты от подделки."), Loc.S("Экспорт"), this); return; }
                // A fresh id for every export lets the server issue a separate seal key for each
                // file.
                cfg.ExportId = Ids.Long();
                // hasSeal becomes true only once the server has actually returned a key.
                try { cfg.SealKey = await sealClient.SealKeyAsync(cfg.UploadCode!, cfg.ExportId); hasSeal = true; }
                catch (ClientException cex) { Err(Loc.S("Сервер не выдал ключ печати: ") + cex.Message, Loc.S("Экспорт"), this); return; }
            }

            // The returned path is the file actually written, and it is used from here on instead
            // of the proposed path.
            var result = ExeExporter.Export(_w, PF, _sel, _kind, cfg, path, hasSeal);
            // The byte count is converted to megabytes. For example, 73,400,320 bytes become 70,
            // shown as "70".
            var size = new FileInfo(result).Length / 1024.0 / 1024.0;
            // Explorer opens with the new file already selected.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + result + "\"") { UseShellExecute = true });
            Msg(Loc.F("Готово: {0}\nРазмер {1:0.#} МБ. Это один самодостаточный файл: работает без конструктора, без сети и без установленного .NET.\n\n", result, size) + (_kind == "control" ? Loc.S("Контрольная: ключа ответов в файле нет. Результаты участников (.tmres) импортируйте на вкладке «Результаты».") : Loc.S("Тренировка: ответы находятся внутри файла.")), Loc.S("Экспорт EXE"), this);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidFileException)
        { Err(Loc.S("Не удалось создать файл: ") + ex.Message + (ex is IOException ? Loc.S("\nПроверьте свободное место на диске и права доступа к папке.") : ""), Loc.S("Экспорт"), this); }
    }
}
