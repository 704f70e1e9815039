/*
 * Creates a round marker with a number, coloured from a theme resource, either filled or outlined.
 * The returned Border sits in the top-left corner with hit testing off, so it can overlay a
 * picture without taking clicks from it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selrelia.Core;
using Selrelia.Core.Model;
using Selrelia.Core.Play;

namespace Selrelia.UI;

/// <summary>Маркер-закрепка с номером вопроса.</summary>
public static class PinBadge
{
    /// <summary>
    /// Used for both width and height, with a corner radius of Size/2 (13), which makes the Border
    /// a circle.
    /// </summary>
    public const double Size = 26; // диаметр кружка

    /// <summary>Обычный — залитый цветом brushKey, hollow — белый с обводкой того же цвета.
    /// Прижат к левому верхнему углу и не перехватывает мышь.</summary>
    public static Border Make(int number, string brushKey = "Accent", bool hollow = false)
    {
        var txt = new TextBlock
        {
            Text = number.ToString(),
            FontSize = 13, FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new System.Windows.Media.FontFamily(Ui.Font)
        };
        var b = new Border
        {
            Width = Size, Height = Size, CornerRadius = new CornerRadius(Size / 2),
            BorderThickness = new Thickness(2),
            Child = txt,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
        };
        // A resource reference lets the ring follow theme changes to brushKey.
        b.SetResourceReference(Border.BorderBrushProperty, brushKey);
        // Hollow uses a white fill with text in the brush colour. Filled uses the brush as the
        // fill with white text, so the number contrasts in both cases.
        if (hollow)
        {
            b.Background = System.Windows.Media.Brushes.White;
            txt.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        }
        else
        {
            b.SetResourceReference(Border.BackgroundProperty, brushKey);
            txt.Foreground = System.Windows.Media.Brushes.White;
        }
        // Тень — чтобы не сливался с фоном картинки.
        b.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 1, Opacity = 0.35 };
        return b;
    }
}
