/*
 * Runs one pass through a PlaySession's items, using the list left after PlayerOptions.Filter,
 * whose positions (_vi) differ from the session's own item indexes. The constructor builds a
 * header, a question map, a scrollable question body, a navigation footer and a pause overlay. It
 * then subscribes to session changes and starts a one-second timer. Navigation buttons, map
 * buttons, keyboard shortcuts and the unanswered links in the finish dialog all route through Go,
 * and Go, Skip, Check and the digit shortcuts end in Show, which tells the session the current
 * item, rebuilds the QuestionPanel and refreshes counters, status and map colors. Tick keeps the
 * countdown current, hands off to OnTimeUp when time runs out, and shows or hides the overlay
 * according to Blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Selrelia.Core;
using Selrelia.Core.Engine;
using Selrelia.Core.Model;
using Selrelia.Core.Play;

namespace Selrelia.UI;

/// <summary>Экран прохождения: навигация, карта вопросов, сохранение, проверка, завершение.</summary>
public class PlayerView : UserControl
{
    private readonly PlaySession _s;
    private readonly PlayerOptions _o;
    /// <summary>
    /// Filtered items in session order; _vi and the map button positions index this list, while
    /// PlayItem.Index is the session's own index passed to GoTo and CanGoTo.
    /// </summary>
    private readonly List<PlayItem> _view;
    /// <summary>
    /// Holds the current QuestionPanel root, replaced on every Show.
    /// </summary>
    private readonly ContentControl _body = new();
    /// <summary>
    /// One button per _view entry; RenderMapColors assumes child i belongs to _view[i].
    /// </summary>
    private readonly WrapPanel _map = new();
    private readonly TextBlock _counter = Ui.T("", 13, true, "Muted");
    private readonly TextBlock _timer = Ui.T("", 15, true);
    private readonly ProgressBar _progress = new() { Minimum = 0 };
    private readonly Border _status = new();
    private readonly TextBlock _statusText = Ui.T("", 12, true, "Muted");
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Covers the whole view while Blocked returns true; Tick finds its message text by position
    /// inside the card.
    /// </summary>
    private readonly Grid _overlay = new() { Visibility = Visibility.Collapsed };
    private QuestionPanel? _panel;
    private int _vi;          // индекс в отфильтрованном представлении
    /// <summary>
    /// Assigned in Build; Show dereferences them with !, so Show must not run before Build.
    /// </summary>
    private Button? _prev, _next, _check;

    public PlayerView(PlaySession s, PlayerOptions o)
    {
        _s = s; _o = o;
        // A null Filter keeps every item.
        _view = s.Items.Where(i => o.Filter == null || o.Filter(i)).ToList();
        // FindIndex gives -1 when the session's current item was filtered out; Math.Max turns that
        // into 0, so the view opens on its first item.
        _vi = Math.Max(0, _view.FindIndex(i => i.Index == s.S.Index));
        // On an empty list no handlers or timer are attached; every other method assumes _view has
        // at least one entry.
        if (_view.Count == 0) { Content = Ui.Banner(Loc.S("В этом разделе нет вопросов."), "Warn"); return; }
        Build();
        _s.Changed += OnSessionChanged;
        // Detaching on unload stops a session that outlives the view from calling back into it.
        Unloaded += (_, _) => { _tick.Stop(); _s.Changed -= OnSessionChanged; };
        _tick.Tick += (_, _) => Tick();
        _tick.Start();
        PreviewKeyDown += OnKey;
        Focusable = false;
        // The first display does not move keyboard focus.
        Show(_vi, focus: false);
    }

    private void Build()
    {
        // The maximum is the filtered count, matching the answered count UpdateProgress computes
        // over the same list.
        _progress.Maximum = _view.Count;
        _status.Padding = new Thickness(10, 3, 10, 3);
        _status.CornerRadius = new CornerRadius(10);
        _status.Child = _statusText;
        _status.VerticalAlignment = VerticalAlignment.Center;

        // ШАПКА СТРАНИЦЫ: название/счётчик/прогресс слева; таймер/статус/справка справа
        // Таймер — только здесь, вне прокручиваемой области
        var top = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = Ui.V(Ui.Hs(Ui.T(_o.Title, 16, true),
            _o.Preview ? Ui.M(Ui.Chip(Loc.S("предпросмотр"), "Warn", "WarnSoft"), 10, 0, 0, 0) : new Border(),
            _o.ModeLabel != null ? Ui.M(Ui.Chip(_o.ModeLabel, "Muted", "AccentSoft"), 10, 0, 0, 0) : new Border()),
            Ui.M(_counter, 0, 2, 0, 6), _progress);
        Grid.SetColumn(left, 0);
        var help = Ui.Btn("?", () => Help.Show(Window.GetWindow(this), Help.Player), "secondary", Loc.S("Справка (F1)"));
        help.Width = 34; help.Padding = new Thickness(0, 4, 0, 4); help.Margin = new Thickness(10, 0, 0, 0);
        var right = Ui.Hs(Ui.M(_timer, 0, 0, 14, 0), _status, help);
        right.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(right, 1);
        top.Children.Add(left); top.Children.Add(right);

        // ПОДВАЛ СТРАНИЦЫ: Назад/Далее/… слева; «Завершить…» справа
        _prev = Ui.Btn(Loc.S("← Назад"), () => Go(_vi - 1), "secondary", "Ctrl+←");
        // On the last item this button opens the finish dialog instead of moving.
        _next = Ui.Btn(Loc.S("Далее →"), () => { if (_vi < _view.Count - 1) Go(_vi + 1); else Finish(); }, "primary", "Ctrl+→"); // на последнем — «К итогу →»
        _check = Ui.Btn(Loc.S("Проверить"), Check, "secondary", Loc.S("Проверить ответ сейчас (тренировка)"));
        var skip = Ui.Btn(Loc.S("Пропустить"), Skip, "secondary", Loc.S("Ctrl+S: перейти дальше, ответ будет отмечен как пропущенный"));
        // The map is rebuilt, not just recolored, after toggling the flag.
        var later = Ui.Btn(Loc.S("⚑ Вернуться позже"), () => { _s.ToggleFlag(_view[_vi].Q.Id); RenderMap(); }, "secondary", "Ctrl+F");
        var finish = Ui.Btn(Loc.S("Завершить…"), Finish, "danger", "Ctrl+Enter");
        var nav = Ui.Wrap(_prev, _next, skip, later);
        // The Check button is created either way but shown only when options allow checking and
        // the session scores immediately.
        if (_o.AllowCheck && _s.Immediate) nav.Children.Add(_check);
        var bar = Ui.Cols((nav, new GridLength(1, GridUnitType.Star)), (finish, GridLength.Auto));
        bar.Margin = new Thickness(0, 12, 0, 0);

        // КАРТА ВОПРОСОВ — в левом столбце под шапкой
        var mapCard = Ui.Card(Ui.V(Ui.M(Ui.T(Loc.S("Вопросы"), 12, true, "Muted", true), 0, 0, 0, 6), _map,
            Ui.M(Ui.Muted(Loc.S("● отвечен   ◌ нет ответа   ⚑ вернуться"), 11), 0, 8, 0, 0)), 12, "Surface", 12, "Line");
        // Width grows with Ui.Scale but the factor is capped at 1.3: at scale 1.5 the card is 286
        // wide.
        mapCard.Width = 220 * Math.Min(Ui.Scale, 1.3);
        mapCard.VerticalAlignment = VerticalAlignment.Top;
        mapCard.Margin = new Thickness(0, 0, 14, 0);
        // вопрос — самостоятельная прокручиваемая область
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body, Padding = new Thickness(0, 0, 8, 0) };
        var card = Ui.Card(scroll, 20, "Surface", 12, "Line");
        card.Padding = new Thickness(20, 16, 12, 16);
        var inner = new Grid();
        // In compact mode the column collapses to zero and the map card is never added, though
        // RenderMap still fills _map.
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = _o.Compact ? new GridLength(0) : GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(mapCard, 0); Grid.SetColumn(card, 1);
        if (!_o.Compact) inner.Children.Add(mapCard);
        inner.Children.Add(card);

        // оверлей «нет связи / приём сдан»
        var msg = Ui.V(Ui.H(Loc.S("Показ заданий приостановлен"), 20), Ui.T("", 14, false, "Ink", true).Also(t => t.Name = "msg"));
        _overlay.Children.Add(Ui.Card(msg, 28, "Surface", 14, "Line").Also(c => { c.HorizontalAlignment = HorizontalAlignment.Center; c.VerticalAlignment = VerticalAlignment.Center; c.MaxWidth = 520; }));
        _overlay.SetResourceReference(Panel.BackgroundProperty, "Bg");

        var outer = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        // The DockPanel's last child fills the remaining space, so inner is added after top and
        // bar.
        outer.Children.Add(top); outer.Children.Add(bar); outer.Children.Add(inner);
        var root = new Grid();
        root.Children.Add(outer);
        // Added after outer so it draws on top of the whole view.
        root.Children.Add(_overlay);
        Content = root;
        RenderMap();
    }

    /// <summary>
    /// Invoke runs the refresh on the UI thread and waits for it, so Changed may be raised from any
    /// thread.
    /// </summary>
    private void OnSessionChanged() => Dispatcher.Invoke(() => { UpdateStatus(); UpdateProgress(); });

    private void UpdateStatus()
    {
        // Any status not listed falls through to the save-error text.
        var (text, color) = _s.Status switch
        {
            SaveStatus.Saved => (Loc.S("✓ Сохранено"), "Ok"),
            SaveStatus.PendingSync => (Loc.S("… Ожидает отправки"), "Warn"),
            SaveStatus.Offline => (Loc.S("⚠ Нет связи — ответы на этом компьютере"), "Err"),
            SaveStatus.Submitted => (Loc.S("Сдано"), "Ok"),
            _ => (Loc.S("⚠ Ошибка сохранения"), "Err"),
        };
        // Preview mode replaces whatever the session reports.
        if (_o.Preview)
        {
            text = Loc.S("предпросмотр: не сохраняется");
            color = "Muted";
        }
        _statusText.Text = text;
        _statusText.SetResourceReference(TextBlock.ForegroundProperty, color);
        // The background key is the color name plus "Soft" (Ok becomes OkSoft); Muted maps to
        // AccentSoft.
        _status.SetResourceReference(Border.BackgroundProperty, color == "Muted" ? "AccentSoft" : color + "Soft");
        _status.ToolTip = _s.StatusDetail;
        System.Windows.Automation.AutomationProperties.SetName(_status, Loc.S("Статус сохранения: ") + text);
    }

    private void UpdateProgress()
    {
        // Counts only questions in this filtered view.
        int answered = _view.Count(i => _s.IsAnswered(i.Q.Id));
        _progress.Value = answered;
        // For example, the third of 10 questions with 4 answered reads "Вопрос 3 из 10 · отвечено
        // 4".
        _counter.Text = Loc.F("Вопрос {0} из {1} · отвечено {2}", _vi + 1, _view.Count, answered)
            + (_s.FlaggedItems.Any() ? Loc.F(" · отложено {0}", _s.FlaggedItems.Count()) : "");
        RenderMapColors();
    }

    private void RenderMap()
    {
        // RenderMap recreates the buttons; RenderMapColors only restyles them.
        _map.Children.Clear();
        for (int i = 0; i < _view.Count; i++)
        {
            // A per-iteration copy, because the for loop's i is shared by all click lambdas and
            // would end at _view.Count.
            int idx = i;
            var b = new Button
            {
                Content = (i + 1).ToString(),
                Width = 36, Height = 34, Padding = new Thickness(0), Margin = new Thickness(0, 0, 5, 5), FontSize = 12
            };
            b.Click += (_, _) => Go(idx);
            b.Tag = _view[i].Q.Id;
            System.Windows.Automation.AutomationProperties.SetName(b, Loc.F("Перейти к вопросу {0}", i + 1));
            _map.Children.Add(b);
        }
        RenderMapColors();
    }

    private void RenderMapColors()
    {
        for (int i = 0; i < _map.Children.Count; i++)
        {
            var b = (Button)_map.Children[i];
            string id = _view[i].Q.Id;
            bool ans = _s.IsAnswered(id), flag = _s.S.Flagged.Contains(id), cur = i == _vi;
            bool skip = _s.Answer(id)?.Skipped == true;
            // заметные состояния без подсказок: номер(⚑)
            b.Content = (i + 1) + (flag ? "⚑" : "");
            b.SetResourceReference(Button.BackgroundProperty, ans ? "Accent" : "Surface");
            b.SetResourceReference(Button.ForegroundProperty, ans ? "AccentInk" : "Ink");
            // Border priority is current, then flagged, then skipped, then plain; a flagged and
            // skipped item that is not current gets Warn.
            b.SetResourceReference(Button.BorderBrushProperty, cur ? "Ink" : flag ? "Warn" : skip ? "Err" : "Line");
            b.BorderThickness = new Thickness(cur ? 2.5 : 1);
            // Items the session will not allow reaching are disabled.
            b.IsEnabled = _s.CanGoTo(_view[i].Index);
        }
    }

    private void Go(int vi)
    {
        // Out-of-range targets are ignored silently, which is why Ctrl+← on the first item and
        // Ctrl+→ on the last do nothing.
        if (vi < 0 || vi >= _view.Count) return;
        if (!_s.CanGoTo(_view[vi].Index))
        {
            Ui.Msg(Loc.S("В этом тесте возвращаться к предыдущим вопросам нельзя."), Loc.S("Навигация")); return;
        }
        Show(vi, focus: true);
    }

    private void Show(int vi, bool focus)
    {
        _vi = vi;
        var item = _view[vi];
        // The session is moved first so the new panel and the counters reflect the current item.
        _s.GoTo(item.Index);
        // Feedback is scored only when the session checks immediately and this question was
        // already checked; otherwise the panel gets null.
        QuestionResult? res = _s.Immediate && _s.IsChecked(item.Q.Id)
            ? Scorer.ScoreQuestion(_s.Pub, item.Q, _s.Answer(item.Q.Id), null) : null;
        _panel = new QuestionPanel(_s, item, OnAnswerChanged, res);
        _body.Content = _panel.Root;
        // Back is enabled only in "free" navigation; map buttons rely on CanGoTo instead.
        _prev!.IsEnabled = vi > 0 && _s.Navigation == "free";
        _next!.Content = vi == _view.Count - 1 ? Loc.S("К итогу →") : Loc.S("Далее →");
        UpdateProgress();
        UpdateStatus();
        // Refreshes the timer and overlay at once instead of waiting up to a second.
        Tick();
        // Focus is deferred to Input priority so the new panel is in place before it receives
        // focus.
        if (focus) Dispatcher.BeginInvoke(() => _panel?.FocusTarget?.Focus(), DispatcherPriority.Input);
        RenderMapColors();
    }

    private void OnAnswerChanged() => UpdateProgress();

    private void Skip()
    {
        // On the last item the view stays put and re-renders to show the skipped state.
        _s.Skip(_view[_vi].Q.Id);
        if (_vi < _view.Count - 1) Go(_vi + 1);
        else Show(_vi, focus: false);
    }

    private void Check()
    {
        var item = _view[_vi];
        _s.Check(item.Q.Id);
        // Re-rendering rebuilds the panel with the scored result from the check.
        Show(_vi, focus: false);
    }

    private void Finish()
    {
        // Both lists cover only the filtered view, so the dialog speaks only of questions shown
        // here.
        var unanswered = _view.Where(i => !_s.IsAnswered(i.Q.Id)).ToList();
        var flagged = _view.Where(i => _s.S.Flagged.Contains(i.Q.Id)).ToList();
        var dlg = new Window { Title = Loc.S("Завершить?"), Width = 520, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), ResizeMode = ResizeMode.NoResize, MaxHeight = 640 };
        dlg.SetResourceReference(BackgroundProperty, "Bg");
        var sp = Ui.V();
        if (unanswered.Count > 0)
        {
            sp.Children.Add(Ui.M(Ui.Banner(Loc.F("Без ответа: {0}. Нажмите на номер, чтобы вернуться.", unanswered.Count), "Warn"), 0, 0, 0, 8));
            var w = Ui.Wrap();
            foreach (var i in unanswered)
            {
                int vi = _view.IndexOf(i);
                // Setting DialogResult closes the dialog and makes ShowDialog return false, so
                // jumping to a question never triggers submission.
                w.Children.Add(Ui.Btn((vi + 1).ToString(), () => { dlg.DialogResult = false; Go(vi); }, "secondary"));
            }
            sp.Children.Add(w);
        }
        if (flagged.Count > 0)
        {
            sp.Children.Add(Ui.M(Ui.T(Loc.F("Отложено «вернуться позже»: {0}", string.Join(", ", flagged.Select(i => _view.IndexOf(i) + 1))), 13, color: "Warn", wrap: true), 0, 8, 0, 0));
        }
        if (unanswered.Count == 0 && flagged.Count == 0)
            sp.Children.Add(Ui.T(Loc.S("Все вопросы отвечены."), 14, color: "Ok", wrap: true));
        var ok = Ui.Btn(_o.Preview ? Loc.S("Завершить предпросмотр") : _o.SectionMode ? Loc.S("Завершить раздел") : Loc.S("Сдать работу"),
            () => { dlg.DialogResult = true; }, "primary");
        // IsCancel lets Esc close the dialog as a cancel.
        var cancel = Ui.Btn(Loc.S("Вернуться к вопросам"), () => { dlg.DialogResult = false; }, "secondary"); cancel.IsCancel = true;
        dlg.Content = new Border { Padding = new Thickness(22), Child = Ui.V(
            Ui.M(Ui.H(_o.SectionMode ? Loc.S("Завершить раздел?") : Loc.S("Завершить работу?"), 20), 0, 0, 0, 10),
            Ui.M(Ui.T(_o.Preview ? Loc.S("Предпросмотр: результаты не создаются.")
                : _o.SectionMode ? Loc.S("Ответы раздела можно будет пройти ещё раз.") : Loc.S("После сдачи изменить ответы будет нельзя."), 14, color: "Muted", wrap: true), 0, 0, 0, 12),
            sp, Ui.M(Ui.Hs(ok, cancel), 0, 16, 0, 0)) };
        // Only a confirmed dialog invokes OnSubmitRequested; this view never submits on its own.
        if (dlg.ShowDialog() == true) _o.OnSubmitRequested?.Invoke();
    }

    private void Tick()
    {
        var rem = _s.Remaining;
        if (rem != null)
        {
            var t = rem.Value;
            _timer.Text = "⏱ " + PlaySession.Fmt(t);
            // Under a minute shows Err and under five minutes Warn: 45 s is red, 3 min amber, 12
            // min plain.
            _timer.SetResourceReference(TextBlock.ForegroundProperty, t.TotalSeconds < 60 ? "Err" : t.TotalMinutes < 5 ? "Warn" : "Ink");
            System.Windows.Automation.AutomationProperties.SetName(_timer, Loc.S("Осталось ") + PlaySession.Fmt(t));
            // The timer stops before OnTimeUp is invoked, so the callback fires once; a finished
            // session never triggers it.
            if (_s.TimeIsUp && !_s.Finished) { _tick.Stop(); _o.OnTimeUp?.Invoke(); return; }
        }
        else _timer.Text = "";

        if (_o.Blocked != null)
        {
            bool blocked = _o.Blocked();
            // The text is set only when the overlay becomes visible, so a BlockedText change while
            // it is shown appears only after it hides and reappears.
            if (blocked && _overlay.Visibility != Visibility.Visible)
            {
                // обновляем текст сообщения
                var border = _overlay.Children[0] as Border;
                if (border != null)
                {
                    // The message is found by structure: the card's StackPanel with a TextBlock at
                    // position 1, as built in Build.
                    if (border.Child is StackPanel panel && panel.Children.Count > 1 && panel.Children[1] is TextBlock tb)
                        tb.Text = _o.BlockedText ?? Loc.S("Нет связи с сервером. В этом режиме задания показываются только при связи. Ответы сохранены; продолжение — после восстановления соединения.");
                }
                _overlay.Visibility = Visibility.Visible;
            }
            else if (!blocked) _overlay.Visibility = Visibility.Collapsed;
        }
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // F1 works under any modifiers and any focus.
        if (key == Key.F1) { Help.Show(Window.GetWindow(this), Help.Player); e.Handled = true; return; }
        // Digits typed into a text box must not pick options.
        bool inText = Keyboard.FocusedElement is TextBox;
        if (mods == ModifierKeys.Control)
        {
            switch (key)
            {
                case Key.Right: Go(_vi + 1); e.Handled = true; break;
                case Key.Left: Go(_vi - 1); e.Handled = true; break;
                case Key.F: _s.ToggleFlag(_view[_vi].Q.Id); RenderMap(); e.Handled = true; break;
                case Key.S: Skip(); e.Handled = true; break;
                case Key.Enter: Finish(); e.Handled = true; break;
                // Ctrl+V is taken only for screenshot questions with an image on the clipboard;
                // otherwise normal paste proceeds.
                case Key.V when _view[_vi].Q.Type == QuestionType.Screenshot && Clipboard.ContainsImage(): _panel?.PasteClipboard(); e.Handled = true; break;
                case Key.OemPlus or Key.Add: ChangeScale(0.1); e.Handled = true; break;
                case Key.OemMinus or Key.Subtract: ChangeScale(-0.1); e.Handled = true; break;
            }
        }
        else if (!inText && mods == ModifierKeys.None && key >= Key.D1 && key <= Key.D9 || !inText && mods == ModifierKeys.None && key >= Key.NumPad1 && key <= Key.NumPad9)
        {
            // Keypad keys have higher Key values than the top-row digits; NumPad3 or D3 both give
            // n = 2, the third option.
            int n = key >= Key.NumPad1 ? key - Key.NumPad1 : key - Key.D1;
            // Быстрые цифровые клавиши: 1–9 задают ответ в вопросах с вариантами выбора
            var q = _view[_vi].Q;
            if ((q.Type == QuestionType.Single || q.Type == QuestionType.Multiple) && n < _view[_vi].V.Options.Count)
            {
                var opt = _view[_vi].V.Options[n];
                var ch = _s.Answer(q.Id)?.Choices ?? new List<string>();
                // Single choice always selects exclusively; multiple choice toggles, passing false
                // when the option is already chosen.
                _s.SetChoice(q.Id, opt, q.Type == QuestionType.Single || !ch.Contains(opt), q.Type == QuestionType.Single);
                Show(_vi, focus: true);  // перерисовка: выбор, состояние и сохранение — сразу
                e.Handled = true;
            }
        }
    }

    private void ChangeScale(double d)
    {
        // Clamped to 0.8–1.8, so pressing plus at 1.8 leaves the scale unchanged.
        Ui.Scale = Math.Clamp(Ui.Scale + d, 0.8, 1.8);  // сначала обновить глобальный масштаб
        Show(_vi, focus: true);                         // перерисовать текущий вопрос целиком
        RenderMap();                                    // панель навигации — тоже
    }

    /// <summary>
    /// Re-renders the current question without moving keyboard focus.
    /// </summary>
    public void Refresh() => Show(_vi, false);
}
