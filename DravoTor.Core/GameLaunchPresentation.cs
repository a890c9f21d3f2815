/*
 * Tracks one game launch from arming until the client window shows: Prepare arms, Sent stamps the
 * send time only while armed, Observe classifies each poll, and Reset disarms.
 */
namespace DravoTor.Core;

public sealed class GameLaunchPresentation
{
    public bool Active { get; private set; }
    public bool WaitingForWindow => Active && sentAt is not null;
    DateTimeOffset? sentAt;

    public void Prepare()
    {
        Active = true;
        sentAt = null;
    }

    public void Sent(DateTimeOffset now)
    {
        if (Active)
            sentAt = now;
    }

    public void Reset()
    {
        Active = false;
        sentAt = null;
    }

    /// <summary>
    /// Example: 45 seconds after Sent with neither process running gives NotStarted, while BattlEye
    /// alone keeps waiting until 2 minutes give TimedOut.
    /// </summary>
    public LaunchWindowOutcome Observe(bool client, bool battlEye, bool visibleClientWindow, DateTimeOffset now)
    {
        if (!WaitingForWindow)
            return LaunchWindowOutcome.Wait;
        if (client && visibleClientWindow)
            return LaunchWindowOutcome.GameVisible;
        var elapsed = now - sentAt!.Value;
        if (elapsed >= TimeSpan.FromMinutes(2))
            return LaunchWindowOutcome.TimedOut;
        if (!client && !battlEye && elapsed >= TimeSpan.FromSeconds(30))
            return LaunchWindowOutcome.NotStarted;
        return LaunchWindowOutcome.Wait;
    }
}
