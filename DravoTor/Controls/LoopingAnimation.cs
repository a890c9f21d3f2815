using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DravoTor.Controls;

/// <summary>
/// A control whose looping storyboard starts on load and plays only while its host asks for it and
/// the control is visible.
/// </summary>
public abstract class LoopingAnimation : UserControl
{
    private Storyboard? motion;
    private bool play;

    protected LoopingAnimation()
    {
        Loaded += (_, _) => Restart();
        IsVisibleChanged += (_, _) => RefreshPlayback(play);
        Unloaded += (_, _) => { motion?.Remove(this); motion = null; };
    }

    internal bool IsPlaying => motion != null && play && IsVisible;

    /// <summary>
    /// Adds this control's animations to a new storyboard.
    /// </summary>
    protected abstract void Compose(Storyboard motion);

    private void Restart()
    {
        motion?.Remove(this);
        motion = new Storyboard();
        Compose(motion);
        motion.Begin(this, true);
        RefreshPlayback(play);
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
