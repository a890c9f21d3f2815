using System.Diagnostics;

namespace DravoTor.Core;

public static class LaunchPlan
{
    const int MaxNameLength = 32;

    /// <summary>
    /// Refuses an empty name and one the game's command line cannot carry.
    /// </summary>
    public static void ValidatePlayerName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidDataException("กรุณาใส่ชื่อตัวละครก่อนเข้าเซิร์ฟเวอร์");
        if (name.Length > MaxNameLength)
            throw new InvalidDataException($"ชื่อตัวละครยาวเกิน {MaxNameLength} ตัวอักษร");
        if (name.Any(c => char.IsControl(c) || c is '"' or '\''))
            throw new InvalidDataException("ชื่อตัวละครต้องไม่มีเครื่องหมายคำพูดหรืออักขระควบคุม");
    }

    /// <summary>
    /// Starts the BattlEye bootstrapper in the game folder with its own arguments, then the game's
    /// arguments that join the server with the mods.
    /// </summary>
    public static ProcessStartInfo Create(ServerProfile server, PlayerSettings player, IReadOnlyList<string> modFolders, Version launcherVersion)
    {
        ValidatePlayerName(player.PlayerName);
        server.ValidateEndpoint();
        var start = new ProcessStartInfo(Path.Combine(player.GameDirectory, "DayZ_BE.exe"))
        {
            WorkingDirectory = player.GameDirectory,
            UseShellExecute = false
        };
        foreach (var bootstrapperArgument in new[] { "0", "1", "1", "-exe", "DayZ_x64.exe" })
            start.ArgumentList.Add(bootstrapperArgument);
        start.ArgumentList.Add($"-connect={server.Host}");
        start.ArgumentList.Add($"-port={server.Port}");
        start.ArgumentList.Add($"-name={player.PlayerName}");
        if (modFolders.Count > 0)
            start.ArgumentList.Add("-mod=" + string.Join(";", modFolders));
        return start;
    }
}
