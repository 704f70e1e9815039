/*
 * Turns WPF elements into bitmaps and writes them out as PNG files, clipboard images, JPEG bytes
 * or a multi-page PDF. Render lays the element out at the requested size and paints it through a
 * VisualBrush into a frozen bitmap, which the other methods take as input. SavePdf builds the
 * whole PDF in memory, encodes each page image with Jpeg, and writes the file only after the
 * cross-reference table is complete.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selrelia.UI;

public static class ChartExport
{
    /// <summary>Рендер фигуры в растр указанного разрешения (PNG/буфер).</summary>
    public static BitmapSource Render(FrameworkElement el, double width, double height, double dpi = 144, bool opaque = true)
    {
        el.Measure(new Size(width, height));
        el.Arrange(new Rect(0, 0, width, height));
        el.UpdateLayout();
        // The pixel size scales the DIP size by dpi/96, so 960×600 at the default 144 dpi yields a
        // 1440×900 bitmap.
        var rtb = new RenderTargetBitmap((int)(width * dpi / 96.0), (int)(height * dpi / 96.0), dpi, dpi, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            if (opaque) dc.DrawRectangle(Ui.R("Surface"), null, new Rect(0, 0, width, height));
            // The VisualBrush stretches the element's content over the full target rectangle, so
            // the picture starts at the origin wherever the element sits in its window.
            dc.DrawRectangle(new VisualBrush(el), null, new Rect(0, 0, width, height));
        }
        rtb.Render(dv);
        rtb.Freeze();
        // График из окна только что расставлен в (0,0) — родитель должен вернуть его на место.
        (VisualTreeHelper.GetParent(el) as UIElement)?.InvalidateArrange();
        return rtb;
    }

    public static void SavePng(BitmapSource bs, string path)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bs));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    public static void ToClipboard(BitmapSource bs) => Clipboard.SetImage(bs);

    public static byte[] Jpeg(BitmapSource bs, int quality = 90)
    {
        var enc = new JpegBitmapEncoder { QualityLevel = quality };
        enc.Frames.Add(BitmapFrame.Create(bs));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Простой PDF из набора изображений (по одному на страницу, JPEG).</summary>
    public static void SavePdf(string path, IEnumerable<BitmapSource> pages, string title)
    {
        var pdf = new MemoryStream();
        List<long> offsets = new();
        void W(string s) { var b = System.Text.Encoding.ASCII.GetBytes(s); pdf.Write(b); }
        try
        {
            W("%PDF-1.4\n%âãÏÓ\n");
            var list = pages.ToList();
            int pageCount = list.Count;
            // Objects are numbered in the order their offsets are recorded: 1 is the catalog, 2 is
            // the page tree, each page adds three (page, image, content), and the info dictionary
            // comes last, so offsets[k] belongs to object k+1. With two pages, the pages are 3 and
            // 6, the images 4 and 7, the contents 5 and 8, and the info is 9.
            offsets.Add(pdf.Position); W("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            offsets.Add(pdf.Position);
            W($"2 0 obj\n<< /Type /Pages /Count {pageCount} /Kids [{string.Join(" ", Enumerable.Range(0, pageCount).Select(i => $"{3 + i * 3} 0 R"))}] >>\nendobj\n");
            for (int i = 0; i < pageCount; i++)
            {
                int pageObj = 3 + i * 3, imgObj = pageObj + 1, contObj = pageObj + 2;
                var jpg = Jpeg(list[i]);
                offsets.Add(pdf.Position);
                // The MediaBox is A4 in points, and Replace turns a comma decimal separator from
                // the current culture into the dot PDF needs.
                W($"{pageObj} 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {595.28:0.##} {841.89:0.##}] /Resources << /XObject << /Im0 {imgObj} 0 R >> >> /Contents {contObj} 0 R >>\nendobj\n".Replace(',', '.'));
                offsets.Add(pdf.Position);
                W($"{imgObj} 0 obj\n<< /Type /XObject /Subtype /Image /Width {list[i].PixelWidth} /Height {list[i].PixelHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpg.Length} >>\nstream\n");
                pdf.Write(jpg);
                W("\nendstream\nendobj\n");
                // The cm matrix scales the image's unit square to the whole page, so each image is
                // stretched to A4 whatever its aspect ratio.
                string content = $"q {595.28:0.##} 0 0 {841.89:0.##} 0 0 cm /Im0 Do Q".Replace(',', '.');
                offsets.Add(pdf.Position);
                W($"{contObj} 0 obj\n<< /Length {content.Length} >>\nstream\n{content}\nendstream\nendobj\n");
            }
            int infoObj = 3 + pageCount * 3;
            offsets.Add(pdf.Position);
            // The title is written as UTF-16BE hex after the FEFF byte-order mark, with four hex
            // digits per char.
            string hex = string.Concat(title.Select(ch => ((int)ch).ToString("X4")));
            W($"{infoObj} 0 obj\n<< /Title <FEFF{hex}> /Producer (Testograf) >>\nendobj\n");
            long xref = pdf.Position;
            // The count is one more than the recorded offsets because free object 0 heads the
            // table.
            W($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
            foreach (var off in offsets) W($"{off:0000000000} 00000 n \n");
            W($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info {infoObj} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(path, pdf.ToArray());
        }
        finally { pdf.Dispose(); }
    }
}
