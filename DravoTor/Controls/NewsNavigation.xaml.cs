/*
 * Hosts three round navigation buttons and re-raises their clicks as its own Previous, Pause and
 * Next events, with this control as the sender. Dependency properties carry the layout mode, the
 * paused and navigable state, and the hint texts for bindings in the markup. Pose, playback and
 * seeking are handed straight to the child element Boxers. AssertSymmetry checks the rendered
 * button geometry and throws when it is off.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DravoTor.Controls;

public partial class NewsNavigation : UserControl {
    public static readonly DependencyProperty InlineLayoutProperty = DependencyProperty.Register(nameof(InlineLayout), typeof(bool), typeof(NewsNavigation), new PropertyMetadata(false));
    public static readonly DependencyProperty IsPausedProperty = DependencyProperty.Register(nameof(IsPaused), typeof(bool), typeof(NewsNavigation), new PropertyMetadata(false));
    public static readonly DependencyProperty CanNavigateProperty = DependencyProperty.Register(nameof(CanNavigate), typeof(bool), typeof(NewsNavigation), new PropertyMetadata(false));
    /// <summary>
    /// Until they are set, the three hint properties fall back to the English words Previous, Pause
    /// and Next.
    /// </summary>
    public static readonly DependencyProperty PreviousHintProperty = DependencyProperty.Register(nameof(PreviousHint), typeof(string), typeof(NewsNavigation), new PropertyMetadata("Previous"));
    public static readonly DependencyProperty PauseHintProperty = DependencyProperty.Register(nameof(PauseHint), typeof(string), typeof(NewsNavigation), new PropertyMetadata("Pause"));
    public static readonly DependencyProperty NextHintProperty = DependencyProperty.Register(nameof(NextHint), typeof(string), typeof(NewsNavigation), new PropertyMetadata("Next"));
    public bool InlineLayout { get => (bool)GetValue(InlineLayoutProperty); set => SetValue(InlineLayoutProperty, value); }
    public bool IsPaused { get => (bool)GetValue(IsPausedProperty); set => SetValue(IsPausedProperty, value); }
    public bool CanNavigate { get => (bool)GetValue(CanNavigateProperty); set => SetValue(CanNavigateProperty, value); }
    public string PreviousHint { get => (string)GetValue(PreviousHintProperty); set => SetValue(PreviousHintProperty, value); }
    public string PauseHint { get => (string)GetValue(PauseHintProperty); set => SetValue(PauseHintProperty, value); }
    public string NextHint { get => (string)GetValue(NextHintProperty); set => SetValue(NextHintProperty, value); }
    public event RoutedEventHandler PreviousRequested;
    public event RoutedEventHandler PauseRequested;
    public event RoutedEventHandler NextRequested;
    public NewsNavigation() => InitializeComponent();
    /// <summary>
    /// Each handler passes on the original routed arguments but names this control as sender
    /// instead of the inner button. When nothing is subscribed, the click is dropped.
    /// </summary>
    private void PreviousClick(object sender, RoutedEventArgs e) => PreviousRequested?.Invoke(this, e);
    private void PauseClick(object sender, RoutedEventArgs e) => PauseRequested?.Invoke(this, e);
    private void NextClick(object sender, RoutedEventArgs e) => NextRequested?.Invoke(this, e);
    /// <summary>
    /// These members only delegate to Boxers, so its pose and playback are driven through this
    /// control.
    /// </summary>
    internal (double LeftPunch, double RightPunch) Pose => Boxers.Pose;
    internal bool IsBoxing => Boxers.IsPlaying;
    internal void RefreshPlayback(bool play) => Boxers.RefreshPlayback(play);
    internal void Seek(double seconds) => Boxers.Seek(seconds);

    /// <summary>
    /// Throws when a button is not 34 by 34 within 0.1, when the three centers differ in height,
    /// when the two gaps between them are unequal, or when the middle center is off the surface's
    /// horizontal midpoint.
    /// </summary>
    internal void AssertSymmetry() {
        // Forcing a layout pass first means ActualWidth, ActualHeight and TranslatePoint reflect
        // the current layout, which a freshly built control may not yet have.
        UpdateLayout();
        // Centers are taken in NavigationButtonsSurface coordinates so they can be compared with
        // its width. For example, X values 17, 60 and 103 give equal gaps of 43 and pass on a
        // surface 120 wide.
        var centers = new[] { PreviousButton, PauseButton, NextButton }.Select(button => button.TranslatePoint(new Point(button.ActualWidth / 2, button.ActualHeight / 2), NavigationButtonsSurface)).ToArray();
        if (new[] { PreviousButton, PauseButton, NextButton }.Any(button => Math.Abs(button.ActualWidth - 34) > 0.1 || Math.Abs(button.ActualHeight - 34) > 0.1)
            || Math.Abs(centers[0].Y - centers[1].Y) > 0.1 || Math.Abs(centers[1].Y - centers[2].Y) > 0.1
            || Math.Abs((centers[1].X - centers[0].X) - (centers[2].X - centers[1].X)) > 0.1
            || Math.Abs(centers[1].X - NavigationButtonsSurface.ActualWidth / 2) > 0.1) {
            throw new InvalidOperationException("News controls are not symmetric");
        }
    }
}
