/*
 * Three states: a check still in progress, online, or offline.
 */
namespace DravoTor.Core;

public enum ServerAvailability
{
    Checking,
    Online,
    Offline
}
