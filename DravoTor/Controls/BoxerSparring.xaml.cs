using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace DravoTor.Controls;

/// <summary>
/// Two boxers behind the news buttons who throw punches in turn: the left one early in each 1.6 s
/// round, the right one in its second half.
/// </summary>
public partial class BoxerSparring : LoopingAnimation
{
    public BoxerSparring()
    {
        InitializeComponent();
    }

    /// (left punch, right punch) reach right now.
    internal (double LeftPunch, double RightPunch) Pose => (LeftJab.X, RightJab.X);

    protected override void Compose(Storyboard motion)
    {
        // The left punch is out from 0.2 s to 0.36 s, the right one from 1.0 s to 1.16 s.
        Add(motion, "LeftJab", (0, 0), (0.2, 24), (0.36, 24), (0.56, 0), (1.6, 0));
        Add(motion, "RightJab", (0, 0), (0.8, 0), (1.0, 24), (1.16, 24), (1.36, 0), (1.6, 0));
    }

    private static void Add(Storyboard motion, string target, params (double Seconds, double Reach)[] frames)
    {
        var punch = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        foreach (var (seconds, reach) in frames)
            punch.KeyFrames.Add(new LinearDoubleKeyFrame(reach, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds))));
        Storyboard.SetTargetName(punch, target);
        Storyboard.SetTargetProperty(punch, new PropertyPath("X"));
        motion.Children.Add(punch);
    }
}
