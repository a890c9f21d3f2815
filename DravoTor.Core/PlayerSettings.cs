/*
 * Holds player preferences as plain mutable properties, with defaults set at construction and no
 * validation of assigned values.
 */
namespace DravoTor.Core;

public sealed class PlayerSettings
{
    public int SelectedServerIndex { get; set; }

    public string Language { get; set; } = "th";

    public string PlayerName { get; set; } = "";

    public string GameDirectory { get; set; } = "";

    public bool UpdateOnStartup { get; set; } = true;

    public bool StartupSoundEnabled { get; set; } = true;
}
