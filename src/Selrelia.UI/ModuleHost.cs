/*
 * Builds the two-column screen for working through a module: a list of sections on the left and
 * the current section on the right. Progress is the set of section ids in _s.S.ModuleDone. The nav
 * checkmarks, the done counter and the starting position all read that set. Finishing a section
 * adds its id and calls _s.Persist. Show(i) is the single way to change the section: it clamps the
 * index, rebuilds the nav, then draws either a reading page with Back/Next buttons or a PlayerView
 * limited to that section's questions. Non-final test sections lead to ShowSectionResult. The
 * Final section hands control to the onFinal callback instead.
 */
using System.Windows;
using System.Windows.Controls;
using Selrelia.Core;
using Selrelia.Core.Model;
using Selrelia.Core.Play;

namespace Selrelia.UI;

/// <summary>
/// Оболочка прохождении учебного модуля / практикума: слева разделы (пояснения, примеры, мини-тесты), 
/// справа — содержимое. Мини-тест — обычный PlayerView ровно в объёме раздела; разделы можно проходить 
/// в любом порядке и возвращаться; «✓» — пройден.
/// </summary>
public sealed class ModuleHost
{
    /// <summary>
    /// _o carries the caller's preview, blocking and time-up settings, which are copied into each
    /// embedded player.
    /// </summary>
    readonly PlaySession _s; readonly PlayerOptions _o; readonly Project _p; readonly Action _onFinal;
    /// <summary>
    /// This is the single right-hand slot. Every Show and ShowSectionResult replaces its Content
    /// and drops the previous view.
    /// </summary>
    readonly ContentControl _content = new();
    readonly StackPanel _nav = new();
    /// <summary>
    /// Index of the displayed section. It is set only through Show's clamp. RenderNav uses it for
    /// the highlight, and the Back/Next/Done buttons compute their targets from it.
    /// </summary>
    int _cur;
    public UIElement Root { get; }

    /// <summary>
    /// Builds the layout and immediately shows a section, so Root is complete and ready to host
    /// once construction ends.
    /// </summary>
    public ModuleHost(PlaySession s, PlayerOptions o, Project p, Action onFinal)
    {
        _s = s; _o = o; _p = p; _onFinal = onFinal;

        var head = Ui.Card(Ui.V(
            Ui.T(p.Title, 16, true, "Ink", true),
            Ui.M(Ui.Muted(o.Preview ? Loc.S("предпросмотр модуля") : Loc.S("учебный модуль"), 13), 0, 2, 0, 0)),
            14, "Surface", 12, "Line");

        var side = Ui.V(
            Ui.M(head, 0, 0, 0, 10),
            Ui.Card(_nav, 10, "Surface", 12, "Line"));
        // The sidebar width scales with Ui.Scale, but the factor is capped at 1.3. For example,
        // Scale 1.0 gives 270, while Scale 1.5 gives 270×1.3 = 351.
        var sideHost = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Width = 270 * Math.Min(Ui.Scale, 1.3), Padding = new Thickness(0, 0, 8, 0) };

        // Сайдбар в ScrollViewer — погружается в скролл, не занимает место под контент
        var grid = new Grid();
        // The Auto column takes the sidebar's width and the star column gets all remaining width
        // for the content.
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(sideHost, 0);
        Grid.SetColumn(_content, 1);
        grid.Children.Add(sideHost);
        grid.Children.Add(_content);
        Root = grid;

        // The start is 0 when nothing is done, otherwise the first section whose id is not in
        // ModuleDone. For sections A, B, C with A and C done, that gives 1 (B). When every section
        // is done, FindIndex returns -1 and Max turns it into 0, so a finished module reopens at
        // the start.
        int first = _s.S.ModuleDone.Count == 0 ? 0 :
            Math.Max(0, p.Sections.FindIndex(x => !_s.S.ModuleDone.Contains(x.Id)));
        Show(first < 0 ? 0 : first);
    }

    /// <summary>
    /// Any kind not listed, which includes Final, falls to the flag icon. KindName's default
    /// likewise gives the final-check label.
    /// </summary>
    static string Icon(SectionKind k) => k switch { SectionKind.Explanation => "📖", SectionKind.Example => "💡", SectionKind.Exercises => "✏", SectionKind.MiniTest => "☑", _ => "🏁" };
    static string KindName(SectionKind k) => k switch { SectionKind.Explanation => Loc.S("Пояснение"), SectionKind.Example => Loc.S("Пример"), SectionKind.Exercises => Loc.S("Упражнения"), SectionKind.MiniTest => Loc.S("Мини-тест"), _ => Loc.S("Итоговая проверка") };

    void RenderNav()
    {
        // The nav is rebuilt from scratch, so it must be called after every change to _cur or
        // ModuleDone to stay current.
        _nav.Children.Clear();
        for (int i = 0; i < _p.Sections.Count; i++)
        {
            // A for-loop variable is shared across iterations, so idx gives each Click handler its
            // own index.
            int idx = i;
            var sec = _p.Sections[i];
            // A done section shows "✓" in the "Ok" brush instead of its kind icon.
            bool done = _s.S.ModuleDone.Contains(sec.Id);
            var b = new Button
            {
                Content = Ui.Hs(
                    Ui.M(Ui.T(done ? "✓" : Icon(sec.Kind), 14, true, done ? "Ok" : "Muted"), 0, 0, 8, 0),
                    Ui.V(Ui.T(sec.Title, 13, i == _cur, "Ink", true), Ui.T(KindName(sec.Kind), 11, false, "Muted", true))),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(10, 7, 10, 7),
                Style = i == _cur ? Ui.S("PrimaryButton") : Ui.S("GhostButton"),
            };
            // The current section's content is replaced: it shows the kind icon even when done,
            // and uses AccentInk on all text so it reads on the PrimaryButton style.
            if (i == _cur)
                b.Content = Ui.Hs(
                    Ui.M(Ui.T(Icon(sec.Kind), 14, true, "AccentInk"), 0, 0, 8, 0),
                    Ui.V(Ui.T(sec.Title, 13, true, "AccentInk", true), Ui.T(KindName(sec.Kind), 11, false, "AccentInk", true)));
            b.Click += (_, _) => Show(idx);
            _nav.Children.Add(b);
        }
        // Итог по модулю: сколько разделов пройдено
        int doneCount = _p.Sections.Count(x => _s.S.ModuleDone.Contains(x.Id));
        // Counts only ids that belong to the current sections, so ids in ModuleDone without a
        // matching section do not inflate the count.
        _nav.Children.Add(Ui.M(Ui.Muted(Loc.F("Пройдено разделов: {0} из {1}", doneCount, _p.Sections.Count), 12), 4, 8, 0, 0));
    }

    void Show(int i)
    {
        // Keeps Back and Next targets in range. It needs at least one section: with none, the
        // upper bound is -1, below the lower bound, and Math.Clamp throws.
        _cur = Math.Clamp(i, 0, _p.Sections.Count - 1);
        var sec = _p.Sections[_cur];
        // The nav is redrawn before the content so the highlight already matches the new index.
        RenderNav();

        // Sections with questions get an embedded player. Explanation and Example fall through to
        // the reading page below.
        if (sec.Kind is SectionKind.MiniTest or SectionKind.Exercises or SectionKind.Final)
        {
            var ids = sec.QuestionIds.ToHashSet();
            bool final = sec.Kind == SectionKind.Final;
            // Fresh options are built on every show. Only Exercises gets the Check button. Final
            // keeps required questions because SectionMode is false there.
            var opts = new PlayerOptions
            {
                Title = sec.Title,
                ModeLabel = KindName(sec.Kind),
                Preview = _o.Preview,
                Compact = false,
                Filter = it => ids.Contains(it.Q.Id),
                AllowCheck = sec.Kind == SectionKind.Exercises,       // «Перевірити» — тільки в практикумі
                Blocked = _o.Blocked, BlockedText = _o.BlockedText,
                SectionMode = !final,                                // мини-тест — без обязательных вопросов
                OnTimeUp = _o.OnTimeUp,
                OnSubmitRequested = () =>
                {
                    // Completing the Final section is left entirely to _onFinal. Its id is not
                    // added to ModuleDone here.
                    if (final) { _onFinal(); return; }
                    // Progress is recorded and persisted before the result view, so the RenderNav
                    // call there already shows "✓" and the updated count.
                    _s.S.ModuleDone.Add(sec.Id);
                    _s.Persist?.Invoke(_s.S);
                    ShowSectionResult(sec);
                }
            };
            // The player shares session _s, so answers given here are the ones ShowSectionResult
            // scores.
            var view = new PlayerView(_s, opts);
            _content.Content = new Border { Padding = new Thickness(12, 0, 0, 0), Child = view };
            return;
        }

        // Пояснение / Пример
        var body = Ui.V(
            Ui.Hs(Ui.Chip(KindName(sec.Kind), "Muted", "AccentSoft"), Ui.Chip(Loc.F("Раздел {0} из {1}", _cur + 1, _p.Sections.Count), "Muted", "AccentSoft")),
            Ui.M(Ui.H(sec.Title, 26), 0, 8, 0, 10));
        // Section bodies use the same markup renderer as the help window.
        var txt = ModuleRender.Body(sec.Body);
        // Examples are wrapped in an accent card. Explanations are added as plain text.
        body.Children.Add(sec.Kind == SectionKind.Example ? (UIElement)Ui.Card(txt, 16, "AccentSoft") : txt);
        // Each image id is resolved to bytes from the session media and placed after the text at
        // width 420.
        foreach (var mid in sec.ImageIds)
            body.Children.Add(Ui.M(Ui.Picture(_s.MediaBytes(mid), sec.Title, 420), 0, 12, 0, 0));

        // On the last section the label becomes "Готово" and the click only marks the section done
        // and redraws the nav, without moving. On earlier sections it marks the section done and
        // advances one.
        var next = Ui.Btn(_cur < _p.Sections.Count - 1 ? Loc.S("Далее →") : Loc.S("Готово"), () =>
        {
            _s.S.ModuleDone.Add(sec.Id);
            _s.Persist?.Invoke(_s.S);
            if (_cur < _p.Sections.Count - 1) Show(_cur + 1); else RenderNav();
        }, "primary");

        // Back is disabled at index 0. Otherwise it calls Show(_cur - 1).
        body.Children.Add(Ui.M(Ui.Hs(
            Ui.Btn(Loc.S("← Назад"), () => Show(_cur - 1), "secondary").Also(b => b.IsEnabled = _cur > 0),
            next), 0, 20, 0, 0));
        // MaxWidth 860 with left alignment limits line length on wide windows.
        _content.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Padding = new Thickness(24, 8, 12, 24), Child = body, MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left } };
    }

    /// <summary>
    /// Replaces the finished player with a summary. A score appears only when the session HasKey.
    /// Otherwise a plain "answers recorded" note is shown.
    /// </summary>
    void ShowSectionResult(Section sec)
    {
        RenderNav();
        var ids = sec.QuestionIds.ToHashSet();
        var stack = Ui.V(Ui.H(Loc.S("Раздел пройден"), 24));
        if (_s.HasKey)
        {
            // Sums earned and maximum points over the section's items. For example, results 1/1,
            // 0/2 and 1.5/2 give "2.5 из 5" with the 0.## format.
            double got = 0, max = 0;
            foreach (var it in _s.Items.Where(x => ids.Contains(x.Q.Id)))
            {
                // Each question is scored against the session's Pub, using the answer stored for
                // its id.
                var r = Selrelia.Core.Engine.Scorer.ScoreQuestion(_s.Pub, it.Q, _s.Answer(it.Q.Id), null);
                got += r.Earned; max += r.Max;
            }
            stack.Children.Add(Ui.M(Ui.T(Loc.F("{0}: {1:0.##} из {2:0.##} баллов", sec.Title, got, max), 16, false, "Muted", true), 0, 6, 0, 12));
        }
        else stack.Children.Add(Ui.M(Ui.T(Loc.S("Ответы записаны."), 15, false, "Muted", true), 0, 6, 0, 12));
        // Advances one section. On the last section, if every section is done, FindIndex's -1
        // becomes 0 and the module returns to the start.
        stack.Children.Add(Ui.Hs(
            Ui.Btn(_cur < _p.Sections.Count - 1 ? Loc.S("К следующему разделу →") : Loc.S("Закрыть"), () => { if (_cur < _p.Sections.Count - 1) Show(_cur + 1); else Show(Math.Max(0, _p.Sections.FindIndex(x => !_s.S.ModuleDone.Contains(x.Id)))); }, "primary"),   // «Закрыть» — к первому непройденному разделу
            Ui.Btn(Loc.S("Повторить раздел"), () => Show(_cur), "secondary")));
        _content.Content = new Border { Padding = new Thickness(24, 8, 12, 24), Child = stack };
    }
}
