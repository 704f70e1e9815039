/*
 * Provides the constructor's modal dialogs. A shared base window fixes size, placement, font and
 * themed background. The bulk import window re-parses pasted template text with TextImporter after
 * typing pauses, shows a preview with errors and parsed questions, and on confirmation appends
 * those questions to the main window's project, attaching images found by file name in a folder
 * the user picks. The versions window lists the file's saved snapshots newest first, counts
 * question differences against the current draft, and restores a chosen snapshot after
 * confirmation. Both windows reach the project only through the main window passed to their
 * constructors.
 */
namespace Selrelia.Constructor;
using System; using System.IO; using System.Collections.Generic;
using System.Windows; using System.Windows.Controls; using System.Linq;
using Selrelia.Core.Model; using Selrelia.Core.IO; using Selrelia.Core.Authoring; using Selrelia.Core;
using static Selrelia.UI.Ui;

/// <summary>Window with the standard dialog look: centred on the owner, themed background, no taskbar entry.</summary>
public abstract class DialogBase : Window{
    protected DialogBase(string title, double w, double h){
        Title = title; Width = w; Height = h; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        // SetResourceReference keeps the background bound to the "Bg" resource, so it follows
        // theme changes made while the dialog is open, which a direct assignment would not.
        SetResourceReference(BackgroundProperty, "Bg"); UseLayoutRounding = true; FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
    }
}

/// <summary>Bulk text import: paste an authoring template ↔ live preview ↔ insert into project.</summary>
public sealed class BulkImportWindow : DialogBase{
    private readonly MainWindow _w; private readonly System.Windows.Controls.TextBox _text; private readonly StackPanel _preview = new(); private readonly Button _add;
    /// <summary>
    /// Each text change restarts this timer, so parsing happens once, 350 ms after the last
    /// keystroke; five keys typed 100 ms apart give a single parse.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _debounce = new(){ Interval = System.TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// _res is the last parse result and is what AddToProject inserts, so the project receives the
    /// same questions the preview showed; _imageDir stays null until a folder is chosen.
    /// </summary>
    private ImportResult? _res; private string? _imageDir;
    public string? FirstAddedId{get;private set;}
    public BulkImportWindow(MainWindow w) : base(Loc.S("Массовая вставка вопросов из текста"), 1180, 760){
        _w = w;
        _text = Input("", null, multiline:true);
        _text.FontFamily = new System.Windows.Media.FontFamily("Consolas"); _text.AcceptsTab=true; _text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _text.TextChanged += (_,_) => { _debounce.Stop(); _debounce.Start(); };
        // Stopping inside Tick makes the timer fire once per pause rather than repeatedly.
        _debounce.Tick += (_,_) => { _debounce.Stop(); Parse(); };
        _add = Btn(Loc.S("Добавить в проект"), AddToProject, "primary"); _add.IsEnabled=false;
        // Choosing a folder re-parses at once so the found/not-found image marks refresh.
        var picker = Btn(Loc.S("Папка с картинками…"), ()=>{ var d = new Microsoft.Win32.OpenFolderDialog{ Title = Loc.S("Папка, где лежат картинки из строк «Картинка: имя»") }; if (d.ShowDialog(this) is true) { _imageDir = d.FolderName; Parse(); } }, "secondary");
        var help = Card(V(T(Loc.S("Синтаксис"),13,true), Muted(Loc.S("1. Текст вопроса   — начало вопроса\na) вариант *   — правильный (звёздочка в конце, «+» в начале или строка «Ответ: a»)\n= ответ1 | ответ2   — короткий текст\nлевое => правое   — сопоставление;  ~ элемент   — порядок\nТип: открытый | скриншот | область;  Область: x,y,ширина,высота\nТема:, Сложность:, Баллы:, Пояснение:, Картинка:, Блок:\n# Тема: …  и  @сложность: 2  — значения для следующих вопросов"),11.5)), 10, "AccentSoft", 8);
        var tools = Hs(Btn(Loc.S("Вставить образец"), ()=> _text.Text = TextImporter.SampleFor(Loc.Lang), "secondary"), picker);
        DockPanel.SetDock(tools, Dock.Top); tools.Margin = new Thickness(0,0,0,8);
        DockPanel.SetDock(help, Dock.Bottom); help.Margin = new Thickness(0,8,0,0);
        var left = new DockPanel(); left.Children.Add(tools); left.Children.Add(help); left.Children.Add(_text);
        var buttons = Hs(_add, Btn(Loc.S("Отмена"), ()=>DialogResult=false));
        DockPanel.SetDock(buttons, Dock.Bottom); buttons.Margin = new Thickness(0,8,0,0);
        var pane = new DockPanel(); pane.Children.Add(buttons);
        pane.Children.Add(new ScrollViewer{ Content = _preview, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var g = new Grid{ Margin = new Thickness(16) };
        g.ColumnDefinitions.Add(new ColumnDefinition{ Width = new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});
        g.ColumnDefinitions.Add(new ColumnDefinition{ Width = new System.Windows.GridLength(14)});
        g.ColumnDefinitions.Add(new ColumnDefinition{ Width = new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});
        Grid.SetColumn(left,0); Grid.SetColumn(pane,2);
        g.Children.Add(left); g.Children.Add(pane);
        Content = g;
        // The first parse shows the placeholder text and leaves the add button disabled.
        Parse();
    }
    /// <summary>
    /// Rebuilds the preview from scratch. Questions that did parse are listed even when errors
    /// exist, but adding is enabled only when there are no errors and at least one question.
    /// </summary>
    private void Parse(){
        _preview.Children.Clear();
        // Clearing _res here makes AddToProject return early for empty text.
        if (string.IsNullOrWhiteSpace(_text.Text)){ _preview.Children.Add(Muted(Loc.S("Вставьте текст слева — здесь появится предпросмотр. Проект не меняется, пока вы не нажмёте «Добавить в проект»."))); _add.IsEnabled=false; _res=null; return; }
        var r = TextImporter.Parse(_text.Text); _res=r;
        if (!r.Ok){ _preview.Children.Add(M(Banner(Loc.F("Найдено ошибок: {0}. Проект не изменён. Исправьте текст — предпросмотр обновится сам.", r.Errors.Count),"Err"), bottom:8)); foreach(var e in r.Errors) _preview.Children.Add(M(Card(T(Loc.F("Строка {0}: {1}", e.Line, e.Message),13,false,"Err"),10,"ErrSoft",8), bottom:4)); _add.IsEnabled=false; }
        else _preview.Children.Add(M(Banner(Loc.F("Распознано вопросов: {0}. Ошибок нет.", r.Questions.Count),"Ok"), bottom:8));
        int n=0;
        foreach (var q in r.Questions){
            n++;
            var row = V(
                Hs(M(T($"{n}.",13,true,"Muted",false), right:6),
                   Chip(QuestionTypeInfo.Title(q.Type)), Chip(q.Topic.Length>0?q.Topic:Loc.S("без темы")), Chip(Loc.F("сл. {0}",q.Difficulty)), Chip(Loc.F("{0:0.##} б",q.Points))),
                M(T(q.Text,13), top:4,bottom:2));
            // Only the first eight choices are shown; ordering items get "~", correct choices "✓",
            // the rest "•".
            foreach (var c in q.Choices.Take(8)) row.Children.Add(T((q.Type==QuestionType.Ordering?"~ ": c.Correct?"✓ ":"• ")+c.Text, 12.5, c.Correct, c.Correct? "Ok":"Muted"));
            foreach (var pr in q.Pairs) row.Children.Add(T(pr.Left+" → "+pr.Right, 12.5, false, "Muted"));
            if (q.AcceptedAnswers.Count>0) row.Children.Add(T("= "+string.Join(" | ", q.AcceptedAnswers), 12.5, false,"Ok"));
            // An image id starting with "@" holds a file name still to be resolved; the text after
            // "@" is looked up in the chosen folder.
            if (q.ImageId?.StartsWith("@") == true) row.Children.Add(T("\U0001F5BC "+ q.ImageId.Substring(1) + (ImageFound(q.ImageId.Substring(1)) ? Loc.S(" (найдена)") : Loc.S(" — файл не найден, выберите папку с картинками")), 12, false, ImageFound(q.ImageId.Substring(1))?"Ok":"Warn"));
            _preview.Children.Add(M(Card(row,10,"Surface",12,"Line"), bottom:6));
        }
        _add.IsEnabled = r.Ok && r.Questions.Count>0;
    }
    /// <summary>
    /// Matches file names case-insensitively in the folder's top level only; with no folder it is
    /// always false.
    /// </summary>
    private bool ImageFound(string name) { return _imageDir != null && Directory.EnumerateFiles(_imageDir).Any(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)); }
    private void AddToProject(){
        if (_res is not { Ok:true }) return;
        var f = _w.WS.File; var missing = new List<string>();
        foreach (Question q in _res.Questions) {
            if (q.ImageId?.StartsWith("@") == true) {
                // The placeholder is cleared first, so a question whose image is not found or
                // fails to load ends up with no image rather than the "@" name.
                string name = q.ImageId.Substring(1); q.ImageId = null;
                string? path = _imageDir == null ? null : Directory.EnumerateFiles(_imageDir).FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
                // Only InvalidFileException and IOException are caught and recorded; any other
                // exception stops the loop partway through.
                if (path != null) { try { q.ImageId = f.AddMedia(File.ReadAllBytes(path), path).Id; } catch (Exception ex) when (ex is Selrelia.Core.IO.InvalidFileException || ex is System.IO.IOException) { missing.Add(name + ": " + ex.Message); } }
                else missing.Add(name + Loc.S(" (файл не найден)"));
            }
            // A question naming an unknown case id creates a case block titled with that id; later
            // questions with the same id find it, so no duplicate is made.
            if (!string.IsNullOrEmpty(q.CaseId) && _w.WS.P.Cases.All(c => c.Id != q.CaseId)) _w.WS.P.Cases.Add(new Selrelia.Core.Model.CaseBlock { Id = q.CaseId, Title = q.CaseId });
            _w.WS.P.Questions.Add(q);
        }
        // Null when the result holds no questions.
        FirstAddedId = _res.Questions.FirstOrDefault()?.Id;
        if (missing.Count > 0) Selrelia.UI.Ui.Msg(Loc.S("Вопросы добавлены. Не удалось подключить картинки:\n") + string.Join("\n", missing) + Loc.S("\nДобавьте их вручную в редакторе вопроса."), Loc.S("Массовая вставка"), this);
        Toast.Info(Loc.F("Добавлено вопросов: {0}", _res.Questions.Count)); DialogResult = true;
    }
}

/// <summary>History of project versions: view, diff summary, rollback, manual save.</summary>
public sealed class VersionsWindow : DialogBase{
    private readonly MainWindow _w; private readonly StackPanel _rows = new(); private readonly TextBlock _diff;
    public VersionsWindow(MainWindow w) : base(Loc.S("История версий проекта"), 820, 640){
        _w = w;
        // Prompt returns null on cancel, in which case nothing is saved; otherwise the list is
        // rebuilt so the new version appears.
        var save = Btn(Loc.S("Сохранить версию сейчас…"), () =>{ var note = Selrelia.UI.Ui.Prompt(Loc.S("Версия"), Loc.S("Короткое описание версии:"), Loc.S("Ручное сохранение версии"), owner: this); if (note != null) { w.WS.File.SaveVersion(note); w.WS.Mark(); Render(); } },"primary");
        Content = new Border{ Padding = new Thickness(20), Child = V(H(Loc.S("История версий"),22), M(Muted(Loc.S("Версии черновика. Откат сохраняет текущее состояние как отдельную версию, поэтому ничего не теряется. Неизменяемые опубликованные версии — в окне «Публикации и экспорт EXE».")),top:4,bottom:10), M(save,bottom:10),
            new ScrollViewer{ Content=_rows, Height=400, VerticalScrollBarVisibility=ScrollBarVisibility.Auto}, M(_diff = new TextBlock(),top:10)) };
        Render();
    }
    private void Render(){
        _rows.Children.Clear();
        // Sorted by descending number so the newest version is on top.
        var list = _w.WS.File.Versions.OrderByDescending(v=>v.No).ToList();
        if (list.Count==0) _rows.Children.Add(Muted(Loc.S("Версий пока нет. Они создаются при публикации и при ручном сохранении.")));
        foreach (var v in list){
            var row = Cols(Px(T("#"+v.No,14,true),50),
                Star(V(T(v.Note,13,true), Muted(Loc.F("{0:dd.MM.yyyy HH:mm} · вопросов {1}", v.At.ToLocalTime(), v.Questions),12)),1),
                Auto(Hs(Btn(Loc.S("Что изменилось"),()=>ShowDiff(v),"secondary"), Btn(Loc.S("Откатить"),()=>Rollback(v),"danger"))));
            _rows.Children.Add(M(Card(row,10,"Surface",12,"Line"), bottom:6));
        }
    }
    /// <summary>
    /// Compares the snapshot with the live project by question id; a question counts as changed
    /// when its serialized JSON differs. Example: old {A, B}, current {B, C} with B edited gives
    /// added 1, removed 1, changed 1. Ids must be unique within each project, since ToDictionary
    /// throws on a repeated key.
    /// </summary>
    private void ShowDiff(VersionSnapshot v){
        var old = Json.De<Project>(v.Json)!; var cur = _w.WS.P;
        var oldIds = old.Questions.ToDictionary(q=>q.Id); var curIds = cur.Questions.ToDictionary(q=>q.Id);
        int added = curIds.Keys.Count(k=>!oldIds.ContainsKey(k)), removed = oldIds.Keys.Count(k=>!curIds.ContainsKey(k));
        int changed = curIds.Count(kv=>oldIds.TryGetValue(kv.Key,out var o) && Json.Ser(o)!=Json.Ser(kv.Value));
        _diff.Text = Loc.F("Версия #{0} → текущий черновик: добавлено вопросов {1}, удалено {2}, изменено {3}.", v.No, added, removed, changed) + (old.Title!=cur.Title? Loc.F(" Название: «{0}» → «{1}».", old.Title, cur.Title):"");
    }
    private void Rollback(VersionSnapshot v){
        if (!Selrelia.UI.Ui.Ask(Loc.F("Откатить черновик к версии #{0}? Текущее состояние будет сохранено как новая версия.", v.No), Loc.S("Откат"), owner: this)) return;
        // After the restore the editor is reloaded and the list re-rendered so both reflect the
        // file's state after the call.
        _w.WS.File.RestoreVersion(v); _w.WS.Mark(); _w.Editor.Load(); _w.Editor.ShowTab("question"); Render(); Toast.Info(Loc.S("Черновик восстановлен из версии #")+v.No);
    }
}
