/*
 * Draws fixed mock-up screenshots of desktop windows into 960×600 PNG images, chosen by a kind
 * key. Make opens one DrawingVisual, lets the matching painter fill it, renders it at 96 dpi so
 * one DIP is one pixel, and encodes the result as PNG bytes. The settings, task manager and
 * explorer painters start from the shared Window frame, while the cover draws its own gradient.
 * Rectangles taken from DemoLayout are fractions of the canvas and are scaled by W and H here, and
 * everything else uses hard-coded pixel positions.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selrelia.UI;

public static class DemoImages
{
    private const double W = 960, H = 600;

    /// <summary>
    /// Every label is built with a Russian culture and one font family at pixels-per-dip 1.0, which
    /// matches the 96 dpi render in Make.
    /// </summary>
    private static FormattedText Tx(string s, double size, Brush b, FontWeight? w = null) => new(s, CultureInfo.GetCultureInfo("ru-RU"), FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, w ?? FontWeights.Normal, FontStretches.Normal), size, b, 1.0);

    /// <summary>
    /// Each call parses a hex colour string into a new brush, and a malformed string throws from
    /// the converter.
    /// </summary>
    private static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    public static byte[] Make(string kind)
    {
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            switch (kind)
            {
                case "cover": Cover(dc); break;
                case "settings": SettingsWin(dc); break;
                case "taskmgr": TaskMgr(dc); break;
                case "explorer": Explorer(dc); break;
                // Any unknown kind, null included, yields a plain white image of the same size
                // rather than an error.
                default: dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, W, H)); break;
            }
        }
        var rtb = new RenderTargetBitmap((int)W, (int)H, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(v);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Paints the backdrop, a bordered window and its caption. The border rectangle is offset by
    /// half a pixel so the 1-pixel pen lands on whole pixels instead of blurring across two.
    /// </summary>
    private static void Window(DrawingContext dc, string title)
    {
        dc.DrawRectangle(B("#E9EEF6"), null, new Rect(0, 0, W, H));
        dc.DrawRectangle(B("#F8FAFD"), new Pen(B("#C6CFDD"), 1), new Rect(0.5, 0.5, W - 1, H - 1));
        dc.DrawText(Tx(title, 13, B("#222B3A")), new Point(14, 8));
        // The caption glyphs are drawn 16 px right of three anchors spaced 46 px apart near the
        // right edge.
        foreach (var (bx, glyph) in new[] { (822.0, "—"), (868.0, "▢"), (914.0, "✕") })
            dc.DrawText(Tx(glyph, 13, B("#444")), new Point(bx + 16, 8));
    }

    private static void SettingsWin(DrawingContext dc)
    {
        Window(dc, "Параметры");
        dc.DrawRectangle(B("#F0F3F9"), null, new Rect(0, 32, 264, H - 32));
        dc.DrawText(Tx("Параметры", 17, B("#1A2233"), FontWeights.SemiBold), new Point(19.2, 44));
        dc.DrawRoundedRectangle(B("#FFFFFF"), new Pen(B("#D5DCE8"), 1), new Rect(14.4, 76, 235.2, 26), 6, 6);
        dc.DrawText(Tx("Найти параметр", 12, B("#7B8798")), new Point(24.4, 81));
        for (int i = 0; i < Selrelia.Core.Demo.DemoLayout.SettingsNav.Length; i++)
        {
            var (x, y, w, h) = Selrelia.Core.Demo.DemoLayout.NavItem(i);
            // The nav item values are fractions of the canvas, so an x of 0.5 lands at 480 px.
            var rc = new Rect(x * W, y * H, w * W, h * H);
            // Only the first item is drawn selected, with a narrow accent bar inset 10 px from its
            // top and bottom.
            if (i == 0)
            {
                dc.DrawRoundedRectangle(B("#E1E9F7"), null, rc, 6, 6);
                dc.DrawRoundedRectangle(B("#2F6FED"), null, new Rect(rc.X + 2, rc.Y + 10, 3, rc.Height - 20), 2, 2);
            }
            dc.DrawRoundedRectangle(B("#9FB3D6"), null, new Rect(rc.X + 12, rc.Y + rc.Height / 2 - 8, 16, 16), 4, 4);
            dc.DrawText(Tx(Selrelia.Core.Demo.DemoLayout.SettingsNav[i], 13, B("#1A2233")), new Point(rc.X + 40, rc.Y + rc.Height / 2 - 9));
        }
        dc.DrawText(Tx("Система", 26, B("#1A2233"), FontWeights.SemiBold), new Point(297.6, 46));
        var cats = new[] { ("Дисплей", "Мониторы, яркость, ночной свет"), ("Звук", "Уровни громкости, выход, устройства"), ("Уведомления", "Оповещения от приложений и системы"), ("Питание", "Спящий режим, экономия заряда"), ("Память", "Хранилище, рекомендации по очистке"), ("О системе", "Характеристики устройства, переименование") };
        for (int i = 0; i < cats.Length; i++)
        {
            // Cards are 66 px tall on a 78 px pitch, leaving 12 px gaps, and the sixth card ends
            // at 556, inside the 600 px canvas.
            double cy = 100 + i * 78;
            dc.DrawRoundedRectangle(B("#FFFFFF"), new Pen(B("#DCE2EC"), 1), new Rect(297.6, cy, 633.6, 66), 8, 8);
            dc.DrawRoundedRectangle(B("#B9C8E6"), null, new Rect(313.6, cy + 20, 26, 26), 6, 6);
            dc.DrawText(Tx(cats[i].Item1, 15, B("#1A2233"), FontWeights.SemiBold), new Point(353.6, cy + 10));
            dc.DrawText(Tx(cats[i].Item2, 12, B("#5B6679")), new Point(353.6, cy + 34));
            dc.DrawText(Tx("›", 20, B("#7B8798")), new Point(903.2, cy + 20));
        }
    }

    private static void TaskMgr(DrawingContext dc)
    {
        Window(dc, "Диспетчер задач");
        dc.DrawRectangle(B("#F0F3F9"), null, new Rect(0, 32, 170, H - 32));
        // Seven fixed tab labels sit on a 38 px pitch, and only the first is highlighted.
        foreach (var (i, t) in new[] { (0, "Процессы"), (1, "Производительность"), (2, "Журнал приложений"), (3, "Автозагрузка"), (4, "Пользователи"), (5, "Подробности"), (6, "Службы") })
        {
            if (i == 0) dc.DrawRoundedRectangle(B("#E1E9F7"), null, new Rect(6, 60 + i * 38, 158, 32), 6, 6);
            dc.DrawText(Tx(t, 13, B("#1A2233")), new Point(18, 66 + i * 38));
        }
        dc.DrawText(Tx("Процессы", 22, B("#1A2233"), FontWeights.SemiBold), new Point(190, 44));
        var (ex, ey, ew, eh) = Selrelia.Core.Demo.DemoLayout.TaskMgrEndTask;
        dc.DrawRoundedRectangle(B("#2F6FED"), null, new Rect(ex * W, ey * H, ew * W, eh * H), 6, 6);
        dc.DrawText(Tx("Снять задачу", 13, Brushes.White), new Point(ex * W + 32, ey * H + 14));
        double tableY = 150, left = 190;
        dc.DrawRectangle(B("#E6EBF4"), null, new Rect(left, tableY, W - left - 20, 32));
        dc.DrawText(Tx("Имя", 13, B("#44506A"), FontWeights.SemiBold), new Point(left + 14, tableY + 7));
        dc.DrawText(Tx("ЦП, %", 13, B("#44506A"), FontWeights.SemiBold), new Point(left + 470, tableY + 7));
        dc.DrawText(Tx("Память, МБ", 13, B("#44506A"), FontWeights.SemiBold), new Point(left + 590, tableY + 7));
        for (int i = 0; i < Selrelia.Core.Demo.DemoLayout.Processes.Length; i++)
        {
            var (n, cpu, mem) = Selrelia.Core.Demo.DemoLayout.Processes[i];
            double ry = tableY + 32 + i * 46;
            // Row fills alternate, with white on even rows starting from the first.
            dc.DrawRectangle(i % 2 == 0 ? B("#FFFFFF") : B("#F6F8FC"), null, new Rect(left, ry, W - left - 20, 46));
            dc.DrawRoundedRectangle(B("#9FB3D6"), null, new Rect(left + 14, ry + 12, 22, 22), 5, 5);
            dc.DrawText(Tx(n, 14, B("#1A2233")), new Point(left + 50, ry + 13));
            // The CPU text may use a comma as decimal separator; it is changed to a dot and parsed
            // invariantly, so a non-numeric value throws.
            double cpuVal = double.Parse(cpu.Replace(',', '.'), CultureInfo.InvariantCulture);
            // The heat cell's alpha is 40 + 4×CPU clamped to 40–200: "12,5" gives 90, and 40 or
            // more saturates at 200.
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(40 + cpuVal * 4, 40, 200), 255, 160, 60)), null, new Rect(left + 450, ry, 100, 46));
            dc.DrawText(Tx(cpu, 14, B("#1A2233")), new Point(left + 470, ry + 13));
            dc.DrawText(Tx(mem.ToString(), 14, B("#1A2233")), new Point(left + 620, ry + 13));
        }
    }

    private static void Explorer(DrawingContext dc)
    {
        Window(dc, "Проводник — Документы");
        var (x, y, w, h) = Selrelia.Core.Demo.DemoLayout.ExplorerNew;
        dc.DrawRectangle(B("#F0F3F9"), null, new Rect(0, 32, W, 64));
        dc.DrawRoundedRectangle(B("#2F6FED"), null, new Rect(x * W, y * H, w * W, h * H), 8, 8);
        dc.DrawText(Tx("＋ Создать", 14, Brushes.White), new Point(x * W + 14, y * H + 12));
        // Command labels start at x 160 and advance a fixed 108 px each, whatever the label's
        // width.
        int cx = 160;
        foreach (var cmd in new[] { "Вырезать", "Копировать", "Вставить", "Переименовать", "Сортировка" })
        { dc.DrawText(Tx(cmd, 13, B("#1A2233")), new Point(cx, 58)); cx += 108; }
        dc.DrawRectangle(B("#FFFFFF"), null, new Rect(0, 96, 220, H - 96));
        var nav = new[] { "Быстрый доступ", "Рабочий стол", "Загрузки", "Документы", "Изображения", "Этот компьютер", "Локальный диск (C:)" };
        for (int i = 0; i < nav.Length; i++)
        {
            // Index 3 is the documents entry, highlighted to match the window title.
            if (i == 3) dc.DrawRoundedRectangle(B("#E1E9F7"), null, new Rect(6, 110 + i * 34, 208, 30), 6, 6);
            dc.DrawText(Tx(nav[i], 13, B("#1A2233")), new Point(18, 116 + i * 34));
        }
        var files = new[] { "Отчёт.docx", "Таблица.xlsx", "Схема.png", "Заметки.txt", "Архив.zip", "Презентация.pptx" };
        for (int i = 0; i < files.Length; i++)
        {
            // Files fill a three-column grid with cells 230 px wide and 150 px tall: the fifth
            // file (i = 4) sits in column 1, row 1, at (480, 270).
            double gx = 250 + (i % 3) * 230, gy = 120 + (i / 3) * 150;
            dc.DrawRoundedRectangle(B("#DDE6F5"), null, new Rect(gx + 40, gy, 90, 80), 10, 10);
            dc.DrawText(Tx(files[i], 13, B("#1A2233")), new Point(gx + 20, gy + 92));
        }
    }

    private static void Cover(DrawingContext dc)
    {
        var g = new LinearGradientBrush(Color.FromRgb(29, 62, 156), Color.FromRgb(47, 158, 237), 35);
        dc.DrawRectangle(g, null, new Rect(0, 0, W, H));
        for (int i = 0; i < 4; i++)
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)), null, new Rect(560 + i * 62, 90 + i * 40, 280, 190), 16, 16);
        dc.DrawText(Tx("Тестограф", 18, new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), FontWeights.SemiBold), new Point(48, 44));
        var title = Tx("Основы Windows 11", 54, Brushes.White, FontWeights.Bold);
        // A title wider than 700 px wraps onto further lines below y 220.
        title.MaxTextWidth = 700;
        dc.DrawText(title, new Point(48, 220));
        dc.DrawText(Tx("Интерфейс · Файлы · Безопасность", 22, new SolidColorBrush(Color.FromArgb(230, 255, 255, 255))), new Point(52, 360));
    }
}
