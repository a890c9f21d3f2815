using System.Diagnostics;

namespace DravoTor.Core;

public sealed class BlockedProgram
{
    public string Name { get; set; } = "";

    /// <summary>
    /// Process names as Windows reports them, without ".exe".
    /// </summary>
    public List<string> Processes { get; set; } = new();
}

/// <summary>
/// The programs that must not run beside the game, read from launch-guard.json.
/// </summary>
public sealed class LaunchGuardPolicy
{
    public List<BlockedProgram> Programs { get; set; } = new();

    public static LaunchGuardPolicy Default() => new()
    {
        Programs =
        [
            new() { Name = "Cheat Engine", Processes = ["cheatengine-x86_64", "cheatengine-x86_64-SSE4-AVX2", "cheatengine-i386", "cheatengine"] },
            new() { Name = "ArtMoney", Processes = ["ArtMoney"] },
            new() { Name = "x64dbg", Processes = ["x64dbg", "x32dbg", "x96dbg"] },
            new() { Name = "OllyDbg", Processes = ["ollydbg"] },
            new() { Name = "IDA", Processes = ["ida", "ida64"] },
            new() { Name = "Process Hacker", Processes = ["ProcessHacker", "SystemInformer"] },
            new() { Name = "Extreme Injector", Processes = ["Extreme Injector v3", "Extreme Injector"] },
            new() { Name = "Xenos Injector", Processes = ["Xenos", "Xenos64"] }
        ]
    };
}

public sealed record BlockedProgramMatch(string Name, string Process)
{
    public override string ToString() => $"{Name} ({Process}.exe)";
}

public sealed record LaunchGuardResult(IReadOnlyList<BlockedProgramMatch> Matches)
{
    public bool Passed => Matches.Count == 0;
}

public static class LaunchGuard
{
    /// <summary>
    /// Asks isRunning for every process the policy names; a policy that lists no program is refused
    /// rather than passed.
    /// </summary>
    public static LaunchGuardResult Check(LaunchGuardPolicy policy, Func<string, bool> isRunning)
    {
        if (policy.Programs is not { Count: > 0 } programs ||
            programs.Any(program => program is null || string.IsNullOrWhiteSpace(program.Name) || program.Processes is not { Count: > 0 } ||
                program.Processes.Any(string.IsNullOrWhiteSpace)))
            throw new InvalidDataException("รายการโปรแกรมต้องห้ามไม่ถูกต้อง กรุณาติดตั้ง Launcher ใหม่");
        var matches = new List<BlockedProgramMatch>();
        foreach (var program in programs)
            foreach (var process in program.Processes.Where(isRunning))
                matches.Add(new BlockedProgramMatch(program.Name, process));
        return new LaunchGuardResult(matches);
    }
}

public static class BlockedPrograms
{
    /// <summary>
    /// Reads the policy and checks it against the processes running now, names compared without
    /// case. A missing policy file lists no program, so it blocks the launch too.
    /// </summary>
    public static LaunchGuardResult Check(string policyPath)
    {
        LaunchGuardPolicy policy;
        try
        {
            policy = ConfigStore.Read<LaunchGuardPolicy>(policyPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            throw new InvalidDataException("อ่านรายการโปรแกรมต้องห้ามไม่ได้ กรุณาติดตั้ง Launcher ใหม่", ex);
        }
        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
                running.Add(process.ProcessName);
        }
        return LaunchGuard.Check(policy, running.Contains);
    }
}
