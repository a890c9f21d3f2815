/*
 * Builds a five-line CRLF status receipt and writes it as ASCII, with the header, a four-part
 * version, one of five fixed states, the UTC day number and the whole seconds since UTC midnight.
 */
using System.Globalization;
using System.Text;

namespace DravoTor.Core;

public static class LauncherGuardReceipt
{
    public const string Header = "VELNEVEX_LAUNCH_GUARD_V1";
    public const string FileName = "launcher-status.txt";
    static readonly HashSet<string> States = new() { "CHECKING", "PASSED", "BLOCKED", "ERROR", "LAUNCHED" };

    public static string Serialize(Version version, string state, DateTimeOffset now)
    {
        // Any state outside the fixed set is refused before anything is written.
        if (!States.Contains(state)) throw new ArgumentException("Invalid guard state", nameof(state));
        DateTime utc = now.UtcDateTime;
        // version.ToString(4) throws ArgumentException when the version has fewer than four
        // components.
        return string.Join("\r\n",
            Header,
            version.ToString(4),
            state,
            DateOnly.FromDateTime(utc).DayNumber.ToString(CultureInfo.InvariantCulture),
            ((int)utc.TimeOfDay.TotalSeconds).ToString(CultureInfo.InvariantCulture)) + "\r\n";
    }

    public static void Write(string directory, Version version, string state, DateTimeOffset now)
    {
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, FileName);
        // The receipt is written to a .tmp file and then moved over the destination, so the
        // destination is replaced in one step rather than rewritten in place.
        File.WriteAllText(destination + ".tmp", Serialize(version, state, now), Encoding.ASCII);
        File.Move(destination + ".tmp", destination, true);
    }
}
