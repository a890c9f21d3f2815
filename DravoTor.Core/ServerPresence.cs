/*
 * Immutable record of a server's name, map, player counts, ping, password flag and check time.
 */
namespace DravoTor.Core;

public sealed record ServerPresence(
    string Name,
    string Map,
    int Players,
    int MaxPlayers,
    long PingMilliseconds,
    bool PasswordProtected,
    DateTimeOffset CheckedAt);
