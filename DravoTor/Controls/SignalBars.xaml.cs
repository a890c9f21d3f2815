/*
 * Paints a four-bar signal meter: the first Level bars get SignalBrush and the rest get a fixed
 * dark inactive brush. Both properties repaint through the same callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravoTor.Controls;

public partial class SignalBars : UserControl
{
    private static readonly Brush Inactive = new SolidColorBrush(Color.FromRgb(58, 77, 102));
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(nameof(Level), typeof(int), typeof(SignalBars), new PropertyMetadata(0, Refresh));
    public static readonly DependencyProperty SignalBrushProperty = DependencyProperty.Register(nameof(SignalBrush), typeof(Brush), typeof(SignalBars), new PropertyMetadata(Brushes.LightGreen, Refresh));
    public int Level { get => (int)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
    public Brush SignalBrush { get => (Brush)GetValue(SignalBrushProperty); set => SetValue(SignalBrushProperty, value); }
    public SignalBars() { InitializeComponent(); UpdateBars(); }
    private static void Refresh(DependencyObject source, DependencyPropertyChangedEventArgs _) => ((SignalBars)source).UpdateBars();
    /// <summary>
    /// The null check skips painting when a property callback runs before InitializeComponent has
    /// created the bars; the constructor paints them afterwards. Level 2 fills BarOne and BarTwo,
    /// zero or a negative value leaves all four inactive, and anything above 4 fills all four.
    /// </summary>
    private void UpdateBars() { if (BarOne != null) { var bars = new[] { BarOne, BarTwo, BarThree, BarFour }; for (var i = 0; i < bars.Length; i++) bars[i].Fill = Level > i ? SignalBrush : Inactive; } }
}
