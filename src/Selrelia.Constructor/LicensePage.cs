/*
 * Builds the license screen: every Render reloads licensing state, reads a status snapshot from
 * Activation.C and rebuilds the whole control tree into the one ContentControl exposed as Root.
 * Activation.Changed triggers a re-render only after OnShow has run and while the window's License
 * property still points at this page. The activate, check, transfer and forget actions record
 * their outcome in _msg and _msgKind and then call Render, so the result banner survives later
 * redraws until replaced. Text typed into the key box is kept in _key for the same reason, because
 * each Render creates a fresh input bound to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Selrelia.Client;
using Selrelia.Core;
using Selrelia.Core.Licensing;
using Selrelia.UI;
using static Selrelia.UI.Ui;

namespace Selrelia.Constructor;

/// <summary>
/// Страница «Лицензия»: ввод ключа активации и просмотр состояния подписки на этом
/// компьютере. Страница показывает тариф, устройство и текущие лимиты.
/// </summary>
public sealed class LicensePage : IPage
{
    private readonly MainWindow _w;
    public UIElement Root => _root;
    /// <summary>
    /// Render only swaps this control's Content, so the host keeps holding the same Root object
    /// across redraws.
    /// </summary>
    private readonly ContentControl _root = new();

    /// <summary>Введённый ключ. Переживает перерисовки, как остальные черновики.</summary>
    private string _key = "";
    /// <summary>Сообщение о последнем действии и его вид (Ok / Err / Warn).</summary>
    private string? _msg;
    /// <summary>
    /// Passed to Banner together with _msg; it matters only while _msg is non-null.
    /// </summary>
    private string _msgKind = "Warn";
    /// <summary>Показана ли уже страница — чтобы не перерисовывать чужую.</summary>
    private bool _shown;

    /// <summary>
    /// Activation.Init runs each time a page is constructed, before the Changed subscription is
    /// added.
    /// </summary>
    public LicensePage(MainWindow w)
    {
        _w = w;
        Activation.Init();
        // BeginInvoke queues Render on this control's dispatcher, so a change raised from a
        // background continuation does not touch controls directly. Changes raised before the
        // first OnShow, or while another page is current, are ignored.
        Activation.Changed += () =>
        {
            if (_shown && _w.License == this)
                _root.Dispatcher.BeginInvoke(Render);
        };
    }

    /// <summary>
    /// _shown is set before the refresh starts, so a Changed raised by that refresh already passes
    /// the check in the constructor's handler.
    /// </summary>
    public void OnShow()
    {
        _shown = true;
        // Draws the cached state at once; RefreshAsync is started without awaiting, and its result
        // arrives through Changed.
        Render();
        // Показ запускает проверку подписки.
        Activation.RefreshAsync();
    }

    /// <summary>
    /// Переключатель языка: по кнопке на каждый язык, активная подсвечена.
    /// </summary>
    public static StackPanel LangSwitch(MainWindow w)
    {
        var row = Hs();
        // Loc.Codes and Loc.Names are read with the same index, so both arrays must list the
        // languages in the same order and have equal length.
        for (int i = 0; i < Loc.Codes.Length; i++)
        {
            // A per-iteration copy, so each button's lambda passes its own language code rather
            // than the last one.
            string code = Loc.Codes[i];
            // Only the button whose code equals Lg.Code gets the primary style, which marks the
            // current language.
            var b = Btn(code.ToUpperInvariant(), () => w.SetLanguage(code), Lg.Code == code ? "primary" : "secondary", Loc.Names[i]);
            AutomationProperties.SetName(b, Loc.Names[i]);
            // Buttons are spaced 6 apart; the last one gets no right margin.
            row.Children.Add(M(b, right: i < Loc.Codes.Length - 1 ? 6 : 0));
        }
        return row;
    }

    /// <summary>
    /// Null becomes a dash; otherwise the value is converted to local time before it is formatted
    /// as day.month.year.
    /// </summary>
    private static string Date(DateTime? d) => d?.ToLocalTime().ToString("dd.MM.yyyy") ?? "—";

    /// <summary>
    /// Null yields an empty string, so a missing day count adds no text to the line it is placed
    /// in.
    /// </summary>
    private static string Days(int? n) => n.HasValue ? Loc.F("осталось {0} дн.", n) : "";

    //
    //  СБОРКА СТРАНИЦЫ
    //

    private void Render()
    {
        // Reloading here lets the limits shown below reflect whatever licensing state is current
        // on every redraw.
        Licensing.Load();
        var st = Activation.C.Status();
        var state = Licensing.State;
        var lim = state.Effective;
        var pay = state.Payload;

        // Заголовок и переключатель языка в одной строке.
        var root = V(Cols(Star(H(Lg.T("Лицензия", "Ліцензія"), 26), 1), Auto(LangSwitch(_w))));

        // Each mode maps to a title, a detail line and a kind. The fallback branch shows
        // Activation.Busy when an operation is running, otherwise the hint to enter a key.
        var (status, detail, kind2) = st.Mode switch
        {
            ActMode.Active => ("✓ " + Lg.T("Подписка активна", "Підписка активна"),
                             Loc.F("до {0} · {1}", Date(st.SubscriptionEnd), Days(st.SubscriptionDaysLeft)), "Ok"),
            ActMode.Trial => (Lg.T("Ознакомительный режим", "Ознайомчий режим"),
                              Lg.T("До 15 вопросов в тесте, до 5 участников в сессии, без турниров и PDF. Введите ключ, чтобы открыть всё.", "До 15 питань у тесті, до 5 учасників у сесії, без турнірів і PDF. Введіть ключ, щоб відкрити все."), "Warn"),
            ActMode.NeedsServer => ("⚠ " + Lg.T("Нужно подтверждение сервера", "Потрібне підтвердження сервера"),
                                   Activation.Reason(st.Code), "Err"),
            ActMode.Denied => ("✕ " + Lg.T("Сервер отказал", "Сервер відмовив"),
                               Activation.Reason(st.Code, st.Message), "Err"),
            _ => (Lg.T("Лицензия не активирована", "Ліцензію не активовано"),
                  Activation.Busy ?? Lg.T("Введите ключ активации. Для ознакомительного режима нужен интернет при первом запуске.", "Введіть ключ активації. Для ознайомчого режиму потрібен інтернет під час першого запуску."), "Warn"),
        };
        // Only the Ok and Err kinds colour the title; Warn falls back to the normal ink colour.
        var statusCol = V(
            T(status, 18, bold: true, color: kind2 == "Ok" ? "Ok" : kind2 == "Err" ? "Err" : "Ink", wrap: true),
            M(T(detail, 13, color: "Muted", wrap: true), top: 4));
        // The relational pattern on a nullable int fails for null, so no banner appears without a
        // day count. A negative count such as -2 matches both this test and the next, so after
        // expiry both banners are shown.
        if (st.Mode == ActMode.Active && st.SubscriptionDaysLeft is <= 7)
            statusCol.Children.Add(M(Banner(Lg.T("Подписка скоро закончится. Продлите её у владельца — новый ключ вводить не нужно.", "Підписка скоро закінчиться. Продовжте її у власника — новий ключ вводити не потрібно."), "Warn"), top: 8));
        if (st.Mode == ActMode.Active && st.SubscriptionDaysLeft is < 0)
            statusCol.Children.Add(M(Banner(Lg.T("Подписка закончилась, идёт льготный период. Продлите её.", "Підписка закінчилась, триває пільговий період. Продовжте її."), "Warn"), top: 8));

        // The status card is the first block under the header row.
        root.Children.Add(M(Card(statusCol, pad: 18), top: 10, bottom: 12));

        //
        //  Ввод ключа и действия. «Проверить» ничего не меняет; перенос отвязывает ключ
        //  от этого компьютера.
        //
        var input = Input(_key, t => _key = t, false, 360, "XXXXX-XXXXX-XXXXX-XXXXX", 3);
        // RunAct(false) performs the activation; the neighbouring button calls RunAct(true) to
        // check only.
        var act = Btn(Lg.T("Активировать", "Активувати"), () => RunAct(false), "primary");
        var chk = Btn(Lg.T("Проверить", "Перевірити"), () => RunAct(true), "secondary");
        // Both buttons stay disabled while Activation.Busy holds text; they become usable on the
        // first Render after Busy returns to null.
        act.IsEnabled = chk.IsEnabled = Activation.Busy is null;

        var keyCard = V(
            T(Lg.T("Ключ активации", "Ключ активації"), 15, bold: true, wrap: true),
            M(Muted(Lg.T("Ключ приходит от владельца после оплаты. «Проверить» покажет, получится ли активация, ничего не меняя; если ключ уже активирован, она заново проверит подписку.", "Ключ надходить від власника після оплати. «Перевірити» покаже, чи вдасться активація, нічого не змінюючи; якщо ключ уже активовано, вона заново перевірить підписку.")), top: 4, bottom: 8),
            Hs(M(input, right: 8), M(act, right: 6), chk),
            Hs(M(Btn(Lg.T("Купить в Telegram", "Купити в Telegram"), () => Open("https://t.me/SampleLicenseBot?start=testograf"), "secondary"), top: 10, right: 6),
               M(Btn(Lg.T("Сайт", "Сайт"), () => Open("https://shop.example/testograf/"), "secondary"), top: 10)));
        keyCard.Children.Add(M(Muted(Lg.T("Один ключ — один компьютер. Сменили компьютер — перенесите ключ в «Лицензия».", "Один ключ — один комп'ютер. Змінили комп'ютер — перенесіть ключ у «Ліцензія».")), top: 8));
        // Progress is added as a percentage only when above zero; for example 0.42 formats under
        // P0 as 42 %.
        if (Activation.Busy is { } busy)
            keyCard.Children.Add(M(Muted(busy + (Activation.Progress > 0 ? $" {Activation.Progress:P0}" : "")), top: 8));
        // The outcome of the last action, kept in fields, so it reappears after any redraw.
        if (_msg is not null)
            keyCard.Children.Add(M(Banner(_msg, _msgKind), top: 8));
        // «Забыть ключ» — пока подписка на сохранённом ключе не активна.
        if (st.HasKey && st.Mode != ActMode.Active)
            keyCard.Children.Add(M(Btn(Lg.T("Забыть ключ на этом компьютере", "Забути ключ на цьому комп'ютері"), () =>
            {
                // Only an explicit true continues; closing the question any other way leaves the
                // key in place.
                if (Ui.Ask(Lg.T("Удалить ключ и подтверждение сервера с этого компьютера?", "Видалити ключ і підтвердження сервера з цього комп'ютера?"), Loc.S("Лицензия"), _w) != true) return;
                // The message is cleared and the page redrawn right away instead of waiting for a
                // Changed notification.
                Activation.C.SignOut(); _msg = null; Render();
            }, "secondary"), top: 8));

        static string Row(string cb, string cm) => cb + ": " + cm;
        // A null limit means no limit and is shown as such, not as a number.
        static string Lim(int? v) => v?.ToString() ?? Lg.T("без ограничений", "без обмежень");
        static string YN(bool v) => v ? Lg.T("да", "так") : Lg.T("нет", "ні");

        // Transfer is offered only when a stored key has an active subscription, which is exactly
        // when the forget button above is hidden.
        if (st.HasKey && st.Mode == ActMode.Active)
        {
            var move = Btn(Lg.T("Перенести ключ на другой компьютер", "Перенести ключ на інший комп'ютер"), RunTransfer, "secondary");
            // Disabled while another activation operation reports itself busy.
            move.IsEnabled = Activation.Busy is null;
            keyCard.Children.Add(M(move, top: 10).Also(x => x.HorizontalAlignment = HorizontalAlignment.Left));
            keyCard.Children.Add(M(Muted(Lg.T("Потеряли доступ к старому компьютеру? Напишите владельцу (@SampleLicenseBot) и приложите подтверждение покупки — без доказательств перенос невозможен.", "Втратили доступ до старого комп'ютера? Напишіть власнику (@SampleLicenseBot) і додайте підтвердження покупки — без доказів перенесення неможливе.")), top: 4));
        }
        root.Children.Add(M(Card(keyCard, pad: 16), bottom: 12));

        // Подписка и устройство — одной строкой на сведение.
        var deviceLines = new List<string>();
        // The owner row appears when either the status or the stored payload exists; the status
        // value wins, then the payload's, then a dash.
        if (st.Licensee is not null || pay is not null) deviceLines.Add(Row(Lg.T("Владелец", "Власник"), st.Licensee ?? pay?.Licensee ?? "—"));
        // In trial mode the plan name is replaced by the trial label, whatever Plan holds.
        deviceLines.Add(Row(Lg.T("Тариф", "Тариф"), st.Mode == ActMode.Trial ? Lg.T("ознакомительный", "ознайомчий") : (st.Plan ?? "—")));
        deviceLines.Add(Row(Lg.T("Подписка до", "Підписка до"), st.SubscriptionEnd is null ? "—" : $"{Date(st.SubscriptionEnd)} ({Days(st.SubscriptionDaysLeft)})"));
        // The device count is hidden in trial mode and when the maximum is zero or less.
        if (st.DevicesMax > 0 && st.Mode != ActMode.Trial)
            deviceLines.Add(Row(Lg.T("Устройства", "Пристрої"), Loc.F("{0} из {1}", st.DevicesUsed, st.DevicesMax)));
        deviceLines.Add(Row(Lg.T("Работа без интернета до", "Робота без інтернету до"), st.LeaseUntil is null ? "—" : $"{Date(st.LeaseUntil)} ({Days(st.LeaseDaysLeft)})"));
        deviceLines.Add(Row(Lg.T("Последняя проверка сервером", "Остання перевірка сервером"), st.LastOkUtc is null ? "—" : st.LastOkUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
        // Only the first eight characters of the fingerprint are shown; the range slice requires
        // Device to be at least eight characters long, or it throws.
        deviceLines.Add(Row(Lg.T("Отпечаток устройства", "Відбиток пристрою"), Activation.C.Device[..8] + "…  " + Lg.T("(хеш, личных данных нет)", "(хеш, особистих даних немає)")));

        root.Children.Add(M(Card(V(
            T(Lg.T("Подписка и устройство", "Підписка та пристрій"), 15, bold: true, wrap: true),
            M(T(string.Join("\n", deviceLines), 13, wrap: true), top: 6)), pad: 16), bottom: 12));

        // A null result means EXE export is available; a non-null string is the reason it is not.
        string? export = Activation.ExportBlock();
        // The seven placeholders are filled in argument order: three numeric limits, three yes or
        // no flags, then the export state.
        string availLines = Loc.F("Вопросов в тесте: {0}\nУчастников в сессии: {1}\nАктивных сессий: {2}\nТурниры: {3} · PDF-сводки: {4} · LAN-сервер: {5}\nЭкспорт EXE: {6}",
            Lim(lim.MaxQuestions), Lim(lim.MaxParticipantsPerSession), Lim(lim.MaxActiveSessions),
            YN(lim.Tournaments), YN(lim.Pdf), YN(lim.LanServer),
            export is null ? Loc.S("готов") : Loc.S("недоступен"));
        var avail = V(
            T(Lg.T("Что доступно сейчас", "Що доступно зараз"), 15, bold: true, wrap: true),
            M(T(availLines, 13, wrap: true), top: 6));
        // The export reason is shown only when an activation mode exists, since with ActMode.None
        // the status card already asks for a key.
        if (export is not null && st.Mode != ActMode.None)
            avail.Children.Add(M(Muted(export), top: 6));
        root.Children.Add(M(Card(avail, pad: 16), bottom: 12));
        root.Children.Add(M(Card(V(
            T(Lg.T("Как это работает", "Як це працює"), 15, bold: true, wrap: true),
            M(Muted(Lg.T("Программа сверяется с сервером при запуске и раз в несколько часов. Ответ сервера нужен для экспорта EXE: без него эта часть программы не открывается. Если интернета нет, всё продолжает работать до даты «Работа без интернета до» (обычно 14 дней), затем нужно один раз подключиться. Отправляются только ключ и отпечаток устройства (хеш).\nУчастники ничего не платят, уже выданные автономные EXE продолжают работать без сети. Проекты, результаты и выгрузки CSV/PNG доступны всегда.", "Програма звіряється із сервером під час запуску та раз на кілька годин. Відповідь сервера потрібна для експорту EXE: без неї ця частина програми не відкривається. Якщо інтернету немає, усе працює до дати «Робота без інтернету до» (зазвичай 14 днів), потім треба один раз підключитися. Надсилаються лише ключ і відбиток пристрою (хеш).\nУчасники нічого не платять, уже видані автономні EXE працюють без мережі. Проєкти, результати та вивантаження CSV/PNG доступні завжди.")), top: 6)), pad: 16), bottom: 12));

        // Колонка в прокрутке, ширина до 900: сведения не тянут к самому краю экрана.
        _root.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            .Also(s => s.Content = new Border { Padding = new Thickness(28), Child = root, MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left });
    }

    /// <summary>
    /// Откроет ссылку во внешнем окне, не роняя экран при сбое.
    /// </summary>
    private static void Open(string url)
    {
        // UseShellExecute lets the system shell pick the handler for the address. Only
        // Win32Exception is swallowed, so a shell failure does not break the page.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception) { /* ошибка оболочки */ }
    }

    /// <summary>Проверка без активации, или активация. Без ключа — локальная ошибка без обращения к сети.</summary>
    private async void RunAct(bool checkOnly)
    {
        // Surrounding spaces from a pasted key are removed; an all-blank entry gets a local
        // warning and no request is sent.
        string key = _key.Trim();
        if (key.Length == 0)
        {
            _msg = Lg.T("Введите ключ активации.", "Введіть ключ активації.");
            _msgKind = "Warn";
            Render();
            return;
        }

        // The server address is read once, so both branches talk to the same server.
        string url = Activation.C.ServerUrl;
        try
        {
            if (checkOnly)
            {
                // Checking does not change local activation; the success message adds the device
                // count only when the server reports a positive maximum.
                var r = await Activation.C.CheckAsync(url, key);
                _msgKind = r.Ok ? "Ok" : "Err";
                _msg = r.Ok
                    ? Lg.T("Ключ подходит: активация получится.", "Ключ підходить: активація вдасться.") + (r.DevicesMax > 0 ? Loc.F(" Устройств: {0} из {1}.", r.DevicesUsed, r.DevicesMax) : "")
                    : Activation.Reason(r.Code, r.Message);
                // «Проверить» с подходящим ключом, который уже сохранён, заново проверяет подписку.
                if (r.Ok && Activation.C.Snapshot().Key == key)
                    await Activation.RefreshAsync();
            }
            else
            {
                // If ActivateAsync throws ClientException, the steps below are skipped and the
                // typed key stays in the box.
                await Activation.ActivateAsync(url, key);
                _msgKind = "Ok";
                _msg = Lg.T("Готово: подписка активирована на этом компьютере.", "Готово: підписку активовано на цьому комп'ютері.");
                // Clearing the draft empties the input on the following Render.
                _key = "";
                Toast.Info(_msg);
            }
        }
        catch (ClientException ce)
        {
            _msgKind = "Err";
            _msg = Activation.Friendly(ce);
        }
        // Runs after success and after a caught ClientException alike, so the banner always shows
        // the newest outcome.
        Render();
    }

    //
    //  ПЕРЕНОС КЛЮЧА
    //
    //  Диалог вместо `MessageBox`: в нём можно выделить ключ и скопировать его
    //  до того, как перенос уберёт его с этого компьютера.
    //

    /// <summary>Согласие на перенос вместе с копируемым ключом; <c>true</c> — перенести.</summary>
    private bool ConfirmTransfer(string key)
    {
        // An owned modal window centred on the main window, so it stays above it and blocks input
        // until closed.
        var dlg = new Window
        {
            Title = Lg.T("Перенос ключа", "Перенесення ключа"), Width = 520, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = _w,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
        };
        // A resource reference, so the background follows the Bg theme resource rather than a
        // fixed colour.
        dlg.SetResourceReference(Control.BackgroundProperty, "Bg");

        // Только чтение: выделяется и копируется как есть.
        var keyBox = new TextBox { Text = key, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 15 * Ui.Scale, Padding = new Thickness(6, 4, 6, 4) };
        var copy = Btn(Lg.T("Копировать", "Копіювати"), () =>
        {
            // Clipboard failures are ignored; the key can still be selected in the read-only box.
            try { Clipboard.SetText(key); Toast.Info(Lg.T("Ключ скопирован", "Ключ скопійовано")); } catch { /* буфер занят */ }
        }, "secondary");

        // Only the transfer button sets this; closing the window in any other way returns false.
        bool ok = false;
        var go = Btn(Lg.T("Перенести", "Перенести"), () => { ok = true; dlg.Close(); }, "danger");
        var no = Btn(Loc.S("Отмена"), () => dlg.Close(), "secondary");
        // Both Enter and Esc go to the cancel button, so no key press alone confirms the transfer.
        no.IsCancel = no.IsDefault = true;

        dlg.Content = new Border { Padding = new Thickness(20), Child = V(
            T(Lg.T("Ключ будет отвязан от этого компьютера, полная версия здесь отключится. Затем введите ключ на новом компьютере. Переносить можно до 3 раз за 30 дней. Нужен интернет.", "Ключ буде відв'язано від цього комп'ютера, повна версія тут вимкнеться. Потім введіть ключ на новому комп'ютері. Переносити можна до 3 разів за 30 днів. Потрібен інтернет."), 14, wrap: true),
            M(T(Lg.T("Сохраните ключ — после переноса он будет удалён с этого компьютера:", "Збережіть ключ — після перенесення його буде видалено з цього комп'ютера:"), 13, bold: true, wrap: true), top: 12, bottom: 4),
            Cols(Star(M(keyBox, right: 8), 1), Auto(copy)),
            M(Hs(M(go, right: 8), no), top: 16)) };
        // ShowDialog blocks until the window closes, after which ok holds the choice.
        dlg.ShowDialog();
        return ok;
    }

    private async void RunTransfer()
    {
        // Ключ показывается в диалоге, чтобы его можно было сохранить до переноса.
        string key = Activation.C.Snapshot().Key ?? "";
        // When no key is stored, the dialog shows an empty box and still asks for consent.
        if (!ConfirmTransfer(key)) return;

        try
        {
            // On ClientException the success branch is skipped, _key is not refilled and the error
            // text is shown instead.
            await Activation.TransferAsync();
            _msgKind = "Ok";
            _msg = Activation.Reason("transferred");
            _key = key; // ключ у человека остаётся
            Toast.Info(_msg);
        }
        catch (ClientException ce)
        {
            _msgKind = "Err";
            _msg = Activation.Friendly(ce);
        }
        // Redraws once with either the success or the error banner.
        Render();
    }
}
