/*
 * Lets a teacher choose a server (a built-in LAN entry or a saved profile), connect to it through
 * a `TmClient`, log in, and manage sessions on it: creating them, changing their state, and
 * reviewing participants, attempts, grades, signals, the tournament board and the audit log. All
 * state lives in the fields: profile, client, server info, status text, loaded sessions, selected
 * session and active tab. Almost every handler changes these fields and then calls `Render`, which
 * rebuilds the whole visual tree into `_root`. The expected order is `CheckServer` (or starting
 * the LAN server), then `Login`, then `LoadSessions`; sessions load only once the client holds a
 * token. Network calls go through `Run`, which turns the expected failures into error toasts.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Selrelia.Client;
using Selrelia.Core;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;
using Selrelia.UI;

namespace Selrelia.Constructor;

/// <summary>«Сессии и сервер»: подключение (личный компьютер, свой сервер по адресу или LAN-сервер конструктора),
/// список и управление сессиями, участники, попытки, сигналы, аудит.</summary>
public sealed class SessionsPage : IPage
{
    /// <summary>
    /// Owner window: it parents every dialog and gives access to the workspace, the local result
    /// store and the results page.
    /// </summary>
    private readonly MainWindow _w;
    /// <summary>
    /// Stable host element handed out as `Root`; each `Render` replaces only its `Content`.
    /// </summary>
    private readonly ContentControl _root = new();
    public UIElement Root => _root;

    /// <summary>
    /// Null until `OnShow` runs; later code dereferences it with `!`, so the page must be shown
    /// before any button handler can fire.
    /// </summary>
    private ServerProfile? _profile;
    /// <summary>
    /// May be the shared `LanHost.Client`, so the disposal paths check for that instance and leave
    /// it alone.
    /// </summary>
    private TmClient? _client;
    private ServerInfo? _info;
    /// <summary>
    /// An empty string makes the connection card show the hint text instead of a status.
    /// </summary>
    private string _status = "";
    /// <summary>
    /// Replaced wholesale by `LoadSessions` and cleared whenever the profile changes or the LAN
    /// server stops.
    /// </summary>
    private List<SessionView> _sessions = new();
    /// <summary>
    /// Matched to sessions by `Id`; `LoadSessions` swaps in the fresh object with the same Id, or
    /// null if that session is gone.
    /// </summary>
    private SessionView? _sel;
    /// <summary>
    /// Tab key that survives re-renders and switching between sessions; `TabContent` treats any
    /// unknown key as the overview.
    /// </summary>
    private string _tab = "overview";
    /// <summary>
    /// Default LAN port. The port box only overwrites it with values from 1024 to 65535.
    /// </summary>
    private int _lanPort = 5280;

    public SessionsPage(MainWindow w) { _w = w; }

    /// <summary>
    /// A new object on every access; code recognises it by `Id` "lan" and `Kind` "lan", not by
    /// reference.
    /// </summary>
    private ServerProfile LanProfile => new() { Id = "lan", Name = Loc.S("Этот компьютер (LAN)"), Kind = "lan", Url = $"http://127.0.0.1:{_lanPort}" };
    /// <summary>
    /// The LAN entry always comes first, so index 0 in the combo is LAN and the other indexes map
    /// onto the saved profiles in order.
    /// </summary>
    private List<ServerProfile> All() => new[] { LanProfile }.Concat(Profiles.Items).ToList();

    /// <summary>Клиент для выбранного профиля, если он подключён именно к нему.</summary>
    public TmClient? ClientFor(string url)
    {
        // Returns a client only when one exists and it holds a token.
        if (_client == null || _client.Token == null) return null;
        try
        {
            // Addresses are compared only by host and port, so differences in scheme or path do
            // not count. A parse failure anywhere makes the whole method return null.
            var a = ServerAddress.Parse(url, out _);
            bool Same(string u) { var b = ServerAddress.Parse(u, out _); return a.Host == b.Host && a.Port == b.Port; }
            // LAN-сервер: участники и EXE обращаются к нему по адресу в сети, а не по 127.0.0.1
            return Same(_client.Base.ToString()) || (_profile?.Kind == "lan" && LanHost.Addresses().Any(Same)) ? _client : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reloads profiles from storage, then finds the current profile again by Id so changes saved
    /// elsewhere are picked up. If it is no longer listed, the old object is kept. On the first
    /// show it falls back to the LAN profile.
    /// </summary>
    public void OnShow() { Profiles.Load(); _profile = Profiles.Items.FirstOrDefault(p => p.Id == _profile?.Id) ?? _profile ?? LanProfile; Render(); }

    /// <summary>
    /// Fire-and-forget runner: callers continue at once. `after` runs only if `f` completes without
    /// throwing. Client, IO, access and invalid-operation exceptions become error toasts; any other
    /// exception is not caught here.
    /// </summary>
    private static async void Run(Func<Task> f, Action? after = null)
    {
        try { await f(); after?.Invoke(); }
        catch (ClientException e) { Toast.Error(e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { Toast.Error(e.Message); }
    }

    private void Render()
    {
        // Full rebuild: every call recreates the header, connection card, session list and detail
        // panel from the current fields.
        var root = Ui.V(Ui.H(Loc.S("Сессии и сервер"), 26));

        var profs = All();
        // `FindIndex` returns -1 when the current profile is not in the list; `Math.Max` turns
        // that into 0, the LAN entry.
        var idx = Math.Max(0, profs.FindIndex(p => p.Id == _profile?.Id));
        var combo = Ui.Combo(profs.Select(p => p.Name + (p.Kind == "lan" ? "" : " · " + p.Url)), idx, i =>
        {
            // Switching profile disposes the old client unless it is the shared LAN client. It
            // then resets the connection, server info, sessions and selection, so the user must
            // check the connection again.
            if (_client != LanHost.Client) _client?.Dispose();
            _profile = profs[i]; _client = null; _info = null; _sessions.Clear(); _sel = null; Render();
        }, 380);
        root.Children.Add(Ui.M(Ui.Card(Ui.V(Ui.Wrap(Ui.M(combo, 0, 0, 8, 0), Ui.Btn(Loc.S("Добавить сервер…"), AddProfile, "secondary"),
            Ui.Btn(Loc.S("Проверить связь"), CheckServer, "secondary"),
            Ui.Btn(Loc.S("Войти…"), Login, "secondary"),
            Ui.Btn(Loc.S("Обновить"), Refresh, "primary")),
            Ui.M(Ui.T(_status.Length == 0 ? Loc.S("Выберите сервер и нажмите «Проверить связь».") : _status, 13, false, "Muted"), 0, 8, 0, 0)), 14), 0, 8, 0, 10));

        // LAN profiles get the start/stop panel; every other profile gets a note about server
        // types and the TLS/http rule.
        if (_profile!.Kind == "lan") root.Children.Add(LanPanel());
        else root.Children.Add(Ui.M(Ui.Muted(Loc.S("Серверы: «сервер владельца» (адрес даёт администратор) или собственный — см. документ «Как создать свой сервер». Проверка TLS-сертификата всегда включена; http:// допустим только в локальной сети."), 12), 0, 0, 0, 10));

        // Without a client, only the warning banner is added and the method returns before the
        // session list or details are built.
        if (_client == null)
        {
            root.Children.Add(Ui.Banner(Loc.S("Нет подключения. Для LAN нажмите «Запустить LAN-сервер», для остальных — «Проверить связь» и «Войти…»."), "Warn"));
            _root.Content = Wrap(root);
            return;
        }

        // список сессий
        var listInner = Ui.V(Ui.M(Ui.Btn(Loc.S("＋ Новая сессия…"), NewSession, "primary"), 0, 0, 0, 8));
        // Each session becomes a button. The selected one, matched by Id, uses the primary style
        // and accent text colour.
        foreach (var s in _sessions)
        {
            var b = new Button { Style = Ui.S(_sel?.Id == s.Id ? "PrimaryButton" : "GhostButton"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 0, 0, 3), Padding = new System.Windows.Thickness(10, 7, 10, 7) };
            var fg = _sel?.Id == s.Id ? "AccentInk" : "Ink";
            b.Content = Ui.V(Ui.T(s.Title, 13, true, fg), Ui.T(Loc.F("{0} · {1} · уч. {2}", s.Code, StateName(s.State), s.Participants), 11, false, fg));
            // The closure captures this loop's session. Clicking selects it and re-renders; the
            // current tab key is kept.
            b.Click += (_, _) => { _sel = s; Render(); };
            listInner.Children.Add(b);
        }
        // The "new session" button stays above the empty-list message, so a session can still be
        // created.
        if (_sessions.Count == 0) listInner.Children.Add(Ui.Muted(Loc.S("Сессий пока нет.")));
        var list = Ui.Card(listInner);
        list.Width = 300;
        list.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        list.Margin = new System.Windows.Thickness(0, 0, 14, 0);

        // детали выбранной
        var details = new Grid();
        // The auto-width column holds the list, which has a fixed 300 px width; the star column
        // gives the rest of the width to the details.
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(list, 0);
        details.Children.Add(list);
        // `Detail` starts an asynchronous fetch for the active tab, so every `Render` with a
        // selection triggers network calls.
        var right = Detail();
        Grid.SetColumn(right, 1);
        details.Children.Add(right);
        root.Children.Add(details);

        _root.Content = Wrap(root);
    }

    /// <summary>
    /// Shared outer wrapper: page padding plus vertical scrolling only when the content overflows.
    /// </summary>
    private static UIElement Wrap(UIElement e) => new ScrollViewer
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = new Border { Padding = new System.Windows.Thickness(28, 20, 28, 28), Child = e }
    };

    /// <summary>
    /// Known server states map to localized labels; any other state string is shown as it is.
    /// </summary>
    private static string StateName(string s) => s switch { "open" => Loc.S("открыта"), "entry_closed" => Loc.S("вход закрыт"), "finished" => Loc.S("завершена"), _ => s };

    // ===== LAN =====

    private UIElement LanPanel()
    {
        // Text that does not parse, or lies outside 1024–65535, is ignored silently. Typing "80"
        // keeps the previous port; "8080" replaces it.
        var portBox = Ui.Input(_lanPort.ToString(), t => { if (int.TryParse(t, out var p) && p is > 1023 and < 65536) _lanPort = p; }, width: 80);
        var row = Ui.V();
        // While stopped, the panel offers the port box and the start button; while running, it
        // lists the addresses and offers a stop button.
        if (!LanHost.Running)
        {
            row.Children.Add(Ui.M(Ui.T(Loc.S("LAN-сервер работает на этом компьютере без интернета, пока открыт конструктор. Участники подключаются по адресу в вашей сети.")), 0, 0, 0, 8));
            row.Children.Add(Ui.Hs(Ui.M(Ui.T(Loc.S("Порт:"), 13, false, "Muted", false), 0, 6, 6, 0), portBox,
                Ui.M(Ui.Btn(Loc.S("Запустить LAN-сервер"), () =>
                {
                    // On success, switches to the shared LAN client and the LAN profile and starts
                    // `CheckServer`. Because that check runs asynchronously, the `Render` below
                    // runs first and the check renders again when it finishes.
                    if (LanHost.Start(_lanPort)) { _client = LanHost.Client; _profile = LanProfile; CheckServer(); }
                    else Toast.Error(LanHost.Error ?? Loc.S("Не удалось запустить"));
                    Render();
                }, "primary"), 12, 0, 0, 0)));
            row.Children.Add(Ui.M(Ui.Muted(Loc.S("При первом запуске Windows спросит разрешение брандмауэра для частной сети — разрешите. Для HTTPS в LAN сертификат нужно установить как доверенный на компьютерах участников (см. руководство); без него используется обычный http внутри класса."), 12), 0, 8, 0, 0));
        }
        else
        {
            // A LAN server that is already running (for example after the page is shown again) is
            // adopted as the client if none is set.
            _client ??= LanHost.Client;
            row.Children.Add(Ui.M(Ui.T(Loc.S("LAN-сервер запущен. Адреса для участников:"), 13, true), 0, 0, 0, 4));
            // Shows each address that `LanHost` reports for participants.
            foreach (var a in LanHost.Addresses()) row.Children.Add(Ui.M(Ui.T(a, 15, true, "Accent"), 0, 0, 0, 2));
            // Stopping drops the client reference without disposing it and clears the sessions and
            // selection.
            row.Children.Add(Ui.M(Ui.Hs(Ui.Btn(Loc.S("Остановить"), () => { LanHost.Stop(); _client = null; _sessions.Clear(); _sel = null; Render(); }, "danger")), 0, 8, 0, 0));
        }
        return Ui.M(Ui.Card(row, 14), 0, 0, 0, 10);
    }

    // ===== профили и вход =====

    private void AddProfile()
    {
        // Two prompts in turn; a blank or cancelled answer to either one abandons the whole
        // addition.
        var name = Ui.Prompt(Loc.S("Сервер"), Loc.S("Название профиля (например, «Сервер школы»):"), "", _w);
        if (string.IsNullOrWhiteSpace(name)) return;
        var url = Ui.Prompt(Loc.S("Сервер"), Loc.S("Адрес сервера (https://… или http://192.168.x.x:порт):"), "https://", _w);
        if (string.IsNullOrWhiteSpace(url)) return;
        // Only `ClientException` is caught here. An address the parser rejects is reported, and
        // nothing is added.
        try { ServerAddress.Parse(url, out _); } catch (ClientException e) { Ui.Err(e.Message, Loc.S("Адрес"), _w); return; }
        // Name and URL are stored trimmed, with `Kind` "custom".
        Profiles.Items.Add(new ServerProfile { Name = name.Trim(), Url = url.Trim(), Kind = "custom" });
        // If saving fails, the error is shown but the profile stays in the in-memory list, so it
        // appears in the combo until the next `Profiles.Load`.
        try { Profiles.Save(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Ui.Err(e.Message, Loc.S("Сервер"), _w); }
        Render();
    }

    /// <summary>
    /// Runs through `Run`, so it completes after the caller has returned. It finishes with its own
    /// `Render`.
    /// </summary>
    private void CheckServer() => Run(async () =>
    {
        if (_profile!.Kind == "lan")
        {
            // A stopped LAN server only updates the status; the current client is left unchanged.
            if (!LanHost.Running) { _status = Loc.S("LAN-сервер не запущен."); Render(); return; }
            _client = LanHost.Client;
        }
        else
        {
            // Every check on a remote profile builds a fresh client for the profile URL and
            // disposes the previous one.
            _client?.Dispose();
            _client = new TmClient(_profile.Url);
            // Reuses the stored token only if it unprotects to a non-null value and its
            // `TokenUntil` (UTC) is still in the future; otherwise the client stays anonymous
            // until `Login`.
            var saved = Profiles.Unprotect(_profile.TokenProtected);
            if (saved != null && _profile.TokenUntil != null && _profile.TokenUntil > DateTime.UtcNow) _client.Token = saved;
        }
        try
        {
            // Server info is fetched without needing a token. On `ClientException`, the status
            // shows the message and the client is discarded; it is disposed unless it is the LAN
            // client.
            _info = await _client.InfoAsync();
            _status = Loc.F("✓ {0} · API v{1} · сервер {2} · {3}", _info.Name, _info.ApiVersion, _info.ServerVersion, _info.Https ? "HTTPS" : Loc.S("без шифрования")) + (_info.LicenseNote != null ? " · " + _info.LicenseNote : "");
        }
        catch (ClientException e) { _status = "✗ " + e.Message; if (_client != LanHost.Client) _client?.Dispose(); _client = null; }
        // Sessions load only with a token, so an anonymous connection shows its status but no
        // list.
        if (_client != null && _client.Token != null) await LoadSessions();
        Render();
    });

    private void Login()
    {
        // LAN profiles need no login; the user just gets an info toast.
        if (_profile!.Kind == "lan") { Toast.Info(Loc.S("LAN-сервер не требует входа.")); return; }
        // The prompt is prefilled with the last login saved on the profile.
        var login = Ui.Prompt(Loc.S("Вход"), Loc.S("Логин преподавателя:"), _profile.Login, _w);
        if (string.IsNullOrWhiteSpace(login)) return;

        // The password comes from a modal `PasswordBox` and is only passed to `LoginAsync`; only
        // the returned token is stored.
        var pw = new PasswordBox { FontSize = 14, Padding = new System.Windows.Thickness(8) };
        var dlg = new Window { Title = Loc.S("Пароль"), Width = 380, SizeToContent = SizeToContent.Height, Owner = _w, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        dlg.SetResourceReference(Control.BackgroundProperty, "Bg");
        // Setting `DialogResult` closes the modal dialog with true. `IsDefault` makes Enter press
        // the button.
        var ok = Ui.Btn(Loc.S("Войти"), () => dlg.DialogResult = true, "primary");
        ok.IsDefault = true;
        dlg.Content = new Border { Padding = new System.Windows.Thickness(18), Child = Ui.V(Ui.T(Loc.S("Пароль (не сохраняется):"), 13, false, "Ink"), pw.Also(p => p.Margin = new System.Windows.Thickness(0, 6, 0, 12)), ok) };
        dlg.Loaded += (_, _) => pw.Focus();
        // Closing the dialog any other way cancels the login.
        if (dlg.ShowDialog() != true) return;

        Run(async () =>
        {
            var p = _profile;   // профиль и клиент этого входа: пока ждём сервер, выбор в списке может смениться
            _client?.Dispose();
            // `c` identifies this login attempt. If `_client` is replaced while the requests are
            // in flight, the check further down notices.
            var c = _client = new TmClient(p.Url);
            _info = await c.InfoAsync();
            // If the login fails, `Run` shows the error and the profile is left unchanged.
            var r = await c.LoginAsync(login, pw.Password);
            p.Login = login;
            p.OrgName = r.OrgName;
            // The token is stored protected. It gets an expiry eleven hours from now in UTC, which
            // `CheckServer` compares against before reusing it.
            p.TokenProtected = Profiles.Protect(r.Token);
            p.TokenUntil = DateTime.UtcNow.AddHours(11);
            Profiles.Save();
            // The profile has already been saved, but the page state is updated only if this
            // login's client is still the current one; switching profile sets `_client` to null
            // and ends the flow here.
            if (_client != c) return;
            _status = Loc.F("✓ Вход выполнен: {0} · {1}", r.DisplayName, r.OrgName);
            await LoadSessions();
            Render();
        });
    }

    /// <summary>
    /// Needs a client. Replaces the list and re-resolves the selection by Id, so a deleted session
    /// leaves nothing selected.
    /// </summary>
    private async Task LoadSessions()
    {
        _sessions = await _client!.SessionsAsync();
        if (_sel != null) _sel = _sessions.FirstOrDefault(s => s.Id == _sel.Id);
    }

    /// <summary>
    /// With no client, `Refresh` behaves like `CheckServer`; otherwise it only reloads the
    /// sessions.
    /// </summary>
    private void Refresh() => Run(async () =>
    {
        if (_client == null) { CheckServer(); return; }
        await LoadSessions();
        Render();
    });

    // ===== создание сессии =====

    private void NewSession()
    {
        // Needs an open workspace whose file has at least one publication; otherwise it explains
        // the required steps and stops.
        if (!_w.WS.Has || _w.WS.File.Publications.Count == 0)
        {
            Ui.Err(Loc.S("Сначала откройте проект и опубликуйте его (Редактор → «Публикации и экспорт EXE…»)."), Loc.S("Новая сессия"), _w);
            return;
        }
        // The dialog's choices (publication, settings, title, group) are read only after it
        // returns true.
        var dlg = new NewSessionWindow(_w) { Owner = _w };
        if (dlg.ShowDialog() != true) return;
        var pub = dlg.Pub;
        var settings = dlg.Settings;
        var title = dlg.SessionTitle;
        var group = dlg.Group;

        Run(async () =>
        {
            // A non-null result from the licence check is a refusal message. It is thrown as
            // `InvalidOperationException` so that `Run` shows it as a toast before anything is
            // uploaded.
            var gate = Licensing.CheckCreate(_w.WS.P, false, true);
            if (gate != null) throw new InvalidOperationException(gate);
            var file = _w.WS.File;
            // Packs the chosen publication with its media and uploads it, then creates the session
            // from the returned publication id and the dialog values.
            var up = await _client!.UploadPublicationAsync(PackageIO.Write(pub, file.MediaFor(pub)));
            var s = await _client.CreateSessionAsync(new SessionCreate { PublicationId = up.id, Title = title, Group = group, Settings = settings });
            _w.RegisterPublicationsForImport();
            await LoadSessions();
            // After reloading, the new session is selected by Id so that its details open at once.
            _sel = _sessions.FirstOrDefault(x => x.Id == s.Id);
            Render();
            Toast.Info(Loc.S("Сессия создана. Код: ") + s.Code);
        });
    }

    // ===== детали =====

    private UIElement Detail()
    {
        // With nothing selected, the panel shows a hint and no tab content is fetched.
        if (_sel == null) return Ui.Card(Ui.Muted(Loc.S("Выберите сессию слева или создайте новую.")), 20);
        var s = _sel;

        // The button keys must match the cases in `TabContent`; the active tab's button uses the
        // primary style.
        var tabs = Ui.Wrap(TabButton("overview", Loc.S("Обзор")), TabButton("people", Loc.S("Участники")), TabButton("attempts", Loc.S("Попытки")), TabButton("grade", Loc.S("Проверка ответов")), TabButton("review", Loc.S("Проверить 🔒")), TabButton("tournament", Loc.S("Турнир")), TabButton("audit", Loc.S("Журнал")));

        var body = new ContentControl();
        // порядок вкладок: сначала кнопки управления (они синхронные), содержимое — после загрузки через сеть
        var head = Ui.Cols(Ui.Star(Ui.V(Ui.H(s.Title, 22), Ui.Muted(Loc.F("Код {0} · публикация v{1} · {2} · {3}", s.Code, s.VersionNo,
            s.Settings.Mode == "practice" ? Loc.S("тренировка") : s.Settings.Mode == "tournament" ? Loc.S("турнир") : Loc.S("контрольная"), StateName(s.State)))), 1),
            Ui.Auto(Ui.Chip(StateName(s.State), s.State == "open" ? "Ok" : "Warn", s.State == "open" ? "OkSoft" : "WarnSoft")));

        var container = Ui.V(head, Ui.M(tabs, 0, 8, 0, 10), body);
        // Placeholder shown until the asynchronous tab content arrives.
        body.Content = new TextBlock { Text = "…" };
        // Fills `body` when the fetch completes. If a newer `Render` has already replaced the
        // tree, the result goes into the old `body`, which is no longer displayed.
        Run(async () => body.Content = await TabContent(s));
        return Ui.Card(container, 16);
    }

    /// <summary>
    /// Changing tab re-renders, and that fetches the new tab's data.
    /// </summary>
    private Button TabButton(string key, string text) => Ui.Btn(text, () => { _tab = key; Render(); }, _tab == key ? "primary" : "ghost");

    /// <summary>
    /// Every tab except the overview awaits server calls; the overview is built straight from the
    /// session object.
    /// </summary>
    private async Task<UIElement> TabContent(SessionView s) => _tab switch
    {
        "people" => await People(s),
        "attempts" => await Attempts(s),
        "grade" => await Grade(s),
        "review" => await Review(s),
        "tournament" => await Tournament(s),
        "audit" => await Audit(s),
        _ => Overview(s)
    };

    private string ServerUrl => _profile!.Kind == "lan" ? (LanHost.Addresses().FirstOrDefault() ?? $"http://127.0.0.1:{_lanPort}") : _profile.Url.TrimEnd('/');

    private UIElement Overview(SessionView s)
    {
        var url = ServerUrl;
        // Plain two-line text with the server and session code, used for copying and as the body
        // of the invite file.
        var inviteText = Loc.F("Сервер: {0}\nКод сессии: {1}", url, s.Code);
        var link = ServerAddress.MakeInvite(url, s.Code);

        var box = Ui.V();
        box.Children.Add(Ui.M(Ui.T(Loc.S("Передать участникам"), 15, true), 0, 0, 0, 4));
        box.Children.Add(Ui.M(Ui.Card(Ui.T(inviteText, 16, true, "Accent"), 12, "AccentSoft", 8, null), 0, 0, 0, 6));
        box.Children.Add(Ui.Wrap(
            Ui.Btn(Loc.S("Копировать адрес и код"), () => { System.Windows.Clipboard.SetText(inviteText); Toast.Info(Loc.S("Скопировано")); }, "secondary"),
            Ui.Btn(Loc.S("Копировать ссылку-приглашение"), () => { System.Windows.Clipboard.SetText(link); Toast.Info(Loc.S("Скопировано")); }, "secondary"),
            Ui.Btn(Loc.S("Сохранить файл .tminvite…"), () => SaveInvite(s, inviteText, link), "secondary"),
            Ui.Btn(Loc.S("EXE-клиент с адресом и кодом…"), () => ExportInviteExe(s, url), "secondary")));
        // The LAN troubleshooting note appears only when the current profile is the LAN one.
        if (_profile!.Kind == "lan") box.Children.Add(Ui.M(Ui.Muted(Loc.S("В классе все компьютеры должны быть в одной сети с этим компьютером. Если участники не подключаются: проверьте брандмауэр (частная сеть), правильность IP из списка выше и что конструктор не закрыт."), 12), 0, 6, 0, 0));

        box.Children.Add(Ui.M(Ui.T(Loc.S("Состояние"), 15, true), 0, 14, 0, 4));
        box.Children.Add(Ui.M(Ui.T(Loc.F("Участников: {0} · активных попыток: {1} · сдано: {2} · аннулировано: {3}", s.Participants, s.ActiveAttempts, s.Submitted, s.Voided)), 0, 0, 0, 8));
        var st = s.Settings;
        // IP signals are reported as "yes" only when enabled and the session is not LAN; a missing
        // duration is shown as unlimited.
        box.Children.Add(Ui.M(Ui.Muted(Loc.F("Допуск: {0} · попыток: {1} · зачёт: {2} · время: {3} · результаты: {4} · капча: {5} · IP-сигналы: {6} · сигналы ввода: {7}",
            st.Admission, st.MaxAttempts, st.RetakeRule, st.DurationMinutes?.ToString() ?? Loc.S("без ограничения"), st.ResultsRelease, st.Captcha,
            st.IpSignals && !st.Lan ? Loc.S("да") : Loc.S("нет"), st.Input.Enabled ? Loc.S("да") : Loc.S("нет")), 12), 0, 0, 0, 10));

        box.Children.Add(Ui.M(Ui.T(Loc.S("Управление доступом и завершением"), 15, true), 0, 4, 0, 4));
        // Buttons are enabled by state: close entry only while open, finish unless finished,
        // reopen unless open; releasing results is always allowed.
        box.Children.Add(Ui.Wrap(
            Ui.Btn(Loc.S("Закрыть вход"), () => Act(s, "close-entry", Loc.F("Вход будет закрыт: новые участники не войдут, а {0} активных попыток продолжатся и сохранятся.", s.ActiveAttempts)), "secondary", Loc.S("Начатые попытки не прерываются")).Also(b => b.IsEnabled = s.State == "open"),
            Ui.Btn(Loc.S("Завершить для всех"), () => Act(s, "finish", Loc.F("Работа будет завершена у всех: {0} активных попыток закроются, принятые ответы сохранятся, писать и сдавать больше нельзя. Автономные EXE закрыть нельзя.", s.ActiveAttempts)), "danger").Also(b => b.IsEnabled = s.State != "finished"),
            Ui.Btn(Loc.S("Открыть заново"), () => Act(s, "reopen", Loc.S("Сессия снова станет открытой. Уже завершённые попытки останутся завершёнными.")), "secondary", Loc.S("Явное повторное открытие")).Also(b => b.IsEnabled = s.State != "open"),
            Ui.Btn(Loc.S("Открыть результаты участникам"), () => Act(s, "release-results", Loc.S("Участники смогут увидеть баллы и разбор.")), "secondary")));
        box.Children.Add(Ui.M(Ui.Muted(Loc.S("«Закрыть вход» — только новые входы; «Завершить для всех» — закрывает все активные попытки; «Отозвать приглашение» — вкладка «Участники»; «Завершить попытку» и «Аннулировать результат» — вкладка «Попытки» (аннулирование требует причину и пишется в журнал)."), 12), 0, 6, 0, 10));

        box.Children.Add(Ui.M(Ui.Muted(Loc.S("Автономные EXE тоже могут отправлять результат в эту сессию: при экспорте EXE укажите адрес сервера и код ") + s.Code + Loc.S(" (если публикация та же)."), 12), 0, 0, 0, 6));
        box.Children.Add(Ui.Wrap(
            Ui.Btn(Loc.S("Забрать результаты в аналитику"), () => PullResults(s), "primary"),
            Ui.Btn(Loc.S("Продлить дедлайн…"), () => ExtendDeadline(s), "secondary")));
        return box;
    }

    /// <summary>
    /// Shows the warning together with a reason prompt. Cancel (null) aborts, but an empty reason
    /// is accepted and sent. Afterwards the sessions are reloaded and re-rendered.
    /// </summary>
    private void Act(SessionView s, string action, string warn)
    {
        var reason = Ui.Prompt(Loc.S("Подтвердите действие"), warn + Loc.S("\n\nПричина (попадёт в журнал):"), "", _w, multiline: true);
        if (reason == null) return;
        Run(async () => { await _client!.SessionActionAsync(s.Id, action, reason); await LoadSessions(); Render(); Toast.Info(Loc.S("Выполнено")); });
    }

    private void ExtendDeadline(SessionView s)
    {
        // The prompt is prefilled with the current deadline in local time, or with two hours from
        // now if there is none.
        var cur = s.Settings.DeadlineAt?.ToLocalTime() ?? DateTime.Now.AddHours(2);
        var inNew = Ui.Prompt(Loc.S("Дедлайн"), Loc.S("Новый общий дедлайн (дд.мм.гггг чч:мм, по местному времени):"), cur.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture), _w);
        if (inNew == null) return;
        // Only the exact pattern day.month.year hours:minutes is accepted; anything else shows an
        // error and changes nothing.
        if (!DateTime.TryParseExact(inNew, "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) { Ui.Err(Loc.S("Не удалось разобрать дату."), null, _w); return; }
        var st = s.Settings;
        // `TryParseExact` yields an Unspecified kind, which `ToUniversalTime` treats as local
        // time. This matches the "local time" wording in the prompt.
        st.DeadlineAt = d.ToUniversalTime();
        Run(async () => { await _client!.UpdateSettingsAsync(s.Id, st); await LoadSessions(); Render(); Toast.Info(Loc.S("Дедлайн изменён (записано в журнал)")); });
    }

    private void SaveInvite(SessionView s, string text, string link)
    {
        // The suggested file name comes from the session title after `MainWindow.Safe`.
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = Loc.S("Приглашение (*.tminvite)|*.tminvite"), FileName = MainWindow.Safe(s.Title) + ".tminvite" };
        if (dlg.ShowDialog(_w) == true)
        {
            // The file holds the invite text followed by a link line. Write errors are not caught
            // in this method.
            File.WriteAllText(dlg.FileName, text + Loc.S("\nСсылка: ") + link + "\n");
            Toast.Info(Loc.S("Файл приглашения сохранён"));
        }
    }

    private void ExportInviteExe(SessionView s, string url)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = Loc.S("Приложение Windows (*.exe)|*.exe"), FileName = MainWindow.Safe(s.Title) + Loc.S(" — клиент.exe") };
        if (dlg.ShowDialog(_w) != true) return;
        try
        {
            // Writes a client executable carrying the server address, session code and title. Only
            // `IOException` is reported here.
            ExeExporter.ExportInvite(url, s.Code, null, s.Title, dlg.FileName, _info?.Name);
            Toast.Info(Loc.S("Клиент сохранён: участнику достаточно открыть файл (ключей ответов в нём нет)"));
        }
        catch (IOException e) { Ui.Err(e.Message, Loc.S("Экспорт"), _w); }
    }

    /// <summary>
    /// Downloads the export (session info and records), the session's publication and each of its
    /// media items one at a time, and saves the publication with whatever media came back. It then
    /// saves each record with its attachments and opens the results page for the project.
    /// </summary>
    private void PullResults(SessionView s) => Run(async () =>
    {
        var (sv, recs) = await _client!.ExportAsync(s.Id);
        var pub = await _client.SessionPublicationAsync(s.Id);
        var media = new Dictionary<string, byte[]>();
        foreach (var m in pub.Project.Media)
        {
            var d = await _client.TeacherMediaAsync(s.Id, m.Id);
            // Media for which the client returns null is simply left out of the dictionary.
            if (d != null) media[m.Id] = d;
        }
        _w.Store.SavePublication(pub, media);
        foreach (var r in recs)
        {
            _w.Store.Save(r);
            var atts = new Dictionary<string, byte[]>();
            foreach (var a in r.Attachments)
            {
                var d = await _client.TeacherAttachmentAsync(s.Id, r.Id, a.Id);
                if (d != null) atts[a.Id] = d;
            }
            // The attachment save is skipped when none of a record's attachments could be
            // downloaded.
            if (atts.Count > 0) _w.Store.SaveAttachments(r.Id, atts);
        }
        _w.Results.SetProject(sv.ProjectId);
        Toast.Info(Loc.F("Загружено попыток: {0}", recs.Count));
        _w.Show("results");
    });

    // ===== участники =====

    private async Task<UIElement> People(SessionView s)
    {
        // Participants and invites are fetched one after the other; both must succeed before the
        // tab renders.
        var parts = await _client!.ParticipantsAsync(s.Id);
        var invites = await _client.InvitesAsync(s.Id);

        var box = Ui.V(Ui.T(Loc.S("Приглашения"), 15, true));
        box.Children.Add(Ui.M(Ui.Btn(Loc.S("＋ Индивидуальное приглашение…"), () =>
        {
            var label = Ui.Prompt(Loc.S("Приглашение"), Loc.S("Для кого (метка, например фамилия):"), "", _w);
            if (label == null) return;
            // The token is available only in the create response, so the full invite link goes
            // straight to the clipboard; re-rendering the tab then shows the new invite in the
            // list.
            Run(async () => { var inv = await _client!.CreateInviteAsync(s.Id, label); System.Windows.Clipboard.SetText(ServerAddress.MakeInvite(ServerUrl, s.Code, inv.Token)); Toast.Info(Loc.S("Ссылка-приглашение скопирована (показывается один раз)")); Render(); });
        }, "secondary"), 0, 4, 0, 6));

        foreach (var inv in invites)
        {
            box.Children.Add(Ui.M(Ui.Cols(
                Ui.Star(Ui.T(Loc.F("{0} · {1} · входов {2}", inv.Label, inv.State == "active" ? Loc.S("действует") : Loc.S("отозвано"), inv.Uses)), 1),
                Ui.Auto(Ui.Btn(Loc.S("Отозвать"), () =>
                {
                    // The Yes/No answer decides whether the participant's active attempt is also
                    // ended. The revoke request is sent with either answer.
                    var end = Ui.Ask(Loc.S("Отозвать приглашение. Новые входы и старты по нему закроются.\n\nТакже завершить активную попытку этого участника?"), Loc.S("Отзыв приглашения"), _w);
                    Run(async () => { await _client!.RevokeInviteAsync(s.Id, inv.Id, Loc.S("отозвано преподавателем"), end); Render(); });
                }, "danger").Also(b => b.IsEnabled = inv.State == "active"))), 0, 0, 0, 4));
        }

        box.Children.Add(Ui.M(Ui.T(Loc.S("Участники"), 15, true), 0, 12, 0, 4));
        foreach (var p in parts)
        {
            // The display name uses `Name`, then `Nickname`, then "anonymous". The code is
            // appended when present, and extra attempts appear as "(+n)" only when positive.
            box.Children.Add(Ui.M(Ui.Cols(
                Ui.Star(Ui.T(Loc.F("{0}{1} · попыток {2}{3}", !string.IsNullOrEmpty(p.Name) ? p.Name : (p.Nickname ?? Loc.S("Аноним")), p.Code != null ? Loc.S(" · код ") + p.Code : "", p.Attempts, p.ExtraAttempts > 0 ? $" (+{p.ExtraAttempts})" : "")), 1),
                Ui.Auto(Ui.Btn(Loc.S("Разрешить пересдачу"), () =>
                {
                    var why = Ui.Prompt(Loc.S("Пересдача"), Loc.S("Причина (в журнал):"), "", _w);
                    if (why != null) Run(async () => { await _client!.ExtraAttemptAsync(s.Id, p.Id, why); Render(); Toast.Info(Loc.S("Пересдача разрешена")); });
                }, "secondary"))), 0, 0, 0, 3));
        }
        if (parts.Count == 0) box.Children.Add(Ui.Muted(Loc.S("Пока никто не вошёл.")));

        // The paste-list button appears only for sessions with pre-registration admission.
        if (s.Settings.Admission == "prereg")
        {
            box.Children.Add(Ui.M(Ui.Btn(Loc.S("Предварительная регистрация: вставить список…"), () =>
            {
                var txt = Ui.Prompt(Loc.S("Список участников"), Loc.S("По одному в строке: Фамилия Имя; код"), "", _w, multiline: true);
                if (txt == null) return;
                // Keeps only lines with exactly one ';'. "Name Surname; 17" becomes ("Name
                // Surname", "17"), while "a;b;c" and lines without ';' are dropped. The toast
                // counts the pairs sent.
                var people = txt.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(l => l.Split(';')).Where(x => x.Length == 2).Select(x => (x[0].Trim(), x[1].Trim())).ToList();
                Run(async () => { await _client!.PreregisterAsync(s.Id, people); Render(); Toast.Info(Loc.F("Добавлено: {0}", people.Count)); });
            }, "secondary"), 0, 8, 0, 0));
        }
        return box;
    }

    // ===== попытки =====

    private async Task<UIElement> Attempts(SessionView s)
    {
        var list = await _client!.AttemptsAsync(s.Id);
        var box = Ui.V();
        foreach (var a in list)
        {
            // The second line shows state, optional reason, score as "7.5/10" (format 0.#) and a
            // pending-review mark.
            var row = Ui.Cols(
                Ui.Star(Ui.V(Ui.T(Loc.F("{0} · попытка {1}", a.Participant, a.Number), 13, true), Ui.Muted($"{a.State}{(a.Reason != null ? " (" + a.Reason + ")" : "")} · {a.Earned:0.#}/{a.Max:0.#}{(a.Pending ? Loc.S(" · ждёт проверки") : "")}", 12)), 1),
                Ui.Auto(Ui.Hs(
                    Ui.Btn(Loc.S("Завершить попытку"), () =>
                    {
                        var why = Ui.Prompt(Loc.S("Завершить попытку"), Loc.S("Попытка будет закрыта, принятые ответы сохранятся. Причина:"), "", _w);
                        // Finishing is enabled only for active attempts, and any non-null reason,
                        // including an empty one, is sent.
                        if (why != null) Run(async () => { await _client!.AttemptActionAsync(s.Id, a.Id, "finish", why); Render(); });
                    }, "secondary").Also(b => b.IsEnabled = a.State == "active"),
                    a.State == "voided"
                        ? Ui.Btn(Loc.S("Восстановить"), () => Run(async () => { await _client!.AttemptActionAsync(s.Id, a.Id, "restore", Loc.S("восстановлено")); Render(); }), "secondary")
                        : Ui.Btn(Loc.S("Аннулировать результат"), () =>
                        {
                            var why = Ui.Prompt(Loc.S("Аннулирование"), Loc.S("Результат исключается из статистики и не засчитывается. Причина обязательна (в журнал):"), "", _w);
                            // A blank reason cancels voiding silently, because voiding requires a
                            // reason.
                            if (!string.IsNullOrWhiteSpace(why)) Run(async () => { await _client!.AttemptActionAsync(s.Id, a.Id, "void", why); Render(); });
                        }, "danger"))));
            box.Children.Add(Ui.M(Ui.Card(row, 10, "Surface", 12, "Line"), 0, 0, 0, 5));
        }
        if (list.Count == 0) box.Children.Add(Ui.Muted(Loc.S("Попыток пока нет.")));
        return box;
    }

    // ===== проверка ответов =====

    private async Task<UIElement> Grade(SessionView s)
    {
        // Fetches the manual-review queue; each item's images are then downloaded one after
        // another while its card is built.
        var q = await _client!.ReviewQueueAsync(s.Id);
        var root = Ui.V(Ui.M(Ui.Muted(Loc.S("Очередь ручной проверки: открытые ответы и задания со скриншотом. Изображение показано рядом с условием."), 12), 0, 0, 0, 8));
        foreach (var it in q)
        {
            var left = Ui.V(Ui.T(it.Participant ?? "", 13, true), Ui.M(Ui.T(it.QuestionText), 0, 2, 0, 4));
            if (!string.IsNullOrWhiteSpace(it.Rubric)) left.Children.Add(Ui.Muted(Loc.S("Критерии: ") + it.Rubric, 12));
            if (!string.IsNullOrWhiteSpace(it.Text)) left.Children.Add(Ui.M(Ui.Card(Ui.T(it.Text), 8, "Bg", 6), 0, 4, 0, 4));

            // изображения: условие и скриншоты участника, без них нельзя выставить оценку вслепую
            var imgs = Ui.V();
            // The question image is added only when the download returns data.
            if (it.QuestionImageId != null)
            {
                var qi = await _client.TeacherMediaAsync(s.Id, it.QuestionImageId);
                if (qi != null) imgs.Children.Add(Ui.T(Loc.S("Условие"), 11, true, "Muted"));
                if (qi != null) imgs.Children.Add(Ui.Picture(qi, Loc.S("Условие"), 150));
            }
            // Attachments are downloaded one request at a time; any that return null are skipped.
            foreach (var a in it.Attachments)
            {
                var data = await _client.TeacherAttachmentAsync(s.Id, it.AttemptId, a.Id);
                if (data != null)
                {
                    imgs.Children.Add(Ui.M(Ui.T(Loc.S("Скриншот участника"), 11, true, "Muted"), 0, 4, 0, 0));
                    imgs.Children.Add(Ui.Picture(data, a.Name, 180));
                }
            }

            // An ungraded item starts at 0 points with an empty comment.
            var curPts = it.Grade?.Points ?? 0;
            var pts = Ui.Input(curPts.ToString(), null, false, 60);
            var cm = Ui.Input(it.Grade?.Comment ?? "", null, false, 260, Loc.S("Комментарий"));
            var save = Ui.Btn(Loc.S("Сохранить оценку"), () =>
            {
                // A comma is turned into a dot before invariant parsing, so "7,5" becomes 7.5. The
                // value is not compared with `MaxPoints` here.
                if (!double.TryParse(pts.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p)) { Toast.Error(Loc.S("Введите число")); return; }
                Run(async () => { await _client!.GradeAsync(s.Id, it.AttemptId, new GradeRequest { QuestionId = it.QuestionId, Points = p, Comment = cm.Text }); Toast.Info(Loc.S("Оценка сохранена")); Render(); });
            }, "primary");
            var line = Ui.Hs(Ui.M(Ui.T(Loc.F("Баллы (0–{0:0.#}):", it.MaxPoints), 13, false, "Muted", false), 0, 6, 6, 0), pts, Ui.M(cm, 8, 0, 8, 0), save);
            // Graded items also show the reviewer and how many times the grade has been changed.
            if (it.Grade != null) line.Children.Add(Ui.M(Ui.Muted(Loc.F("  оценено: {0}, правок: {1}", it.Grade.Reviewer, it.Grade.History.Count), 11), 8, 6, 0, 0));

            root.Children.Add(Ui.M(Ui.Card(Ui.V(
                Ui.Cols(Ui.Star(left, 1), Ui.Px(imgs, 300)),
                Ui.M(line, 0, 6, 0, 0))), 0, 0, 0, 8));
        }
        if (q.Count == 0) root.Children.Add(Ui.Banner(Loc.S("Нет работ, ожидающих ручной проверки."), "Ok"));
        return root;
    }

    // ===== закрытый раздел проверки нарушений =====

    private async Task<UIElement> Review(SessionView s)
    {
        // One request returns the limits text, IP groups and signals shown in this tab.
        var v = await _client!.ReviewAsync(s.Id);
        var box = Ui.V();
        box.Children.Add(Ui.M(Ui.Banner(Loc.S("Закрытый раздел: виден только вам и ведущим этой сессии. Участники, рейтинг, публичные API и стандартные выгрузки его не содержат. Сигналы не меняют баллы и ничего не аннулируют автоматически."), "Warn"), 0, 0, 0, 8));
        box.Children.Add(Ui.M(Ui.Muted(v.Limits, 12), 0, 0, 0, 10));
        box.Children.Add(Ui.T(Loc.S("Совпадения сетевых адресов"), 15, true));
        // The disabled note is shown, and then any groups the server still returned are listed.
        if (!v.IpSignalsEnabled) box.Children.Add(Ui.Muted(Loc.S("Для этой сессии отключено (LAN или выключено в настройках)."), 12));
        foreach (var g in v.IpGroups)
        {
            // Groups over the threshold get the warning background; the full IP is appended only
            // when the server provides it.
            box.Children.Add(Ui.M(Ui.Card(Ui.T(Loc.F("{0}: один сетевой адрес · {1} участников · {2} попыток за {3} мин (входов {4}, стартов {5}, сдач {6}, регистраций {7})", g.Label, g.Participants, g.Attempts, g.WindowMinutes, g.Joins, g.Starts, g.Submits, g.Registrations) + (g.FullIp != null ? " · IP: " + g.FullIp : "")), 10, g.OverThreshold ? "WarnSoft" : "Surface", 8), 0, 4, 0, 0));
        }
        box.Children.Add(Ui.M(Ui.T(Loc.S("Сигналы"), 15, true), 0, 12, 0, 4));
        foreach (var sig in v.Signals)
        {
            var srow = Ui.Cols(
                Ui.Star(Ui.T((sig.Severity == "warning" ? "⚠ " : "ℹ ") + sig.Summary + (sig.Resolved ? Loc.S(" — разобрано") : ""))),
                Ui.Auto(Ui.Btn(Loc.S("Отметить разобранным"), () =>
                {
                    // Cancelling the note prompt gives an empty note, and the signal is still
                    // marked resolved.
                    var note = Ui.Prompt(Loc.S("Сигнал"), Loc.S("Заметка (необязательно):"), "", _w) ?? "";
                    Run(async () => { await _client!.ResolveSignalAsync(s.Id, sig.Id, note); Render(); });
                }, "secondary").Also(b => b.IsEnabled = !sig.Resolved)));
            box.Children.Add(Ui.M(Ui.Card(srow, 10, "Surface", 12, "Line"), 0, 4, 0, 0));
        }
        if (v.Signals.Count == 0) box.Children.Add(Ui.Muted(Loc.S("Сигналов нет.")));
        return box;
    }

    // ===== турнир =====

    private async Task<UIElement> Tournament(SessionView s)
    {
        // Non-tournament sessions get a message without a server call.
        if (s.Settings.Mode != "tournament") return Ui.Muted(Loc.S("Эта сессия не турнир."));
        var b = await _client!.HostBoardAsync(s.Id);
        var box = Ui.V(Ui.M(Ui.T(Loc.F("Состояние: {0} · зарегистрировано {1} · идут {2} · завершили {3}", b.State, b.Registered, b.Running, b.Finished), 14, true), 0, 0, 0, 8));
        // Start and finish are enabled from the session list's `TournamentState`, not from the
        // board's `State`, so they change only after `LoadSessions`.
        box.Children.Add(Ui.Wrap(
            Ui.Btn(Loc.S("▶ Общий старт"), () => Tour(s, "start"), "primary").Also(x => x.IsEnabled = s.TournamentState == "registration"),
            Ui.Btn(Loc.S("■ Завершить раунд"), () => Tour(s, "finish"), "danger").Also(x => x.IsEnabled = s.TournamentState == "running"),
            Ui.Btn(s.TournamentPublished ? Loc.S("Скрыть рейтинг") : Loc.S("Опубликовать рейтинг"), () => Tour(s, s.TournamentPublished ? "unpublish" : "publish"), "secondary"),
            Ui.Btn(Loc.S("Страница для проектора"), () => { System.Windows.Clipboard.SetText(ServerUrl + "/board/" + s.Code.Replace("-", "")); Toast.Info(Loc.S("Адрес страницы проектора скопирован")); }, "secondary"),
            Ui.Btn(Loc.S("Обновить"), Render, "secondary")));
        if (!string.IsNullOrEmpty(b.Note)) box.Children.Add(Ui.M(Ui.Muted(b.Note, 12), 0, 6, 0, 0));
        box.Children.Add(Ui.M(Ui.T(Loc.S("Таблица ведущего"), 15, true), 0, 12, 0, 4));
        // Place 0 is shown as a dash; scores use the 0.# format.
        foreach (var r in b.Rows)
        {
            box.Children.Add(Ui.M(Ui.Cols(
                Ui.Px(Ui.T(r.Place == 0 ? "–" : r.Place.ToString(), 14, true), 40),
                Ui.Star(Ui.T(r.Name, 14)),
                Ui.Px(Ui.T(r.Status, 12, false, "Muted"), 150),
                Ui.Px(Ui.T($"{r.Score:0.#} / {r.Max:0.#}", 14, true), 100)), 0, 2, 0, 2));
        }
        return box;
    }

    /// <summary>
    /// Reloads the sessions after the action so that `TournamentState` and `TournamentPublished`
    /// update the buttons.
    /// </summary>
    private void Tour(SessionView s, string a) => Run(async () => { await _client!.TournamentAsync(s.Id, a); await LoadSessions(); Render(); });

    // ===== журнал =====

    private async Task<UIElement> Audit(SessionView s)
    {
        // Timestamps are converted to local time and shown as day.month time with seconds.
        var log = await _client!.AuditAsync(s.Id);
        var box = Ui.V();
        foreach (var e in log)
            box.Children.Add(Ui.M(Ui.T($"{e.At.ToLocalTime():dd.MM HH:mm:ss} · {e.Actor} · {e.Action} · {e.Detail}", 12), 0, 0, 0, 2));
        if (log.Count == 0) box.Children.Add(Ui.Muted(Loc.S("Записей нет.")));
        return box;
    }
}
