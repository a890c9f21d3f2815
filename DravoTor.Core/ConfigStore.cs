using System.Text.Json;

namespace DravoTor.Core;

/// <summary>
/// Reads and writes the launcher's JSON files: settings shipped beside the program and the
/// player's own files.
/// </summary>
public static class ConfigStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// A file that does not exist gives a new T, as on the first start; a broken file throws.
    /// </summary>
    public static T Read<T>(string path) where T : new()
    {
        if (!File.Exists(path)) return new T();
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new InvalidDataException($"{Path.GetFileName(path)} ว่างเปล่า");
    }

    public static void Write<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Written beside the file and moved over it, so a reader never sees a half-written file.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Json));
        File.Move(path + ".tmp", path, true);
    }
}
