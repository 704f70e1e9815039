/*
 * Builds the WPF controls for one question of a PlaySession and keeps the session's stored answer
 * in step with every edit. The constructor calls Build once. Build adds an optional shared case
 * block, a header, the question text and one type-specific editor to Root. Each editor reads its
 * starting state from the session answer; on a user change it writes back through a session setter
 * and then calls the changed callback. When the session is finished, handlers ignore input; when a
 * QuestionResult is passed, the panel also draws the answer key and appends a result banner. The
 * static DescribeAnswer turns a stored answer into one line of text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Selrelia.Core;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.Core.Play;

namespace Selrelia.UI;

/// <summary>Панель одного вопроса. Ответ пишется в сессию по мере ввода.</summary>
public sealed partial class QuestionPanel
{
    /// <summary>
    /// Session that owns the answers; each edit handler writes through it instead of keeping the
    /// answer in the panel.
    /// </summary>
    private readonly PlaySession _s;
    private readonly PlayItem _it;
    /// <summary>
    /// Invoked after changes reach the session so the host can react. In the area editor, arrow
    /// moves do not call it until Enter, Space or a click saves the point.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Non-null only when the panel shows a checked result; it turns on the key overlays and the
    /// BuildReveal banner.
    /// </summary>
    private readonly QuestionResult? _reveal; // для показа после проверки

    /// <summary>
    /// Every control the panel builds is appended here, in the order Build produces them.
    /// </summary>
    public StackPanel Root { get; } = new StackPanel();
    /// <summary>
    /// Stays null when no editor is built, for example when the image cannot be decoded or the type
    /// has no case in Build.
    /// </summary>
    public FrameworkElement? FocusTarget { get; private set; }

    /// <summary>
    /// Enabled states and the reveal view are fixed here at construction. Handlers still check
    /// Locked on every event, so input that arrives after the session finishes is ignored.
    /// </summary>
    public QuestionPanel(PlaySession s, PlayItem it, Action changed, QuestionResult? reveal = null)
    {
        _s = s; _it = it; _changed = changed; _reveal = reveal;
        Build();
    }

    private Question Q => _it.Q;
    /// <summary>
    /// Looked up in the session on each access, so handlers always see the answer as currently
    /// stored. Reads still go through ?. before touching its fields.
    /// </summary>
    private AnswerData A => _s.Answer(Q.Id);
    /// <summary>
    /// Once the session is finished, every handler returns early and most inputs are built
    /// disabled.
    /// </summary>
    private bool Locked => _s.Finished;

    private void Build()
    {
        var q = Q;
        // Общее условие блока вопросов: показывается над первым вопросом блока.
        var cs = _s.CaseOf(q);
        // A blank case title falls back to a generic caption, and the case text and image are
        // added only when present.
        if (cs is not null)
        {
            StackPanel cb = Ui.V(Ui.T(string.IsNullOrWhiteSpace(cs.Title) ? Loc.S("Общее условие") : cs.Title, 13, true, "Accent"));
            if (!string.IsNullOrWhiteSpace(cs.Text)) cb.Children.Add(Ui.M(Ui.T(cs.Text, 14, false, "Ink"), 0, 4, 0, 0));
            if (cs.ImageId is not null)
                cb.Children.Add(Ui.M(Ui.Picture(_s.MediaBytes(cs.ImageId), cs.Title, 340), 0, 8, 0, 0));
            Root.Children.Add(Ui.M(Ui.Card(cb, 14, "AccentSoft", 10), 0, 0, 0, 12));
        }

        // Шапка: тип, темы, баллы.
        StackPanel head = Ui.Hs(Ui.Chip(QuestionTypeInfo.Title(q.Type)));
        if (!string.IsNullOrWhiteSpace(q.Topic)) head.Children.Add(Ui.Chip(q.Topic));
        // Points use the 0.## format, so 1.5 shows as 1.5, 2 as 2, and at most two decimals
        // appear.
        head.Children.Add(Ui.Chip(Loc.F("{0:0.##} б.", q.Points)));
        Root.Children.Add(Ui.M(head, 0, 0, 0, 8));
        Root.Children.Add(Ui.M(Ui.T(q.Text, 18, true, "Ink"), 0, 0, 0, 10));
        // Изображение показывается под формулировкой; вопросы «на плане» рисуют его в своей панели.
        if (q.ImageId is not null && q.Type is not QuestionType.Area and not QuestionType.Pins)
            Root.Children.Add(Ui.M(Ui.Picture(_s.MediaBytes(q.ImageId), Loc.S("Изображение к вопросу"), 340), 0, 0, 0, 12));

        // Each question type gets one editor; Screenshot combines a multiline text box with the
        // attachment section. A type without a case here gets only the header and text.
        switch (q.Type)
        {
            case QuestionType.Single: BuildChoices(false); break;
            case QuestionType.Multiple: BuildChoices(true); Root.Children.Add(Ui.M(Ui.Muted(Loc.S("Можно выбрать несколько вариантов.")), 0, 4, 0, 0)); break;
            case QuestionType.ShortText: BuildText(false); break;
            case QuestionType.Open: BuildText(true); break;
            case QuestionType.Screenshot: BuildText(true); BuildAttach(); break;
            case QuestionType.Matching: BuildMatching(); break;
            case QuestionType.Ordering: BuildOrdering(); break;
            case QuestionType.Area: BuildArea(); break;
            case QuestionType.Pins: BuildPins(); break;
        }

        // Added last so the result banner sits under the editor.
        if (_reveal is not null) BuildReveal();
    }

    private void Changed() => _changed();

    // ------------------------------------------------------------ варианты

    private void BuildChoices(bool multi)
    {
        // Current selection as a set of choice ids; a missing list gives an empty set, so nothing
        // starts checked.
        var chosen = new HashSet<string>(A?.Choices ?? new List<string>());
        // Correct ids are gathered only when a result is shown and the session has a key; null
        // here skips all highlighting below.
        HashSet<string>? correct = _reveal is not null && _s.HasKey
            ? Q.Choices.Where(c => c.Correct).Select(c => c.Id).ToHashSet() : null;

        int num = 0;
        // The group name is scoped by question id, so radio buttons of different question panels
        // never uncheck each other.
        string group = "g" + Q.Id;
        // Options follow the variant's order, not the question's stored order. Ids the session
        // cannot resolve are skipped without taking a number, so numbering stays 1, 2, 3 over the
        // options actually shown.
        foreach (string id in _it.V.Options)
        {
            var c = _s.ChoiceById(Q, id); if (c is null) continue;
            num++;
            StackPanel content = Ui.V();
            content.Children.Add(Ui.T(string.IsNullOrEmpty(c.Text) ? "" : c.Text));
            if (c.ImageId is not null)
                content.Children.Add(Ui.M(Ui.Picture(_s.MediaBytes(c.ImageId), Loc.S("Изображение варианта"), 120), 0, 4, 0, 0));
            // Only the first nine options get a bracketed number; from the tenth on the tag is an
            // empty string.
            TextBlock numberTag = Ui.Muted(num <= 9 ? $"[{num}]" : "", 11);
            Grid lay = Ui.Cols(Ui.Star(content, 1), Ui.Auto(numberTag));
            ToggleButton item = multi
                ? new CheckBox { Content = lay, IsChecked = chosen.Contains(id) }
                : new RadioButton { Content = lay, IsChecked = chosen.Contains(id), GroupName = group };
            item.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(item, Loc.F("Вариант {0}: {1}", num, c.Text));

            Border border = new() { Child = item, Padding = new Thickness(12, 9, 12, 9), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 6) };
            border.SetResourceReference(Border.BorderBrushProperty, "Line");
            border.SetResourceReference(Border.BackgroundProperty, "Surface");
            if (correct is not null)
            {
                // pickedWrong only matters in the else branch. A correct option is highlighted as
                // correct whether picked or not, a picked incorrect one is marked as an error, and
                // unpicked incorrect ones keep the default look.
                bool isCorrect = correct.Contains(id), pickedWrong = chosen.Contains(id);
                if (isCorrect) { border.SetResourceReference(Border.BackgroundProperty, "OkSoft"); border.SetResourceReference(Border.BorderBrushProperty, "Ok"); }
                else if (pickedWrong) { border.SetResourceReference(Border.BackgroundProperty, "ErrSoft"); border.SetResourceReference(Border.BorderBrushProperty, "Err"); }
            }
            // The last argument is true only for single choice. Unchecked is handled only for
            // multiple choice, so a single-choice answer changes only through the newly checked
            // option's SetChoice call.
            item.Checked += (_, _) => { if (!Locked) { _s.SetChoice(Q.Id, id, true, !multi); Changed(); } };
            item.Unchecked += (_, _) => { if (!Locked && multi) { _s.SetChoice(Q.Id, id, false, false); Changed(); } };
            item.IsEnabled = !Locked;

            // Вся строка — одна цель: человек целится в прямоугольник, а не в кружок.
            border.MouseLeftButtonUp += (_, e) =>
            {
                // Clicks that originate on the toggle button itself are left to the button.
                // Anywhere else in the row, a checkbox flips and a radio is only set, never
                // cleared.
                if (e.OriginalSource is ToggleButton || Locked) return;
                if (multi) item.IsChecked = !item.IsChecked;
                else item.IsChecked = true;
                item.Focus();
            };

            Root.Children.Add(border);
            // ??= keeps the first built option as the focus target.
            FocusTarget ??= item;
        }
    }

    // ------------------------------------------------------------ текст

    private void BuildText(bool multiline)
    {
        // Starts from the stored text and writes the whole text back on every change, not on
        // losing focus.
        TextBox tb = Ui.Input(A?.Text ?? "", hint: multiline ? Loc.S("Введите ответ") : Loc.S("Введите короткий ответ"), multiline: multiline);
        // The base size is multiplied by the UI scale, e.g. 15 at scale 1.2 becomes 18.
        tb.FontSize = 15 * Ui.Scale;
        tb.IsEnabled = !Locked;
        AutomationProperties.SetName(tb, multiline ? Loc.S("Поле ответа") : Loc.S("Короткий ответ"));
        tb.TextChanged += (_, _) => { if (!Locked) { _s.SetText(Q.Id, tb.Text); Changed(); } };
        Root.Children.Add(tb);
        if (!multiline) Root.Children.Add(Ui.M(Ui.Muted(Loc.S("Регистр и пробелы по краям не учитываются.")), 0, 4, 0, 0));
        FocusTarget = tb;
    }

    // ------------------------------------------------------------ вложения (скриншоты)

    private StackPanel? _attachList;

    /// <summary>
    /// Only Screenshot questions call this. The list panel is kept in a field so RefreshAttach can
    /// rebuild it after each add or remove.
    /// </summary>
    private void BuildAttach()
    {
        Root.Children.Add(Ui.M(Ui.T(Loc.S("Скриншот (по желанию — но задание проверяет преподаватель)"), 13, true, "Muted"), 0, 14, 0, 4));

        _attachList = Ui.V();
        StackPanel btns = Ui.Hs(
            Ui.Btn(Loc.S("Прикрепить файл…"), PickFile, "secondary"),
            Ui.Btn(Loc.S("Вставить из буфера (Ctrl+V)"), () => PasteClipboard(), "secondary"));
        Root.Children.Add(btns);
        Root.Children.Add(Ui.M(_attachList, 0, 8, 0, 0));
        Root.Children.Add(Ui.M(Ui.Muted(Loc.F("PNG, JPEG, GIF, BMP или WebP, до {0} МБ. Файл вы прикладываете сознательно; он будет виден только преподавателю.", 10L), 12), 0, 6, 0, 0));
        RefreshAttach();
    }

    /// <summary>
    /// Rebuilds the list from the session's attachments whose question id matches this question. It
    /// returns early when BuildAttach never ran, i.e. for every non-Screenshot question.
    /// </summary>
    private void RefreshAttach()
    {
        if (_attachList is null) return;
        _attachList.Children.Clear();
        foreach (var a in _s.S.Attachments.Where(x => x.QuestionId == Q.Id).ToList())
        {
            StackPanel row = Ui.Hs();
            // A thumbnail appears only when the bytes exist and decode to an image; otherwise the
            // row shows just the name and size. Clicking a thumbnail opens it in ImageViewer.
            if (_s.AttachmentData.GetValueOrDefault(a.Id) is { } data && Ui.Img(data) is { } bi)
            {
                Image img = new() { Source = bi, Height = 64, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand };
                img.MouseLeftButtonUp += (_, _) => new ImageViewer(bi, a.Name).ShowDialog();
                row.Children.Add(img);
            }
            // Size is shown in whole kilobytes by integer division, so 1536 bytes shows as 1 KB
            // and anything under 1024 bytes as 0.
            row.Children.Add(Ui.M(Ui.T(Loc.F("{0} · {1} КБ", a.Name, a.Size / 1024), 13), 0, 0, 10, 0));
            // Copied into a local so the remove button's closure keeps this row's attachment id.
            string id = a.Id;
            if (!Locked) row.Children.Add(Ui.Btn(Loc.S("Убрать"), () => { _s.RemoveAttachment(Q.Id, id); RefreshAttach(); Changed(); }, "ghost"));
            _attachList.Children.Add(Ui.M(row, 0, 2, 0, 2));
        }
    }

    /// <summary>Вставляет изображение из буфера обмена обычным Вставить, без пути на диск.</summary>
    public bool PasteClipboard()
    {
        // The result is true only when an attachment was added. Every other path, including this
        // early exit for other question types or a finished session, returns false.
        if (Q.Type != QuestionType.Screenshot || Locked) return false;
        // InvalidFileException shows its own reason. Clipboard access failures of the two listed
        // exception types show the system message. Any other exception is not caught here.
        try
        {
            if (!Clipboard.ContainsImage())
            {
                Ui.Msg(Loc.S("В буфере обмена нет изображения. Сделайте скриншот (Win+Shift+S) и повторите."), Loc.S("Вставка")); return false;
            }
            BitmapSource? img = Clipboard.GetImage();
            if (img is null) return false;
            // The clipboard bitmap is stored as PNG bytes and named after the local time, e.g.
            // clipboard-143005.png at 14:30:05.
            byte[] png = Ui.ToPng(img);
            _s.AddAttachment(Q.Id, png, $"clipboard-{DateTime.Now:HHmmss}.png");
            RefreshAttach(); Changed(); return true;
        }
        catch (InvalidFileException ex) { Ui.Err(ex.Reason); return false; }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        { Ui.Err(Loc.S("Не удалось прочитать буфер обмена: ") + ex.Message); return false; }
    }

    private void PickFile()
    {
        // The filter limits the dialog to the listed image extensions; a cancelled dialog returns
        // without any message.
        OpenFileDialog dlg = new() { Filter = Loc.S("Изображения|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp"), Title = Loc.S("Выберите скриншот") };
        if (dlg.ShowDialog() != true) return;
        // Only InvalidFileException and IOException are handled here, each ending with an error
        // message.
        try
        {
            FileInfo fi = new(dlg.FileName);
            // The size comes from file metadata before ReadAllBytes, so a file over
            // Limits.MaxMediaBytes is never loaded.
            if (fi.Length > Limits.MaxMediaBytes) { Ui.Err(Loc.F("Файл больше {0} МБ.", 10L)); return; }
            _s.AddAttachment(Q.Id, File.ReadAllBytes(dlg.FileName), fi.Name);
            RefreshAttach(); Changed();
        }
        catch (InvalidFileException ex) { Ui.Err(ex.Reason); }
        catch (IOException ex) { Ui.Err(Loc.S("Не удалось прочитать файл: ") + ex.Message); }
    }

    // ------------------------------------------------------------ соответствие

    private void BuildMatching()
    {
        // Right-hand texts follow the variant's option order, and this one list backs every combo
        // box, so combo index k maps to rights[k - 1].
        var rights = _it.V.Options.Select(id => (id, text: _s.RightText(Q, id))).ToList();
        Root.Children.Add(Ui.M(Ui.Muted(Loc.S("Для каждого элемента слева выберите подходящий справа.")), 0, 0, 0, 6));

        Grid g = new();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The right column gets 1.2 times the width of the left.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        int row = 0;
        foreach (var left in Q.Pairs)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock l = Ui.M(Ui.T(left.Left, 15, true, "Ink"), 0, 8, 12, 8); l.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(l, row); g.Children.Add(l);

            // Index 0 is the placeholder, so a stored pick is shown at its rights index plus one.
            // For rights [r7, r3] and stored pick r3, FindIndex gives 1 and the combo starts at 2.
            // A pick not found among the options leaves the placeholder.
            var options = new List<string> { Loc.S("— выберите —") };
            options.AddRange(rights.Select(x => x.text));
            int current = 0;
            if (A?.Matches is not null && A.Matches.TryGetValue(left.Id, out string? pick))
            {
                int ix = rights.FindIndex(x => x.id == pick);
                if (ix >= 0) current = ix + 1;
            }
            ComboBox cb = Ui.Combo(options, current);
            cb.Margin = new Thickness(0, 4, 0, 4);
            cb.IsEnabled = !Locked;
            AutomationProperties.SetName(cb, Loc.S("Соответствие для: ") + left.Left);
            // Selecting the placeholder passes null for this left item instead of an id.
            cb.SelectionChanged += (_, _) => { if (!Locked) { _s.SetMatch(Q.Id, left.Id, cb.SelectedIndex <= 0 ? null : rights[cb.SelectedIndex - 1].id); Changed(); } };
            Grid.SetRow(cb, row); Grid.SetColumn(cb, 1); g.Children.Add(cb);
            FocusTarget ??= cb;
            row++;
        }
        Root.Children.Add(g);
    }

    // ------------------------------------------------------------ упорядочивание

    private List<string> _order = new();
    /// <summary>
    /// Row container that RenderOrder rebuilds; _order above holds the working sequence of item ids
    /// the rows display.
    /// </summary>
    private StackPanel? _orderList;

    private void BuildOrdering()
    {
        // A stored order is resumed; otherwise the variant's option order is the starting
        // sequence. Nothing is stored until the first move or the confirm button.
        _order = A?.Order is { Count: > 0 } ? A.Order.ToList() : _it.V.Options.ToList();
        Root.Children.Add(Ui.M(Ui.Muted(Loc.S("Расставьте элементы в правильном порядке кнопками ▲ ▼ (Alt+↑ / Alt+↓ на выбранной строке).")), 0, 0, 0, 6));
        _orderList = Ui.V();
        Root.Children.Add(_orderList);
        RenderOrder();
        // Stores the sequence exactly as shown, so the starting order can be accepted without
        // moving anything. It then redraws so the rows switch to the accent border.
        Button done = Ui.M(Ui.Btn(Loc.S("Порядок верный"), () => { _s.SetOrder(Q.Id, _order); RenderOrder(); Changed(); }, "primary"), 0, 8, 0, 0);
        done.IsEnabled = !Locked; done.HorizontalAlignment = HorizontalAlignment.Left;
        Root.Children.Add(done);
    }

    private void RenderOrder()
    {
        if (_orderList is null) return;
        _orderList.Children.Clear();
        // Rows get the accent border once any order is stored. Move stores after each swap, so a
        // single move also turns it on.
        bool confirmed = A?.Order is { Count: > 0 };
        for (int i = 0; i < _order.Count; i++)
        {
            int idx = i;
            Button up = Ui.Btn("▲", () => Move(idx, -1), "ghost", Loc.S("Выше"));
            Button dn = Ui.Btn("▼", () => Move(idx, +1), "ghost", Loc.S("Ниже"));
            // The first row cannot move up and the last cannot move down.
            up.IsEnabled = !Locked && i > 0;
            dn.IsEnabled = !Locked && i < _order.Count - 1;

            Border card = new() { Padding = new Thickness(12, 6, 6, 6), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 5), Focusable = true };
            card.SetResourceReference(Border.BorderBrushProperty, confirmed ? "Accent" : "Line");
            card.SetResourceReference(Border.BackgroundProperty, "Surface");
            card.Child = Ui.Cols(Ui.Px(Ui.T($"{i + 1}.", 15, true, "Muted"), 30),
                                 Ui.Star(Ui.T(_s.OrderItemText(Q, _order[i]), 15, false, "Ink"), 1),
                                 Ui.Auto(Ui.Hs(up, dn)));
            card.KeyDown += (_, e) =>
            {
                // Only Alt alone qualifies. While Alt is held, WPF reports arrow keys through
                // SystemKey, so the checks below read e.SystemKey rather than e.Key.
                if (Keyboard.Modifiers != ModifierKeys.Alt) return;
                if (e.SystemKey == Key.Up) { Move(idx, -1); e.Handled = true; }
                else if (e.SystemKey == Key.Down) { Move(idx, +1); e.Handled = true; }
            };
            AutomationProperties.SetName(card, Loc.F("Позиция {0}: {1}", i + 1, _s.OrderItemText(Q, _order[i])));
            _orderList.Children.Add(card);
            FocusTarget ??= card;
        }
    }

    /// <summary>
    /// Swaps item i with its neighbour in direction d and stores the new sequence at once. With [a,
    /// b, c], Move(2, -1) gives [a, c, b]; a move past either end is ignored.
    /// </summary>
    private void Move(int i, int d)
    {
        if (Locked) return;
        int j = i + d; if (j < 0 || j >= _order.Count) return;
        (_order[i], _order[j]) = (_order[j], _order[i]);
        _s.SetOrder(Q.Id, _order);
        RenderOrder(); _orderList?.Children[j].Focus(); Changed();   // фокус — на передвинутую строку: Alt+стрелки работают дальше
    }

    // ------------------------------------------------------------ область на изображении

    private void BuildArea()
    {
        // When Ui.Img returns null, an error banner replaces the whole editor and nothing else is
        // built, so FocusTarget stays unset.
        var bi = Ui.Img(_s.MediaBytes(Q.ImageId));
        if (bi is null) { Root.Children.Add(Ui.Banner(Loc.S("Изображение недоступно."), "Err")); return; }

        Root.Children.Add(Ui.M(Ui.Muted(Loc.S("Нажмите на изображение там, где находится нужный элемент. С клавиатуры: стрелки двигают метку, Enter фиксирует.")), 0, 0, 0, 6));

        Grid grid = new() { HorizontalAlignment = HorizontalAlignment.Left, Focusable = true, Cursor = Cursors.Cross };
        grid.Background = Brushes.Transparent;
        Image img = new() { Source = bi, Stretch = Stretch.Uniform, MaxHeight = 460 * Ui.Scale, MaxWidth = 900 };
        // The overlay canvas ignores hit testing, so presses reach the grid and positions are read
        // relative to the image.
        Canvas canvas = new() { IsHitTestVisible = false };
        grid.Children.Add(img); grid.Children.Add(canvas);
        Border frame = new() { Child = grid, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left };
        frame.SetResourceReference(Border.BorderBrushProperty, "Line");

        // The marker is kept as fractions of the displayed image size, 0 to 1 on each axis, so it
        // survives resizing. Without a stored point it starts at the centre but stays hidden until
        // placed.
        double mx = A?.X ?? 0.5, my = A?.Y ?? 0.5;
        bool placed = A?.X is not null;

        void Draw()
        {
            canvas.Children.Clear();
            // Nothing is drawn before layout gives the image a width; the SizeChanged and Loaded
            // handlers call Draw again later.
            double w = img.ActualWidth, h = img.ActualHeight; if (w <= 0) return;
            if (_reveal is not null && _s.HasKey)
            {
                foreach (var r in Q.Regions)
                {
                    // Regions use the same fractional coordinates, with X and Y as the top-left of
                    // the bounding box. Any shape name other than ellipse draws a rectangle.
                    Shape s = r.Shape == "ellipse" ? new Ellipse() : new Rectangle();
                    s.Width = r.W * w; s.Height = r.H * h;
                    s.Stroke = Ui.R("Ok"); s.StrokeThickness = 3;
                    s.Fill = new SolidColorBrush(Color.FromArgb(40, 0x1F, 0x9D, 0x57));
                    Canvas.SetLeft(s, r.X * w); Canvas.SetTop(s, r.Y * h);
                    canvas.Children.Add(s);
                }
            }
            if (!placed) return;
            // The 26-pixel ring and 6-pixel dot are each offset by half their size so both centre
            // on the point.
            Ellipse pin = new() { Width = 26, Height = 26 };
            pin.Stroke = Ui.R("Accent"); pin.StrokeThickness = 3; pin.Fill = new SolidColorBrush(Color.FromArgb(70, 0xFF, 0xFF, 0xFF));
            Canvas.SetLeft(pin, mx * w - 13); Canvas.SetTop(pin, my * h - 13); canvas.Children.Add(pin);
            Ellipse dot = new() { Width = 6, Height = 6 };
            dot.Fill = Ui.R("Accent");
            Canvas.SetLeft(dot, mx * w - 3); Canvas.SetTop(dot, my * h - 3); canvas.Children.Add(dot);
        }
        // Only this writes the point to the session and raises the change callback.
        void Save() { _s.SetPoint(Q.Id, mx, my); placed = true; Draw(); Changed(); }

        grid.MouseLeftButtonDown += (_, e) =>
        {
            if (Locked) return;
            var p = e.GetPosition(img);
            if (img.ActualWidth <= 0) return;
            // Click position divided by the rendered size gives the fraction; x 150 on an image
            // 300 wide gives 0.5. Clamping covers presses on the grid outside the image.
            mx = Math.Clamp(p.X / img.ActualWidth, 0, 1);
            my = Math.Clamp(p.Y / img.ActualHeight, 0, 1);
            grid.Focus();
            Save();
        };
        grid.KeyDown += (_, e) =>
        {
            if (Locked) return;
            // Each arrow press moves the marker by 0.02 of the image size, so from 0.5 three
            // presses right give 0.56.
            const double step = 0.02;
            bool handled = true;
            switch (e.Key)
            {
                case Key.Left: mx -= step; break;
                case Key.Right: mx += step; break;
                case Key.Up: my -= step; break;
                case Key.Down: my += step; break;
                case Key.Enter: case Key.Space: Save(); e.Handled = true; return;
                default: handled = false; break;
            }
            // Arrow moves only redraw the marker. The point reaches the session only on Enter,
            // Space or a click, so arrows alone leave the stored answer unchanged.
            if (handled) { mx = Math.Clamp(mx, 0, 1); my = Math.Clamp(my, 0, 1); placed = true; Draw(); e.Handled = true; }
        };
        AutomationProperties.SetName(grid, Loc.S("Изображение: выберите область. Стрелки — метка, Enter — зафиксировать"));

        img.SizeChanged += (_, _) => Draw();
        grid.Loaded += (_, _) => Draw();
        Root.Children.Add(frame);
        Button zoom = Ui.Btn(Loc.S("Увеличить изображение"), () => new ImageViewer(bi, Loc.S("Изображение к вопросу")).ShowDialog(), "ghost");
        zoom.HorizontalAlignment = HorizontalAlignment.Left;
        Root.Children.Add(Ui.M(zoom, 0, 4, 0, 0));
        FocusTarget = grid;
    }

    // ------------------------------------------------------------ точки на плане

    private void BuildPins()
    {
        // Image handling matches the area editor: an undecodable image yields only an error
        // banner.
        var bi = Ui.Img(_s.MediaBytes(Q.ImageId));
        if (bi is null) { Root.Children.Add(Ui.Banner(Loc.S("Изображение недоступно."), "Err")); return; }
        int n = Q.Regions.Count;
        // With no regions there is nothing to place, so only an error banner is shown.
        if (n == 0) { Root.Children.Add(Ui.Banner(Loc.S("В вопросе нет меток."), "Err")); return; }

        // The key is drawn only for a shown result when the session has a key and at least one
        // region has positive width.
        bool showKey = _reveal is not null && _s.HasKey && Q.Regions.Any(g => g.W > 0);
        // Метки ставятся по порядку, так что первая без отметки и есть следующая к постановке.
        int cur = Enumerable.Range(0, n).FirstOrDefault(i => Pin(i) is null);

        // Reads the answer's list on each call and returns null both for an unset entry and for an
        // index past the list. Because FirstOrDefault yields 0 when every mark is placed, the
        // first mark is then current.
        PinPoint? Pin(int i) => A?.Pins is { } ps && i < ps.Count ? ps[i] : null;

        Root.Children.Add(Ui.M(Ui.Muted(Loc.S("Выберите номер метки и нажмите на изображение там, где находится нужный объект — дальше выберется следующая метка. Поставленную метку можно перетащить или выбрать её номер и нажать в другом месте. С клавиатуры: цифры выбирают метку, стрелки двигают, Delete убирает.")), 0, 0, 0, 8));

        // Легенда выбора: одна кнопка на метку, текущая подсвечена. По ней видно, где
        // какая, и ставится любая номером, а не только следующая по порядку.
        StackPanel legend = Ui.V();
        Root.Children.Add(Ui.M(legend, 0, 0, 0, 8));

        Grid grid = new() { HorizontalAlignment = HorizontalAlignment.Left, Focusable = true, Cursor = Cursors.Cross };
        grid.Background = Brushes.Transparent;
        Image img = new() { Source = bi, Stretch = Stretch.Uniform, MaxHeight = 460 * Ui.Scale, MaxWidth = 900 };
        Canvas canvas = new() { IsHitTestVisible = false };
        grid.Children.Add(img); grid.Children.Add(canvas);
        Border frame = new() { Child = grid, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left };
        frame.SetResourceReference(Border.BorderBrushProperty, "Line");
        // True only between a press on the image and its release or lost capture.
        bool dragging = false;

        // Rebuilds the legend from scratch on each call. The active cell is the current mark; the
        // badge role shows hit or miss under the key, and placed or not placed otherwise.
        void DrawLegend()
        {
            legend.Children.Clear();
            WrapPanel row = new();
            for (int i = 0; i < n; i++)
            {
                int idx = i;
                PinPoint? p = Pin(i);
                var region = Q.Regions[i];
                // When locked, no cell is active and the cells get no click handlers.
                bool active = idx == cur && !Locked;
                string name = string.IsNullOrWhiteSpace(region.Label) ? Loc.F("Метка {0}", i + 1) : region.Label;
                string role = showKey
                    ? (p is not null && region.Contains(p.X, p.Y) ? "Ok" : "Err")
                    : p is not null ? "Accent" : "Muted";
                StackPanel cellContent = Ui.Hs(Ui.M(PinBadge.Make(i + 1, role, p is null && !showKey), 0, 0, 8, 0),
                    Ui.M(Ui.T(name, 14, active, "Ink"), 0, 3, 0, 0));
                cellContent.Children.Add(Ui.M(Ui.Muted(p is null ? Loc.S("не поставлена") : Loc.S("поставлена"), 12), 8, 5, 0, 0));
                Border cell = new() { Child = cellContent, Padding = new Thickness(8, 5, 10, 5), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(active ? 2 : 1), Margin = new Thickness(0, 0, 8, 8), Cursor = Locked ? null : Cursors.Hand };
                cell.SetResourceReference(Border.BorderBrushProperty, active ? "Accent" : "Line");
                cell.SetResourceReference(Border.BackgroundProperty, active ? "AccentSoft" : "Surface");
                AutomationProperties.SetName(cell, Loc.F("Метка {0}: {1}", i + 1, name));
                if (!Locked)
                {
                    cell.MouseLeftButtonUp += (_, e) =>
                    {
                        // Крестик убирает метку; вся клетка выбирает метку.
                        if (e.OriginalSource is DependencyObject d && FindParent<Button>(d) is not null) return;
                        // Clicking a cell makes its mark current and focuses the image, so
                        // keyboard keys act on that mark at once.
                        cur = idx; DrawDots(); DrawLegend(); grid.Focus();
                    };
                    if (p is not null)
                    {
                        // Clearing also makes this mark current, so the next press on the image
                        // places it again.
                        Button clear = Ui.Btn("✕", () => { _s.SetPin(Q.Id, idx, n, null, null); cur = idx; DrawDots(); DrawLegend(); Changed(); }, "ghost", Loc.S("Убрать метку"));
                        clear.Padding = new Thickness(6, 0, 6, 0); clear.Margin = new Thickness(6, 0, 0, 0);
                        cellContent.Children.Add(clear);
                    }
                }
                row.Children.Add(cell);
            }
            legend.Children.Add(row);
            // The status line reports the current mark 1-based, e.g. cur 0 reads as mark 1.
            int placed = Enumerable.Range(0, n).Count(i => Pin(i) is not null);
            if (!Locked) legend.Children.Add(Ui.Muted(placed == n ? Loc.S("Все метки поставлены.") : Loc.F("Поставлено меток: {0} из {1}. Сейчас ставится метка {2}.", placed, n, cur + 1), 12));
        }

        // Draws the key zones when shown, then every placed mark in index order, so a later mark
        // is painted over an earlier one at the same spot.
        void DrawDots()
        {
            canvas.Children.Clear();
            double w = img.ActualWidth, h = img.ActualHeight; if (w <= 0) return;
            if (showKey)
            {
                for (int i = 0; i < n; i++)
                {
                    var r = Q.Regions[i];
                    Shape sh = r.Shape == "ellipse" ? new Ellipse() : new Rectangle();
                    sh.Width = r.W * w; sh.Height = r.H * h;
                    sh.Stroke = Ui.R("Ok"); sh.StrokeThickness = 2; sh.StrokeDashArray = new DoubleCollection { 4, 3 };
                    sh.Fill = new SolidColorBrush(Color.FromArgb(35, 0x1F, 0x9D, 0x57));
                    Canvas.SetLeft(sh, r.X * w); Canvas.SetTop(sh, r.Y * h);
                    canvas.Children.Add(sh);
                    Border b = PinBadge.Make(i + 1, "Ok", true); b.Opacity = 0.85;
                    // Under the key, each zone's number badge sits just off its top-left corner.
                    Canvas.SetLeft(b, r.X * w - 4); Canvas.SetTop(b, r.Y * h - 4);
                    canvas.Children.Add(b);
                }
            }

            for (int i = 0; i < n; i++)
            {
                var pin = Pin(i);
                if (pin is null) continue;
                string role = showKey ? (Q.Regions[i].Contains(pin.X, pin.Y) ? "Ok" : "Err") : "Accent";
                Border b = PinBadge.Make(i + 1, role, false);
                // Текущую метку обводят — видно, на что сейчас действуют стрелки и Delete.
                if (i == cur && !Locked) { b.BorderBrush = Brushes.White; b.BorderThickness = new Thickness(3); }
                // Offset by 13 pixels, the same half-size MarkAt uses for hit testing.
                Canvas.SetLeft(b, pin.X * w - 13); Canvas.SetTop(b, pin.Y * h - 13);
                canvas.Children.Add(b);
            }
        }
        // Clamps to 0..1 and writes to the session at once, but redraws only the marks. Updating
        // the legend and raising the change callback are left to callers.
        void Place(int i, double x, double y)
        {
            _s.SetPin(Q.Id, i, n, Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
            DrawDots();
        }
        // Example with four marks, current 1 and marks 0 and 2 placed: step 1 tries index 2
        // (placed), step 2 tries 3 (free), so 3 becomes current.
        void NextMark()
        {
            // Следующая после текущей ещё не поставленная, по кругу; если все есть —
            // остаётся где была, чтобы можно было поправить, не уходя дальше.
            for (int step = 1; step <= n; step++)
            {
                int j = (cur + step) % n;
                if (Pin(j) is null) { cur = j; return; }
            }
        }

        // Нажатие прямо на поставленную метку выбирает её и переносит, а не ставит текущую.
        int? MarkAt(Point p, double w, double h)
        {
            // Searching from the last index finds the mark painted on top first. A hit is a press
            // within 13 pixels of a mark's centre on both axes.
            for (int i = n - 1; i >= 0; i--)
            {
                PinPoint? k = Pin(i);
                if (k is not null && Math.Abs(k.X * w - p.X) <= 13 && Math.Abs(k.Y * h - p.Y) <= 13) return i;
            }
            return null;
        }
        grid.MouseLeftButtonDown += (_, e) =>
        {
            if (Locked || img.ActualWidth <= 0) return;
            var p = e.GetPosition(img);
            double w = img.ActualWidth, h = img.ActualHeight;
            // A press on a placed mark selects it, so the drag moves that mark. Otherwise the
            // current mark jumps to the press position.
            if (MarkAt(p, w, h) is { } hit) cur = hit;
            Place(cur, p.X / w, p.Y / h);
            // Capture keeps MouseMove and the release coming to the grid even when the cursor
            // leaves it.
            dragging = true; grid.CaptureMouse();
            grid.Focus(); DrawLegend();
        };
        // Метка следует за курсором, пока кнопка зажата; по отпускании выбирается
        // следующая ещё не поставленная.
        grid.MouseMove += (_, e) =>
        {
            if (!dragging || !grid.IsMouseCaptured) return;
            var p = e.GetPosition(img);
            // Every move during a drag is written to the session; the change callback fires only
            // on release.
            Place(cur, p.X / img.ActualWidth, p.Y / img.ActualHeight);
        };
        grid.MouseLeftButtonUp += (_, _) =>
        {
            if (!dragging) return;
            dragging = false; grid.ReleaseMouseCapture();
            // dragging is cleared before ReleaseMouseCapture, so the LostMouseCapture handler that
            // the release raises does not report a second change.
            NextMark(); DrawDots(); DrawLegend(); Changed();
        };
        // Курсор мог уйти за край или за сворачивание окна посреди тяги.
        grid.LostMouseCapture += (_, _) => { if (dragging) { dragging = false; Changed(); } };
        grid.KeyDown += (_, e) =>
        {
            if (Locked) return;
            // Цифры 1..9, главная и цифровая, выбирают метку.
            if (e.Key is >= Key.D1 and <= Key.D9 or >= Key.NumPad1 and <= Key.NumPad9)
            {
                // NumPad keys follow the D keys in the Key enum, so comparing with NumPad1
                // separates the ranges; both map 1 to index 0. Digits above the mark count are
                // ignored, and only marks 1 to 9 are reachable this way.
                int want = e.Key >= Key.NumPad1 ? e.Key - Key.NumPad1 : e.Key - Key.D1;
                if (want < n) { cur = want; DrawDots(); DrawLegend(); e.Handled = true; }
                return;
            }
            var cp = Pin(cur);
            // An unplaced current mark starts from the centre, so its first arrow press places it
            // 0.02 away from the centre.
            double x = cp?.X ?? .5, y = cp?.Y ?? .5;
            const double step = 0.02;
            switch (e.Key)
            {
                case Key.Left: x -= step; break;
                case Key.Right: x += step; break;
                case Key.Up: y -= step; break;
                case Key.Down: y += step; break;
                case Key.Delete: case Key.Back:
                    // Delete and Backspace remove the current mark and keep it current.
                    _s.SetPin(Q.Id, cur, n, null, null); DrawDots(); DrawLegend(); Changed(); e.Handled = true; return;
                case Key.Enter: case Key.Space:
                    // Enter or Space places an unplaced current mark at the centre, leaves a
                    // placed one where it is, then moves on with NextMark.
                    if (cp is null) Place(cur, x, y);
                    NextMark(); DrawDots(); DrawLegend(); Changed(); e.Handled = true; return;
                default: return;
            }
            // Unlike the area editor, arrow moves here are stored at once and reported as a
            // change.
            Place(cur, x, y); DrawLegend(); Changed(); e.Handled = true;
        };
        AutomationProperties.SetName(grid, Loc.S("Изображение: поставьте метки. Цифры — выбор метки, стрелки — сдвиг, Enter — следующая"));

        img.SizeChanged += (_, _) => DrawDots();
        grid.Loaded += (_, _) => DrawDots();
        DrawLegend();
        Root.Children.Add(frame);
        Button zoom = Ui.Btn(Loc.S("Увеличить изображение"), () => new ImageViewer(bi, Loc.S("Изображение к вопросу")).ShowDialog(), "ghost");
        zoom.HorizontalAlignment = HorizontalAlignment.Left;
        Root.Children.Add(Ui.M(zoom, 0, 4, 0, 0));
        FocusTarget = grid;
    }

    /// <summary>Ближайший предок типа T (или сам d) вверх по дереву: визуальному, а для строк текста — логическому.</summary>
    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null and not T) d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        // Null when neither d nor any ancestor is a T.
        return d as T;
    }

    /// <summary>Ответ строкой для результата и отчёта.</summary>
    private static string DescribePins(Question q, AnswerData? a)
    {
        int n = q.Regions.Count;
        // When no region has positive width, no zone can be checked against, so the text is only a
        // count of placed marks out of the total.
        if (!q.Regions.Any(g => g.W > 0))
            return Loc.F("поставлено меток: {0} из {1}", Enumerable.Range(0, n).Count(i => a?.Pins?.Count > i && a.Pins[i] is not null), n);
        var parts = new List<string>();
        for (int i = 0; i < n; i++)
        {
            // A mark past the end of the stored list counts as not placed.
            var r = q.Regions[i]; var p = a?.Pins is { Count: > 0 } && i < a.Pins.Count ? a.Pins[i] : null;
            string name = string.IsNullOrWhiteSpace(r.Label) ? $"{i + 1}" : $"{i + 1} «{r.Label}»";
            // Each part gives the 1-based number, the label in guillemets if any, and one of three
            // verdicts: not placed, inside its region, or outside. Parts are joined by semicolons.
            parts.Add(name + " — " + (p is null ? Loc.S("не поставлена") : r.Contains(p.X, p.Y) ? Loc.S("верно") : Loc.S("мимо")));
        }
        return string.Join("; ", parts);
    }

    // ------------------------------------------------------------ результат

    private void BuildReveal()
    {
        // Build calls this only when _reveal is set.
        QuestionResult res = _reveal!;
        // The status selects a resource role. Pending, Skipped and any other status use Muted for
        // the title, and the banner below swaps Muted for Warn.
        string kind = res.Status switch { QStatus.Correct => "Ok", QStatus.Partial => "Warn", QStatus.Wrong => "Err", _ => "Muted" };
        string title = res.Status switch
        {
            QStatus.Correct => Loc.S("Верно!"),
            QStatus.Partial => Loc.F("Частично верно: {0:0.##} из {1:0.##}", res.Earned, res.Max),
            QStatus.Wrong => Loc.S("Неверно."),
            QStatus.Pending => Loc.S("Ответ отправлен на проверку преподавателю."),
            _ => Loc.S("Ответ не дан."),
        };
        StackPanel box = Ui.V(Ui.T(title, 15, true, kind));
        // The correct answer appears only for partial, wrong or skipped results, and only when the
        // session has a key. Correct and pending results never show it.
        if (res.Status is QStatus.Partial or QStatus.Wrong or QStatus.Skipped && _s.HasKey)
        {
            string right = CorrectText();
            if (!string.IsNullOrEmpty(right)) box.Children.Add(Ui.M(Ui.T(Loc.S("Правильный ответ: ") + right, 14, color: "Ink"), 0, 4, 0, 0));
        }
        if (!string.IsNullOrWhiteSpace(Q.Explanation))
            box.Children.Add(Ui.M(Ui.T(Loc.S("Пояснение: ") + Q.Explanation, 14, color: "Ink"), 0, 6, 0, 0));
        Root.Children.Add(Ui.M(Ui.Banner("", kind == "Muted" ? "Warn" : kind).Also(b => b.Child = box), 0, 12, 0, 0));
    }

    /// <summary>
    /// Text of the key for each type. Ordering lists the question's choices in their stored order,
    /// so that order is the correct sequence. Area and Pins refer to the overlay instead, and other
    /// types give an empty string, which BuildReveal skips.
    /// </summary>
    private string CorrectText() => Q.Type switch
    {
        QuestionType.Single or QuestionType.Multiple => string.Join("; ", Q.Choices.Where(c => c.Correct).Select(c => c.Text)),
        QuestionType.ShortText => string.Join(" / ", Q.AcceptedAnswers),
        QuestionType.Matching => string.Join("; ", Q.Pairs.Select(p => p.Left + " → " + p.Right)),
        QuestionType.Ordering => string.Join(" → ", Q.Choices.Select(c => c.Text)),
        QuestionType.Area => Loc.S("область отмечена зелёным на изображении"),
        QuestionType.Pins => Loc.S("зоны отмечены зелёным на изображении"),
        _ => "",
    };

    /// <summary>
    /// A null or empty answer gives the skipped caption when its Skipped flag is set and the
    /// no-answer caption otherwise; nothing else is described for it.
    /// </summary>
    public static string DescribeAnswer(PlaySession s, Question q, AnswerData? a)
    {
        if (a is null || a.IsEmpty) return a?.Skipped == true ? Loc.S("пропущено") : Loc.S("нет ответа");
        // Choice ids missing from the question show as "?", and a match with an unknown left id
        // has an empty left side. An area point is shown in whole percent, so x 0.257 reads as
        // 26%.
        return q.Type switch
        {
            QuestionType.Single or QuestionType.Multiple => string.Join("; ", (a.Choices ?? new()).Select(id => q.Choices.FirstOrDefault(c => c.Id == id)?.Text ?? "?")),
            QuestionType.ShortText or QuestionType.Open => a.Text ?? "",
            QuestionType.Screenshot => (a.Text ?? "") + (a.Attachments?.Count > 0 ? Loc.F("  [вложений: {0}]", a.Attachments.Count) : ""),
            QuestionType.Matching => string.Join("; ", (a.Matches ?? new()).Select(kv => q.Pairs.FirstOrDefault(p => p.Id == kv.Key)?.Left + " → " + s.RightText(q, kv.Value))),
            QuestionType.Ordering => string.Join(" → ", (a.Order ?? new()).Select(id => s.OrderItemText(q, id))),
            QuestionType.Area => a.X is { } x ? Loc.F("точка ({0:0}%, {1:0}%)", x * 100, a.Y * 100) : Loc.S("нет"),
            QuestionType.Pins => DescribePins(q, a),
            _ => "",
        };
    }
}
