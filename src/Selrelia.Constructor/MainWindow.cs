/*
 * Runs the constructor's main window. A left rail of navigation buttons swaps one content host
 * between five pages. A shared Workspace holds the open project, and a ResultStore holds imported
 * results. The constructor builds the pages, then the rail and layout, then wires up toast
 * messages, a 30-second draft autosave and keyboard shortcuts, and finally shows the start page.
 * Creating or opening a project first passes ConfirmDiscard, so unsaved changes can be saved or
 * kept. Result imports go through the store and then register the open project's publications
 * there, and ResolvePublication checks the open project before the store.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Selrelia.Core;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.UI;

namespace Selrelia.Constructor;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Assigned as the first step of the constructor, so it refers to the window being built from
    /// then on; until then it is null despite the non-null type.
    /// </summary>
    public static MainWindow Instance { get; private set; } = null!;
    /// <summary>
    /// Single workspace for the whole window: its Changed event refreshes the title and its Saved
    /// event shows a toast.
    /// </summary>
    public Workspace WS { get; } = new();
    public Selrelia.Core.IO.ResultStore Store { get; }

    readonly ContentControl _host = new();
    readonly StackPanel _nav = new();
    readonly ContentControl _rail = new();
    readonly TextBlock _toast = Ui.T("", 13, true, "Ink");
    readonly Border _toastBox = new();
    /// <summary>
    /// Fires every 30 seconds for the window's lifetime and asks the workspace to autosave a draft.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _auto = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Hides the toast 6 seconds after the latest message, because each message restarts it.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Key of the page last passed to Show, reused by SetLanguage to show the same page again after
    /// rebuilding.
    /// </summary>
    string _current = "start";

    public StartPage Start { get; }
    /// <summary>
    /// Editor and License have private setters because SetLanguage replaces them; the other pages
    /// are built once in the constructor.
    /// </summary>
    public EditorPage Editor { get; private set; }
    public SessionsPage Sessions { get; }
    public ResultsPage Results { get; }
    public LicensePage License { get; private set; }
    /// <summary>
    /// Navigation key to button, used by Show to highlight the active entry.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, Button> _navBtns = new();

    public MainWindow()
    {
        // Set before the pages are created, so code that runs while they are built can already
        // reach the window through Instance.
        Instance = this;
        Title = Loc.S("Тестограф — конструктор тестов");
        Width = 1360; Height = 860; MinWidth = 1000; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        FontFamily = new FontFamily("Segoe UI");
        WindowFit.Apply(this);
        SetResourceReference(BackgroundProperty, "Bg");

        // Store and all pages must exist before Show at the end of the constructor, which picks a
        // page by key.
        Store = new ResultStore(Paths.Results);
        Start = new StartPage(this);
        Editor = new EditorPage(this);
        Sessions = new SessionsPage(this);
        Results = new ResultsPage(this);
        License = new LicensePage(this);

        BuildRail();
        _toastBox.Child = _toast;
        _toastBox.Padding = new Thickness(14, 8, 14, 8);
        _toastBox.CornerRadius = new CornerRadius(8);
        _toastBox.Margin = new Thickness(0, 0, 0, 12);
        _toastBox.HorizontalAlignment = HorizontalAlignment.Center;
        _toastBox.VerticalAlignment = VerticalAlignment.Top;
        _toastBox.Visibility = Visibility.Collapsed;

        // Host and toast share one grid cell; the toast is added last, so it draws on top, pinned
        // to the top centre.
        var center = new Grid();
        center.Children.Add(_host);
        center.Children.Add(_toastBox);

        // The rail column sizes to its content (the 214-wide border) and the centre takes all
        // remaining width.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_rail, 0); Grid.SetColumn(center, 1);
        root.Children.Add(_rail); root.Children.Add(center);
        Content = root;

        // уведомления (потокобезопасно)
        Toast.Shown += (m, err) => Dispatcher.Invoke(() =>
        {
            _toast.Text = m;
            _toast.SetResourceReference(TextBlock.ForegroundProperty, err ? "Err" : "Ok");
            _toastBox.SetResourceReference(Border.BackgroundProperty, err ? "ErrSoft" : "OkSoft");
            _toastBox.Visibility = Visibility.Visible;
            // Stop followed by Start restarts the countdown, so a new message gets the full 6
            // seconds even if an older one is still visible.
            _toastTimer.Stop();
            _toastTimer.Start();
        });
        // Stopping inside the tick makes the timer fire once per message instead of repeating.
        _toastTimer.Tick += (_, _) => { _toastBox.Visibility = Visibility.Collapsed; _toastTimer.Stop(); };

        // автосохранение черновика
        _auto.Tick += (_, _) => WS.AutoSaveDraft();
        // Starts immediately, whether or not a project is open.
        _auto.Start();
        WS.Changed += () => UpdateTitle();
        WS.Saved += () => Toast.Info(Loc.S("Проект сохранён"));

        // Ctrl+S ignores SaveProject's bool result; Cmd wraps each action as an always-enabled
        // command.
        InputBindings.Add(new KeyBinding(new Cmd(() => SaveProject()), Key.S, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Cmd(OpenProjectDialog), Key.O, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Cmd(() => NewProject(ProjectKind.Test)), Key.N, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Cmd(() => Help.Show(this, Help.Constructor)), Key.F1, ModifierKeys.None));

        // OnClosing may cancel the close when unsaved changes are not resolved.
        Closing += OnClosing;
        // Shows the start page, which also sets the initial window title.
        Show("start");
    }

    void BuildRail()
    {
        // Clearing both the panel and the key map lets SetLanguage call this again without
        // duplicating buttons, and every Loc.S text is read again in the current language.
        _nav.Children.Clear(); _navBtns.Clear();
        var head = Ui.V(Ui.T(Loc.S("Тестограф"), 22, true, "Accent"),
            Ui.M(Ui.Muted(Loc.S("конструктор тестов"), 12), top: 0));
        head.Margin = new Thickness(6, 4, 0, 18);

        var rail = new Border { Width = 214, Padding = new Thickness(12, 16, 12, 12) };
        rail.SetResourceReference(Border.BackgroundProperty, "Surface");
        var inner = new DockPanel();
        var footer = Ui.V(
            Ui.M(Ui.Btn(Loc.S("?  Справка (F1)"), () => Help.Show(this, Help.Constructor), "secondary"), bottom: 8),
            Ui.M(LicensePage.LangSwitch(this), bottom: 8),
            Ui.Muted("v1.0 · .NET 10", 11));
        // The footer is docked at the bottom and added before col, so col, as the DockPanel's last
        // child, fills the remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);
        var col = Ui.V(head, _nav);
        inner.Children.Add(footer);
        inner.Children.Add(col);
        rail.Child = inner; _rail.Content = rail;

        // These keys must match the cases of the switch in Show.
        AddNav("start", Loc.S("🏠  Старт"), () => Show("start"));
        AddNav("editor", Loc.S("✏  Редактор"), () => Show("editor"));
        AddNav("sessions", Loc.S("🌐  Сессии и сервер"), () => Show("sessions"));
        AddNav("results", Loc.S("📊  Результаты"), () => Show("results"));
        AddNav("license", Loc.S("🔑  Лицензия"), () => Show("license"));
    }

    /// <summary>Переключает язык интерфейса и пересобирает страницы.</summary>
    public void SetLanguage(string code)
    {
        // Selecting the current language does nothing, so no pages are rebuilt.
        if (code == Lg.Code) return;
        Lg.Code = code;
        // Only Editor and License are recreated; the editor is then reloaded with the open
        // project, if there is one.
        Editor = new EditorPage(this);
        License = new LicensePage(this);
        if (WS.Has) Editor.Load();
        BuildRail();
        // The host still holds the old page's Root, so showing _current again puts the new
        // instance in place.
        Show(_current);
        Toast.Info(Loc.S("Язык интерфейса изменён"));
    }

    void AddNav(string key, string text, Action click)
    {
        // Every button starts with GhostButton; Show switches the active one to PrimaryButton.
        var b = new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 4), FontSize = 14, Style = Ui.S("GhostButton") };
        b.Click += (_, _) => click();
        // A repeated key overwrites the stored button, but the earlier one stays in the panel.
        _navBtns[key] = b;
        _nav.Children.Add(b);
    }

    public void Show(string key)
    {
        _current = key;
        // Any unknown key falls back to Start while _current keeps the unknown key; for example,
        // Show("x") shows Start with no button highlighted.
        IPage page = key switch { "editor" => Editor, "sessions" => Sessions, "results" => Results, "license" => License, _ => Start };
        _host.Content = page.Root;
        page.OnShow();
        // Restyles every button on each call, so exactly one matches the current key, or none for
        // an unknown key.
        foreach (var (k, b) in _navBtns) b.Style = k == key ? Ui.S("PrimaryButton") : Ui.S("GhostButton");
        UpdateTitle();
    }

    /// <summary>
    /// The title is the translated prefix followed by the project title, plus " •" while dirty; for
    /// example, a dirty project titled Quiz ends in "Quiz •", and with no project the subtitle is
    /// used instead.
    /// </summary>
    void UpdateTitle()
        => Title = Loc.S("Тестограф — ") + (WS.Has ? WS.P.Title + (WS.Dirty ? " •" : "") : Loc.S("конструктор тестов"));

    // ---------------- проекты ----------------

    void OnClosing(object? s, CancelEventArgs e)
    {
        // Asks only when a project is open and has unsaved changes; otherwise the window closes
        // without asking.
        if (WS.Has && WS.Dirty)
        {
            var r = MessageBox.Show(this, Loc.S("В проекте есть несохранённые изменения. Сохранить перед выходом?"), Loc.S("Тестограф"),
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Cancel, or Yes followed by a cancelled or failed save, keeps the window open; No
            // closes without saving.
            if (r == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            if (r == MessageBoxResult.Yes && !SaveProject()) { e.Cancel = true; return; }
        }
        // Runs only once closing is settled, so the LAN host keeps running if the user cancels.
        if (LanHost.Running) LanHost.Stop();
    }

    /// <summary>Сохранение в текущий файл; для нового — диалог.</summary>
    public bool SaveProject()
    {
        // With no project there is nothing to save, and the call reports failure.
        if (!WS.Has) return false;
        try
        {
            // A null path means the project has never been written to a file, so a name is asked
            // for; cancelling the dialog returns false.
            if (WS.File.Path == null)
            {
                // The suggested file name is the project title passed through Safe.
                var dlg = new SaveFileDialog { Filter = Loc.S("Проект Тестографа (*.tmproj)|*.tmproj"), FileName = Safe(WS.P.Title) + ".tmproj", Title = Loc.S("Сохранить проект") };
                if (dlg.ShowDialog(this) != true) return false;
                WS.Save(dlg.FileName);
            }
            else WS.Save(null);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught and reported; any other exception propagates to
            // the caller.
            Ui.Err(Loc.S("Не удалось сохранить: ") + ex.Message + Loc.S("\nЕсли на диске нет места, освободите его — черновик сохранён автоматически."), owner: this);
            return false;
        }
    }

    public void SaveAs()
    {
        // Does nothing without an open project.
        if (!WS.Has) return;
        // The dialog is shown before any file work, so cancelling it leaves nothing behind.
        var dlg = new SaveFileDialog { Filter = Loc.S("Проект Тестографа (*.tmproj)|*.tmproj"), FileName = Safe(WS.P.Title) + Loc.S(" (копия).tmproj"), Title = Loc.S("Сохранить копию теста") };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // копия — под новым именем, не привязана к текущему файлу
            var original = WS.File.Path;
            // When the project has a file, the copy is loaded from that file on disk; otherwise
            // the current state is first written to a temporary file.
            var copy = ProjectFile.Load(original ?? SaveTemp());
            // A new id and a title suffix make the copy a separate project, and clearing
            // publications and versions means it starts with none of them.
            copy.Project.Id = Ids.Long();
            copy.Project.Title += Loc.S(" (копия)");
            copy.Publications.Clear(); copy.Versions.Clear();
            copy.Save(dlg.FileName);
            Toast.Info(Loc.S("Копия теста сохранена"));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidFileException)
        {
            Ui.Err(Loc.S("Не удалось создать копию: ") + ex.Message, owner: this);
        }
    }

    string SaveTemp()
    {
        // The temporary name is "tm-copy-" plus the first 6 hex digits of a new GUID in N format.
        var p = Path.Combine(Path.GetTempPath(), "tm-copy-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmproj");
        WS.File.Save(p);
        // The path is reset to null so the workspace stays without a file, and a later SaveProject
        // still asks for a name.
        WS.File.Path = null;
        return p;
    }

    public static string Safe(string s)
    {
        // Each character that is invalid in file names becomes '_', then the result is cut to 80
        // characters; for example, "A/B: test" becomes "A_B_ test".
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Length > 80 ? s[..80] : s;
    }

    public void NewProject(ProjectKind kind)
    {
        if (!ConfirmDiscard()) return;
        // The kind decides both the project type and its default title.
        WS.New(kind == ProjectKind.Module ? Loc.S("Новый учебный модуль") : Loc.S("Новый тест"), kind);
        // The editor loads the new project before it is shown.
        Editor.Load();
        Show("editor");
    }

    public bool ConfirmDiscard()
    {
        // Returns true when there is nothing to lose; for Yes, the result of SaveProject decides,
        // so a cancelled save dialog also aborts.
        if (!WS.Has || !WS.Dirty) return true;
        var r = MessageBox.Show(this, Loc.S("Сохранить изменения текущего проекта?"), Loc.S("Тестограф"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (r == MessageBoxResult.Cancel) return false;
        if (r == MessageBoxResult.No) return true;
        return SaveProject();
    }

    public void OpenProjectDialog()
    {
        var dlg = new OpenFileDialog { Filter = Loc.S("Проект Тестографа (*.tmproj)|*.tmproj|Все файлы|*.*"), Title = Loc.S("Открыть проект") };
        // A cancelled dialog opens nothing.
        if (dlg.ShowDialog(this) == true) OpenProject(dlg.FileName);
    }

    public void OpenProject(string path)
    {
        // Confirmation comes before any file is read, so cancelling keeps the current project
        // untouched.
        if (!ConfirmDiscard()) return;
        // Invalid files report their Reason and Where, and IO errors report their message; other
        // exceptions propagate, and the editor is only reloaded after a successful open.
        try
        {
            // The user is asked only when a newer draft exists; declining opens the file itself.
            if (WS.HasNewerDraft(path) && Ui.Ask(Loc.S("Найден более свежий автосохранённый черновик этого проекта (возможно, программа закрылась неожиданно). Восстановить его?"), Loc.S("Черновик"), this))
                WS.OpenDraftOf(path);
            else
                WS.Open(path);
            Editor.Load();
            Show("editor");
        }
        catch (InvalidFileException ex) { Ui.Err(Loc.F("Не удалось открыть проект.\n{0}\n{1}", ex.Reason, ex.Where), Loc.S("Открытие проекта"), this); }
        catch (IOException ex) { Ui.Err(Loc.S("Не удалось прочитать файл: ") + ex.Message, Loc.S("Открытие проекта"), this); }
    }

    // ---------------- импорт результатов ----------------

    public void ImportResultsDialog(bool folder = false)
    {
        // Stays null when either dialog is cancelled, which ends the import.
        System.Collections.Generic.IEnumerable<string>? files = null;
        if (folder)
        {
            var fd = new OpenFolderDialog { Title = Loc.S("Папка с файлами результатов") };
            // In folder mode the folder path is passed as the only entry.
            if (fd.ShowDialog(this) == true) files = new[] { fd.FolderName };
        }
        else
        {
            var dlg = new OpenFileDialog { Filter = Loc.S("Результаты Тестографа (*.tmres)|*.tmres"), Multiselect = true, Title = Loc.S("Импорт результатов") };
            if (dlg.ShowDialog(this) == true) files = dlg.FileNames;
        }
        if (files == null) return;

        // The import receives the one-attempt-per-code flag and the export registry lookup, and
        // returns the reports shown in the dialog below.
        var reports = Store.ImportMany(files, ImportOneAttemptPerCode, ExportRegistry.Lookup);
        // The open project's publications are saved to the store after the import.
        RegisterPublicationsForImport();
        var win = new ImportReportWindow(reports) { Owner = this };
        // The report window is modal; the results page is refreshed and shown only after it
        // closes.
        win.ShowDialog();
        Results.OnShow();
        Show("results");
    }

    /// <summary>
    /// Read on each import, so a change applies to the next one.
    /// </summary>
    public bool ImportOneAttemptPerCode { get; set; }

    /// <summary>Публикации открытого проекта регистрируются в хранилище — попытки привязываются даже к несохранённому в файл тесту.</summary>
    public void RegisterPublicationsForImport()
    {
        if (!WS.Has) return;
        // Each publication of the open project is stored together with its media.
        foreach (var pub in WS.File.Publications)
            Store.SavePublication(pub, WS.File.MediaFor(pub));
    }

    /// <summary>Публикация по хешу: приоритет — открытый проект, затем хранилище.</summary>
    public Publication? ResolvePublication(string hash)
    {
        // A publication in the open project wins over a stored one with the same hash; null is
        // returned when neither has it.
        var fromWs = WS.Has ? WS.File.FindPublication(hash) : null;
        if (fromWs != null) return fromWs;
        var stored = Store.LoadPublication(hash);
        return stored?.Item1;
    }

    /// <summary>
    /// Always executable; since that never changes, the CanExecuteChanged accessors are empty.
    /// </summary>
    sealed class Cmd : ICommand
    {
        readonly Action _a;
        public Cmd(Action a) { _a = a; }
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? p) => true;
        public void Execute(object? p) => _a();
    }
}
