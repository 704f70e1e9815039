/*
 * Builds two views of graded results: a dialog that walks one attempt question by question, and a
 * static builder that renders a multi-page report into bitmaps. The dialog takes scores and
 * statuses from the row's grade, question text from the publication's project, and attachment
 * bytes from the main window's store. Without a publication it stops after the header and banners.
 * The report builder lays each page out as a fixed-size sheet made of the same chart and text
 * elements the window uses, renders it at once through ChartExport, and returns the pages in
 * order: one summary page, then attempt-table pages of 28 rows, then question-table pages of 22
 * rows.
 */
using System.Windows;
using System.Windows.Controls;
using Selrelia.Core;
using Selrelia.Core.Analytics;
using Selrelia.Core.Model;
using Selrelia.Core.Play;
using Selrelia.Server;
using Selrelia.UI;
using CIo = Selrelia.Core.IO;

namespace Selrelia.Constructor;

/// <summary>Одна попытка со всеми своими ответами, вложениями и баллами.</summary>
public sealed class AttemptDetailWindow : DialogBase
{
    public AttemptDetailWindow(MainWindow w, AttemptRow row, Publication? pub)
        : base(Loc.F("Попытка: {0}", row.Rec.Display), 1000, 780)
    {
        var rec = row.Rec;
        // The participant code is appended to the heading only when it is non-empty. The subtitle
        // marks the total as incomplete whenever any answer still awaits review.
        var panel = Ui.V(Ui.H($"{rec.Display}{(string.IsNullOrEmpty(rec.ParticipantCode) ? "" : Loc.F(" · код {0}", rec.ParticipantCode))}", 22),
            Ui.M(Ui.T(Loc.F("Попытка №{0} · {1} · {2:0.##} из {3:0.##} ({4:0.#}%)", rec.AttemptNumber, row.Status, row.Grade.Earned, row.Grade.Max, row.Grade.Percent)
                      + (row.Grade.PendingReview ? Loc.S(" — ИТОГ НЕПОЛНЫЙ") : ""), 14, false, "Muted", true), 0, 4, 0, 4));
        // The voided and duplicate checks are independent, so a record can show both banners.
        if (rec.State == "voided")
            panel.Children.Add(Ui.M(Ui.Banner(Loc.S("Результат аннулирован: ") + rec.VoidReason, "Err"), 0, 0, 0, 8));
        if (rec.Duplicate)
            panel.Children.Add(Ui.M(Ui.Banner(rec.Note ?? Loc.S("Дубликат — не учитывается."), "Warn"), 0, 0, 0, 8));
        // Without the publication no question text exists, so the dialog returns early. Its
        // content is then a plain padded border with no scroll viewer.
        if (pub == null)
        {
            panel.Children.Add(Ui.Banner(Loc.S("Публикация не найдена — разбор недоступен."), "Err"));
            Content = new Border { Padding = new Thickness(20), Child = panel };
            return;
        }
        // The counter advances before a missing question is skipped, so numbers follow positions
        // in Grade.Items. If the second item's question is gone, the cards read 1 and 3.
        int n = 0;
        foreach (var qr in row.Grade.Items)
        {
            n++;
            var q = pub.Project.Q(qr.QuestionId);
            if (q == null) continue;
            // When no answer is recorded, a stays null and is passed to DescribeAnswer as is.
            row.Rec.Answers.TryGetValue(q.Id, out var a);
            // Pending and any other status fall through to the muted colour.
            var color = qr.Status switch { QStatus.Correct => "Ok", QStatus.Partial => "Warn", QStatus.Wrong => "Err", _ => "Muted" };
            // A pending item shows a text label instead of "earned/max". A fresh PlaySession is
            // built for every question from the record's variant and answers, so the answer is
            // described within this attempt's own state.
            var card = Ui.V(Ui.Cols(Ui.Star(Ui.T($"{n}. {q.Text}", 14, bold: true, wrap: true)),
                        Ui.Auto(Ui.T(qr.Status == QStatus.Pending ? Loc.S("ждёт проверки") : $"{qr.Earned:0.##}/{qr.Max:0.##}", 13, bold: true, color: color, wrap: false))),
                Ui.M(Ui.T(Loc.S("Ответ: ") + QuestionPanel.DescribeAnswer(new PlaySession(pub, new Dictionary<string, byte[]>(),
                    new AttemptState { Variant = rec.Variant, Answers = rec.Answers }), q, a), 13, wrap: true), 0, 4, 0, 0));
            if (qr.Comment != null) card.Children.Add(Ui.T(Loc.S("Комментарий: ") + qr.Comment, 13, color: "Accent", wrap: true));
            // Only attachments tagged with this question's id are shown. Any whose bytes the store
            // does not return are skipped without a notice.
            foreach (var att in rec.Attachments.Where(a2 => a2.QuestionId == q.Id))
            {
                var bytes = w.Store.Attachment(rec.Id, att.Id);
                if (bytes != null) card.Children.Add(Ui.M(Ui.Picture(bytes, att.Name, 160), 0, 6, 0, 0));
            }
            panel.Children.Add(Ui.M(Ui.Card(card), 0, 0, 0, 6));
        }
        // The full dialog is wrapped in a vertical scroll viewer because the number of cards has
        // no limit.
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Padding = new Thickness(20), Child = panel }
        };
    }
}

/// <summary>Сборка отчёта по результатам. <para>Конструктор «печатает в картинку»: весь отчёт собирается из тех же самих графиков, таблиц и подписей, которые видны в окне, — ничего не разъезжается, кириллица всегда цела.</para><para>Страницы A4: обложка со сводкой, распределение баллов, самые сложные вопросы, результаты по темам, затем постранично таблицы попыток и по вопросам.</para></summary>
public static class ReportBuilder
{
    private const double PW = 794, PH = 1123; // A4 в неподвижных единицах (96 dpi): одна страница печатается одним куском

    /// <summary>
    /// When names is false, participants are labelled by their position in the unsorted a.Rows plus
    /// one. These labels therefore do not follow the sorted order of the table.
    /// </summary>
    public static List<System.Windows.Media.Imaging.BitmapSource> Pages(AnalyticsResult a, string title, bool names)
    {
        var pages = new List<System.Windows.Media.Imaging.BitmapSource>();
        // Графики берутся те же, что в окне: распределение баллов…
        var dist = new BarChart { Title = Loc.S("Распределение результатов"), Width = 700, Height = 250, IntegerTicks = true };
        // Ten buckets of ten points each, with the last one labelled up to 100%. This reads
        // a.Distribution[0..9], so the array needs at least ten entries.
        for (int i = 0; i < 10; i++) dist.Bars.Add(new ChartBar($"{i * 10}–{(i == 9 ? 100 : i * 10 + 10)}%", a.Distribution[i]));
        //  …самые сложные вопросы (с ответами, по возрастанию доли верных)…
        var tough = new BarChart { Title = Loc.S("Самые сложные вопросы (% верных)"), Horizontal = true, Width = 700, Unit = "%", MaxValue = 100 };
        // Only questions answered at least once are ranked, lowest share correct first, and at
        // most eight are kept. Labels are cut to 55 characters. Bars under 50% are red, the rest
        // orange.
        foreach (var s in a.Questions.Where(s => s.Answered > 0).OrderBy(s => s.CorrectOfAnswered).Take(8))
            tough.Bars.Add(new ChartBar(s.Text.Length > 55 ? s.Text[..55] + "…" : s.Text, s.CorrectOfAnswered, color: s.CorrectOfAnswered < 50 ? "#D13B3B" : "#C77700"));
        // The height grows by 34 per bar plus 50, with a floor of 150. Eight bars give 322; two
        // bars give 118, which is raised to 150.
        tough.Height = Math.Max(150, tough.Bars.Count * 34 + 50);
        //  …и успех по темам.
        var topic = new BarChart { Title = Loc.S("Результат по темам (%)"), Horizontal = true, Width = 700, Unit = "%", MaxValue = 100 };
        foreach (var t in a.Topics) topic.Bars.Add(new ChartBar(t.Topic, t.Percent, color: "#2F6FED"));
        // Same growth rule as the chart above, with a floor of 130.
        topic.Height = Math.Max(130, topic.Bars.Count * 34 + 50);

        var summary = Ui.T(Loc.F("Участников: {0} · стартов: {1} · сдано (учтено): {2} · аннулировано: {3} · в процессе: {4}", a.Participants, a.Starts, a.Submitted, a.Voided, a.InProgress), 13, false, "Ink", true);

        var bits = new System.Collections.Generic.List<UIElement>
        {
            Ui.T(Loc.S("Сводка по результатам"), 26, true, "Ink", true),
            Ui.M(Ui.T(title, 16, false, "Muted", true), 0, 2, 0, 0),
            Ui.M(Ui.Muted(Loc.F("Сформировано {0:dd.MM.yyyy HH:mm}", DateTime.Now), 12), 0, 2, 0, 14),
            Ui.M(Ui.V(summary, Ui.M(Ui.T(Loc.F("Прошли порог: {0} · средний балл: {1:0.#}% · медиана: {2:0.#}% · время ср./мед.: {3:0}/{4:0} с", a.Submitted == 0 ? "—" : a.PassRate.ToString("0.#") + "%", a.Mean, a.Median, a.AvgDurationSec, a.MedianDurationSec), 13, false, "Ink", true), 0, 4, 0, 0)), 0, 0, 0, 14),
        };
        // The warning banner appears only when the analytics carry a non-empty note.
        if (!string.IsNullOrEmpty(a.Note)) bits.Add(Ui.M(Ui.Banner(a.Note, "Warn"), 0, 0, 0, 10));
        bits.Add(dist);
        bits.Add(Ui.M(tough, 0, 8, 0, 0));
        bits.Add(Ui.M(topic, 0, 8, 0, 0));
        AddPage(bits.ToArray());

        // Таблица попыток, постранично по 28 строк
        var rows = a.Rows.OrderBy(r => r.Rec.Display).ThenBy(r => r.Rec.AttemptNumber).ToList();
        // Math.Max(1, …) keeps a page with only the header even when there are no rows. With 60
        // rows, p0 takes the values 0, 28 and 56, giving pages of 28, 28 and 4 rows.
        for (int p0 = 0; p0 < Math.Max(1, rows.Count); p0 += 28)
        {
            var panel = Ui.V(Ui.M(Ui.T(p0 == 0 ? Loc.S("Попытки") : Loc.S("Попытки (продолжение)"), 18, true, "Ink", true), 0, 0, 0, 8));
            panel.Children.Add(Row(true, Loc.S("Участник"), "№", Loc.S("Статус"), Loc.S("Баллы"), "%", Loc.S("Зачёт")));
            foreach (var r in rows.Skip(p0).Take(28))
                panel.Children.Add(Row(false, names ? r.Rec.Display : Loc.S("Участник ") + (a.Rows.IndexOf(r) + 1), r.Rec.AttemptNumber.ToString(),
                    r.Status, $"{r.Grade.Earned:0.#}/{r.Grade.Max:0.#}", r.Grade.Percent.ToString("0.#"), r.Grade.PendingReview ? Loc.S("ждёт") : r.Grade.Passed ? Loc.S("да") : Loc.S("нет")));
            AddPage(panel);
        }
        // Таблица вопросов (сначала тревожные)
        var qrows = a.Questions.OrderBy(s => s.CorrectOfShown).ToList();
        for (int p0 = 0; p0 < Math.Max(1, qrows.Count); p0 += 22)
        {
            var panel = Ui.V(Ui.M(Ui.T(p0 == 0 ? Loc.S("Вопросы: знаменатели показываются отдельно") : Loc.S("Вопросы (продолжение)"), 18, true, "Ink", true), 0, 0, 0, 8));
            panel.Children.Add(QRow(true, Loc.S("Вопрос"), Loc.S("Показан"), Loc.S("Выпал"), Loc.S("Ответ."), Loc.S("Верно"), Loc.S("Неверно"), Loc.S("Проп."), Loc.S("% отв.")));
            foreach (var s in qrows.Skip(p0).Take(22))
                panel.Children.Add(QRow(false, s.Text.Replace("\n", " ").Length > 46 ? s.Text.Replace("\n", " ")[..46] + "…" : s.Text.Replace("\n", " "),
                    s.Shown.ToString(), s.NotDrawn.ToString(), s.Answered.ToString(), s.Correct.ToString(), s.Wrong.ToString(), s.Skipped.ToString(), s.CorrectOfAnswered.ToString("0.#")));
            AddPage(panel);
        }
        return pages;

        // Each cell gets the width at its index in w. Callers pass exactly six values, since a
        // seventh would index past the array. The header row alone gets a bottom rule.
        System.Windows.UIElement Row(bool head, params string[] c)
        {
            double[] w = { 250, 40, 170, 90, 60, 70 };
            var g = new System.Windows.Controls.Grid { Margin = new Thickness(0, 1, 0, 1) };
            for (int i = 0; i < c.Length; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(w[i]) });
                var t = Ui.T(c[i], 11.5, head, head ? "Muted" : "Ink", false);
                t.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                System.Windows.Controls.Grid.SetColumn(t, i);
                g.Children.Add(t);
            }
            if (!head) return g;
            return new Border { Child = g, BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Ui.R("Line"), Padding = new Thickness(0, 0, 0, 3) };
        }
        // Строка таблицы вопросов
        System.Windows.UIElement QRow(bool head, params string[] c)
        {
            // Eight widths to match the eight values every call passes. The layout is otherwise
            // identical to Row.
            double[] w = { 300, 60, 50, 55, 50, 60, 50, 55 };
            var g = new System.Windows.Controls.Grid { Margin = new Thickness(0, 1, 0, 1) };
            for (int i = 0; i < c.Length; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(w[i]) });
                var t = Ui.T(c[i], 11, head, head ? "Muted" : "Ink", false);
                t.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                System.Windows.Controls.Grid.SetColumn(t, i);
                g.Children.Add(t);
            }
            if (!head) return g;
            return new Border { Child = g, BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Ui.R("Line"), Padding = new Thickness(0, 0, 0, 3) };
        }
        // Every page is a fixed PW × PH surface with margins, whatever the amount of content.
        static FrameworkElement Sheet(params UIElement[] c)
        {
            var inner = Ui.V(c);
            return new Border { Width = PW, Height = PH, Background = Ui.R("Surface"), Padding = new Thickness(44, 40, 44, 40), Child = inner };
        }
        // Each page is rendered to a bitmap as soon as it is laid out and added to the shared list
        // that Pages returns.
        void AddPage(params UIElement[] x)
        {
            var el = Sheet(x);
            pages.Add(ChartExport.Render(el, PW, PH, 150, true));
        }
    }
}
