/*
 * Drives the game-session and launch-window state machines with explicit timestamps, so every
 * timing boundary is exact and needs no real clock.
 */
using DravoTor.Core;

namespace DravoTor.Tests;

public class GameSessionTests
{
    static readonly DateTimeOffset Start = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void SessionState_BattlEyeAloneOpensAStartingWindowThatEndsAfter30Seconds()
    {
        var session = new GameSessionState();
        // Per the test name, the first flag is off and the second on, so only BattlEye is seen,
        // and that alone marks the session as starting.
        session.Refresh(false, true, Start);
        Assert.True(session.IsStarting);

        // At 31 seconds the 30-second starting window has lapsed, so the session no longer blocks.
        session.Refresh(false, true, Start.AddSeconds(31));
        Assert.False(session.IsBlocked);

        session.Refresh(true, true, Start.AddSeconds(40));
        Assert.True(session.IsRunning);
    }

    [Fact]
    public void LaunchPresentation_WaitsThenSeesTheGameOrGivesUp()
    {
        var presentation = new GameLaunchPresentation();
        presentation.Prepare();
        // Before Sent is called, Observe only waits, even when all three signals are true.
        Assert.Equal(LaunchWindowOutcome.Wait, presentation.Observe(true, true, true, Start));

        presentation.Sent(Start);
        Assert.Equal(LaunchWindowOutcome.GameVisible, presentation.Observe(true, true, true, Start.AddSeconds(5)));
        // Counting from Sent at Start, 29 seconds with nothing seen still waits, and exactly 30
        // seconds gives NotStarted, so the bound is inclusive.
        Assert.Equal(LaunchWindowOutcome.Wait, presentation.Observe(false, false, false, Start.AddSeconds(29)));
        Assert.Equal(LaunchWindowOutcome.NotStarted, presentation.Observe(false, false, false, Start.AddSeconds(30)));
        // With the first two signals true and the third false, the window lasts up to 2 minutes:
        // 119 seconds waits and 120 seconds times out.
        Assert.Equal(LaunchWindowOutcome.Wait, presentation.Observe(true, true, false, Start.AddSeconds(119)));
        Assert.Equal(LaunchWindowOutcome.TimedOut, presentation.Observe(true, true, false, Start.AddMinutes(2)));
    }
}
