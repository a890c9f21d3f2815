using System.Windows;
using System.Windows.Media;

namespace DravoTor.Controls;

/// <summary>
/// Draws the flag of Country ("TH" or "GB") across its whole size.
/// </summary>
public sealed class LanguageFlag : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes a change of Country redraw the flag. The default "TH" draws the Thai
    /// flag.
    /// </summary>
    public static readonly DependencyProperty CountryProperty = DependencyProperty.Register(nameof(Country), typeof(string), typeof(LanguageFlag),
        new FrameworkPropertyMetadata("TH", FrameworkPropertyMetadataOptions.AffectsRender));
    private static readonly Brush Red = Frozen(Color.FromRgb(0xC8, 0x10, 0x2E));
    private static readonly Brush Blue = Frozen(Color.FromRgb(0x01, 0x21, 0x69));
    private static readonly Brush ThaiBlue = Frozen(Color.FromRgb(0x2D, 0x2A, 0x4A));

    public string Country { get => (string)GetValue(CountryProperty); set => SetValue(CountryProperty, value); }

    protected override void OnRender(DrawingContext context)
    {
        double width = ActualWidth, height = ActualHeight;
        // A control that has not been laid out yet has nothing to draw on.
        if (width <= 0 || height <= 0) return;
        // The thick diagonal pens reach past the corners, so drawing is clipped to the control's
        // bounds.
        context.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
        // Any Country other than "GB", including null, draws the Thai flag.
        if (Country == "GB")
        {
            // Union flag: blue field, white and red diagonals, then the white and red cross.
            context.DrawRectangle(Blue, null, new Rect(0, 0, width, height));
            // The red diagonals, 0.07 of the height, are drawn over white ones of 0.2, leaving a
            // white border on each side.
            Diagonals(context, new Pen(Brushes.White, height * 0.2), width, height);
            Diagonals(context, new Pen(Red, height * 0.07), width, height);
            // At a height of 30, the white cross bars are 10 wide and the red bars drawn over them
            // are 6, centred on the same lines.
            context.DrawRectangle(Brushes.White, null, new Rect(width / 2 - height / 6, 0, height / 3, height));
            context.DrawRectangle(Brushes.White, null, new Rect(0, height / 3, width, height / 3));
            context.DrawRectangle(Red, null, new Rect(width / 2 - height / 10, 0, height / 5, height));
            context.DrawRectangle(Red, null, new Rect(0, height * 0.4, width, height / 5));
        }
        else
        {
            // Thai flag: red, white, a double-height blue band, white, red.
            Brush[] stripes = { Red, Brushes.White, ThaiBlue, ThaiBlue, Brushes.White, Red };
            for (int i = 0; i < stripes.Length; i++)
                context.DrawRectangle(stripes[i], null, new Rect(0, height * i / 6, width, height / 6 + 0.5));
        }
        // Pops the clip pushed above. Every path through the method reaches this call.
        context.Pop();
    }

    private static void Diagonals(DrawingContext context, Pen pen, double width, double height)
    {
        context.DrawLine(pen, new Point(0, 0), new Point(width, height));
        context.DrawLine(pen, new Point(width, 0), new Point(0, height));
    }

    private static Brush Frozen(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }
}
