/*
 * Covers the launcher's pure logic pieces. These are JSON config round trips, restart-time lookup
 * in Thailand time, blocked-program detection, building the game command line, and the
 * Thai/English text table. File-based tests share one temporary folder that Dispose deletes.
 */
using System.Diagnostics;
using DravoTor.Core;

namespace DravoTor.Tests;

public sealed class LauncherLogicTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own temporary
    /// folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("dravotor-logic-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ConfigStore_RoundTripsAProfileWithModsAndGivesDefaultsForAMissingFile()
    {
        // The user subfolder does not exist yet, so the round trip also requires Write to create
        // the missing directory.
        var path = Path.Combine(folder, "user", "server.json");
        var profile = new ServerProfile { ServerName = "Velnevex #2", Host = "127.0.0.1", Port = 2402, ModsConfigured = true,
            Mods = [new(1559212036, "CF") { SizeBytes = 1024, UpdatedAt = DateTimeOffset.UnixEpoch }, new(1564026768, "Community Online Tools")] };

        ConfigStore.Write(path, profile);
        var read = ConfigStore.Read<ServerProfile>(path);

        Assert.Equal(("Velnevex #2", 2402, true), (read.ServerName, read.Port, read.ModsConfigured));
        Assert.Equal(profile.Mods, read.Mods);
        // Write must leave no temporary sibling file behind once the profile is saved.
        Assert.False(File.Exists(path + ".tmp"));
        // A missing file yields a default object rather than an error, and the default language is
        // "th".
        Assert.Equal("th", ConfigStore.Read<PlayerSettings>(Path.Combine(folder, "absent.json")).Language);
        File.WriteAllText(path, "{ \"Host\": ");
        // A truncated file is not replaced by defaults: Read surfaces the JSON error.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ConfigStore.Read<ServerProfile>(path));
    }

    [Fact]
    public void RestartSchedule_GivesTheNextTimeInThailandAcrossMidnight()
    {
        // The host is stored in mixed case and queried in lower case, so matching ignores host
        // case.
        var catalog = new RestartScheduleCatalog { Servers = [new() { Host = "Play.Community.Example", Port = 2302, Times = ["06:00", "18:00"] }] };

        // 11:30 UTC is 18:30 in Thailand: the next restart is 06:00 the following day.
        var next = catalog.NextRestart("play.community.example", 2302, new DateTimeOffset(2026, 12, 14, 11, 30, 0, TimeSpan.Zero));

        // The result carries the +7 hours offset, not UTC.
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 6, 0, 0, TimeSpan.FromHours(7)), next);
        Assert.Equal(TimeSpan.FromHours(7), next!.Value.Offset);
        // 10:59 UTC is 17:59 at +7, so the 18:00 slot on the same day is still ahead.
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 18, 0, 0, TimeSpan.FromHours(7)),
            catalog.NextRestart("play.community.example", 2302, new DateTimeOffset(2026, 12, 14, 10, 59, 0, TimeSpan.Zero)));
        // The same host on another port has no schedule, which gives null rather than an
        // exception.
        Assert.Null(catalog.NextRestart("play.community.example", 2402, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void RestartSchedule_RefusesAMalformedTime()
    {
        var catalog = new RestartScheduleCatalog { Servers = [new() { Host = "127.0.0.1", Port = 2302, Times = ["6pm"] }] };
        // A time not written as hours and minutes is only refused when a restart is looked up.
        Assert.Throws<InvalidDataException>(() => catalog.NextRestart("127.0.0.1", 2302, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void BlockedPrograms_FindsAProcessThatRunsAndNamesItForThePlayer()
    {
        using var current = Process.GetCurrentProcess();
        var path = Path.Combine(folder, "launch-guard.json");
        // Lists the test runner's own process name in upper case, which proves the match ignores
        // case. The second name is one that is not running.
        ConfigStore.Write(path, new LaunchGuardPolicy { Programs = [new() { Name = "Test Tool", Processes = [current.ProcessName.ToUpperInvariant(), "not-running-tool"] }] });

        var result = BlockedPrograms.Check(path);

        Assert.False(result.Passed);
        // Each match reads as the program's display name, followed by the process name plus ".exe"
        // in parentheses.
        Assert.Equal($"Test Tool ({current.ProcessName.ToUpperInvariant()}.exe)", Assert.Single(result.Matches).ToString());
        // The default policy passes when the probe reports no process running.
        Assert.True(LaunchGuard.Check(LaunchGuardPolicy.Default(), _ => false).Passed);
    }

    [Fact]
    public void BlockedPrograms_RefusesAPolicyThatIsMissingOrBroken()
    {
        var path = Path.Combine(folder, "launch-guard.json");
        // The file has not been written yet, so a missing policy throws InvalidDataException, and
        // so does a truncated one.
        Assert.Throws<InvalidDataException>(() => BlockedPrograms.Check(path));
        File.WriteAllText(path, "{ \"Programs\": [");
        Assert.Throws<InvalidDataException>(() => BlockedPrograms.Check(path));
    }

    [Fact]
    public void LaunchPlan_StartsBattlEyeInTheGameFolderWithTheServerAndMods()
    {
        var server = new ServerProfile { Host = "127.0.0.1", Port = 2402 };
        var player = new PlayerSettings { PlayerName = "Somchai", GameDirectory = Path.Combine(folder, "DayZ") };

        var plan = LaunchPlan.Create(server, player, [@"C:\Workshop\1559212036", @"C:\Workshop\1564026768"], new Version(1, 9, 14, 0));

        // The launch goes through DayZ_BE.exe in the game folder, which is also the working
        // directory.
        Assert.Equal(Path.Combine(folder, "DayZ", "DayZ_BE.exe"), plan.FileName);
        Assert.Equal(player.GameDirectory, plan.WorkingDirectory);
        // All mod folders are joined with ';' into one -mod argument.
        Assert.Equal(["0", "1", "1", "-exe", "DayZ_x64.exe", "-connect=127.0.0.1", "-port=2402", "-name=Somchai", @"-mod=C:\Workshop\1559212036;C:\Workshop\1564026768"], plan.ArgumentList);
        // Without mods the -mod argument is dropped entirely, leaving the 8 fixed arguments.
        Assert.Equal(8, LaunchPlan.Create(server, player, [], new Version(1, 9, 14, 0)).ArgumentList.Count);
    }

    /// <summary>
    /// An empty name, a quote, a newline or an overlong name is rejected before any command line is
    /// built.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Som\"chai")]
    [InlineData("Som\nchai")]
    [InlineData("A name far longer than the game carries")]
    public void LaunchPlan_RefusesANameTheCommandLineCannotCarry(string name) =>
        Assert.Throws<InvalidDataException>(() => LaunchPlan.ValidatePlayerName(name));

    [Fact]
    public void Language_SwitchesAndTranslatesAComposedText()
    {
        // A new instance starts in Thai.
        var language = new LauncherLanguage();
        var changes = 0;
        language.PropertyChanged += (_, _) => changes++;
        Assert.Equal(("th", "หยุดข่าวชั่วคราว"), (language.Code, language["NewsPause"]));
        // In Thai mode, Thai text passes through unchanged.
        Assert.Equal("มีรุ่นใหม่ v1.9.15", language.Translate("มีรุ่นใหม่ v1.9.15"));

        language.SetLanguage("en");
        // Setting the same language again raises no PropertyChanged, so changes stays at 1.
        language.SetLanguage("en");

        Assert.Equal((1, true, "en-US"), (changes, language.IsEnglish, language.Culture.Name));
        Assert.Equal("Pause news", language["NewsPause"]);
        // A composed text is translated phrase by phrase: the version number is kept and the part
        // after the middle dot is translated as well.
        Assert.Equal("New version v1.9.15 · check for updates", language.Translate("มีรุ่นใหม่ v1.9.15 · ตรวจอัปเดต"));
        // A Thai value from the table translates back to its English entry.
        Assert.Equal("Close the blocked programs", language.Translate(new LauncherLanguage()["GuardClosePrograms"]));
        // Text that contains no known phrase is returned unchanged.
        Assert.Equal("Velnevex • 12/60", language.Translate("Velnevex • 12/60"));
        language.SetLanguage("fr");
        // An unsupported code falls back to Thai rather than keeping English.
        Assert.Equal("th", language.Code);
    }
}
