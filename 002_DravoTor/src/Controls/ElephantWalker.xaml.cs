using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DravoTor.Controls;

/// <summary>
/// A small elephant that walks to and fro above the news and now and then sprays water with its
/// trunk; it plays only while its host asks for it.
/// </summary>
public partial class ElephantWalker : UserControl
{
    private Storyboard? motion;
    private bool play;

    public ElephantWalker()
    {
        InitializeComponent();
        Loaded += (_, _) => Restart();
        IsVisibleChanged += (_, _) => RefreshPlayback(play);
        Unloaded += (_, _) => { motion?.Remove(this); motion = null; };
    }

    /// (stride, bob, front leg, back leg, trunk) right now.
    internal (double Stride, double Bob, double FrontLeg, double BackLeg, double Trunk) Pose =>
        (Stride.X, Bob.Y, FrontLeg.Angle, BackLeg.Angle, Trunk.Angle);

    internal double WaterOpacity => Spray.Opacity;

    private void Restart()
    {
        motion?.Remove(this);
        motion = new Storyboard();
        Add("Stride", "X", 0, 60, 6);
        Add("Bob", "Y", 0, -1.5, 0.4);
        Add("FrontLeg", "Angle", -14, 14, 0.8);
        Add("BackLeg", "Angle", 14, -14, 0.8);
        // The trunk rises while the spray shows, so the water leaves the trunk's tip.
        Add("Trunk", "Angle", 0, -35, 1.5);
        Add("Spray", "Opacity", 0, 0.85, 1.5);
        motion.Begin(this, true);
        RefreshPlayback(play);
    }

    private void Add(string target, string property, double from, double to, double seconds)
    {
        var step = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
        {
            RepeatBehavior = RepeatBehavior.Forever,
            AutoReverse = true,
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        Storyboard.SetTargetName(step, target);
        Storyboard.SetTargetProperty(step, new PropertyPath(property));
        motion!.Children.Add(step);
    }

    /// <summary>
    /// The wish is kept, so a call that comes before the control has loaded still applies once it
    /// does.
    /// </summary>
    internal void RefreshPlayback(bool play)
    {
        this.play = play;
        if (motion == null) return;
        if (play && IsVisible) motion.Resume(this);
        else motion.Pause(this);
    }

    internal void Seek(double seconds) => motion?.SeekAlignedToLastTick(this, TimeSpan.FromSeconds(seconds), TimeSeekOrigin.BeginTime);
}
