/*
 * Follows ServerHealth from Checking, to Online on a presence sample, to Offline on a failure,
 * with the signal level reset in step.
 */
using DravoTor.Core;

namespace DravoTor.Tests;

public class ServerHealthTests
{
    [Fact]
    public void Health_GoesOnlineWithThePresenceThenOfflineWithout()
    {
        var health = new ServerHealth();
        Assert.Equal((ServerAvailability.Checking, 0), (health.Availability, health.SignalLevel));

        health.Received(new ServerPresence("Velnevex", "chernarusplus", 12, 60, 42, false, DateTimeOffset.UtcNow));
        // The sample's counts and ping are formatted as "12/60" and "42 ms". A 42 ms ping gives
        // signal level 4.
        Assert.Equal((ServerAvailability.Online, "12/60", "42 ms", "chernarusplus", 4), (health.Availability, health.Players, health.Ping, health.Map, health.SignalLevel));

        health.Failed();
        Assert.Equal(ServerAvailability.Offline, health.Availability);
        // A failure also drops the last presence sample.
        Assert.Null(health.Presence);
        Assert.Equal(0, health.SignalLevel);
    }
}
