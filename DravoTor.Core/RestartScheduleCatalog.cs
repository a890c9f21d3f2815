using System.Globalization;

namespace DravoTor.Core;

public sealed class RestartSchedule
{
    public string Host { get; set; } = "";
    public int Port { get; set; }

    /// <summary>
    /// Restart times as "HH:mm" in Thailand time (UTC+7).
    /// </summary>
    public List<string> Times { get; set; } = new();
}

/// <summary>
/// The scheduled restarts of each server, read from restart-schedules.json.
/// </summary>
public sealed class RestartScheduleCatalog
{
    static readonly TimeSpan ThailandOffset = TimeSpan.FromHours(7);

    public List<RestartSchedule> Servers { get; set; } = new();

    public RestartSchedule? Find(string host, int port) =>
        Servers.FirstOrDefault(entry => entry.Port == port && string.Equals(entry.Host, host, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The first scheduled restart strictly after now, at +07:00; null when the server has no
    /// schedule. A malformed time throws.
    /// </summary>
    public DateTimeOffset? NextRestart(string host, int port, DateTimeOffset now)
    {
        if (Find(host, port) is not { } entry) return null;
        var today = now.ToOffset(ThailandOffset).Date;
        DateTimeOffset? next = null;
        foreach (var text in entry.Times)
        {
            if (!TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                throw new InvalidDataException($"เวลารีสตาร์ต \"{text}\" ไม่ถูกต้อง ต้องเป็น HH:mm");
            var candidate = new DateTimeOffset(today + time.ToTimeSpan(), ThailandOffset);
            if (candidate <= now) candidate = candidate.AddDays(1);
            if (next is null || candidate < next) next = candidate;
        }
        return next;
    }
}
