/*
 * Builds WPF screens from code through static factory helpers that return ready-styled elements,
 * plus image display and small modal dialogs. ApplyTheme writes brushes and button styles into the
 * application resource dictionary under fixed keys, and the factories attach to those keys by
 * resource reference, so calling ApplyTheme again recolors elements that already exist. Scale is
 * shared state that ApplyTheme sets and the factories read only when they create an element, so
 * font sizes already applied do not change later. ApplyTheme must run before Btn asks for the
 * primary, danger or ghost kinds, because those styles exist only after it registers them.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selrelia.Core;
using Selrelia.Core.Model;

namespace Selrelia.UI;

/// <summary>UI building helpers plus common WPF utilities (theme, images, dialogs).</summary>
public static class Ui
{
    /// <summary>
    /// Multiplier applied to font sizes and some heights when an element is built. ApplyTheme keeps
    /// it within 0.8 to 1.8.
    /// </summary>
    public static double Scale { get; set; } = 1;

    // ── Resources & theme ───────────────────────────────────────────
    public static string Font => "Segoe UI";

    /// <summary>
    /// Returns the brush object current at call time, not a live reference, so a later ApplyTheme
    /// does not reach it. A missing key makes FindResource throw, and a non-brush resource fails
    /// the cast.
    /// </summary>
    public static Brush R(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// Parses a color string into a solid brush and freezes it so it is read-only and can be
    /// shared. Unparseable text throws.
    /// </summary>
    public static Brush B(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Btn uses this lookup for the three button styles that ApplyTheme registers.
    /// </summary>
    public static Style S(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>Apply a theme by rebinding the named brush resources (no code changes elsewhere).</summary>
    public static void ApplyTheme(Theme t)
    {
        // Replacing an entry in this application-level dictionary notifies every DynamicResource
        // and SetResourceReference user of that key.
        var res = Application.Current.Resources;
        // Creates a fresh brush on each call. The string is parsed without a guard, so every call
        // passes a literal.
        void Set(string k, string hex) => res[k] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        Color accent;
        // An accent that is null or unparseable throws inside the try, and the fixed fallback
        // color is used instead.
        try { accent = (Color)ColorConverter.ConvertFromString(t.Accent); }
        catch { accent = Color.FromRgb(0x2F, 0x6F, 0xED); }

        // The comparison is exact and case-sensitive, so any other value, including null or
        // "Dark", gets the light palette.
        if (t.Style == "dark")
        {
            Set("Bg", "#0F1420"); Set("Surface", "#182032"); Set("Ink", "#E8EDF6");
            Set("Muted", "#9AA6BB"); Set("Line", "#2A3550");
            Set("OkSoft", "#16382A"); Set("WarnSoft", "#3F3017"); Set("ErrSoft", "#4A2020");
            Set("Ok", "#4CC38A"); Set("Warn", "#F0B04A"); Set("Err", "#FF7B7B");
            // AccentSoft is the accent with alpha 56 of 255 here and 38 in the light branch, a
            // translucent tint used as a chip background.
            res["AccentSoft"] = new SolidColorBrush(Color.FromArgb(56, accent.R, accent.G, accent.B));
        }
        else
        {
            Set("Bg", "#F4F6FB"); Set("Surface", "#FFFFFF"); Set("Ink", "#1C2433");
            Set("Muted", "#5B6679"); Set("Line", "#D8DEEA");
            Set("OkSoft", "#E3F5EA"); Set("WarnSoft", "#FFF1D9"); Set("ErrSoft", "#FBE4E4");
            Set("Ok", "#1A7F46"); Set("Warn", "#A86200"); Set("Err", "#C62828");
            res["AccentSoft"] = new SolidColorBrush(Color.FromArgb(38, accent.R, accent.G, accent.B));
        }
        res["Accent"] = new SolidColorBrush(accent);
        // Pick readable ink for text on accent (luminance heuristic).
        double lum = (0.299 * accent.R + 0.587 * accent.G + 0.114 * accent.B) / 255.0;
        // Weighted luminance picks dark or white ink. For the fallback accent (47,111,237):
        // (14.05+65.16+27.02)/255 ≈ 0.42, which is at most 0.62, so the ink is white. For
        // (255,255,0) the value is about 0.89, so the ink is dark.
        res["AccentInk"] = new SolidColorBrush(lum > 0.62 ? Color.FromRgb(0x10, 0x14, 0x20) : Colors.White);
        // For example, a FontScale of 2.0 becomes 1.8 and 0.5 becomes 0.8.
        Scale = Math.Clamp(t.FontScale, 0.8, 1.8);

        // Стили кнопок Ui.Btn: цвета — ссылками на кисти выше, так что смена темы перекрашивает и кнопки.
        var flat = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(FlatButton);
        // All three styles share the one template parsed above. An empty key gives a transparent
        // brush. Any other key becomes a DynamicResourceExtension, so the button colors follow
        // later brush replacement. Btn assigns the Style object directly, so a button keeps the
        // style it got at creation, and its colors still update because they are dynamic.
        Style ButtonStyle(string bg, string fg, string bd)
        {
            var st = new Style(typeof(Button));
            st.Setters.Add(new Setter(Control.TemplateProperty, flat));
            st.Setters.Add(new Setter(Control.BackgroundProperty, bg == "" ? (object)Brushes.Transparent : new DynamicResourceExtension(bg)));
            st.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(fg)));
            st.Setters.Add(new Setter(Control.BorderBrushProperty, bd == "" ? (object)Brushes.Transparent : new DynamicResourceExtension(bd)));
            st.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            st.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 6, 14, 6)));
            st.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            st.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            st.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
            return st;
        }
        // Btn maps its "primary", "danger" and "ghost" kinds to these keys. Any other kind,
        // including the default "secondary", gets no style and keeps the standard WPF button look.
        res["PrimaryButton"] = ButtonStyle("Accent", "AccentInk", "Accent");
        res["DangerButton"] = ButtonStyle("ErrSoft", "Err", "Err");
        res["GhostButton"] = ButtonStyle("", "Accent", "");
    }

    /// <summary>Плоский шаблон кнопки: фон, рамка и отступы — из свойств кнопки; наведение и нажатие — лёгкой подсветкой.</summary>
    private const string FlatButton =
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Grid SnapsToDevicePixels='True'>" +
        "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8'/>" +
        "<Border Name='hl' Background='{DynamicResource Ink}' CornerRadius='8' Opacity='0'/>" +
        "<ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}' RecognizesAccessKey='True'/></Grid>" +
        "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='hl' Property='Opacity' Value='0.08'/></Trigger>" +
        "<Trigger Property='IsPressed' Value='True'><Setter TargetName='hl' Property='Opacity' Value='0.16'/></Trigger>" +
        "<Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";

    // ── Quick element factories ─────────────────────────────────────
    public static TextBlock T(string s, double size = 14, bool bold = false, string color = "Ink", bool wrap = true)
    {
        // The font size is scaled once here. For example, size 14 with Scale 1.25 gives 17.5.
        var t = new TextBlock
        {
            Text = s,
            FontSize = size * Scale,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            FontFamily = new FontFamily(Font),
        };
        if (bold) t.FontWeight = FontWeights.SemiBold;
        // color is a resource key such as "Ink" or "Muted", not a hex value. The reference keeps
        // the text in step with theme changes.
        t.SetResourceReference(TextBlock.ForegroundProperty, color);
        return t;
    }

    /// <summary>
    /// H and Muted only fix T's size, weight and color key, so they share its scaling and wrapping.
    /// </summary>
    public static TextBlock H(string s, double size = 22) => T(s, size, bold: true, color: "Ink");
    public static TextBlock Muted(string s, double size = 13) => T(s, size, color: "Muted");

    /// <summary>
    /// kind selects one of the styles registered by ApplyTheme. The click action receives no event
    /// arguments.
    /// </summary>
    public static Button Btn(string text, Action? click = null, string kind = "secondary", string? tip = null)
    {
        var b = new Button { Content = text };
        if (kind == "primary") b.Style = S("PrimaryButton");
        else if (kind == "danger") b.Style = S("DangerButton");
        else if (kind == "ghost") b.Style = S("GhostButton");
        if (click != null) b.Click += (_, _) => click();
        if (tip != null) b.ToolTip = tip;
        return b;
    }

    /// <summary>Wrap an element into a padded card block.</summary>
    public static Border Card(UIElement child, double pad = 16, string bg = "Surface", double radius = 12, string? border = "Line")
    {
        // When border is null the thickness is 0 and no brush is bound. bg and border are resource
        // keys.
        var b = new Border { Child = child, Padding = new Thickness(pad), CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(border != null ? 1 : 0) };
        b.SetResourceReference(Border.BackgroundProperty, bg);
        if (border != null) b.SetResourceReference(Border.BorderBrushProperty, border);
        return b;
    }

    /// <summary>
    /// V and Hs add children in argument order. WPF throws if an element already has another
    /// parent.
    /// </summary>
    public static StackPanel V(params UIElement[] c) { var p = new StackPanel(); foreach (var e in c) p.Children.Add(e); return p; }
    public static StackPanel Hs(params UIElement[] c) { var p = new StackPanel { Orientation = Orientation.Horizontal }; foreach (var e in c) p.Children.Add(e); return p; }
    /// <summary>
    /// Raises each element's right and bottom margins to at least 8 for spacing in the wrap. Larger
    /// margins and left/top are left as they are. The passed elements themselves are changed.
    /// </summary>
    public static WrapPanel Wrap(params UIElement[] c) { var p = new WrapPanel(); foreach (var e in c) { if (e is FrameworkElement fe) fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top, Math.Max(fe.Margin.Right, 8), Math.Max(fe.Margin.Bottom, 8)); p.Children.Add(e); } return p; }

    /// <summary>
    /// Overwrites the whole margin and returns the same element so calls can be nested inline.
    /// </summary>
    public static T M<T>(T e, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement { e.Margin = new Thickness(left, top, right, bottom); return e; }
    public static T M<T>(T e, double all) where T : FrameworkElement { e.Margin = new Thickness(all); return e; }

    /// <summary>Grid with columns: items are (element, widthGrid).</summary>
    public static Grid Cols(params (UIElement el, GridLength w)[] items)
    {
        var g = new Grid();
        // The i-th tuple becomes column i. For example, Cols(Star(a), Auto(b)) gives a star-sized
        // column 0 holding a and an auto column 1 holding b.
        for (int i = 0; i < items.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = items[i].w });
            Grid.SetColumn(items[i].el, i);
            g.Children.Add(items[i].el);
        }
        return g;
    }

    /// <summary>
    /// These build the tuples Cols expects: Auto sizes to content, Star takes a weighted share, and
    /// Px takes a fixed width.
    /// </summary>
    public static (UIElement, GridLength) Auto(UIElement e) => (e, GridLength.Auto);
    public static (UIElement, GridLength) Star(UIElement e, double w = 1) => (e, new GridLength(w, GridUnitType.Star));
    public static (UIElement, GridLength) Px(UIElement e, double w) => (e, new GridLength(w));

    // ── Form controls ───────────────────────────────────────────────
    public static TextBox Input(string? text, Action<string>? changed = null, bool multiline = false, double? width = null, string? hint = null, double minLines = 3)
    {
        // Null text becomes an empty box. The initial text is set before the handler is attached,
        // so it does not trigger changed.
        var tb = new TextBox { Text = text ?? "", FontSize = 14 * Scale };
        // The minimum height is about minLines rows. For example, minLines 4 at Scale 1 gives 88.
        // Single-line boxes ignore minLines.
        if (multiline) { tb.AcceptsReturn = true; tb.TextWrapping = TextWrapping.Wrap; tb.MinHeight = 22 * minLines * Scale; tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; }
        if (width.HasValue) tb.Width = width.Value;
        if (hint != null) { tb.ToolTip = hint; System.Windows.Automation.AutomationProperties.SetHelpText(tb, hint); }
        // Fires on every edit with the whole current text.
        if (changed != null) tb.TextChanged += (_, _) => changed(tb.Text);
        return tb;
    }

    public static CheckBox Check(string text, bool v, Action<bool>? on = null)
    {
        var cb = new CheckBox { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14 * Scale }, IsChecked = v };
        // Handlers are attached after IsChecked is set, so the starting value does not call on.
        if (on != null) { cb.Checked += (_, _) => on(true); cb.Unchecked += (_, _) => on(false); }
        return cb;
    }

    public static ComboBox Combo(IEnumerable<string> items, int sel, Action<int>? on = null, double? width = null)
    {
        var c = new ComboBox { FontSize = 14 * Scale, Padding = new Thickness(8, 6, 8, 6), MinWidth = 120 };
        foreach (var it in items) c.Items.Add(it);
        c.SelectedIndex = sel;
        if (width.HasValue) c.Width = width.Value;
        // The guard keeps on from being called with -1 when the selection is cleared. The initial
        // sel is set before the handler exists.
        if (on != null) c.SelectionChanged += (_, _) => { if (c.SelectedIndex >= 0) on(c.SelectedIndex); };
        return c;
    }

    /// <summary>Label + control in a block (for form rows).</summary>
    public static StackPanel Field(string label, UIElement el, string? help = null)
    {
        // Builds a small bold muted label 3 px above the control, with optional help text below
        // it. The bottom margin of 12 separates stacked rows.
        var p = V(M(T(label, 12, bold: true, color: "Muted"), 0, 0, 0, 3), el);
        if (help != null) p.Children.Add(M(Muted(help, 12), 0, 3, 0, 0));
        p.Margin = new Thickness(0, 0, 0, 12);
        return p;
    }

    public static Border Chip(string text, string fg = "Muted", string bg = "AccentSoft")
    {
        // A non-wrapping label on a rounded background looked up by key. The 6 px right margin
        // spaces chips laid side by side.
        var b = new Border { Child = T(text, 12, bold: true, color: fg, wrap: false), Padding = new Thickness(9, 3, 9, 3), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        b.SetResourceReference(Border.BackgroundProperty, bg);
        return b;
    }

    public static Border Banner(string text, string kind = "Warn")
    {
        // kind: Warn|Err|Ok -> Soft/border/fg mapping
        string bg = kind + "Soft"; string bd = kind; string fg = kind;
        // kind picks the keys: "Warn" uses "WarnSoft" for the background and "Warn" for the border
        // and text. Only Warn, Err and Ok have both keys defined by ApplyTheme.
        var b = new Border { Child = T(text, 13, color: fg, wrap: true), Padding = new Thickness(12, 9, 12, 9), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        b.SetResourceReference(Border.BackgroundProperty, bg);
        b.SetResourceReference(Border.BorderBrushProperty, bd);
        return b;
    }

    // ── Images ──────────────────────────────────────────────────────
    public static BitmapImage? Img(byte[]? data)
    {
        // Null data, or bytes that fail to decode, give null instead of an exception.
        if (data == null) return null;
        try
        {
            var bi = new BitmapImage();
            // OnLoad decodes the whole stream during EndInit, so the image does not keep depending
            // on the MemoryStream. Freezing makes it read-only and usable across threads.
            bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = new MemoryStream(data); bi.EndInit(); bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    /// <summary>
    /// Encodes the bitmap as a single PNG frame and returns its bytes. Encoder errors are not
    /// caught.
    /// </summary>
    public static byte[]? ToPng(System.Windows.Media.Imaging.BitmapSource bs)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bs));
        using MemoryStream ms = new();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Show an image (or message) inline. Image scales to fit; click/Enter opens a large viewer.</summary>
    public static FrameworkElement Picture(byte[]? data, string? caption = null, double maxH = 340)
    {
        BitmapImage? bi = Img(data);
        // An unreadable image becomes an error banner, so callers always get an element to place.
        if (bi == null) return Banner(Loc.S("Изображение недоступно (файл отсутствует или повреждён)."), "Err");
        // Uniform stretch keeps the aspect ratio, and the height cap scales with the font scale.
        var img = new System.Windows.Controls.Image { Source = bi, Stretch = Stretch.Uniform, MaxHeight = maxH * Scale, HorizontalAlignment = HorizontalAlignment.Left, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = Loc.S("Нажмите, чтобы увеличить") };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        // The host is focusable so keyboard users can reach it and open the viewer with a key.
        var host = new Border { Child = img, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, Focusable = true };
        host.SetResourceReference(Border.BorderBrushProperty, "Line");
        System.Windows.Automation.AutomationProperties.SetName(host, caption ?? Loc.S("Изображение к заданию. Enter — увеличить"));
        // The owner is the currently active window, or null if none is active. ShowDialog blocks
        // until the viewer closes.
        void open() => new ImageViewer(bi, caption) { Owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) }.ShowDialog();
        img.MouseLeftButtonUp += (_, _) => open();
        // Enter or Space opens the viewer. Marking the event handled stops further processing of
        // the key.
        host.KeyDown += (_, e) => { if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space) { open(); e.Handled = true; } };
        return host;
    }

    // ── Dialogs ─────────────────────────────────────────────────────
    public static void Msg(string text, string? title = null, Window? owner = null) =>
        MessageBox.Show(owner ?? Application.Current.MainWindow, text, title ?? Loc.S("Тестограф"), MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Same as Msg but with a warning icon. Each of these dialogs falls back to the main window as
    /// owner.
    /// </summary>
    public static void Err(string text, string? title = null, Window? owner = null) =>
        MessageBox.Show(owner ?? Application.Current.MainWindow, text, title ?? Loc.S("Ошибка"), MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Returns true only when Yes is chosen. Closing the box counts as No.
    /// </summary>
    public static bool Ask(string text, string? title = null, Window? owner = null) =>
        MessageBox.Show(owner ?? Application.Current.MainWindow, text, title ?? Loc.S("Подтверждение"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Text prompt. Returns null if cancelled.</summary>
    public static string? Prompt(string title, string label, string initial = "", Window? owner = null, bool multiline = false)
    {
        // The height follows content and the width is fixed. The background tracks the theme's
        // "Bg" brush.
        var w = new Window { Title = title, SizeToContent = SizeToContent.Height, Width = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner ?? Application.Current.MainWindow, ResizeMode = ResizeMode.NoResize };
        w.SetResourceReference(Control.BackgroundProperty, "Bg");
        var tb = Input(initial, multiline: multiline, minLines: 4);
        // result is set only by the OK action, so any other way of closing leaves it null.
        string? result = null;
        // Setting DialogResult closes the window and ends ShowDialog.
        var ok = Btn("OK", click: () => { result = tb.Text; w.DialogResult = true; }, kind: "primary");
        // In multiline mode Enter must insert a newline, so OK is not the default button. Escape
        // still triggers Cancel.
        ok.IsDefault = !multiline;
        var cancel = Btn(Loc.S("Отмена"), click: () => w.DialogResult = false); cancel.IsCancel = true;
        w.Content = new Border
        {
            Padding = new Thickness(20),
            Child = V(M(T(label, 14, color: "Ink"), 0, 0, 0, 8), tb, M(Hs(ok, cancel), 0, 14, 0, 0)),
        };
        // Focusing and selecting on load lets the user type over the initial text at once.
        w.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
        // Returns the entered text only when the dialog ended with true. Cancel or closing the
        // window gives null.
        return w.ShowDialog() == true ? result : null;
    }

    public static string FmtDur(int sec)
    {
        // For example, 45 gives "{0} с" with 45, and 125 gives 2 min 5 s. At 3600 and above,
        // seconds are dropped: 3725 gives 1 h 2 min.
        if (sec < 3600) return sec < 60 ? Loc.F("{0} с", sec) : Loc.F("{0} мин {1} с", sec / 60, sec % 60);
        return Loc.F("{0} ч {1} мин", sec / 3600, (sec % 3600) / 60);
    }
}
