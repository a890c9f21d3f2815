/*
 * Pairs a launcher release payload string with its signature string.
 */
namespace DravoTor.Core;

public sealed record SignedLauncherRelease(string Payload, string Signature);
