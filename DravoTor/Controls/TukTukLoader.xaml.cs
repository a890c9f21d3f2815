/*
 * Builds one looping storyboard of six animations aimed at named parts in the markup. It is
 * rebuilt on load and on every resize so the travel distance follows the current width, and it is
 * removed on unload. RefreshPlayback pauses or resumes it, and Pose and Seek expose and set the
 * current frame.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DravoTor.Controls;

/// <summary>
/// A small vehicle that drives across the bottom of its host in a loop,
/// pausing while the control is hidden or its window is minimized.
/// </summary>
public partial class TukTukLoader : UserControl
{
    /// <summary>
    /// Null before load, after unload, or while the width is under 1; the members that use it check
    /// for null first.
    /// </summary>
    private Storyboard motion;

    public TukTukLoader()
    {
        InitializeComponent();
        Loaded += (_, _) => Restart();
        SizeChanged += (_, _) => Restart();
        IsVisibleChanged += (_, _) => RefreshPlayback();
        Unloaded += (_, _) => { motion?.Remove(this); motion = null; };
    }

    private void Restart()
    {
        // Nothing is built until the control is loaded and has width; the Loaded or SizeChanged
        // handler retries later.
        if (!IsLoaded || ActualWidth < 1) return;
        // The old storyboard is removed first so its clocks stop driving the properties before the
        // new one begins.
        motion?.Remove(this);
        motion = new Storyboard();
        // Travel runs from 220 left of the control to 30 past its right edge, for example from
        // -220 to 430 on a host 400 wide, every 4.8 seconds.
        Add("Travel", "X", -220, ActualWidth + 30, 4.8, reverse: false);
        Add("Wheelie", "Angle", -17, -11, 0.65, reverse: true);
        Add("Bounce", "Y", 0, -2, 0.18, reverse: true);
        Add("RearSpin", "Angle", 0, 360, 0.42, reverse: false);
        Add("FrontSpin", "Angle", 0, 360, 0.42, reverse: false);
        Add("RoadMotion", "X", 0, -130, 0.65, reverse: false);
        // Passing true makes the storyboard controllable, which the later Pause, Resume, Seek and
        // Remove calls against this control rely on.
        motion.Begin(this, true);
        // Applied at once, so a storyboard built while the control is hidden or its window is
        // minimized starts paused.
        RefreshPlayback();
    }

    /// (travel, wheelie, rear wheel spin) right now.
    internal (double Travel, double Wheelie, double RearSpin) Pose =>
        (Travel.X, Wheelie.Angle, RearSpin.Angle);

    private void Add(string target, string property, double from, double to, double seconds, bool reverse = false)
    {
        var animation = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds)) { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = reverse };
        // Only the back-and-forth animations get sine easing, so they slow at each turn; the
        // one-way loops keep a constant speed.
        if (reverse) animation.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
        Storyboard.SetTargetName(animation, target);
        Storyboard.SetTargetProperty(animation, new PropertyPath(property));
        motion.Children.Add(animation);
    }

    internal void RefreshPlayback()
    {
        if (motion == null) return;
        // Without a window the result is null, which is not equal to Minimized, so the control
        // counts as not minimized.
        var minimized = Window.GetWindow(this)?.WindowState == WindowState.Minimized;
        if (IsVisible && !minimized) motion.Resume(this);
        else motion.Pause(this);
    }

    /// <summary>
    /// Seeks from the storyboard's start, applied at the next tick, and does nothing before a
    /// storyboard exists.
    /// </summary>
    internal void Seek(double seconds) => motion?.SeekAlignedToLastTick(this, TimeSpan.FromSeconds(seconds), TimeSeekOrigin.BeginTime);
}
