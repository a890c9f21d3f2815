using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace DravoTor.Controls;

/// <summary>
/// A small elephant that walks to and fro above the news and now and then sprays water with its
/// trunk; it plays only while its host asks for it.
/// </summary>
public partial class ElephantWalker : LoopingAnimation
{
    public ElephantWalker()
    {
        InitializeComponent();
    }

    /// (stride, bob, front leg, back leg, trunk) right now.
    internal (double Stride, double Bob, double FrontLeg, double BackLeg, double Trunk) Pose =>
        (Stride.X, Bob.Y, FrontLeg.Angle, BackLeg.Angle, Trunk.Angle);

    internal double WaterOpacity => Spray.Opacity;

    protected override void Compose(Storyboard motion)
    {
        Add(motion, "Stride", "X", 0, 60, 6);
        Add(motion, "Bob", "Y", 0, -1.5, 0.4);
        Add(motion, "FrontLeg", "Angle", -14, 14, 0.8);
        Add(motion, "BackLeg", "Angle", 14, -14, 0.8);
        // The trunk rises while the spray shows, so the water leaves the trunk's tip.
        Add(motion, "Trunk", "Angle", 0, -35, 1.5);
        Add(motion, "Spray", "Opacity", 0, 0.85, 1.5);
    }

    private static void Add(Storyboard motion, string target, string property, double from, double to, double seconds)
    {
        var step = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
        {
            RepeatBehavior = RepeatBehavior.Forever,
            AutoReverse = true,
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        Storyboard.SetTargetName(step, target);
        Storyboard.SetTargetProperty(step, new PropertyPath(property));
        motion.Children.Add(step);
    }
}
