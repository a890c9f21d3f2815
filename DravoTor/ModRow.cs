using System.ComponentModel;
using DravoTor.Core;

namespace DravoTor;

/// <summary>
/// One line of the Mods list: the mod's name, and while Steam works on it, its step and percent in
/// the player's language.
/// </summary>
public sealed class ModRow : INotifyPropertyChanged
{
    private readonly LauncherLanguage language;
    private string title;
    private ModProgress? progress;

    public ModRow(WorkshopMod mod, LauncherLanguage language)
    {
        this.language = language;
        Id = mod.Id;
        title = mod.Name;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The Workshop button's Tag, which WorkshopClick matches as ulong.
    /// </summary>
    public ulong Id { get; }

    public string Name => progress is null ? title : $"{title} • {language.Translate(progress.Status)} {progress.Percent:F0}%";

    public void Update(ModProgress value)
    {
        progress = value;
        title = value.Name;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
    }

    public void RefreshLanguage() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
}
