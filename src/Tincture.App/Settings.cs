using System.IO;
using System.Text.Json;

namespace Tincture.App;

/// <summary>
/// What the app remembers between launches, kept as JSON in the user's application-data folder.
/// There is one shared instance, so each part of the app changes only its own values and every
/// save writes them all.
/// </summary>
public sealed class Settings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tincture", "settings.json");
    private static Settings? _shared;

    /// <summary>The <see cref="ExportText.Key"/> of the last export choice.</summary>
    public string? ExportChoice { get; set; }
    public int ExportSize { get; set; }
    public string? ExportDirectory { get; set; }
    public bool InspectorHidden { get; set; }
    /// <summary>The window's restore bounds: left, top, width, height.</summary>
    public double[]? WindowBounds { get; set; }
    public bool WindowMaximised { get; set; }

    /// <summary>The shared settings, read on first use; a missing or unreadable file gives the defaults.</summary>
    public static Settings Load() => _shared ??= Read();

    private static Settings Read()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (IOException) { return new(); }
        catch (UnauthorizedAccessException) { return new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>Writes the settings; a failure to write is ignored, as the next save tries again.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
