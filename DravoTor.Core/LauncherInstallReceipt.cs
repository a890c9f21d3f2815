/*
 * Writes and parses a two-line receipt, made of a header and a four-part version; Write goes
 * through a .tmp file that is then moved over the destination.
 */
using System.Text;

namespace DravoTor.Core;

public static class LauncherInstallReceipt
{
    public const string Header = "DRAVOTOR_INSTALL_V1";
    public const string FileName = "launcher-installed.txt";

    public static string Serialize(Version version) => $"{Header}\r\n{version.ToString(4)}\r\n";

    public static bool TryRead(string text, out Version? version)
    {
        version = null;
        if (text.Length > 128)
            return false;
        // Blank entries are dropped, so CRLF and LF text both yield two lines. Revision >= 0
        // requires four components, so "1.2.3" parses but is rejected.
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        return lines.Length == 2 && lines[0] == Header &&
            lines[1].All(c => char.IsAsciiDigit(c) || c == '.') &&
            Version.TryParse(lines[1], out version) && version.Revision >= 0;
    }

    public static void Write(string directory, Version version)
    {
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, FileName);
        File.WriteAllText(destination + ".tmp", Serialize(version), Encoding.ASCII);
        File.Move(destination + ".tmp", destination, true);
    }
}
