/*
 * Derives whether the game is running or still starting from polled process flags, using a
 * 30-second startup deadline. LaunchRequested opens that window, and so does BattlEye first
 * appearing without a client while no deadline is set.
 */
namespace DravoTor.Core;

public sealed class GameSessionState
{
    DateTimeOffset? startupDeadline;
    bool previousBattlEye;

    public bool IsRunning { get; private set; }
    public bool IsStarting { get; private set; }
    public bool IsBlocked => IsRunning || IsStarting;

    public void LaunchRequested(DateTimeOffset now)
    {
        startupDeadline = now.AddSeconds(30);
        IsStarting = true;
    }

    public void LaunchFailed()
    {
        startupDeadline = null;
        IsStarting = false;
    }

    public void Refresh(bool clientRunning, bool battlEyeRunning, DateTimeOffset now)
    {
        if (battlEyeRunning && !previousBattlEye && !clientRunning && startupDeadline is null)
            startupDeadline = now.AddSeconds(30);
        // A running client or a passed deadline clears it, so IsStarting stays true only before
        // the deadline.
        if (clientRunning || startupDeadline <= now)
            startupDeadline = null;
        IsRunning = clientRunning;
        IsStarting = !clientRunning && startupDeadline > now;
        previousBattlEye = battlEyeRunning;
    }
}
