using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DravoTor.Services;

/// <summary>
/// What of DayZ runs now: the game client (DayZ_x64) and BattlEye (its bootstrapper DayZ_BE or its
/// service BEService).
/// </summary>
public static class DayZProcesses
{
    public static (bool Client, bool BattlEye) Capture() =>
        (Running("DayZ_x64"), Running("DayZ_BE") || Running("BEService"));

    /// <summary>
    /// True when a client process has a visible main window, which is when the game has shown.
    /// </summary>
    public static bool HasVisibleClientWindow()
    {
        Process[] clients = Process.GetProcessesByName("DayZ_x64");
        try
        {
            return clients.Any(client => client.MainWindowHandle != IntPtr.Zero && IsWindowVisible(client.MainWindowHandle));
        }
        finally
        {
            foreach (Process client in clients) client.Dispose();
        }
    }

    private static bool Running(string name)
    {
        Process[] processes = Process.GetProcessesByName(name);
        foreach (Process process in processes) process.Dispose();
        return processes.Length > 0;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(IntPtr window);
}
