/*
 * Four named outcomes for callers to switch on, starting from Wait.
 */
namespace DravoTor.Core;

public enum LaunchWindowOutcome
{
    Wait,
    GameVisible,
    NotStarted,
    TimedOut
}
