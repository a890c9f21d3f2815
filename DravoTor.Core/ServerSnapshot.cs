/*
 * Carries the same server fields as a presence record, plus the list of workshop mods it reported.
 */
namespace DravoTor.Core;

public sealed record ServerSnapshot(
    string Name,
    string Map,
    int Players,
    int MaxPlayers,
    long PingMilliseconds,
    bool PasswordProtected,
    DateTimeOffset CheckedAt,
    IReadOnlyList<WorkshopMod> Mods);
