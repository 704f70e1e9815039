/*
 * Shows a bitmap in a window where the user can zoom with the wheel, toolbar buttons or keys, and
 * pan by dragging or with the arrow keys. Every zoom path goes through Zoom, which changes the
 * shared scale transform, while panning changes the translate transform; both act on the image
 * through one transform group. A separate helper limits a window to the screen work area and
 * maximizes it on small screens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selrelia.Core;

namespace Selrelia.UI;

/// <summary>Окно просмотра изображения с панорамированием,
/// масштабом (колесо/кнопки/клавиши), сбросом и показом в натуральную величину.</summary>
public class ImageViewer : Window
{
    readonly ScaleTransform _scale = new(1, 1);
    readonly TranslateTransform _tr = new();
    readonly Image _img;
    Point _last;
    bool _drag;

    public ImageViewer(BitmapSource src, string caption)
    {
        Title = string.IsNullOrWhiteSpace(caption) ? Loc.S("Изображение") : caption;
        Width = 1000; Height = 700; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Bg");

        // Centring the transform origin makes zoom keep the image centre in place, and Uniform
        // stretch gives the fitted ActualWidth that Actual divides by.
        _img = new Image { Source = src, Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(.5, .5) };
        RenderOptions.SetBitmapScalingMode(_img, BitmapScalingMode.HighQuality);
        // Scale comes before translate, so pan offsets are not scaled and a drag moves the image
        // exactly as far as the mouse.
        var tg = new TransformGroup(); tg.Children.Add(_scale); tg.Children.Add(_tr);
        _img.RenderTransform = tg;

        // The transparent background lets empty areas receive mouse events, and clipping stops a
        // zoomed image from drawing over the toolbar.
        var host = new Grid { ClipToBounds = true, Background = Brushes.Transparent, Focusable = true };
        host.Children.Add(_img);
        host.MouseWheel += (_, e) => Zoom(e.Delta > 0 ? 1.15 : 1 / 1.15);
        // Capturing the mouse keeps the drag going when the pointer leaves the host.
        host.MouseLeftButtonDown += (_, e) => { _drag = true; _last = e.GetPosition(host); host.CaptureMouse(); };
        host.MouseLeftButtonUp += (_, _) => { _drag = false; host.ReleaseMouseCapture(); };
        host.MouseMove += (_, e) =>
        {
            if (!_drag) return;
            var p = e.GetPosition(host);
            _tr.X += p.X - _last.X; _tr.Y += p.Y - _last.Y; _last = p;
        };

        var toolbar = Ui.Hs(
            Ui.Btn("−", () => Zoom(1 / 1.25), "secondary", Loc.S("Уменьшить (−)")),
            Ui.Btn("+", () => Zoom(1.25), "secondary", Loc.S("Увеличить (+)")),
            Ui.Btn(Loc.S("По размеру окна"), Reset, "secondary", "0"),
            Ui.Btn("100%", Actual),
            Ui.Btn(Loc.S("Закрыть"), Close, "primary"));
        toolbar.Margin = new Thickness(12);

        var root = new DockPanel();
        // The toolbar is docked first so that the last child, the host, fills the remaining space.
        DockPanel.SetDock(toolbar, Dock.Bottom);
        root.Children.Add(toolbar);
        root.Children.Add(host);
        Content = root;

        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.OemPlus or Key.Add: Zoom(1.25); break;
                case Key.OemMinus or Key.Subtract: Zoom(1 / 1.25); break;
                case Key.D0 or Key.NumPad0: Reset(); break;
                // The arrow keys move the image the opposite way, so the view seems to pan toward
                // the key.
                case Key.Left: _tr.X += 40; break;
                case Key.Right: _tr.X -= 40; break;
                case Key.Up: _tr.Y += 40; break;
                case Key.Down: _tr.Y -= 40; break;
            }
        };
        Loaded += (_, _) => host.Focus();
    }

    /// <summary>
    /// For example, a scale of 10 × 1.25 = 12.5 is clamped to 12; ScaleY copies ScaleX to keep the
    /// aspect ratio.
    /// </summary>
    void Zoom(double f) { _scale.ScaleX = System.Math.Clamp(_scale.ScaleX * f, 0.2, 12); _scale.ScaleY = _scale.ScaleX; }
    void Reset() { _scale.ScaleX = _scale.ScaleY = 1; _tr.X = _tr.Y = 0; }
    void Actual()
    {
        // ActualWidth is 0 before layout, so this check prevents a division by zero. A 2000-pixel
        // image fitted to 1000 units gets a scale of 2.
        if (_img.Source is BitmapSource bs && _img.ActualWidth > 0)
        { _scale.ScaleX = _scale.ScaleY = bs.PixelWidth / _img.ActualWidth; }
    }
}

/// <summary>Подгоняет окно под экран: не больше рабочей области, а на малом
/// экране — развернуто, чтобы всё было видно и ничего не вылезало за край.</summary>
public static class WindowFit
{
    public static void Apply(Window w)
    {
        var wa = SystemParameters.WorkArea;
        // Lowering the minimum sizes keeps them from forcing the window beyond the screen.
        w.MinWidth = System.Math.Min(w.MinWidth, wa.Width);
        w.MinHeight = System.Math.Min(w.MinHeight, wa.Height);
        if (w.Width > wa.Width) w.Width = wa.Width;
        if (w.Height > wa.Height) w.Height = wa.Height;
        // For example, a 1366×728 work area triggers maximizing.
        if (wa.Height < 900 || wa.Width < 1400)
            w.WindowState = WindowState.Maximized;
    }
}
