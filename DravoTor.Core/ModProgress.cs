namespace DravoTor.Core;

/// <summary>
/// One step of a mod's sync through Steam; Metadata carries what Steam reported of the item.
/// </summary>
public sealed record ModProgress(ulong Id, string Name, string Status, double Percent, string Detail, WorkshopMod? Metadata = null);
