using System;

namespace DravoTor.Core;

/// <summary>
/// Minimal description of a Workshop item.
/// </summary>
public sealed record WorkshopMod(ulong Id, string Name)
{
    /// <summary>Total size of the item in bytes, if known.</summary>
    public ulong? SizeBytes { get; init; }

    /// <summary>Time the item was last updated, if known.</summary>
    public DateTimeOffset? UpdatedAt { get; init; }
}
