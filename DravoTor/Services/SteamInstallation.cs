using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DravoTor.Services;

/// <summary>
/// Finds the DayZ folder under Steam's own folder or one of the library folders Steam lists.
/// </summary>
public static class SteamInstallation
{
    private static readonly Regex LibraryPath = new("\"path\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);

    /// <summary>
    /// The steamapps/common/DayZ folder that holds DayZ_BE.exe, or "" when none does.
    /// </summary>
    public static string FindDayZ()
    {
        // The same registry value SteamWorkshop reads for Steam's own folder.
        string? steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", "") as string;
        if (string.IsNullOrWhiteSpace(steam)) return "";
        List<string> libraries = new() { steam };
        try
        {
            string folders = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(folders))
            {
                foreach (Match match in LibraryPath.Matches(File.ReadAllText(folders)))
                    libraries.Add(match.Groups[1].Value.Replace("\\\\", "\\"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        foreach (string library in libraries)
        {
            string game = Path.Combine(library, "steamapps", "common", "DayZ");
            if (File.Exists(Path.Combine(game, "DayZ_BE.exe"))) return game;
        }
        return "";
    }
}
