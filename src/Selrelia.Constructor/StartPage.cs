/*
 * Builds the constructor's start screen each time it is shown. On the left are a welcome text, a
 * license banner, four numbered step cards and six large action buttons; on the right is a card
 * listing recent projects whose files still exist. Each button hands its action back to the owning
 * MainWindow, which creates, opens or imports projects or switches pages. The demo button writes a
 * demo project file on first use and then opens it like any other project.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Selrelia.Core;
using Selrelia.Core.Demo;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.UI;
namespace Selrelia.Constructor;

/// <summary>Начальный экран: быстрый старт, последние проекты, демо.</summary>
public sealed class StartPage : IPage
{
    /// <summary>
    /// Owning window; every navigation and project action on this page is delegated to it.
    /// </summary>
    private readonly MainWindow _w;
    /// <summary>
    /// Stays the same object for the page's lifetime, so Root can be handed out once while OnShow
    /// swaps its Content.
    /// </summary>
    private readonly ContentControl _root = new();
    public UIElement Root => _root;
    public StartPage(MainWindow w) { _w = w; }

    /// <summary>
    /// Rebuilds the whole tree on every call, so the license banner and the recent list reflect
    /// their state at the moment the page is shown.
    /// </summary>
    public void OnShow()
    {
        var left = Ui.V();
        left.Children.Add(Ui.H(Loc.S("Добро пожаловать"), 30));
        left.Children.Add(Ui.M(Ui.T(Loc.S("Составьте тест один раз — проведите его в классе по сети, через интернет или отправьте участникам один EXE-файл."), 15, color: "Muted"), 0, 4, 0, 18));

        // статус лицензии
        var lic = Licensing.State;
        // Banner tone: Valid gives "Ok", Expired or Invalid give "Warn", and any other status
        // gives "Err". The trial limits sentence is appended only when IsTrial is set.
        left.Children.Add(Ui.M(Ui.Banner(lic.Message + (lic.IsTrial ? Loc.S(" Ограничения: до 15 вопросов в тесте, до 5 участников в сессии, турниры и PDF недоступны.") : ""),
            lic.Status == Selrelia.Core.Licensing.LicenseStatus.Valid ? "Ok" : (lic.Status == Selrelia.Core.Licensing.LicenseStatus.Expired || lic.Status == Selrelia.Core.Licensing.LicenseStatus.Invalid) ? "Warn" : "Err"), 0, 0, 0, 16));

        var steps = Ui.Wrap(
            Step("1", Loc.S("Составьте тест"), Loc.S("вопросы, картинки, правила")),
            Step("2", Loc.S("Проверьте"), Loc.S("вкладка «Проверка», предпросмотр")),
            Step("3", Loc.S("Опубликуйте и экспортируйте"), Loc.S("один .exe для учеников")),
            Step("4", Loc.S("Получите результаты"), Loc.S("на сервер или файлом .tmres")));
        left.Children.Add(Ui.M(steps, 0, 0, 0, 12));

        var quick = Ui.Wrap(
            Big(Loc.S("✚ Новый тест"), Loc.S("Вопросы с выбором, текстом, сопоставлением, порядком, областью на картинке"), () => _w.NewProject(ProjectKind.Test)),
            Big(Loc.S("📘 Учебный модуль"), Loc.S("Разделы с пояснениями и примерами, упражнения, мини-тест, итоговая проверка"), () => _w.NewProject(ProjectKind.Module)),
            Big(Loc.S("📂 Открыть файл…"), Loc.S("Проект .tmproj (Ctrl+O)"), _w.OpenProjectDialog),
            Big(Loc.S("📥 Импорт результатов…"), Loc.S("Файлы .tmres от участников — один, несколько или папка"), () => _w.ImportResultsDialog(false)),
            Big(Loc.S("🌐 Создать сессию…"), Loc.S("Класс по сети, сервер владельца или свой сервер"), () => _w.Show("sessions")),
            Big(Loc.S("🎓 Открыть демо-проект"), Loc.S("Тест и модуль с вымышленными материалами, результаты и графики"), OpenDemo));
        left.Children.Add(quick);

        // Entries whose file was moved or deleted are dropped here, so they are neither listed nor
        // counted when deciding to show the empty-list hint.
        var recent = Recent.Load().Where(r => File.Exists(r.Path)).ToList();
        var right = Ui.V(Ui.M(Ui.T(Loc.S("Недавние проекты"), 16, true, "Ink"), 0, 0, 0, 8));
        if (recent.Count == 0) right.Children.Add(Ui.Muted(Loc.S("Пока пусто. Создайте тест или откройте демо.")));
        foreach (var item in recent)
        {
            var b = new Button { Style = Ui.S("GhostButton"), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 2) };
            b.Content = Ui.V(Ui.T(item.Title, 14, true, "Ink"), Ui.Muted(item.Path + " · " + item.At.ToString("dd.MM.yyyy HH:mm"), 11));
            // Each iteration captures its own item, so every button opens its own path.
            b.Click += (_, _) => _w.OpenProject(item.Path);
            right.Children.Add(b);
        }
        var grid = new Grid();
        // The star widths split the space 1.6 to 1; for example, 1300 px of width gives about 800
        // px to the left column and 500 px to the card.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var card = Ui.Card(right);
        card.Margin = new Thickness(24, 0, 0, 0);
        card.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(left, 0);
        Grid.SetColumn(card, 1);
        grid.Children.Add(left);
        grid.Children.Add(card);
        _root.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Padding = new Thickness(36, 28, 36, 28), Child = grid } };
    }

    /// <summary>
    /// Draws an accent-coloured number beside a title and a muted subtitle on a soft-accent card.
    /// The margin gives the wrap panel gaps between cards.
    /// </summary>
    private UIElement Step(string n, string title, string sub)
        => Ui.Card(Ui.Hs(Ui.M(Ui.T(n, 22, true, "Accent", false), 0, 0, 10, 0), Ui.V(Ui.T(title, 13, true, "Ink"), Ui.Muted(sub, 11))), 10, "AccentSoft").Also(c => c.Margin = new Thickness(0, 0, 10, 8));
    private UIElement Big(string title, string sub, Action click)
    {
        // A fixed 250×108 size keeps the wrapped buttons in an even grid regardless of text
        // length.
        var b = new Button { Width = 250, Height = 108, Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(14), HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Top };
        b.Content = Ui.V(Ui.T(title, 16, true, "Ink"), Ui.M(Ui.Muted(sub, 12), 0, 6, 0, 0));
        b.Click += (_, _) => click();
        return b;
    }

    private void OpenDemo()
    {
        var dir = Path.Combine(Paths.Root, "demo");
        Directory.CreateDirectory(dir);
        var p = Path.Combine(dir, "Демо — Основы Windows 11.tmproj");   // одно имя на всех языках: его же берёт DemoRunner для демо-результатов
        // The demo is generated only when the file is missing. An existing file, including any
        // edits made to it, is reused as is.
        if (!File.Exists(p))
        {
            var f = DemoContent.Test(DemoImages.Make);
            // The demo gets one publication with a localized label before its first save.
            f.Publish(Loc.S("Демо-публикация v1"));
            f.Save(p);
        }
        // Opened through the same call as a recent project.
        _w.OpenProject(p);
    }
}
