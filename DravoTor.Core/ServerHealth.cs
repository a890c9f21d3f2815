namespace DravoTor.Core;

/// <summary>
/// What the window shows of one server: Checking until the first result, Online with the latest
/// presence after Received, Offline with no presence after Failed.
/// </summary>
public sealed class ServerHealth
{
    public ServerAvailability Availability { get; private set; } = ServerAvailability.Checking;

    public ServerPresence? Presence { get; private set; }

    public string Label => Availability switch
    {
        ServerAvailability.Online => "ONLINE",
        ServerAvailability.Offline => "OFFLINE",
        _ => "CHECKING…"
    };

    public string Ping => Presence is { } presence ? $"{presence.PingMilliseconds} ms" : "—";

    public string Players => Presence is { } presence ? $"{presence.Players}/{presence.MaxPlayers}" : "—";

    public string Map => Presence?.Map ?? "—";

    /// <summary>
    /// Bars lit for the ping: 4 up to 60 ms, 3 up to 120 ms, 2 up to 200 ms, 1 above, 0 with no presence.
    /// </summary>
    public int SignalLevel => Presence?.PingMilliseconds switch
    {
        null => 0,
        <= 60 => 4,
        <= 120 => 3,
        <= 200 => 2,
        _ => 1
    };

    public string SignalColor => SignalLevel switch
    {
        >= 3 => "#5EE5A2",
        2 => "#FFD27A",
        1 => "#FF7788",
        _ => "#8BA9DD"
    };

    public void Received(ServerPresence presence)
    {
        Presence = presence;
        Availability = ServerAvailability.Online;
    }

    public void Failed()
    {
        Presence = null;
        Availability = ServerAvailability.Offline;
    }
}
