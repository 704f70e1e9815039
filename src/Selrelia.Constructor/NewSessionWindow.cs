/*
 * Builds a dialog for creating a session from one of the project's publications. The user picks a
 * publication, a title, an optional group and the session settings. The constructor stacks the
 * controls inside a scroll viewer. Each control's change handler writes straight into a local
 * SessionSettings instance or into the public fields. Only the create button hands that instance
 * to Settings and closes with a true result; cancel closes with false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selrelia.Core;
using Selrelia.Core.IO;
using Selrelia.Core.Protocol;
using Selrelia.UI;
using static Selrelia.UI.Ui;

namespace Selrelia.Constructor;

public sealed class NewSessionWindow : DialogBase
{
    /// <summary>
    /// Starts as the publication with the highest VersionNo. It is replaced whenever the
    /// publication combo's selection changes.
    /// </summary>
    public Core.Model.Publication? Pub;
    /// <summary>
    /// Stays unassigned until the create button is pressed.
    /// </summary>
    public SessionSettings Settings;
    /// <summary>
    /// Group becomes null when its input is blank or whitespace. SessionTitle starts as the default
    /// publication's title and does not follow later publication choices.
    /// </summary>
    public string SessionTitle, Group;

    public NewSessionWindow(MainWindow w) : base(Loc.S("Новая сессия"), 860, 860)
    {
        ProjectFile pf = w.WS.File;
        var s = new SessionSettings { RequireName = true };
        // Set once the user chooses a feedback option, so later mode changes stop overwriting
        // Feedback.
        bool fbTouched = false;
        // Declared before the mode combo because that combo's handler dereferences it. It is
        // assigned further down, when the nickname checkbox is built.
        CheckBox? nick = null;
        // First() throws if the project has no publications.
        Pub = pf.Publications.OrderByDescending(p => p.VersionNo).First();
        SessionTitle = Pub.Title;
        var stack = V(H(Loc.S("Новая сессия"), 22));
        // The combo lists publications in the same descending order, so a fresh sort plus
        // ElementAt(i) maps the index back. For example, versions 1, 3, 2 show as v3, v2, v1, and
        // index 1 gives version 2. Index 0 preselects the newest, which matches Pub.
        stack.Children.Add(Field(Loc.S("Публикация"), Combo(pf.Publications.OrderByDescending(p => p.VersionNo).Select(p => $"v{p.VersionNo} · {p.Notes} · {p.CreatedAt.ToLocalTime():dd.MM.yyyy}"),
            0, i => Pub = pf.Publications.OrderByDescending(p => p.VersionNo).ElementAt(i), width: 520)));
        stack.Children.Add(Wrap(
            M(Field(Loc.S("Название сессии"), Input(SessionTitle, t => SessionTitle = t, width: 320)), 0, right: 12),
            Field(Loc.S("Группа (необязательно)"), Input("", t => Group = string.IsNullOrWhiteSpace(t) ? null : t, width: 200))));
        stack.Children.Add(Wrap(
            M(Field(Loc.S("Режим"), Combo(new[] { Loc.S("Контрольная (зачёт)"), Loc.S("Тренировка"), Loc.S("Турнир") }, 0, i =>
            {
                // The codes array runs parallel to the label array, so an index selects the
                // matching mode code.
                s.Mode = new[] { "exam", "practice", "tournament" }[i];
                // Index 2, the tournament mode, forces nicknames on and ticks the checkbox so the
                // UI matches the settings.
                if (i == 2) { s.AllowNickname = true; nick!.IsChecked = true; }
                // Unless feedback was chosen by hand, index 1 gets immediate feedback and the
                // other modes get feedback after.
                if (!fbTouched) s.Feedback = i == 1 ? "immediate" : "after";
            }, width: 200)), right: 12),
            M(Field(Loc.S("Допуск"), Combo(new[] { Loc.S("По коду группы"), Loc.S("Открытый вход (ссылка)"), Loc.S("Только индивидуальные приглашения"), Loc.S("Предварительная регистрация") }, 0,
                i => s.Admission = new[] { "code", "open", "invite", "prereg" }[i], width: 260)), right: 12),
            M(Field(Loc.S("Попыток"), Input("1", t => { if (int.TryParse(t, out int n)) s.MaxAttempts = n; }, width: 60)), right: 12),
            Field(Loc.S("Зачёт при пересдаче"), Combo(new[] { Loc.S("Лучшая"), Loc.S("Первая"), Loc.S("Последняя") }, 0,
                i => s.RetakeRule = new[] { "best", "first", "last" }[i], width: 150))));
        stack.Children.Add(Wrap(
            M(Field(Loc.S("Длительность, мин"), Input("", t => s.DurationMinutes = int.TryParse(t, out int n) && n > 0 ? n : null,
                width: 80)), right: 12),
            M(Field(Loc.S("Навигация"), Combo(new[] { Loc.S("Свободная"), Loc.S("Только вперёд") }, 0,
                i => s.Navigation = i == 0 ? "free" : "forward", width: 150)), right: 12),
            Field(Loc.S("Результаты участнику"), Combo(new[] { Loc.S("Сразу после сдачи"), Loc.S("После завершения сессии"), Loc.S("Когда я открою"), Loc.S("Не показывать") }, 0,
                i => s.ResultsRelease = new[] { "immediate", "after_close", "manual", "never" }[i], width: 220))));
        // Preselects index 1 ("after"). Any choice marks feedback as touched.
        stack.Children.Add(Field(Loc.S("Показ правильности (тренировка)"), Combo(new[] { Loc.S("Сразу после ответа (лёгкий)"), Loc.S("В итоге, с разбором (средний)"), Loc.S("Без показа правильных ответов (максимальный)") }, 1,
            i => { fbTouched = true; s.Feedback = new[] { "immediate", "after", "none" }[i]; }, width: 360), Loc.S("Для контрольной и турнира правильные ответы скрыты в любом случае; открытие результатов — настройка ниже.")));
        stack.Children.Add(M(Card(V(T(Loc.S("Данные участника (включайте только нужное)"), 14, true), Check(Loc.S("Фамилия и имя обязательны"), s.RequireName, v => s.RequireName = v),
            nick = Check(Loc.S("Разрешить псевдоним"), s.AllowNickname, v => s.AllowNickname = v),
            Check(Loc.S("Код участника обязателен"), s.RequireCode, v => s.RequireCode = v),
            Check(Loc.S("Анонимный режим (имя не запрашивается)"), s.Anonymous, v => { s.Anonymous = v; if (v) s.RequireName = false; })), 14), bottom: 8));
        stack.Children.Add(M(Card(V(
            T(Loc.S("Защита и проверка"), 14, true),
            Field(Loc.S("Капча для публичного входа"), Combo(new[] { Loc.S("Выключена (по умолчанию)"), Loc.S("Только при аномальном потоке запросов"), Loc.S("Всегда") }, 0, i => s.Captcha = new[] { "off", "adaptive", "always" }[i], width: 320),
                Loc.S("Нужен настроенный провайдер на сервере. Для приглашений и LAN капча не используется.")),
            Check(Loc.S("🛡 Защита от ИИ (тестируется)"), s.AiGuard, v => s.AiGuard = v),
            M(Muted(Loc.S("Окно теста у участника невидимо для скриншотов, записи экрана и ИИ-агентов (ChatGPT, Copilot и др.) до сдачи. Участнику об этом не сообщается. Фото экрана телефоном не блокируется."), 12), left: 22, bottom: 6),
            Check(Loc.S("Строгий режим: без связи показ заданий приостанавливается"), s.StrictMode, v => s.StrictMode = v),
            Check(Loc.S("Совпадения сетевых адресов (IP-группы, без хранения полного IP)"), s.IpSignals, v => s.IpSignals = v),
            Check(Loc.S("Сигналы ввода для ручной проверки (по умолчанию выключено; участник увидит уведомление до старта)"), s.Input.Enabled, v => s.Input.Enabled = v)), 14), bottom: 8));
        stack.Children.Add(M(Muted(Loc.S("Сроки хранения: результаты 365 дн., вложения 180 дн., IP-группы и сигналы 30 дн. Для организаций с несовершеннолетними включайте минимум данных (анонимный режим или только код)."), 12), bottom: 10));
        // Returns early if Pub is null. Otherwise Settings receives the same instance the handlers
        // edited.
        stack.Children.Add(Hs(Btn(Loc.S("Создать сессию"), () => { if (Pub is null) return; Settings = s; DialogResult = true; }, "primary"),
            Btn(Loc.S("Отмена"), () => DialogResult = false, "secondary")));
        // The padded stack sits in an auto-scrolling viewer, so the tall form fits the fixed
        // 860-unit dialog.
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Padding = new Thickness(22), Child = stack } };
    }
}

/// <summary>
/// Passes the value to the function and returns the function's result.
/// </summary>
public static class LetExt { public static TR Let<T, TR>(this T t, Func<T, TR> f) => f(t); }
